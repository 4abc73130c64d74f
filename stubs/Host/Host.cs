// Stand-in for the Lanrivo ERP host (a plain stand-in, not the ERP): it loads Lanrivo.dll the way the ERP does,
// drives it with ModuleMessages through NetControlFunc and answers its XFunctions calls over plain in-memory
// state and one SQLite database. Every answer is computed from the call's arguments or from earlier calls.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Lanrivo;
using Lanrivo.Interop;

namespace LanrivoHost
{
    /// <summary>An error the host answers with: the code goes back to Lanrivo.dll, the message is kept for GetLastError</summary>
    public class HostError : Exception
    {
        public readonly int Code;
        public HostError(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>A program (connection) of the host: its handle and its XConn block</summary>
    public class HostPrg
    {
        public int Handle;
        public IntPtr Conn;
        public string User;
    }

    /// <summary>A host-side string that Lanrivo.dll reads and writes through MemoryOps 10/11</summary>
    public class DelphiStr
    {
        public string Value = "";
        public IntPtr Buf;
    }

    public unsafe partial class Host
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int SoInvoke(int prm0, int prm1, int prm2, int prm3, int prm4);

        [DllImport("XDll.dll")]
        static extern void XSetInvoke(IntPtr invoke);
        [DllImport("XDll.dll")]
        static extern int VariantClear(IntPtr v);
        [DllImport("XDll.dll")]
        static extern IntPtr XInitFromNet(int winhandle);
        [DllImport("XDll.dll")]
        static extern int XCall4(int fn, int a, int b, int c, int d);
        [DllImport("XDll.dll")]
        internal static extern int XCall3(int fn, int a, int b, int c);

        readonly SoInvoke invoke;
        public readonly IntPtr InvokePtr;
        int net;
        string lastError = "";
        readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        int nextHandle = 1000;

        /// <summary>Code page of the connection block; ANSI text in both directions uses it</summary>
        public int CodePage = 1252;
        public Encoding Enc = Encoding.GetEncoding(1252);
        /// <summary>What dialogs answer</summary>
        public int Answer;
        public string AnswerText = "";
        /// <summary>What the host showed the user: warnings, messages, commands</summary>
        public readonly List<string> Shown = new List<string>();
        public string Warning = "";

        public Host(string database)
        {
            invoke = Dispatch;
            XSetInvoke(Marshal.GetFunctionPointerForDelegate(invoke));
            InvokePtr = XInitFromNet(0);
            OpenDatabase(database);
        }

        public int Add(object o)
        {
            objects[++nextHandle] = o;
            return nextHandle;
        }

        public T Get<T>(int handle) where T : class
        {
            object o;
            objects.TryGetValue(handle, out o);
            return o as T;
        }

        // ---- Lanrivo.dll's side: NetControlFunc ----

        void Bind(int netControl)
        {
            net = netControl;
        }

        /// <summary>Sends a ModuleMessage; a refusal (-1) raises the library's own exception text</summary>
        public int Send(int prg, int msg, int data, int ext)
        {
            int r = XCall4(net, prg, msg, data, ext);
            if (r == -1)
                throw new HostError(-1, GetException());
            return r;
        }

        /// <summary>GetException: the text of the library's last exception, handed over once</summary>
        public string GetException()
        {
            sbyte* buf = stackalloc sbyte[512];
            XCall4(net, 0, 5, (int)buf, 0);
            return Str(buf);
        }

        public void LoadAssembly(HostPrg prg, string path)
        {
            IntPtr asm = AllocA(path, Enc);
            try { Send(prg.Handle, 2, asm.ToInt32(), 0); }
            finally { Marshal.FreeHGlobal(asm); }
        }

        /// <summary>OpenForm "ASSEMBLY;Type" with call params: the handle of the embedded form, or the library's error code</summary>
        public int OpenForm(HostPrg prg, string form, string callparams)
        {
            IntPtr name = AllocA(form, Enc), prms = AllocA(callparams, Enc);
            try
            {
                int r = Send(prg.Handle, 6, name.ToInt32(), prms.ToInt32());
                return r != 0 ? r : *(int*)prms;
            }
            finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(prms); }
        }

        public void CloseHandle(HostPrg prg, int handle)
        {
            Send(prg.Handle, 7, handle, 0);
        }

        public string DelphiValue(int handle)
        {
            return Get<DelphiStr>(handle).Value;
        }

