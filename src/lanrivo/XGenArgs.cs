/*
 * Event arguments that keep the native data value passed with a callback.
 */
namespace Lanrivo {
  class XGenArgs : XEventArgs {
    private int DataPtr; 
    public XGenArgs(int Data) : base(){
      this.DataPtr = Data;
    }
  }
}
