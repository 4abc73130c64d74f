using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Lanrivo {

  internal class FormInfo {
    internal int Handle;
    internal object form;

    internal FormInfo(object acontrol){
      form = acontrol;
      // Anything that is not a WinForms Control must be an HwndSource, or the cast in
      // HwndSourceHandle throws.
      if (!(acontrol is Control))
        Handle = HwndSourceHandle(acontrol);
      else
        Handle = ((Control) acontrol).Handle.ToInt32();
    }

    // WPF stays out of the method WinForms runs through: Mono has no PresentationCore
    [MethodImpl(MethodImplOptions.NoInlining)]
    static int HwndSourceHandle(object acontrol){
      return ((HwndSource) acontrol).Handle.ToInt32();
    }
  }
}
