/*
 * Single native entry point through which the host drives managed modules. NetControlFunc decodes
 * an integer message code, finds the program's XSupport from Ptr, and then either forwards record
 * events to the matching XModule or dispatches program, assembly, module, form and call requests.
 * Failures are not thrown back to the host. Instead the message goes into the shared static
 * LastException and -1 is returned. The host later fetches the text with a GetException message,
 * which copies it into a native buffer and clears it.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Lanrivo.Interop;
using System.Windows.Interop;
using System.Windows;

namespace Lanrivo {
  /// <summary>
  /// The XControl class allows an assembly to interact with Lanrivo. 
  /// You must call XControl in each assembly used by Lanrivo at start-up (Sub Main)
  /// </summary>
  public static class XControl{

    /// <summary>
    /// Used to return an exception message back to Lanrivo
    /// </summary>
    public static string LastException;
    
    /// <summary>
    /// Must be called in sub-main
    /// </summary>
    internal unsafe static int NetControlFunc(int Ptr, int Msg, int Data, int Ext){

      ModuleMessage msg = (ModuleMessage)Msg;
      XSupport xs = null;
      XModule xm;
      int Ret = 0;

      // Answered before any lookup, so fetching the stored text needs no program pointer.
      if (msg == ModuleMessage.GetException){
        GetException(Data);
        return Ret;
      }
      
      try{

        if (Ptr != 0)
          xs = XSupport.FindPrg(Ptr);

        // Every code from BeforePost through LoadForm is a module event in which Data is the
        // module handle; a handle with no module is ignored.
        if (msg >= ModuleMessage.BeforePost && msg <= ModuleMessage.LoadForm){
          xm = xs.GetModuleFromHandle(Data, false, false);
          if (xm != null)
            xm.DoModuleMessage(msg, Ext);
          return Ret;
        }
        
        switch (msg){

          case ModuleMessage.OpenPrg:
            XInterop.SetInvokePointer(Data, false);
            if (Ptr != 0){
              xs.SetInfo(Ext);
            }
            break;

          case ModuleMessage.ClosePrg:
            xs.ClearAll();
            xs.DelPrg();
            break;
          
          case ModuleMessage.LoadAssembly:
            xs.LoadAssembly(new string((sbyte*)Data));
            break;
          
          case ModuleMessage.LoadModule:
            // Data points at three ints: the address of the module name, the address of an
            // optional semicolon-separated list (0 for none; "A;B" gives two names), and a flag
            // read as true when non-zero.
            int* p = (int *)Data;
            string[] modules = null;

            if (p[1] != 0)
              modules = new string((sbyte *)(p[1])).Split(';');
            
            Ret = xs.LoadModule(new string((sbyte*)(*p)), p[2] != 0, modules, Ext);
            break;
          
          case ModuleMessage.UnloadModule:
            xs.UnloadModule(Data);
            break;
          
          case ModuleMessage.OpenForm:
            Ret = xs.OpenForm(new string((sbyte*)Data), Ext);
            break;

          case ModuleMessage.CallFunction:
            Ret = XSupport.DoCallFunction(xs, (int *)Data);
            break;
          
          case ModuleMessage.CloseHandle:
            xs.ClearForm(Data);
            break;
          
          case ModuleMessage.WriteXml:
            xs.WriteXmlData((int*)Data, (int*)Ext);
            break;
          
          case ModuleMessage.AccessRights:
            xs.AccessRights((int*)Data, (int*)Ext);
            break;
          
          case ModuleMessage.ExtCommand:
            xs.ExtDelegate((int*)Data);
            break;
        }
      
      } catch (Exception e){
        // Only the message is kept, and a later failure overwrites one not yet fetched.
        LastException = e.Message;
        Ret = -1;
      }
      return Ret;
    }

    private unsafe static void GetException(int Data){
      if (LastException != null){
        // The encoder writes at most 511 bytes, and len is reused to receive the byte count. For
        // "Bad key" that count is 7, so the terminating zero lands at offset 7.
        int len = Math.Min(LastException.Length, 511), chars;
        bool completed;
        fixed (char* p = LastException){
          Encoding.Default.GetEncoder().Convert(p, len, (byte *)Data, 511, true, out chars, out len, out completed);
        }
        ((byte *)Data)[len] = 0;
        LastException = null;
      }
      else{
        *((sbyte *)Data) = 0;
      }
    }
  }
}
