using System.Windows.Forms;
using System.Windows.Interop;

namespace Lanrivo {

  internal class FormInfo {
    internal int Handle;
    internal object form;

    internal FormInfo(object acontrol){
      form = acontrol;
      if (acontrol.GetType() == typeof(HwndSource))
        Handle = ((HwndSource) acontrol).Handle.ToInt32();
      else
        Handle = ((Control) acontrol).Handle.ToInt32();
    }
  }
}
