using System;
using Lanrivo.Interop;

namespace Lanrivo {
  /// <summary>
  /// Base of the classes that stand for a host object: keeps its handle, calls the host on it
  /// and frees it through XSupport_FreeObject on Dispose when Destroy is set
  /// </summary>
  public class XDisposable : IDisposable {
    protected int handle;

    /// <summary>
    /// Non zero when the host object belongs to this instance and is freed on Dispose
    /// </summary>
    public int Destroy;

    public XDisposable(){ }

    public XDisposable(int handle){
      this.handle = handle;
    }

    public int Handle{
      get { return handle; }
    }

    public int Invoke(XFunctions disp, int prm2, int prm3, int prm4){
      return XInterop.Invoke(handle, disp, prm2, prm3, prm4);
    }

    protected unsafe int intInvoke(XFunctions disp, int prm3, int prm4){
      int result = 0;
      Invoke(disp, (int) &result, prm3, prm4);
      return result;
    }

    public void Dispose(){
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing){
      if (Destroy != 0 && handle != 0)
        XInterop.Invoke(handle, XFunctions.XSupport_FreeObject, 0, 0, 0);
      Destroy = 0;
    }
  }
}
