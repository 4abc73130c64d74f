/*
 * Managed wrapper around one native module object. Nearly every public method packs its arguments
 * into pinned string pointers, stack buffers or small int blocks, calls Invoke with an XFunctions
 * code, and reads back whatever the native side wrote. Values of mixed type cross as 16-byte
 * VARIANT buffers that are cleared after conversion. Host record events fan out to attached TXCode
 * instances through DoModuleMessage. Once SetEvent succeeds, native event callbacks are routed
 * through EventProc to the registered delegates.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Lanrivo.Interop;

namespace Lanrivo {
    /// <summary>
    /// XModule encapsulates a Lanrivo module
    /// </summary>
    public class XModule : XDisposable {
        private XSupport Support;
        /// <summary>
        /// Created on the first successful SetEvent and null until then.
        /// </summary>
        private List<XEventInfo> Events;

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        /// <summary>
        /// Attached custom code, notified in the order it was added.
        /// </summary>
        private List<TXCode> Codes = new List<TXCode>();
        /// <summary>
        /// Keeps the callback delegate reachable for the garbage collector while native code holds
        /// its function pointer; it is allocated once, in SetEvent.
        /// </summary>
        private GCHandle EventHandle;


        /// <summary>
        /// Create a new instance of an XModule class
        /// </summary>
        public XModule(int handle, XSupport support, bool dispose = false)
            : base(handle) {
            Support = support;
            if (dispose) base.Destroy = 1;
        }

        /// <summary>
        /// Destroy an Module factory
        /// </summary>
        ~XModule() {
            // Frees the delegate handle only if SetEvent allocated it; after that the callback
            // pointer held by native code must no longer be called.
            if (EventHandle.IsAllocated)
                EventHandle.Free();
        }

        /// <summary>
        /// Get an XTable object instance for the given Table
        /// </summary>
        public unsafe XTable GetTable(string tablename) {
            // The name goes across as a pinned pointer to its UTF-16 characters. The native side
            // writes a 64-bit table handle into value, and zero yields null.
            fixed (char* p = tablename) {
                long value;
                Invoke(XFunctions.TObject_GetTable, (int) (p), (int) (&value), 0);
                if (value != 0) {
                    return new XTable(value, false, Support.enc);
                }
                return null;
            }
        }

        /// <summary>
        /// Locate a data row based on the object's current index and the provided array of keys
        /// </summary>
        public unsafe void LocateData(params object[] key) {
            // One VARIANT-sized buffer receives the packed keys; it is cleared after the call so
            // anything it references is released.
            sbyte* value = stackalloc sbyte[16];
            Invoke(XFunctions.TObject_LocateData, XInterop.VarParams(value, key), 0, 0);
            XInterop.VariantClear(value);
        }

        /// <summary>
        /// Insert a new data row in the object dataset. The primary key is checked for duplicates.
        /// If the <paramref name="usedefault"/> is set then the current row is initialized from the primary key.
        /// In any case the application goes in insert state.
        /// </summary>
        public void InsertData(bool usedefault = true) {
            Invoke(XFunctions.TObject_InsertData, usedefault ? 1 : 0, 0, 0);
        }

        /// <summary>
        /// Post the current dataset to the database. Include new rows and updates as permitted. Returns
        /// the code for the rows affected or -1 for too many rows affected if update only occurred.
        /// </summary>
        public unsafe int PostData() {
            int N;
            // N is filled through its address by the native call.
            Invoke(XFunctions.TObject_PostData, (int) (&N), 0, 0);
            return N;
        }

        /// <summary>
        /// Send all data from the object datasets marked for posting (new/modified) to the server for processing. 
        /// Returns the code for the rows affected or -1 for too many rows affected if update only occurred.
        /// </summary>
        public unsafe int BatchExecute() {
            int I;
            Invoke(XFunctions.TObject_BatchExecute, (int) (&I), 0, 0);
            return I;
        }

        /// <summary>
        /// Delete the current data row
        /// </summary>
        public void DeleteData() {
            Invoke(XFunctions.TObject_DeleteData, 0, 0, 0);
        }

        /// <summary>
        /// Return parent module. Returns null if the object has no parent. Valid for Data Cube Form.
        /// </summary>
        public unsafe XModule GetParentModule() {
            int val;
            Invoke(XFunctions.TObject_GetParentModule, (int) (&val), 0, 0);
            // The native side writes the parent's handle into val, which XSupport maps to a module
            // object.
            return Support.GetModuleFromHandle(val, true, false);
        }

        /// <summary>
        /// Returns specified Child module instance. Valid for Data Cube Form.
        /// </summary>
        public unsafe XModule GetChildModule(string modulename) {
            fixed (char* p = modulename) {
                int value;
                // Here the name is the first argument and the result address the third, while the
                // middle argument is unused.
                Invoke(XFunctions.TObject_GetChildModule, (int) (p), 0, (int) (&value));
                return Support.GetModuleFromHandle(value, true, false);
            }
        }

        /// <summary>
        /// Invocation of a published method.
        /// <paramref name="aname"/>The name of the object and method to call. a.b where a is the name of a loaded module and b the name of a public method to be called. 
        /// <paramref name="prm"/>The method parameter.
        /// Return value: The value returned from the method.
        /// </summary>
        public unsafe object CallPublished(string aname, params object[] prm) {
            // v holds the result and prms the packed parameters; finally clears both, so they are
            // released even when Invoke or the conversion throws.
            sbyte* v = stackalloc sbyte[16];
            sbyte* prms = stackalloc sbyte[16];
            object obj = null;

            fixed (char* p = aname) {
                try {
                    Invoke(XFunctions.XSupport_CallPublished, (int) (p), XInterop.VarParams(prms, prm),
                        XInterop.VarInit(v));
                    // Copies the VARIANT into a managed object before the buffer is cleared below.
                    obj = Marshal.GetObjectForNativeVariant(new IntPtr(v));
                }
                finally {
                    XInterop.VariantClear(v);
                    XInterop.VariantClear(prms);
                }
            }
            return obj;
        }

        /// <summary>
        /// Evaluates a formula based on the current data row of the object.
        /// Returns a text    , a date or a number (double) depending on the formula type
        /// </summary>
        public unsafe object EvalFormula(string formula) {
            sbyte* v = stackalloc sbyte[16];

            fixed (char* p = formula) {
                // Only a result buffer is passed, prepared by VarInit. The returned object's type
                // follows the formula; for example, a numeric formula comes back as a double.
                Invoke(XFunctions.TObject_EvalFormula, (int) (p), XInterop.VarInit(v), 0);
            }

            object obj = Marshal.GetObjectForNativeVariant(new IntPtr(v));
            XInterop.VariantClear(v);
            return obj;
        }

        /// <summary>
        /// Executes a command on the object. On success return Command specific value or null.
        /// </summary>
        public unsafe object Exec(string command, params object[] prm) {
            sbyte* v = stackalloc sbyte[16];
            fixed (char* p = command) {
                // The same buffer carries the packed parameters in and the result back out, so
                // whatever the native call leaves there is what gets converted.
                Invoke(XFunctions.TObject_Exec, (int) (p), XInterop.VarParams(v, prm), 0);
            }

            object obj = Marshal.GetObjectForNativeVariant(new IntPtr(v));
            XInterop.VariantClear(v);
            return obj;
        }



        /// <summary>
        /// Adds an XCode custom code module instance
        /// </summary>
        public void AddXCode(TXCode xcode) {
            // Links the module and support before Initialize runs, so overrides of Initialize can
            // already use both fields.
            Codes.Add(xcode);
            xcode.XModule = this;
            xcode.XSupport = Support;
            xcode.Initialize();
        }

        /// <summary>
        /// Remove the specified xcode instance
        /// </summary>
        public void RemoveXCode(TXCode xcode) {
            // Removes the first matching entry and ignores a code that is not attached; the
            // removed instance keeps its XModule and XSupport references.
            Codes.Remove(xcode);
        }

        /// <summary>
        /// Inserts a winforms control
        /// </summary>
        public unsafe bool InsertControl(Control acontrol, string panel) {
            // A Form must stop being top-level before its window can be parented into a panel.
            if (acontrol is Form) {
                ((Form) acontrol).TopLevel = false;
            }
            acontrol.Visible = true;

            // Creating the control first ensures a real window handle exists when it is passed to
            // the native side.
            if (!acontrol.IsHandleCreated)
                acontrol.CreateControl();

            int value;
            fixed (char* p = panel) {
                // Native code receives the window handle and the pinned panel name, and writes a
                // non-zero value into value on success.
                Invoke(XFunctions.TObject_InsertControl, acontrol.Handle.ToInt32(), (int) p, (int) (&value));
            }

            // Only successfully inserted controls are registered with XSupport.
            if (value != 0)
                Support.AddControlForm(acontrol);

            return value != 0;
        }

        /// <summary>
        /// Inserts a wpf control
        /// </summary>
        public unsafe bool InsertWPFContent(FrameworkElement content, string panel) {
            // Starts at 0 so that a call which writes nothing counts as failure.
            int value = 0;

            fixed (char* p = panel) {
                // A zero control handle asks only for a host window; on success value holds that
                // window's handle, which becomes the parent below.
                Invoke(XFunctions.TObject_InsertControl, 0, (int) p, (int) (&value));
            }

            if (value != 0) {
                // Measuring with unlimited space gives the content's natural size, and the int
                // casts truncate it, so 120.7 by 40.2 becomes a 120 by 40 child window.
                content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var source = new HwndSource(0, WS_CHILD | WS_VISIBLE, 0, 0, 0, (int) content.DesiredSize.Width,
                    (int) content.DesiredSize.Height, "hi", (IntPtr) value);

                source.RootVisual = content;
                // Passes the new window's handle and the panel window to the native side so the
                // panel can host it.
                XInterop.Invoke(source.Handle.ToInt32(), XFunctions.HostHandle, value, 0, 0);
                // The HwndSource is registered rather than the content; FormInfo reads a handle
                // from such non-Control objects through HwndSource.
                Support.AddControlForm(source);
            }

            return value != 0;
        }

        /// <summary>
        /// Each attached code receives the same message in attachment order, ExecCommand results
        /// are discarded, and 0 is always returned. A handler that calls AddXCode or RemoveXCode on
        /// this module changes Codes during the foreach and makes the enumeration throw.
        /// </summary>
        internal unsafe int DoModuleMessage(ModuleMessage msg, int Ext) {

            foreach (var xcode in Codes) {
                switch (msg) {
                    case ModuleMessage.BeforeDelete:
                        xcode.BeforeDelete();
                        break;
                    case ModuleMessage.BeforePost:
                        xcode.BeforePost();
                        break;
                    case ModuleMessage.AfterDelete:
                        xcode.AfterDelete();
                        break;
                    case ModuleMessage.AfterPost:
                        xcode.AfterPost();
                        break;
                    case ModuleMessage.AfterLocate:
                        xcode.AfterLocate();
                        break;
                    case ModuleMessage.AfterCancel:
                        xcode.AfterCancel();
                        break;
                    case ModuleMessage.AfterInsert:
                        xcode.AfterInsert();
                        break;
                    case ModuleMessage.BatchExec:
                        xcode.BatchExec();
                        break;
                    case ModuleMessage.ExecCommand:
                        xcode.ExecCommand(Ext);
                        break;
                    case ModuleMessage.LoadForm:
                        // Ext is the address of a zero-terminated 8-bit form name; 0 is passed on
                        // as null.
                        xcode.OnFormLoad(Ext == 0 ? null : new string((sbyte*) Ext));
                        break;
                }
            }

            return 0;
        }

        public ModuleState State {
            // The native integer is cast straight to ModuleState, with no range check.
            get { return (ModuleState) intInvoke(XFunctions.TObject_GetState, 0, 0); }
        }
        
        public unsafe void SetProperty(string name, object value){
          void* vt = stackalloc byte[16];
          // The value becomes a VARIANT in the stack buffer and is cleared after the call.
          Marshal.GetNativeVariantForObject(value, (IntPtr) vt);
          // Unlike the other methods, the name goes across as an ANSI copy in unmanaged memory,
          // which is freed in finally together with the variant.
          IntPtr p = Marshal.StringToHGlobalAnsi(name);
          try{
            Invoke(XFunctions.TObject_SetProperty, p.ToInt32(), (int) vt, 0);
          }
          finally{
            XInterop.VariantClear(vt);
            Marshal.FreeHGlobal(p);
          }
        }

        public unsafe object GetProperty(string propertyname){

          sbyte* vt = stackalloc sbyte[16];

          fixed (char* p = propertyname){
            // Same pattern as EvalFormula: VarInit prepares the buffer, and the result is
            // converted to a managed object and then cleared.
            Invoke(XFunctions.TObject_GetProperty, (int)p, XInterop.VarInit(vt), 0);
          }

          object obj = Marshal.GetObjectForNativeVariant(new IntPtr(vt));
          XInterop.VariantClear(vt);
          return obj;
        }
        
        public unsafe void SetFieldEditor(string fieldname, string editor){
          fixed(char* p = fieldname, q = editor) {
            Invoke(XFunctions.TObject_SetFieldEditor, (int) p, (int) q, 0);
          }
        }
        
        public unsafe void ResolveEditors(string tablename){
          fixed (char* p = tablename) 
            Invoke(XFunctions.TObject_ResolveEditors, (int) p, 0, 0);
        }
        
        /// <summary>
        /// Usually used with a procedure, returns the parameters of the Procedure in an array.
        /// </summary>
        public unsafe string[] Params{
          get{
            int Ptr;
            Invoke(XFunctions.TObject_GetParams, (int) (&Ptr), 0, 0);
            // The list is not freed here, so it stays with the native side.
            return GetStringList(Ptr, false);
          }
        }

        public unsafe string[] FindStrings(string aname){
          int Ptr;
          fixed (char *p = aname){
            Invoke(XFunctions.TObject_FindStrings, (int) p, (int) (&Ptr), 0);
          }
          return GetStringList(Ptr, false);
        }
        
        public unsafe string[] BrowserSelected(){
          int Ptr;
          Invoke(XFunctions.TObject_BrowserSelected, (int) (&Ptr), 0, 0);
          // Unlike Params and FindStrings, this list is freed after it is read.
          return GetStringList(Ptr, true);
        }
        
        /// <summary>
        /// Reads a native string list. AnalyzeStringList reports the item count and a length, one
        /// scratch buffer of Len + 10 bytes is reused for every item, and each item is decoded as a
        /// zero-terminated 8-bit string. A zero Ptr or a zero Len returns null rather than an empty
        /// array. When FreeIt is true the native list is released even if it held nothing.
        /// </summary>
        private unsafe string[] GetStringList(int Ptr, bool FreeIt){

          int Count, Len;
          string[] names = null; 
          
          if (Ptr != 0){
            
            XInterop.Invoke(Ptr, XFunctions.AnalyzeStringList, (int) (&Count), (int) (&Len), 0);
            
            if (Len > 0){
              names = new string[Count];
              
              // One buffer serves every item; each copy overwrites the previous one after that one
              // has been decoded.
              IntPtr p = Marshal.AllocCoTaskMem(Len + 10);
              void *q = p.ToPointer();

              for (int i = 0; i < Count; i++){
                XInterop.Invoke(Ptr, XFunctions.GetListItem, i, (int) q, 0);
                names[i] = new string((SByte *) q);
              }
              Marshal.FreeCoTaskMem(p);
            }
            
            if (FreeIt)
              XInterop.Invoke(Ptr, XFunctions.XSupport_FreeObject, 0, 0, 0);
          }
          
          return names;
        }

        public unsafe string ObjName{
          get{
            // The native side writes a zero-terminated 8-bit name into this 256-byte buffer.
            sbyte* buf = stackalloc sbyte[256];
            Invoke(XFunctions.TObject_GetName, (int)buf, 0, 0);
            return new string(buf);
          }
        }

        public unsafe int OpenSubForm(string formname, int openmode){
          int I;
          fixed (char *p = formname){
            // openmode is passed through unchanged, and the native result comes back through I.
            Invoke(XFunctions.TObject_SubForm, (int) p, openmode, (int) (&I));
          }
          return I;
        }
                    
        /// <summary>
        /// The native side resolves the name into an object id written to obj and an event type
        /// written to atype; a zero id means no event was found.
        /// </summary>
        private unsafe bool ResolveEvent(string eventname, int *obj, int *atype){

          
          fixed (char *p = eventname){
            Invoke(XFunctions.TObject_SetEvent, (int) p, (int) obj, (int) atype);
          }
          return *(obj) != 0;
        }
        
        /// <summary>
        /// Called from native code. Every registration that matches both the event type and the
        /// object is invoked, with a null sender and the native Data wrapped in XGenArgs.
        /// Exceptions are caught here: the message goes to XControl.LastException and -1 is
        /// returned, so no managed exception crosses into native code.
        /// </summary>
        private int EventProc(int Evt, int Obj, int Data){
          try{
            foreach (XEventInfo eventInfo in Events){
              if ((Evt == (int) eventInfo.etype) && (Obj == eventInfo.Obj)) {
                eventInfo.dlg(null, new XGenArgs(Data));
            }
            }
            return 0;
          }
          catch (Exception e){
            XControl.LastException = e.Message;
            return -1;
          }
        }
        
        public unsafe bool SetEvent(string EventName, XEventDlg d){
          
          int Obj, et;

          if (ResolveEvent(EventName, &Obj, &et)){
            // The callback is set up only on the first successful registration and later calls
            // only append, so two SetEvent calls register it once and add two entries.
            if (Events == null){
              Events = new List<XEventInfo>();
              EventProcDlg v = EventProc;
              // Without this handle the garbage collector could collect the delegate while native
              // code still calls through its pointer.
              EventHandle = GCHandle.Alloc(v);
              IntPtr p = Marshal.GetFunctionPointerForDelegate(v);
              Invoke(XFunctions.TObject_SetCallback, p.ToInt32(), 0, 0);
            }
            // Duplicates are kept, so the same delegate added twice is called twice for one event.
            Events.Add(new XEventInfo(d, (XEventType)et, Obj));
            return true;
          }
          return false;
        }
        
        /// <summary>
        /// TObject_Operations is one entry point whose third argument selects the operation, 0
        /// here. The inputs are an int block of pinned string addresses, and the result comes back
        /// as a zero-terminated UTF-16 string in a 1024-character stack buffer.
        /// </summary>
        public unsafe string GetS360ViewLink(string form, string key){
          int* p = stackalloc int[2];
          char *q = stackalloc char[1024];
          fixed (char *s = form, r = key){
            p[0] = (int) s;
            p[1] = (int) r;
            Invoke(XFunctions.TObject_Operations, (int) p, (int) q, 0);
          }
          return new string(q);
        }
        
        public unsafe string ResolveExpression(string expression){
          char *buf = stackalloc char[2048];
          fixed (char *p = expression){
            // Selector 1; the 2048-character buffer receives the resolved text.
            Invoke(XFunctions.TObject_Operations, (int) p, (int) buf, 1);
          }
          return new string(buf);
        }
        
        public unsafe void SetDocPrint(int printNum, int mode, int templD, string printerName, string caption){
          // A five-int block: three integers, then the addresses of the pinned printer name and
          // caption, sent under selector 2.
          int* ptr = stackalloc int[5];
          fixed (char *pn = printerName, c = caption){
            ptr[0] = printNum;
            ptr[1] = mode;
            ptr[2] = templD;
            ptr[3] = (int) pn;
            ptr[4] = (int) c;
            Invoke(XFunctions.TObject_Operations, (int) ptr, 0, 2);
          }
        }
        
        public unsafe void FocusField(string fieldname){
          fixed (char *p = fieldname){
            Invoke(XFunctions.TObject_Operations, (int) p, 0, 3);
          }
        }
        
        public unsafe object Eval(string formula){
          sbyte* p = stackalloc sbyte[16];
          object obj = null;
          fixed (char *q = formula){
            try{
              // Selector 4 returns a VARIANT. It is converted inside try so that finally clears
              // the buffer even when the call throws.
              Invoke(XFunctions.TObject_Operations, (int) q, XInterop.VarInit(p), 4);
              obj = Marshal.GetObjectForNativeVariant(new IntPtr(p));
            }
            finally{
              XInterop.VariantClear(p);
            }
          }
          return obj;
        }
        
        public unsafe string List(){
          char *buf = stackalloc char[256];
          // Selectors 5 and 6 take no input and fill a 256-character buffer with a zero-terminated
          // result.
          Invoke(XFunctions.TObject_Operations, 0, (int) buf, 5);
          return new string(buf);
        }
        
        public unsafe string Form(){
          char *buf = stackalloc char[256];
          Invoke(XFunctions.TObject_Operations, 0, (int) buf, 6);
          return new string(buf);
        }
        
        public unsafe void CloseSubForm(string name){
          fixed (char *p = name){
            Invoke(XFunctions.TObject_Operations, (int) p, 0, 7);
          }
        }
        
        public void CancelEdits(){
          Invoke(XFunctions.TObject_Operations, 0, 0, 8);
        }
        
        public unsafe void FieldColor(string fieldname, int color){
          int* ptr = stackalloc int[2];
          fixed (char *p = fieldname){
            ptr[0] = (int) p;
            ptr[1] = color;
            Invoke(XFunctions.TObject_Operations, (int) ptr, 0, 9);
          }
        }
        
        public unsafe string InputBox(string caption, string prompt, string defaultValue){
          char *buf = stackalloc char[2048];
          int* ptr = stackalloc int[3];
          fixed (char *cap = caption, p = prompt, d = defaultValue){
            ptr[0] = (int) cap;
            ptr[1] = (int) p;
            ptr[2] = (int) d;
            // The three pinned strings go in by address, and the entered text comes back in the
            // 2048-character buffer.
            Invoke(XFunctions.TObject_Operations, (int) ptr, (int) buf, 10);
          }
          return new string(buf);
        }
        
        public void CloseForm(){
          Invoke(XFunctions.TObject_Operations, 0, 0, 11);
        }
        
        public unsafe int ObjID(){
          int result = 0;
          // Integer results like this one come back through the address passed as the second
          // argument.
          Invoke(XFunctions.TObject_Operations, 0, (int) (&result), 12);
          return result;
        }

        public unsafe string PrintForm(int formcode, string printername, string filename){
          int* ptr = stackalloc int[3];
          char *buf = stackalloc char[1024];
          fixed (char *pn = printername, fn = filename){
            ptr[0] = formcode;
            ptr[1] = (int) pn;
            ptr[2] = (int) fn;
            Invoke(XFunctions.TObject_Operations, (int) ptr, (int) buf, 13);
          }
          return new string(buf);
        }
        
        public unsafe bool Copy(){
          int result = 0;
          Invoke(XFunctions.TObject_Operations, 0, (int) (&result), 14);
          // Only a result of exactly 1 counts as success; any other value, including an untouched
          // 0, gives false.
          return result == 1; 
        }

        public unsafe bool Paste(){
          int result = 0;
          Invoke(XFunctions.TObject_Operations, 0, (int) (&result), 15);
          return result == 1; 
        }
        
        public unsafe bool QuickView(string objectname, string listname, string keydata){
          int* ptr = stackalloc int[3];
          int result = 0;
          fixed (char *o = objectname, l = listname, k = keydata){
            ptr[0] = (int) o;
            ptr[1] = (int) l;
            ptr[2] = (int) k;
            Invoke(XFunctions.TObject_Operations, (int) ptr, (int) (&result), 16);
          }
          return result == 1;
        }
        
        public unsafe double Sum(string fieldname){
          double result = 0;
          fixed (char *p = fieldname){
            // The native side writes a double through the address; if nothing is written, the sum
            // stays 0.
            Invoke(XFunctions.TObject_Operations, (int) p, (int) (&result), 17);
          }
          return result;
        }

        public unsafe double FilterSum(string fieldname, string filter){
          int* ptr = stackalloc int[2];
          double result = 0;
          fixed (char *f = fieldname, t = filter){
            ptr[0] = (int) f;
            ptr[1] = (int) t;
            // The field name and filter travel as a pair of pinned addresses under selector 18.
            Invoke(XFunctions.TObject_Operations, (int) ptr, (int) (&result), 18);
          }
          return result;
        }
        
        public unsafe void AddParam(string key, string value){
          int* ptr = stackalloc int[2];
          fixed (char *k = key, v = value){
            ptr[0] = (int) k;
            ptr[1] = (int) v;
            // Key and value travel as an address pair under selector 19, and nothing is returned.
            Invoke(XFunctions.TObject_Operations, (int) ptr, 0, 19);
          }
        }
    }

    /// <summary>
    /// One SetEvent registration, holding the native object id and event type it matched and the
    /// delegate that EventProc calls.
    /// </summary>
    internal struct XEventInfo {
        internal int Obj;
        internal XEventType etype;
        internal XEventDlg dlg;
        
        internal XEventInfo(XEventDlg adlg, XEventType aetype, int aobj) {
            this.dlg = adlg;
            this.etype = aetype;
            this.Obj = aobj;
        }
    }
}