        int DelphiStr(string s)
        {
            return Add(new DelphiStr { Value = s });
        }

        /// <summary>CallFunction: Type.Method(XSupport, string) of an assembly, through the host's Delphi strings</summary>
        public string CallFunction(HostPrg prg, string assembly, string function, string prm)
        {
            int* p = stackalloc int[4];
            p[0] = DelphiStr(assembly);
            p[1] = DelphiStr(function);
            p[2] = DelphiStr(prm);
            p[3] = DelphiStr("");
            Send(prg.Handle, 20, (int)p, 0);
            return DelphiValue(p[3]);
        }

        public void WriteXml(HostPrg prg, string file, string dataset, bool schema, params MemTable[] tables)
        {
            int* data = stackalloc int[tables.Length];
            for (int i = 0; i < tables.Length; i++)
                data[i] = AddTable(tables[i]);
            IntPtr f = AllocA(file, Enc), ds = AllocA(dataset, Enc);
            int* x = stackalloc int[4];
            x[0] = tables.Length;
            x[1] = schema ? 1 : 0;
            x[2] = f.ToInt32();
            x[3] = ds.ToInt32();
            try { Send(prg.Handle, 8, (int)data, (int)x); }
            finally { Marshal.FreeHGlobal(f); Marshal.FreeHGlobal(ds); }
        }

        /// <summary>AccessRights: what the program's AccessDlg answers for the object, -1 when it has none</summary>
        public int AccessRights(HostPrg prg, string objname)
        {
            int rights = -1;
            fixed (char* o = objname)
                Send(prg.Handle, 21, (int)o, (int)&rights);
            return rights;
        }

        public string ExtCommand(HostPrg prg, string job, string data)
        {
            int* e = stackalloc int[3];
            e[0] = DelphiStr(job);
            e[1] = DelphiStr(data);
            e[2] = DelphiStr("");
            Send(prg.Handle, 22, (int)e, 0);
            return DelphiValue(e[2]);
        }

        /// <summary>Opens a program as the ERP does: InitControlFunction, then OpenPrg with the invoke
        /// pointer and the XConn block</summary>
        public HostPrg OpenPrg(string user, int company, int branch, DateTime logindate, bool admin)
        {
            Bind(XInterop.InitControlFunction(null));
            HostPrg prg = NewPrg(user, company, branch, logindate, admin);
            Send(prg.Handle, 0, InvokePtr.ToInt32(), prg.Conn.ToInt32());
            return prg;
        }

        public HostPrg NewPrg(string user, int company, int branch, DateTime logindate, bool admin)
        {
            var prg = new HostPrg { User = user, Conn = Marshal.AllocHGlobal(sizeof(XConn)) };
            XConn* c = (XConn*)prg.Conn;
            *c = new XConn();
            var start = new DateTime(logindate.Year, 1, 1);
            var period = new DateTime(logindate.Year, logindate.Month, 1);
            c->FLoginTime = DateTime.Now.ToOADate();
            c->FLoginDate = logindate.Date.ToOADate();
            c->FStartPeriodDate = period.ToOADate();
            c->FEndPeriodDate = period.AddMonths(1).AddDays(-1).ToOADate();
            c->FStartFyeDate = start.ToOADate();
            c->FEndFyeDate = start.AddYears(1).AddDays(-1).ToOADate();
            c->FUserId = UserId(user);
            c->FCompanyId = company;
            c->FBranchId = branch;
            c->FYearId = logindate.Year;
            c->FPeriodId = logindate.Month;
            c->FAdministrator = (sbyte)(admin ? 1 : 0);
            c->FCodePage = CodePage;
            byte[] name = Enc.GetBytes(user);
            int len = Math.Min(name.Length, 31);
            c->FUserName[0] = (sbyte)len;
            for (int i = 0; i < len; i++)
                c->FUserName[i + 1] = (sbyte)name[i];
            prg.Handle = Add(prg);
            return prg;
        }

        public void ClosePrg(HostPrg prg)
        {
            Send(prg.Handle, 1, 0, 0);
            objects.Remove(prg.Handle);
        }

        // ---- strings, memory and variants ----

        public static string W(int p)
        {
            return p == 0 ? null : new string((char*)p);
        }

        public string A(int p)
        {
            return p == 0 ? null : Str((sbyte*)p);
        }

        string Str(sbyte* p)
        {
            int n = 0;
            while (p[n] != 0) n++;
            return new string(p, 0, n, Enc);
        }

