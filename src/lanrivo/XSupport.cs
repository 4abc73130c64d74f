/*
 * Wraps a native session handle and forwards requests to it through XInterop.Invoke, packing
 * string addresses, numbers and addresses of out variables into int arguments. Strings are pinned
 * with fixed only for the duration of each call, and replies come back in one of three ways: stack
 * buffers read as null-terminated text, strings allocated on the native side that are copied and
 * then released, or VARIANT blocks that are cleared in finally. Each instance registers itself in
 * the static Programs list, so native callbacks can find it again through FindPrg. Alongside the
 * native calls it hosts .NET extensions: LoadAssembly collects TXCode subclasses, LoadModule
 * attaches the matching ones to XModule wrappers kept per handle, and CallFunction reflects into
 * static methods of assemblies found on shared search paths. Forms opened for the native side are
 * kept in Forms so that ClearForm and ClearAll can close and dispose them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Data;
using Lanrivo.Interop;

namespace Lanrivo
{

    public partial class XSupport : XDisposable
    {

        /// <summary>
        /// Fallback list of search folders, one folder per line. It is read only when the command
        /// line has no /netpath switch.
        /// </summary>
        private const string netpathfile = @"X:\sites\netpath.txt";

        /// <summary>
        /// Modules of this session created by LoadModule or by the ref overload of
        /// CreateEmbeddedForm. UnloadModule disposes and removes them by handle, and
        /// GetModuleFromHandle searches them before making a new wrapper.
        /// </summary>
        List<XModule> XModules;
        /// <summary>
        /// TXCode subclasses gathered by LoadAssembly, except the S1init type. LoadModule creates
        /// instances of the ones that WorksOn matches for a module.
        /// </summary>
        private List<Type> S1types = new List<Type>();

        /// <summary>
        /// Every wrapper instance in the process, shared across sessions. Init adds each new
        /// wrapper and DelPrg removes it, which lets FindPrg map a native handle back to its
        /// wrapper.
        /// </summary>
        internal static List<XSupport> Programs = new List<XSupport>();

        /// <summary>
        /// Process-wide cache of the assemblies loaded by CallFunction, keyed by the module name
        /// exactly as passed, so each name is loaded only once.
        /// </summary>
        static ListDictionary extasm = new ListDictionary();
        public AccessDelegate AccessDlg;
        public ExtDelegate ExtDlg;
        public XConnectionInfo Info;
        /// <summary>
        /// Stays null until the first CallFunction, which uses it as the one-time flag for hooking
        /// AssemblyResolve and filling SearchPaths.
        /// </summary>
        private static AppDomain currentDomain = null;
        /// <summary>
        /// Ordered folder list shared by LoadExtended and TryLoad. Earlier entries win, and
        /// AddPaths and AddFolderPaths skip duplicates.
        /// </summary>
        private static List<string> SearchPaths = new List<string>();

        /// <summary>
        /// Encoding taken from the connection's code page in SetInfo and handed to every XTable
        /// this instance builds. It is null until SetInfo has run.
        /// </summary>
        public Encoding enc;

        /// <summary>
        /// Created on the first AddControlForm call. It holds the forms and controls shown for the
        /// native side so they can be closed later.
        /// </summary>
        List<FormInfo> Forms;

        public XConnectionInfo ConnectionInfo { get { return Info; } }

        /// <summary>
        /// Asks the native side for a support session by name. The three string addresses go in an
        /// int block, and the handle and connection-info pointer come back through the two out
        /// variables. The instance then registers itself and reads its encoding.
        /// </summary>
        public XSupport(string xconame, string serialno = "", string extraprm = "")
        {
            unsafe
            {
                // The block order is serial number, name, extra parameter. An empty serial number
                // or extra parameter is sent as 0 rather than as the address of an empty string.
                // Pointers travel as 32-bit ints throughout, so the process must use 32-bit
                // addresses.
                int* prm = stackalloc int[3];
                int ahandle, dbinfo;
                fixed (char* ak = xconame, sk = serialno, ek = extraprm)
                {
                    prm[0] = serialno == "" ? 0 : (int)sk;
                    prm[1] = (int)ak;
                    prm[2] = extraprm == "" ? 0 : (int)ek;
                    // The call has to happen inside fixed, because the char pointers stay pinned
                    // only within that block.
                    XInterop.Invoke(0, XFunctions.XSupport_GetSupport, (int)prm, (int)&ahandle, (int)&dbinfo);
                }
                Init(ahandle);
                SetInfo(dbinfo);
            }
            Destroy = 2;
        }

        /// <summary>
        /// Wraps a handle that already exists. Unlike the string constructor it reads no connection
        /// info, so enc and Info stay null until SetInfo is called, as Login does.
        /// </summary>
        public XSupport(int handle)
        {
            Init(handle);
        }

        private void Init(int ahandle)
        {
            this.handle = ahandle;
            XModules = new List<XModule>();
            Programs.Add(this);
        }

        /// <summary>
        /// dbinfo is the address of an XConn record. Its FCodePage selects the Encoding that
        /// XConnectionInfo and later XTables use for text.
        /// </summary>
        internal unsafe void SetInfo(int dbinfo)
        {
            enc = Encoding.GetEncoding(((XConn*)dbinfo)->FCodePage);
            Info = new XConnectionInfo(dbinfo, enc);
        }

        /// <summary>
        /// Closes and disposes every registered form, then empties the list. Nothing happens if no
        /// form was ever added.
        /// </summary>
        internal void ClearAll()
        {
            if (Forms != null)
            {
                foreach (var fi in Forms)
                    ClearItem(fi.form);
                Forms.Clear();
            }
        }

        internal void DelPrg()
        {
            // Removes the wrapper from the static list only; the native handle is not freed here.
            Programs.Remove(this);
        }

        public static void InitCallBack(int funcptr)
        {
            XInterop.SetInvokePointer(funcptr, true);
        }

        /// <summary>
        /// Initialize the interop function pointer of Lanrivo
        /// </summary>
        /// <param name="winhandle">the main window handle of the application</param>
        public static void InitInterop(int winhandle = 0, string libname = null)
        {
            // A full libname is split so the loader receives the folder and the bare file name
            // separately. A bare file name gives an empty subpath, and a null libname leaves both
            // values null.
            string subpath = null;
            if (libname != null)
            {
                subpath = Path.GetDirectoryName(libname);
                libname = Path.GetFileName(libname);
            }
            XInterop.LoadLanrivo(winhandle, subpath, libname);
        }

        /// <summary>
        /// Finalize the Interop function handler
        /// </summary>
        public static void EndInterop()
        {
            XInterop.UnloadLanrivo();
        }

        /// <summary>
        /// Reads a template from the program folder and fills its {0}, {1}… placeholders with args.
        /// Any literal brace in the file must be doubled, or String.Format throws FormatException.
        /// </summary>
        public static string PrepareXCO(string xconame, params object[] args)
        {
            return String.Format(File.ReadAllText(Path.Combine(XInterop.PrgPath, xconame)), args);
        }

        /// <summary>
        /// Formats prm into the {0} of error and throws a plain Exception, so it never returns
        /// normally.
        /// </summary>
        private static void ThrowError(string error, string prm = "")
        {
            throw new Exception(string.Format(error, prm));
        }

        /// <summary>
        /// AssemblyResolve handler installed by CallFunction. It strips culture and other parts
        /// from the requested display name, appends .dll when absent, and loads the first match
        /// found in SearchPaths; for example "MyLib, Culture=neutral" becomes MyLib.dll. Returning
        /// null leaves the load failure to the runtime.
        /// </summary>
        private static Assembly LoadExtended(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            if (!name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                name = String.Concat(name, ".dll");
            }
            foreach (string path in XSupport.SearchPaths)
            {
                string filename = Path.Combine(path, name);
                if (File.Exists(filename))
                {
                    return Assembly.LoadFile(filename);
                }
            }
            return null;
        }

        /// <summary>
        /// Loads modulename from the first search folder that contains it. If no folder does,
        /// LoadFrom resolves the name itself, relative to the current directory when the name is
        /// not rooted, and throws if the file is missing.
        /// </summary>
        public Assembly TryLoad(string modulename)
        {
            foreach (string path in SearchPaths)
            {
                string filename = Path.Combine(path, modulename);
                if (File.Exists(filename))
                    return Assembly.LoadFile(filename);
            }
            return Assembly.LoadFrom(modulename);
        }

        /// <summary>
        /// Adds each trimmed, non-blank line of afilename to SearchPaths unless it is already
        /// present. Any failure, such as a missing file, is swallowed, so an absent list simply
        /// adds nothing.
        /// </summary>
        private static void AddPaths(string afilename)
        {
            try
            {
                foreach (string line in File.ReadAllLines(afilename))
                {
                    string path = line.Trim();
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (SearchPaths.IndexOf(path) < 0)
                            SearchPaths.Add(path);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds one folder under the same rules AddPaths applies to a line: trimmed, blank ignored,
        /// duplicates skipped, errors swallowed.
        /// </summary>
        private static void AddFolderPaths(string path)
        {
            try
            {
                path = path.Trim();
                if (!string.IsNullOrEmpty(path))
                {
                    if (SearchPaths.IndexOf(path) < 0)
                        SearchPaths.Add(path);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Finds the first command-line argument containing name, including element 0 (the program
        /// path), and returns the text after name, skipping one separator character. The argument
        /// is lowered before searching but name is not, so name must be passed in lowercase.
        /// Example: for /NetPath=D:\Lib and name /netpath, the index is 0, the substring starts at
        /// 0+8+1=9, and the result is D:\Lib in its original case. An argument ending right after
        /// name yields "", as does no match.
        /// </summary>
        public static string GetCommandVariable(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (var i = 0; i < args.Count(); i++)
            {
                var index = args[i].ToLower().IndexOf(name);
                if (index >= 0)
                    return args[i].Substring(Math.Min(index + name.Length + 1, args[i].Length));
            }
            return "";
        }

        /// <summary>
        /// Calls a static method of a .NET assembly
        /// </summary>
        /// <param name="xsupport"></param>
        /// <param name="modulename"></param>
        /// <param name="functionname"></param>
        /// <param name="prm"></param>
        /// <returns></returns>
        public static string CallFunction(XSupport xsupport, string modulename, string functionname, string prm)
        {
            // First call only: hooks LoadExtended into assembly resolution and builds SearchPaths,
            // starting with the folder of this executing assembly.
            if (currentDomain == null)
            {
                currentDomain = AppDomain.CurrentDomain;
                currentDomain.AssemblyResolve += new ResolveEventHandler(LoadExtended);
                SearchPaths.Add(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                // Check command line switch /netpath
                string netpath = GetCommandVariable("/netpath");
                // if provided then save it to the search paths
                if (netpath.Equals(""))
                {
                    AddPaths("netpath.txt");
                    AddPaths(netpathfile);
                }
                else
                    AddFolderPaths(netpath);
            }
            Assembly asm = null;
            Object res = null;
            // The ListDictionary indexer returns null for a missing key, so a cache miss falls
            // through to the load below.
            try
            {
                asm = (Assembly)extasm[modulename];
            }
            catch
            {
            }
            if (asm == null)
            {
                // Loads by assembly name. If the runtime cannot find the assembly, LoadExtended is
                // asked to look in SearchPaths. A failed load throws here, and nothing is cached.
                asm = Assembly.Load(modulename);
                extasm.Add(modulename, asm);
            }
            // functionname must be a namespace-qualified type name, a dot, then the method name;
            // MyLib.Tools.Run gives type MyLib.Tools and method Run. A name with no dot makes
            // LastIndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
            var i = functionname.LastIndexOf('.');
            var typename = functionname.Substring(0, i);
            // GetType returns null for an unknown type name, which is reported through ThrowError
            // below instead of failing later with a null reference.
            var t = asm.GetType(typename);
            if (t != null)
            {
                var methodname = functionname.Substring(i + 1);
                // The method is looked up by name among public members only. If several overloads
                // share that name, GetMethod throws AmbiguousMatchException.
                MethodInfo method = t.GetMethod(methodname);
                if (method == null)
                {
                    ThrowError("No such method [{0}].", methodname);
                }
                else
                {
                    try
                    {
                        // The method is called as static with exactly two arguments, the session
                        // and the text parameter. An exception inside the target becomes the
                        // returned text "Exception: …" instead of propagating, while a missing
                        // type or method still throws.
                        res = method.Invoke(null, new object[] { xsupport, prm });
                    }
                    catch (Exception e)
                    {
                        res = "Exception: " + e.Message;
                    }
                }
            }
            else
            {
                ThrowError("No such type [{0}].", typename);
            }
            // A null result, including the result of a void method, converts to an empty string.
            return Convert.ToString(res);
        }

        /// <summary>
        /// Native entry point for CallFunction. p[0] to p[2] hold the module, function and
        /// parameter strings, and p[3] receives the result string. It returns 0 on its normal path
        /// and lets exceptions from CallFunction escape.
        /// </summary>
        public unsafe static int DoCallFunction(XSupport xsupport, int* p)
        {
            string result = CallFunction(xsupport, XInterop.GetDelphiString(p[0]), XInterop.GetDelphiString(p[1]), XInterop.GetDelphiString(p[2]));
            XInterop.SetDelphiString(p[3], result);
            return 0;
        }
        /// <summary>
        /// Loads a .NET assembly and initialize the extended types;
        /// </summary>
        /// <param name="modulename"></param>
        public void LoadAssembly(string modulename)
        {
            // LoadFrom throws on a missing or invalid file rather than returning null. Every type
            // is scanned, so GetTypes raises ReflectionTypeLoadException if any type cannot be
            // loaded.
            Assembly asm = Assembly.LoadFrom(modulename);
            if (asm != null)
            {
                foreach (var type in asm.GetTypes())
                {
                    if (type.IsSubclassOf(typeof(TXCode)))
                    {
                        // A type named S1init, in any letter case, runs once at load time with
                        // this session attached. Every other TXCode subclass waits in S1types
                        // until a module asks for it. Repeated calls append again, so loading the
                        // same assembly twice lists its types twice.
                        if (type.Name.Equals("S1init", StringComparison.OrdinalIgnoreCase))
                        {
                            TXCode code = (TXCode)Activator.CreateInstance(type);
                            code.XSupport = this;
                            code.Initialize();
                        }
                        else
                            S1types.Add(type);
                    }
                }
            }
        }

        /// <summary>
        /// A type applies when its name appears in codes, ignoring case, or when its
        /// WorksOnAttribute's ModuleNames equals the module name as a whole string, also ignoring
        /// case. codes may be null.
        /// </summary>
        private bool WorksOn(Type type, string ModuleName, string[] codes)
        {
            if (codes != null)
            {
                foreach (var codename in codes)
                {
                    if (codename.Equals(type.Name, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            var attr = Attribute.GetCustomAttribute(type, typeof(WorksOnAttribute)) as WorksOnAttribute;
            return ((attr != null) && (ModuleName.Equals(attr.ModuleNames, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// Loads the extended .NET types on module loading.
        /// </summary>
        /// <param name="ModuleName"></param>
        /// <param name="CreateForce"></param>
        /// <returns></returns>
        internal int LoadModule(string ModuleName, bool CreateForce, string[] codes, int Ptr)
        {
            // Creates a fresh instance of each matching type and attaches them all to one XModule
            // for Ptr, which is created only when the first match appears. It returns the number
            // of codes attached; for example, two matching types give one module and a result of
            // 2. With CreateForce and no match, an empty module is still added and 1 is returned;
            // otherwise 0 means no module was made.
            XModule def = null;
            int result = 0;
            foreach (Type type in S1types)
            {
                if (WorksOn(type, ModuleName, codes))
                {
                    TXCode code = (TXCode)Activator.CreateInstance(type);
                    if (code != null)
                    {
                        if (def == null)
                        {
                            XModules.Add(def = new XModule(Ptr, this, false));
                        }
                        def.AddXCode(code);
                        result++;
                    }
                }
            }
            if (CreateForce && result == 0)
            {
                XModules.Add(new XModule(Ptr, this, false));
                result = 1;
            }
            return result;
        }

        internal void UnloadModule(int Ptr)
        {
            // Walks the list backwards so RemoveAt does not shift items that are still to be
            // visited. Every module with this handle is disposed and removed, not only the first.
            for (int i = XModules.Count - 1; i >= 0; i--)
                if (XModules[i].Handle == Ptr)
                {
                    XModules[i].Dispose();
                    XModules.RemoveAt(i);
                }
        }

        internal static XSupport FindPrg(int handle)
        {
            // Never returns null: an unknown handle gets a new wrapper, which Init adds to
            // Programs so the next lookup finds it. That wrapper has no Info or enc until SetInfo
            // runs on it.
            XSupport result = null;
            if (Programs != null)
            {
                foreach (XSupport xprg in Programs)
                    if (xprg.Handle == handle)
                    {
                        result = xprg;
                        break;
                    }
            }
            if (result == null)
            {
                result = new XSupport(handle);
            }
            return result;
        }

        internal void AddControlForm(object acontrol)
        {
            // The list is created on first use; each entry lets ClearForm or ClearAll close the
            // form later.
            if (Forms == null)
                Forms = new List<FormInfo>();
            Forms.Add(new FormInfo(acontrol));
        }

        private static void ClearItem(Object aform)
        {
            // A Form is closed first and then, being a Control as well, disposed by the next
            // check.
            if (aform is Form)
                ((Form)aform).Close();
            if (aform is Control) // not an HwndSource, without naming WPF, which Mono lacks
                ((Control)aform).Dispose();
        }

        /// <summary>
        /// Closes the form that has the given handle.
        /// </summary>
        /// <param name="AHandle"></param>
        internal void ClearForm(int AHandle)
        {
            if (Forms != null)
            {
                // Only the first entry with a matching handle is closed and removed. The break is
                // required because continuing the foreach after Forms.Remove would throw
                // InvalidOperationException.
                foreach (FormInfo fi in Forms)
                    if (fi.Handle == AHandle)
                    {
                        ClearItem(fi.form);
                        Forms.Remove(fi);
                        break;
                    }
            }
        }

        public static XSupport GetSupport(string xconame, string serialno, string extraprm)
        {
            return new XSupport(xconame, serialno, extraprm);
        }

        public static void FreeObject(int handle)
        {
            // Asks the native side to free the object behind handle. No wrapper list is updated
            // here.
            XInterop.Invoke(handle, XFunctions.XSupport_FreeObject, 0, 0, 0);
        }

        internal XModule GetModuleFromHandle(int handle, bool create, bool dispose = false)
        {
            // Returns the tracked module for handle and, when dispose is set, marks it with
            // Destroy = 1. If no module is tracked and create is set, it returns a new wrapper
            // that is not added to XModules, so UnloadModule will not find it. A handle of 0
            // always gives null.
            if (handle != 0)
            {
                foreach (var item in XModules)
                {
                    if (item.Handle == handle)
                    {
                        if (dispose)
                            item.Destroy = 1;
                        return item;
                    }
                }
                if (create)
                    return new XModule(handle, this,dispose);
            }
            return null;
        }

        public XModule CreateModule(string modulename)
        {
            int handle;
            unsafe
            {
                fixed (char* s0 = modulename)
                {
                    // The native side writes the new module's handle into handle, and the wrapper
                    // is then looked up or made with dispose set to true.
                    Invoke(XFunctions.XSupport_CreateModule, (int)s0, (int)&handle, 0);
                }
            }
            return GetModuleFromHandle(handle, true, true);
        }

        public string ExecReport(string objname, string listname, string format, string aprms = null)
        {
            string result;
            unsafe
            {
                // The block order sent is objname, listname, aprms, format, which differs from the
                // argument order. A null aprms is pinned as an empty string so its slot holds a
                // real address. The reply is read from a 256-byte buffer as null-terminated 8-bit
                // text in the system code page.
                int* prm = stackalloc int[4];
                sbyte* temp = stackalloc sbyte[256];
                fixed (char* s0 = objname, s1 = listname, s2 = format, s3 = aprms ?? "")
                {
                    SetParamValues(prm, (int)s0, (int)s1, (int)s3, (int)s2);
                    Invoke(XFunctions.XSupport_ExecReport, (int)prm, (int)temp, 0);
                }
                result = new string(temp);
            }
            return result;
        }

        public string GetReportDialog(string objname, string listname)
        {
            string result;
            unsafe
            {
                int* prm = stackalloc int[4];
                // Reply buffer of 32K UTF-16 characters, read up to its first null. The two unused
                // slots of the block are sent as 0.
                char* buffer = stackalloc char[32 * 1024];
                fixed (char* s0 = objname, s1 = listname)
                {
                    SetParamValues(prm, (int)s0, (int)s1, 0, 0);
                    Invoke(XFunctions.XSupport_GetReportDlg, (int)prm, (int)buffer, 0);
                }
                result = new string(buffer);
            }
            return result;
        }

        private static unsafe void SetParamValues(int* prm, int value0, int value1, int value2 = 0, int value3 = 0)
        {
            prm[0] = value0;
            prm[1] = value1;
            prm[2] = value2;
            prm[3] = value3;

        }
        private string StrResultCall(XFunctions disp, int prm0, int prm1, int prm2 = 0, int prm3 = 0)
        {
            // Packs up to four ints for XInterop.StrResultCall on this session's handle; unused
            // slots are 0.
            int[] prm = { prm0, prm1, prm2, prm3 };
            return XInterop.StrResultCall(Handle, disp, prm);
        }
        public string GetUserMenu(int UserId, int AppId, int mode)
        {
            return StrResultCall(XFunctions.XSupport_GetUserMenu, UserId, AppId, mode, 0);
        }

        public string GetEditorData(string editor, string text)
        {
            unsafe
            {
                // The returned string is built inside fixed, so both inputs stay pinned for the
                // whole native call.
                fixed (char* s0 = editor, s1 = text)
                {
                    return StrResultCall(XFunctions.XSupport_GetEditorData, (int)s0, (int)s1);
                }
            }
        }

        public string GetXString(string listname, int no)
        {
            unsafe
            {
                // The native side writes the text for entry no of listname into 512 characters of
                // stack memory, which is read up to the first null.
                char* res = stackalloc char[512];
                fixed (char* s1 = listname)
                {
                    Invoke(XFunctions.XSupport_XString, (int)s1, no, (int)res);
                }
                return new string(res);
            }
        }

        public static bool CompareEncoded(string a, string b)
        {
            unsafe
            {
                int res;
                fixed (char* ac = a, bc = b)
                {
                    // Static comparison: a's address travels in the slot where instance calls put
                    // the handle, and b's address in the first parameter. Any nonzero reply means
                    // true.
                    XInterop.Invoke((int)ac, XFunctions.CompareEncoded, (int)bc, (int)&res, 0);
                }
                return (res != 0);
            }
        }

        public object GetStockObj(string aname, bool autocreate)
        {
            unsafe
            {
                int prg = 0;
                fixed (char* s0 = aname)
                {
                    // The native side writes a module handle into prg, creating the object when
                    // autocreate is set. A value of 0 gives null; otherwise each call returns a
                    // new XModule wrapper that is not tracked.
                    Invoke(XFunctions.XSupport_GetStockObj, (int)s0, autocreate ? 1 : 0, (int)&prg);
                }
                if (prg != 0)
                    return new XModule(prg, this, false);
                return null;
            }
        }

        /// <summary>
        /// Date to Year & Period
        /// </summary>
        /// <param name="adate"></param>
        /// <param name="year"></param>
        /// <param name="period"></param>
        /// <returns></returns>
        public bool GetYearPeriod(DateTime adate, out int year, out int period)
        {
            unsafe
            {
                int adyear = 0, adperiod = 0;
                // The date is sent by address as an OLE Automation double. A year of 0 in the
                // reply means no period was found: both outs are set to 0 and false is returned,
                // so callers should check the result rather than the outs.
                double date = adate.ToOADate();
                Invoke(XFunctions.XSupport_GetYearPeriod, (int)&date, (int)&adyear, (int)&adperiod);
                if (adyear != 0)
                {
                    year = adyear;
                    period = adperiod;
                }
                else
                {
                    year = 0;
                    period = 0;
                }
                return (adyear != 0);
            }
        }

        public void SetLoginDate(DateTime date, int mode)
        {
            unsafe
            {
                // Sends the date by address as an OLE Automation double, with mode passed through
                // unchanged.
                double d = date.ToOADate();
                Invoke(XFunctions.XSupport_SetLoginDate, (int)&d, mode, 0);
            }
        }

        public string GetWarning()
        {
            unsafe
            {
                // Room for 513 UTF-16 characters; the warning text is read up to its first null.
                char* res = stackalloc char[256 * 2 + 1];
                Invoke(XFunctions.GetWarning, (int)res, 0, 0);
                return new string(res);
            }
        }

        public void XError(int listno, int err, int errtype)
        {
            Invoke(XFunctions.XSupport_XError, listno, err, errtype);
        }


        public int XQuestion(int listno, int no, int def)
        {
            unsafe
            {
                int prm;
                // listno, no and def go in a three-int block, and the chosen answer comes back
                // through prm.
                int* res = stackalloc int[3];
                res[0] = listno;
                res[1] = no;
                res[2] = def;
                Invoke(XFunctions.XSupport_XQuestion, (int)res, (int)&prm, 0);
                return prm;
            }
        }


        public XTable GetSQLDataSet(string asql, params object[] aparams)
        {
            unsafe
            {
                Int64 prm;
                sbyte* temp = stackalloc sbyte[16];
                int result;
                fixed (char* as0 = asql)
                {
                    try
                    {
                        // XInterop.VarParams packs aparams into the 16-byte VARIANT at temp, which
                        // is cleared in finally even if the call throws.
                        result = Invoke(XFunctions.XSupport_GetSQLDataset, (int)as0, XInterop.VarParams(temp, aparams), (int)&prm);
                    }
                    finally
                    {
                        XInterop.VariantClear(temp);
                    }
                }
                // A result of 0 means success, and prm then holds a 64-bit table handle for the
                // XTable. Any other result gives null.
                if (result == 0)
                    return new XTable(prm, true, this.enc);
                else
                    return null;
            }
        }


        public XTable[] GetSQLDataSets(string asql)
        {
            unsafe
            {
                // Uses the same native entry as GetSQLDataSet, but sends 1 instead of a parameter
                // VARIANT. prm[0] returns the table count and prm[1] onward the table handles; for
                // example, prm[0] = 2 yields tables from prm[1] and prm[2]. The buffer holds 100
                // values, so at most 99 handles fit after the count.
                long* prm = stackalloc Int64[100];
                int result;
                fixed (char* as0 = asql)
                {
                    result = Invoke(XFunctions.XSupport_GetSQLDataset, (int)as0, 1, (int)prm);
                }
                if (result != 0)
                    return null;
                var len = Convert.ToInt32(prm[0]);
                var resulta = new XTable[len];
                for (var i = 0; i < len; i++)
                    resulta[i] = new XTable(prm[i + 1], true, enc);
                return resulta;
            }
        }
        /// <summary>
        /// Execute SQL 
        /// </summary>
        /// <param name="asql">SQL command to Execute</param>
        /// <param name="aparams">Query Parameters</param>
        /// <returns></returns>
        public int ExecuteSQL(string asql, params object[] aparams)
        {
            unsafe
            {
                // The native side writes errorcode. Parameters use the same VARIANT packing and
                // cleanup as GetSQLDataSet.
                int errorcode;
                sbyte* temp = stackalloc sbyte[16];
                fixed (char* as0 = asql)
                {
                    try
                    {
                        Invoke(XFunctions.XSupport_ExecuteSQL, (int)as0, XInterop.VarParams(temp, aparams), (int)&errorcode);
                    }
                    finally
                    {
                        XInterop.VariantClear(temp);
                    }
                }
                return errorcode;
            }
        }

        /// <summary>
        /// Gets a reference to a virtual memory table.
        /// </summary>
        /// <param name="tablename"></param>
        /// <param name="forced"></param>
        /// <returns></returns>
        public XTable GetMemoryTable(string tablename, bool forced = false)
        {
            unsafe
            {
                Int64 prm;
                fixed (char* s0 = tablename)
                {
                    // forced is sent as 1 or 0. A nonzero prm is a table handle and 0 gives null.
                    // The XTable is built with false here, where SQL results use true.
                    Invoke(XFunctions.XSupport_GetMemoryTable, (int)s0, forced ? 1 : 0, (int)&prm);
                }
                if (prm != 0)
                    return new XTable(prm, false, enc);
                else
                    return null;
            }
        }


        public int ExecS1Command(string command, Control acontrol)
        {
            unsafe
            {
                int result;
                int hparent;
                if (acontrol != null)
                {
                    // The control is created first so it has a window handle to pass as parent; a
                    // null control sends 0. The handle is narrowed to 32 bits.
                    if (!acontrol.IsHandleCreated)
                        acontrol.CreateControl();
                    hparent = acontrol.Handle.ToInt32();
                }
                else
                    hparent = 0;
                fixed (char* s0 = command)
                {
                    Invoke(XFunctions.XSupport_ExecS1Command, (int)s0, hparent, (int)&result);
                }
                return result;
            }
        }

        public object CallPublished(object module, string aname, params object[] prm)
        {
            // module must be an XModule; any other object throws InvalidCastException.
            return ((XModule)module).CallPublished(aname, prm);
        }


        public object CallX(int dispid, params object[] prm)
        {
            unsafe
            {
                object result = null;
                sbyte* rs = stackalloc sbyte[16];
                sbyte* bp = stackalloc sbyte[16];
                // prm is packed into one VARIANT, and the reply VARIANT at rs is initialised
                // before the call and converted to a managed object afterwards. Both are cleared
                // in finally, so their native contents are released on every path.
                try
                {
                    Invoke(XFunctions.XSupport_CallPublished,
                                XInterop.VarParams(bp, prm),
                                XInterop.VarInit(rs),
                                0);
                    result = Marshal.GetObjectForNativeVariant((IntPtr)rs);
                }
                finally
                {
                    XInterop.VariantClear(rs);
                    XInterop.VariantClear(bp);
                }
                return result;
            }
        }

        public IntPtr GetResourceItem(XResType restype, String itemname)
        {
            unsafe
            {
                int res;
                fixed (char* s0 = itemname)
                {
                    // The native side writes a 32-bit value, which is returned widened to IntPtr.
                    Invoke(XFunctions.XSupport_GetResource, (int)restype, (int)s0, (int)&res);
                    return (IntPtr)res;
                }
            }
        }

        public static string s1WebRequest(string context, string op, string prms, out string chcontext)
        {
            unsafe
            {
                char* retCtx = null;
                // Static, so the call uses handle 0. The fourth slot receives a string allocated
                // on the native side that holds the changed context. The finally copies and
                // releases it and assigns chcontext on every path.
                try
                {
                    fixed (char* sx = context, so = op, sp = prms)
                    {
                        return XInterop.StrResultCall(0, XFunctions.XSupport_WebRequest,
                                                new int[]{ (int)sx, (int)so, (int)sp, (int)&retCtx});
                    }
                }
                finally
                {
                    chcontext = XInterop.GetAndReleaseString(retCtx);
                }
            }
        }

        public string CallWebService(string request, out string contenttype)
        {
            unsafe
            {
                char* s1 = null;
                string result;
                fixed (char* s0 = request)
                {
                    // The response is the returned string. The content type arrives in s1 as a
                    // string allocated on the native side, which is copied and released after the
                    // call.
                    result = XInterop.StrResultCall(this.handle, XFunctions.XSupport_CallWebService,
                        new int[] { (int)s0, (int)&s1 });
                }
                contenttype = XInterop.GetAndReleaseString(s1);
                return result;
            }
        }


        public static XSupport Login(string xconame, string username, string password,
            int Company, int Branch, DateTime logindate)
        {
            unsafe
            {
                // Login block layout: user, password, company, branch, the address of the date as
                // an OLE Automation double, connection name, the control callback from XInterop,
                // and an offline flag sent as 0. dp receives the session handle, which FindPrg
                // turns into a wrapper. ref2 receives connection info, which is applied only when
                // nonzero.
                int dp = 17, ref2 = 0;
                int* dta = stackalloc int[8];
                double ld = logindate.ToOADate();
                fixed (char* s0 = username, s1 = password, s2 = xconame)
                {
                    *dta = (int)s0;
                    dta[1] = (int)s1;
                    dta[2] = Company;
                    dta[3] = Branch;
                    dta[4] = (int)&ld;
                    dta[5] = (int)s2;
                    dta[6] = XInterop.InitControlFunction(null);
                    dta[7] = 0; //offline
                    XInterop.Invoke(0, XFunctions.XSupport_Login, (int)dta, (int)&dp, (int)&ref2);
                }
                XSupport res = FindPrg(dp);
                if (ref2 != 0)
                {
                    res.SetInfo(ref2);
                }
                if (res != null)
                    res.Destroy = 1;
                return res;
            }
        }

        private void SetFieldValue(Type type, object obj, string fieldname, object value)
        {
            // Sets a field found by name ignoring case, public or not. A missing field is silently
            // skipped, so a form may omit XSupport or XCallParams.
            FieldInfo finfo = type.GetField(fieldname, BindingFlags.IgnoreCase |
                                                  BindingFlags.Instance |
                                                  BindingFlags.Public |
                                                  BindingFlags.NonPublic
                                                  );
            if (finfo != null)
                finfo.SetValue(obj, value);
        }

        /// <summary>
        /// Ext is the address of the Handle address
        /// </summary>
        /// <param name="FormName"></param>
        /// <param name="Ext"></param>
        /// <returns></returns>
        internal int OpenForm(string FormName, int Ext)
        {
            unsafe
            {
                int result = 0;
                // Ext points to memory that holds the call parameters as null-terminated 8-bit
                // text on entry and receives the form's window handle on success. The text must
                // therefore be read here, before that write overwrites it.
                string callparams = new String((sbyte*)Ext);
                // FormName is "assembly path;type name", so "Forms.dll;MainForm" splits into two
                // parts. Fewer than two parts returns -3. The type name is matched ignoring case
                // and without its namespace, and the first match wins.
                string[] formpath = FormName.Split(';');
                if (formpath.Length >= 2)
                {
                    Assembly modf = Assembly.LoadFrom(formpath[0]);
                    if (modf != null)
                    {
                        Type formtype = null;
                        foreach (var type in modf.GetTypes())
                        {
                            if (type.Name.Equals(formpath[1], StringComparison.OrdinalIgnoreCase))
                            {
                                formtype = type;
                                break;
                            }
                        }
                        // A missing type, or one that does not derive from Form, returns -2. The
                        // result stays 0 on success.
                        if (formtype != null && formtype.IsSubclassOf(typeof(Form)))
                        {
                            Form mform = (Form)Activator.CreateInstance(formtype);
                            if (mform != null)
                            {
                                SetFieldValue(formtype, mform, "XSupport", this);
                                if (callparams != null)
                                    SetFieldValue(formtype, mform, "XCallParams", callparams);
                                // TopLevel false lets the form be parented into another window. It
                                // is then shown, its handle is written back through Ext, and it is
                                // tracked for ClearForm and ClearAll.
                                mform.TopLevel = false;
                                mform.CreateControl();
                                mform.Visible = true;
                                *(int*)Ext = mform.Handle.ToInt32();
                                AddControlForm(mform);
                            }
                        }
                        else
                            result = -2;
                    }
                    else
                        result = -2;
                }
                else
                    result = -3;
                return result;
            }
        }

        internal unsafe void WriteXmlData(int* Data, int* Ext)
        {
            // Ext[0] is the table count, Ext[1] is nonzero to include the schema, Ext[2] is the
            // output file name and Ext[3] an optional DataSet name, both as 8-bit null-terminated
            // text. Data holds one 32-bit value per table.
            var count = *Ext;
            Int64 dp = 0;
            string tsname = "";
            if (Ext[3] != 0)
                tsname = new string((sbyte*)Ext[3]);
            DataSet ds = new DataSet(tsname);
            for (var i = 0; i < count; i++)
            {
                ((int*)&dp)[1] = Data[i];
                XTable atable = new XTable(dp, false, enc);
                DataTable dt = atable.CreateDataTable(true);
                ds.Tables.Add(dt);
                // The file is rewritten after every table, so the last write holds all count
                // tables. With count 0 nothing is written.
                ds.WriteXml(
                    new string((sbyte*)Ext[2]),
                    ((Ext[1] != 0) ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema)
                    );
            }
        }

        internal unsafe void AccessRights(int* Data, int* Ext)
        {
            // Data is a UTF-16 job name, and the delegate's answer is written to *Ext. Without a
            // delegate, *Ext is left untouched.
            int framesecurity = 7;
            if (AccessDlg != null)
            {
                framesecurity = AccessDlg(new string((char*)Data));
                *Ext = framesecurity;
            }
        }

        internal unsafe int ExtDelegate(int* p)
        {
            // p[0] and p[1] carry the job name and the extra text, and p[2] receives the
            // delegate's reply. It returns 0 either way; with no delegate, nothing is written to
            // p[2].
            if (ExtDlg != null)
            {
                string jobname = XInterop.GetDelphiString(*p);
                string aextra = XInterop.GetDelphiString(*(p + 1));
                string result = ExtDlg(jobname, aextra);
                XInterop.SetDelphiString(*(p + 2), result);
            }
            return 0;
        }

        protected override void Dispose(bool disposing)
        {
            // Setting AccessDlg to null makes AccessRights skip the callback once the object is
            // disposed.
            AccessDlg = null;
            base.Dispose(disposing);
        }



        public static XSupport Login(string xconame, string username, string password, int Company, int Branch, DateTime logindate, int offline)
        {
            unsafe
            {
                // Same as the other Login, except the caller supplies the offline flag in the last
                // slot of the block.
                int dp = 17, ref2 = 0;
                int* dta = stackalloc int[8];
                double ld = logindate.ToOADate();
                fixed (char* s0 = username, s1 = password, s2 = xconame)
                {
                    *dta = (int)s0;
                    dta[1] = (int)s1;
                    dta[2] = Company;
                    dta[3] = Branch;
                    dta[4] = (int)&ld;
                    dta[5] = (int)s2;
                    dta[6] = XInterop.InitControlFunction(null);
                    dta[7] = offline;
                    XInterop.Invoke(0, XFunctions.XSupport_Login, (int)dta, (int)&dp, (int)&ref2);
                }
                XSupport res = FindPrg(dp);
                if (ref2 != 0)
                {
                    res.SetInfo(ref2);
                }
                if (res != null)
                    res.Destroy = 1;
                return res;
            }
        }

        #region xsupport
        public int Locale()
        {
            unsafe
            {
                int result = 0;
                // Locale through XGetText each call XSupport_Operations with their own code in the
                // last argument. Here code 0 returns one integer through result.
                Invoke(XFunctions.XSupport_Operations, 0, (int)&result, 0);
                return result;
            }
        }

        public void Warning(string message)
        {
            unsafe
            {
                fixed (char* s1 = message)
                {
                    Invoke(XFunctions.XSupport_Operations, (int)s1, 0, 1);
                }
            }
        }

        public void Exception(string message)
        {
            unsafe
            {
                fixed (char* s1 = message)
                {
                    // If the native call throws, only message is carried into the new exception.
                    try
                    {
                        Invoke(XFunctions.XSupport_Operations, (int)s1, 0, 2);
                    }
                    catch
                    {
                        // System.Exception is fully qualified because the method named Exception
                        // hides the type inside this class.
                        throw new System.Exception(message);
                    }
                }
            }
        }

        public int AskYesNoCancel(string caption, string message)
        {
            unsafe
            {
                int* prm = stackalloc int[2];
                int result = 0;
                fixed (char* s1 = caption, s2 = message)
                {
                    // The caption and message addresses go in a two-int block, and the answer code
                    // is written to result.
                    prm[0] = (int)s1;
                    prm[1] = (int)s2;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)&result, 3);
                }
                return result;
            }
        }

        public int AskYesNo(string caption, string message)
        {
            unsafe
            {
                int* prm = stackalloc int[2];
                int result = 0;
                fixed (char* s1 = caption, s2 = message)
                {
                    prm[0] = (int)s1;
                    prm[1] = (int)s2;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)&result, 4);
                }
                return result;
            }
        }

        public int InputQuery(string caption, string prompt, ref string value, int passmode)
        {
            unsafe
            {
                int* prm = stackalloc int[3];
                int* bu = stackalloc int[2];
                char* bp = stackalloc char[256 * 2];
                int result;
                // bu[0] carries the initial value's address in and the result code out. bu[1]
                // points to a 512-character buffer for the edited text, which replaces value. A
                // null value is pinned as a null address.
                bu[1] = (int)bp;
                fixed (char* c = caption, p = prompt, v = value)
                {
                    prm[0] = (int)c;
                    prm[1] = (int)p;
                    prm[2] = passmode;
                    bu[0] = (int)v;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)bu, 5);
                }
                value = new string(bp);
                result = *bu;
                return result;
            }
        }

        public void CloseApplication()
        {
            Invoke(XFunctions.XSupport_Operations, 0, 0, 6);
        }

        public string Dir(string name)
        {
            unsafe
            {
                // 64-character reply buffer, read up to its first null.
                char* buffer = stackalloc char[64];
                fixed (char* n = name)
                {
                    Invoke(XFunctions.XSupport_Operations, (int)n, (int)buffer, 7);
                }
                return new string(buffer);
            }
        }


        public void GetMessage(int listno, int errno, int type = -1)
        {
            unsafe
            {
                int* prm = stackalloc int[3];
                // listno, errno and type go in a three-int block; -1 is the default type.
                prm[0] = listno;
                prm[1] = errno;
                prm[2] = type;
                Invoke(XFunctions.XSupport_Operations, (int)prm, 0, 9);
            }
        }

        public string Spell(double Value)
        {
            unsafe
            {
                char* buffer = stackalloc char[64 * 2];
                // Value is sent by address as a double, and the reply fills up to 128 characters.
                Invoke(XFunctions.XSupport_Operations, (int)&Value, (int)buffer, 10);
                return new String(buffer);
            }
        }

        public int ConnectionStatus()
        {
            unsafe
            {
                int result = 0;
                Invoke(XFunctions.XSupport_Operations, 0, (int)&result, 11);
                return result;
            }
        }

        public bool UserValidate(string username, string password)
        {
            unsafe
            {
                int* prm = stackalloc int[2];
                int result = 0;
                fixed (char* u = username, p = password)
                {
                    prm[0] = (int)u;
                    prm[1] = (int)p;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)&result, 12);
                }
                // Only a reply of exactly 1 counts as valid; any other value gives false.
                return (result == 1);
            }
        }

        public bool PasswordValidate(String stringtovalidate, string password, bool ishash = true)
        {
            unsafe
            {
                int* prm = stackalloc int[3];
                int result = 0;
                fixed (char* p = stringtovalidate, d = password)
                {
                    prm[0] = (int)p;
                    prm[1] = (int)d;
                    // ishash is sent as 1 or 0 in the third slot.
                    prm[2] = ishash ? 1 : 0;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)&result, 13);
                }
                return (result == 1);
            }
        }

        public bool CheckModule(int module)
        {
            unsafe
            {
                int result = 0;
                // module is passed as the address of the parameter's own copy, and only a reply of
                // 1 gives true.
                Invoke(XFunctions.XSupport_Operations, (int)&module, (int)&result, 14);
                return (result == 1);
            }
        }

        public string PrintDocUrl(string objName, string form, string key, string Template)
        {
            unsafe
            {
                int* prm = stackalloc int[4];
                char* response = stackalloc char[512 * 2];
                fixed (char* a = objName, b = form, c = key, d = Template)
                {
                    prm[0] = (int)a;
                    prm[1] = (int)b;
                    prm[2] = (int)c;
                    prm[3] = (int)d;
                    // Four string addresses go in, and the reply is read from 1024 characters.
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)response, 15);
                }
                return new string(response);
            }
        }

        public string ResolveQuery(string sql)
        {
            unsafe
            {
                // Reply buffer of 2048 characters, read up to its first null.
                char* response = stackalloc char[1024 * 2];
                fixed (char* a = sql)
                {
                    Invoke(XFunctions.XSupport_Operations,
                                (int)a,
                                (int)response, 16);
                }
                return new string(response);
            }
        }

        public string Encrypt(string type, string value)
        {
            unsafe
            {
                int* prm = stackalloc int[2];
                // The reply is read from a 256-character buffer.
                char* response = stackalloc char[256];
                fixed (char* a = type, b = value)
                {
                    prm[0] = (int)a;
                    prm[1] = (int)b;
                    Invoke(XFunctions.XSupport_Operations,
                                (int)prm,
                                (int)response, 17);
                }
                return new string(response);
            }
        }

        public bool CheckAccess(string jobname)
        {
            unsafe
            {
                int result = 0;
                fixed (char* j = jobname)
                {
                    Invoke(XFunctions.XSupport_Operations, (int)j, (int)&result, 18);
                }
                // Access is granted only when the reply is exactly 1.
                return result == 1;
            }
        }

        public string InternalRS(string dm, string pcc, string pcn)
        {
            unsafe
            {
                // Three string addresses go in a block, and the reply is read from 1024
                // characters.
                char* response = stackalloc char[512 * 2];
                int* prm = stackalloc int[3];
                fixed (char* d = dm, c = pcc, n = pcn)
                {
                    prm[0] = (int)d;
                    prm[1] = (int)c;
                    prm[2] = (int)n;
                    Invoke(XFunctions.XSupport_Operations, (int)prm, (int)response, 19);
                }
                return new string(response);
            }
        }

        public string WebAgent(string cmd)
        {
            unsafe
            {
                char* response = stackalloc char[512 * 2];
                fixed (char* c = cmd)
                {
                    Invoke(XFunctions.XSupport_Operations, (int)c, (int)response, 20);
                }
                return new string(response);
            }
        }

        public string XGetText(string name)
        {
            unsafe
            {
                // The native side allocates the text and stores its address in result. The copy is
                // made before finally frees it with XInterop.FreeMem, which runs on every path. A
                // null reply gives an empty string.
                char* result = null;
                try
                {
                    fixed (char* n = name)
                    {
                        Invoke(XFunctions.XSupport_Operations, (int)n, (int)&result, 21);
                        return new string(result);
                    }
                }
                finally
                {
                    XInterop.FreeMem(result);
                }
            }
        }

        public int CreateEmbeddedForm(string command, Control control, ref XModule module)
        {
            unsafe
            {
                int mhandle = 0;
                int result;
                fixed (char* p = command)
                {
                    // The control's window handle is passed as parent; reading Handle creates it
                    // if needed.
                    result = Invoke(XFunctions.XSupport_CreateEmbeddedForm, (int)p, (int)control.Handle, (int)&mhandle);
                }
                // A positive module handle gets a wrapper added to XModules, so UnloadModule can
                // dispose it. Otherwise module keeps its incoming value.
                if (mhandle > 0)
                {
                    module = new XModule(mhandle, this, false);
                    XModules.Add(module);
                }
                return result;
            }
        }

        public int CreateEmbeddedForm(string command, Control control)
        {
            unsafe
            {
                fixed (char* p = command)
                {
                    // Sends 0 in the module slot, so no module handle comes back.
                    return Invoke(XFunctions.XSupport_CreateEmbeddedForm, (int)p, (int)control.Handle, 0);
                }
            }
        }

        public int DestroyEmbeddedForm(int handle)
        {
            // Returns the native result for destroying the embedded form. XModules is not updated
            // here.
            return Invoke(XFunctions.XSupport_DestroyEmbeddedForm, handle, 0, 0);
        }

        public object SQL(string sql, params object[] prm)
        {
            unsafe
            {
                object resp = null;
                sbyte* resvariant = stackalloc sbyte[16];
                sbyte* bufvariant = stackalloc sbyte[16];
                fixed (char* p = sql)
                {
                    // Same VARIANT handling as CallX: the parameters are packed into one VARIANT,
                    // the reply is converted to a managed object, and both are cleared in finally.
                    try
                    {
                        Invoke(XFunctions.XSupport_GetSQLResults,
                                    (int)p,
                                    XInterop.VarParams(bufvariant, prm),
                                    XInterop.VarInit(resvariant));
                        resp = Marshal.GetObjectForNativeVariant((IntPtr)resvariant);
                    }
                    finally
                    {
                        XInterop.VariantClear(resvariant);
                        XInterop.VariantClear(bufvariant);
                    }
                }
                return resp;
            }
        }

        public string CallWebService(string url, string request, out string contenttype)
        {
            unsafe
            {
                char* s1 = null;
                string result;
                fixed (char* s0 = request, su = url)
                {
                    // Like the one-argument CallWebService, but sends the URL first and uses the
                    // extended entry. The content type is copied and released the same way.
                    result = XInterop.StrResultCall(this.handle, XFunctions.XSupport_CallWebServiceExt,
                        new int[] { (int)su, (int)s0, (int)&s1 });
                }
                contenttype = XInterop.GetAndReleaseString(s1);
                return result;
            }
        }

        public string GetAgentInfo()
        {
            // Sends three zero parameters and returns the text reply.
            return XInterop.StrResultCall(this.handle, XFunctions.XSupport_GetAgentInfo,
                new int[] { 0, 0 , 0 });
        }


        #endregion
    }
}