        /// <summary>Writes wide text with its terminator into a buffer of max chars</summary>
        public static void PutW(int buf, string s, int max)
        {
            s = s ?? "";
            int n = Math.Min(s.Length, max - 1);
            char* d = (char*)buf;
            for (int i = 0; i < n; i++) d[i] = s[i];
            d[n] = '\0';
        }

        /// <summary>Writes ANSI text in the connection's code page into a buffer of max bytes</summary>
        public void PutA(int buf, string s, int max)
        {
            byte[] b = Enc.GetBytes(s ?? "");
            int n = Math.Min(b.Length, max - 1);
            Marshal.Copy(b, 0, new IntPtr(buf), n);
            ((byte*)buf)[n] = 0;
        }

        /// <summary>A wide string allocated with the host's allocator (MemoryOps); the library frees it</summary>
        public static int AllocW(string s)
        {
            IntPtr p = Marshal.AllocHGlobal((s.Length + 1) * 2);
            PutW(p.ToInt32(), s, s.Length + 1);
            return p.ToInt32();
        }

        public static IntPtr AllocA(string s, Encoding enc)
        {
            byte[] b = enc.GetBytes(s + "\0");
            IntPtr p = Marshal.AllocHGlobal(Math.Max(b.Length, 4)); // OpenForm writes a handle over its call params
            Marshal.Copy(b, 0, p, b.Length);
            return p;
        }

        public static object ReadVar(int v)
        {
            return v == 0 ? null : Marshal.GetObjectForNativeVariant(new IntPtr(v));
        }

        /// <summary>The parameters of XInterop.VarParams: none, one value, or an array of them</summary>
        public static object[] Args(int v)
        {
            object o = ReadVar(v);
            if (o == null || o is DBNull) return new object[0];
            return o as object[] ?? new object[] { o };
        }

        public static void WriteVar(int v, object value)
        {
            VariantClear(new IntPtr(v));
            Marshal.GetNativeVariantForObject(value, new IntPtr(v));
        }

        int MemoryOps(int prm0, int op, int prm3, int prm4)
        {
            switch (op)
            {
                case 0:
                    if (prm0 != 0) Marshal.FreeHGlobal(new IntPtr(prm0));
                    return 0;
                case 1:
                    *(int*)prm0 = Marshal.AllocHGlobal(prm3).ToInt32();
                    return 0;
                case 10:
                    var ds = Get<DelphiStr>(prm0);
                    if (ds == null) throw new HostError(-2, "Unknown string " + prm0);
                    if (ds.Buf != IntPtr.Zero) Marshal.FreeHGlobal(ds.Buf);
                    ds.Buf = new IntPtr(AllocW(ds.Value));
                    *(int*)prm3 = ds.Buf.ToInt32();
                    *(int*)prm4 = ds.Value.Length;
                    return 0;
                case 11:
                    var dt = Get<DelphiStr>(prm0);
                    if (dt == null) throw new HostError(-2, "Unknown string " + prm0);
                    dt.Value = prm3 == 0 ? "" : new string((char*)prm3, 0, prm4);
                    return 0;
            }
            throw new HostError(-1, "Unknown memory operation " + op);
        }

        // ---- the invoke function Lanrivo.dll calls ----

        int Dispatch(int prm0, int prm1, int prm2, int prm3, int prm4)
        {
            if (prm1 == (int)XFunctions.GetLastError)
            {
                PutW(prm2, lastError, 512);
                return 0;
            }
            try
            {
                return Call(prm0, (XFunctions)prm1, prm2, prm3, prm4);
            }
            catch (HostError e)
            {
                lastError = e.Message;
                return e.Code;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return -1;
            }
        }

        int Call(int prm0, XFunctions f, int prm2, int prm3, int prm4)
        {
            switch (f)
            {
                case XFunctions.MemoryOps:
                    return MemoryOps(prm0, prm2, prm3, prm4);
                case XFunctions.GetWarning:
                    PutW(prm2, Warning, 513);
                    return 0;
            }
            if ((int)f >= 31 && (int)f <= 61)
                return TableCall(Table(prm0), f, prm2, prm3, prm4);
            if ((int)f <= 26 || f == XFunctions.XSupport_CallPublished && Get<HostModule>(prm0) != null)
                return ModuleCall(Module(prm0), f, prm2, prm3, prm4);
            return SupportCall(prm0, f, prm2, prm3, prm4);
        }
    }
}
