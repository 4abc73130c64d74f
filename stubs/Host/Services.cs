// Host stand-in: the ERP services Lanrivo.dll asks for through XSupport, and the engine's login.
// Services with no data behind them here (reports, menus, web calls, print links) answer a text built from
// their arguments; dialogs answer what the host was told to answer; CheckModule (a licence question) answers no,
// and a serial number (a licence key) given to GetSupport is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Lanrivo;
using Lanrivo.Interop;

namespace LanrivoHost
{
    public unsafe partial class Host
    {
        /// <summary>
        /// Dispatches each XSupport function number from SupportCall to a case that reads its
        /// arguments as pointers into native memory, answers from SQLite tables such as USERS,
        /// TEXTS, RESOURCES and ACCESS, and writes results back through those pointers.
        /// XSupport_Operations goes on to SupportOperation, which switches on a second operation
        /// number. Memory tables and stock objects are cached by name, ignoring case, so a repeated
        /// name gets the same object. Embedded form handles stay in EmbeddedForms until they are
        /// destroyed.
        /// </summary>
        readonly Dictionary<string, MemTable> memoryTables = new Dictionary<string, MemTable>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, HostModule> stockObjects = new Dictionary<string, HostModule>(StringComparer.OrdinalIgnoreCase);
        public readonly List<int> EmbeddedForms = new List<int>();
        public bool Closed;

        HostPrg Prg(int handle)
        {
            var p = Get<HostPrg>(handle);
            if (p == null) throw new HostError(-1, "Unknown program " + handle);
            return p;
        }

        string Scalar(string sql, params object[] prms)
        {
            var t = Query(sql, prms);
            return t.Rows.Count == 0 ? null : Text(t.Rows[0][0]);
        }

        public int UserId(string name)
        {
            return Convert.ToInt32(Scalar("SELECT ID FROM USERS WHERE NAME = @p1", name) ?? "0");
        }

        string XText(string list, int no)
        {
            return Scalar("SELECT TEXT FROM TEXTS WHERE LIST = @p1 AND NO = @p2", list, no) ?? list + " #" + no;
        }

        public static string Hash(string type, string value)
        {
            HashAlgorithm h;
            switch (type.ToUpperInvariant())
            {
                case "MD5": h = MD5.Create(); break;
                case "SHA1": h = SHA1.Create(); break;
                case "SHA256": h = SHA256.Create(); break;
                default: throw new HostError(-1, "Unknown encryption " + type);
            }
            return string.Concat(h.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(b => b.ToString("X2")));
        }

        bool IsAdmin(string user)
        {
            return Scalar("SELECT ADMIN FROM USERS WHERE NAME = @p1", user) == "1";
        }

        bool ValidUser(string user, string password)
        {
            return Scalar("SELECT count(*) FROM USERS WHERE NAME = @p1 AND PASSWORD = @p2", user, Hash("SHA1", password)) == "1";
        }

        int StrResult(int dest, string s)
        {
            *(int*)dest = AllocW(s);
            return 0;
        }

        static readonly string[] Ones = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
            "eleven", "twelve", "thirteen", "fourteen", "fifteen", "sixteen", "seventeen", "eighteen", "nineteen" };
        static readonly string[] Tens = { "", "", "twenty", "thirty", "forty", "fifty", "sixty", "seventy", "eighty", "ninety" };

        public static string Spell(long n)
        {
            if (n < 20) return Ones[n];
            if (n < 100) return Tens[n / 10] + (n % 10 > 0 ? "-" + Ones[n % 10] : "");
            if (n < 1000) return Ones[n / 100] + " hundred" + (n % 100 > 0 ? " " + Spell(n % 100) : "");
            foreach (var s in new[] { new { d = 1000000000L, w = " billion" }, new { d = 1000000L, w = " million" }, new { d = 1000L, w = " thousand" } })
                if (n >= s.d) return Spell(n / s.d) + s.w + (n % s.d > 0 ? " " + Spell(n % s.d) : "");
            return "";
        }

        HostPrg Login(int* dta)
        {
            string user = W(dta[0]);
            if (!ValidUser(user, W(dta[1]))) throw new HostError(-1, "Login failed for user " + user);
            Bind(dta[6]);
            return NewPrg(user, dta[2], dta[3], DateTime.FromOADate(*(double*)dta[4]), IsAdmin(user));
        }

        /// <summary>GetSupport: a connection described by an .xco file (USER=, COMPANY=, BRANCH= lines)</summary>
        HostPrg Support(string xco)
        {
            if (!File.Exists(xco)) throw new HostError(-1, "Cannot open " + xco);
            var kv = File.ReadAllLines(xco).Select(l => l.Split('=')).Where(a => a.Length == 2)
                .ToDictionary(a => a[0].Trim().ToUpperInvariant(), a => a[1].Trim());
            string user = kv.ContainsKey("USER") ? kv["USER"] : "";
            if (UserId(user) == 0) throw new HostError(-1, "Unknown user " + user);
            return NewPrg(user, int.Parse(kv["COMPANY"]), kv.ContainsKey("BRANCH") ? int.Parse(kv["BRANCH"]) : 0, DateTime.Today, IsAdmin(user));
        }

        int SupportCall(int prm0, XFunctions f, int prm2, int prm3, int prm4)
        {
            int* p = (int*)prm2;
            switch (f)
            {
                case XFunctions.XSupport_ExecuteSQL:
                    try { Exec(W(prm2), Args(prm3)); *(int*)prm4 = 0; }
                    catch (Mono.Data.Sqlite.SqliteException e) { *(int*)prm4 = (int)e.ErrorCode; }
                    return 0;
                case XFunctions.XSupport_GetSQLDataset:
                    if (prm3 == 1)
                    {
                        var sets = W(prm2).Split(';').Where(s => s.Trim() != "").ToList();
                        ((long*)prm4)[0] = sets.Count;
                        for (int i = 0; i < sets.Count; i++) PutTable((int)((long*)prm4 + i + 1), Query(sets[i]));
                    }
                    else
                        PutTable(prm4, Query(W(prm2), Args(prm3)));
                    return 0;
                case XFunctions.XSupport_FreeObject:
                    var o = Get<object>(prm0);
                    var t = o as MemTable;
                    if (t != null && t.Raw != IntPtr.Zero) Marshal.FreeHGlobal(t.Raw);
                    if (o is HostPrg) Marshal.FreeHGlobal(((HostPrg)o).Conn);
                    return objects.Remove(prm0) ? 0 : -1;
                case XFunctions.XSupport_GetMemoryTable:
                    MemTable mt;
                    string name = W(prm2);
                    bool indb = !memoryTables.TryGetValue(name, out mt) && DbTable(name);
                    if (mt == null && (indb || prm3 != 0))
                    {
                        mt = memoryTables[name] = indb ? Query("SELECT * FROM " + name) : new MemTable();
                        mt.Name = name;
                    }
                    if (mt == null) *(long*)prm4 = 0; else PutTable(prm4, mt);
                    return 0;
                case XFunctions.XSupport_GetYearPeriod:
                    XConn* c = (XConn*)Prg(prm0).Conn;
                    double d = *(double*)prm2;
                    bool inside = d >= c->FStartFyeDate && d < c->FEndFyeDate + 1;
                    *(int*)prm3 = inside ? c->FYearId : 0;
                    *(int*)prm4 = inside ? DateTime.FromOADate(d).Month : 0;
                    return 0;
                case XFunctions.XSupport_GetResource:
                    string data = Scalar("SELECT DATA FROM RESOURCES WHERE RESTYPE = @p1 AND NAME = @p2", prm2, W(prm3));
                    if (data == null) throw new HostError(-1, "No resource " + (XResType)prm2 + " " + W(prm3));
                    *(int*)prm4 = AllocW(data);
                    return 0;
                case XFunctions.XSupport_XError:
                    throw new HostError(-1, XText(prm2.ToString(), prm3));
                case XFunctions.XSupport_XQuestion:
                    Shown.Add(XText(p[0].ToString(), p[1]));
                    *(int*)prm3 = Answer;
                    return 0;
                case XFunctions.XSupport_GetStockObj:
                    HostModule so;
                    string sname = W(prm2);
                    if (!stockObjects.TryGetValue(sname, out so) && prm3 != 0)
                        stockObjects[sname] = so = NewModule(Prg(prm0), sname);
                    *(int*)prm4 = so == null ? 0 : so.Handle;
                    return 0;
                case XFunctions.XSupport_CallPublished:
                    object[] xa = Args(prm2);
                    WriteVar(prm3, "CallX(" + string.Join(",", xa.Select(Text)) + ")");
                    return 0;
                case XFunctions.XSupport_CreateModule:
                    *(int*)prm3 = NewModule(Prg(prm0), W(prm2)).Handle;
                    return 0;
                case XFunctions.XSupport_Login:
                    var lp = Login(p);
                    *(int*)prm3 = lp.Handle;
                    *(int*)prm4 = lp.Conn.ToInt32();
                    return 0;
                case XFunctions.XSupport_ExecS1Command:
                    string cmd = W(prm2);
                    Shown.Add("command " + cmd + (prm3 != 0 ? " in " + Control.FromHandle(new IntPtr(prm3)).Name : ""));
                    *(int*)prm4 = DbTable(cmd.Split(' ', '[')[0]) ? 1 : 0;
                    return 0;
                case XFunctions.XSupport_GetSupport:
                    if (p[0] != 0) throw new HostError(-1, "Serial number refused");
                    var sp = Support(W(p[1]));
                    *(int*)prm3 = sp.Handle;
                    *(int*)prm4 = sp.Conn.ToInt32();
                    return 0;
                case XFunctions.XSupport_ExecReport:
                    PutA(prm3, string.Format("report {0}/{1} as {3} ({2})", W(p[0]), W(p[1]), W(p[2]), W(p[3])), 256);
                    return 0;
                case XFunctions.XSupport_SetLoginDate:
                    XConn* lc = (XConn*)Prg(prm0).Conn;
                    lc->FLoginDate = *(double*)prm2;
                    if (prm3 != 0) lc->FPeriodId = DateTime.FromOADate(*(double*)prm2).Month;
                    return 0;
                case XFunctions.XSupport_GetReportDlg:
                    PutW(prm3, "dialog of report " + W(p[0]) + "/" + W(p[1]), 32 * 1024);
                    return 0;
                case XFunctions.XSupport_GetUserMenu:
                    return StrResult(prm3, string.Format("menu of user {0}, application {1}, mode {2}", p[0], p[1], p[2]));
                case XFunctions.XSupport_GetEditorData:
                    return StrResult(prm3, "editor " + W(p[0]) + ": " + W(p[1]));
                case XFunctions.XSupport_XString:
                    PutW(prm4, XText(W(prm2), prm3), 512);
                    return 0;
                case XFunctions.XSupport_WebRequest:
                    *(int*)p[3] = AllocW(W(p[0]) + "+" + W(p[1]));
                    return StrResult(prm3, W(p[1]) + "(" + W(p[2]) + ")");
                case XFunctions.XSupport_CallWebService:
                case XFunctions.XSupport_CallWebServiceExt:
                    int at = f == XFunctions.XSupport_CallWebService ? 0 : 1;
                    string request = W(p[at]);
                    *(int*)p[at + 1] = AllocW(request.TrimStart().StartsWith("{") ? "application/json" : "text/plain");
                    return StrResult(prm3, (at == 1 ? W(p[0]) + " <- " : "") + request);
                case XFunctions.XSupport_Operations:
                    return SupportOperation(Prg(prm0), prm2, prm3, prm4);
                case XFunctions.XSupport_CreateEmbeddedForm:
                    var em = NewModule(Prg(prm0), W(prm2));
                    Control.FromHandle(new IntPtr(prm3)).Controls.Add(new Panel { Name = em.Name });
                    if (prm4 != 0) *(int*)prm4 = em.Handle;
                    EmbeddedForms.Add(em.Handle);
                    return em.Handle;
                case XFunctions.XSupport_DestroyEmbeddedForm:
                    if (!EmbeddedForms.Remove(prm2)) throw new HostError(-1, "No embedded form " + prm2);
                    objects.Remove(prm2);
                    return 0;
                case XFunctions.HostHandle:
                    var hp = Panels.Values.FirstOrDefault(x => x.Handle.ToInt32() == prm2);
                    if (hp == null) throw new HostError(-1, "No panel " + prm2);
                    HostedWindows[prm0] = hp;
                    return 0;
                case XFunctions.XSupport_GetSQLResults:
                    var res = Query(W(prm2), Args(prm3));
                    WriteVar(prm4, res.Rows.Count == 0 ? null : res.Fields.Count == 1 ? res.Rows[0][0] : res.Rows[0]);
                    return 0;
                case XFunctions.XSupport_GetAgentInfo:
                    var ap = Prg(prm0);
                    return StrResult(prm3, string.Format("agent of {0}, company {1}", ap.User, ((XConn*)ap.Conn)->FCompanyId));
                case XFunctions.CompareEncoded:
                    string a = W(prm0), b = W(prm2);
                    *(int*)prm3 = a == Hash("SHA1", b) || Hash("SHA1", a) == b ? 1 : 0;
                    return 0;
                case XFunctions.AnalyzeStringList:
                    var sl = Get<StrList>(prm0);
                    *(int*)prm2 = sl.Items.Count;
                    *(int*)prm3 = sl.Items.Select(s => Enc.GetByteCount(s)).DefaultIfEmpty(0).Max();
                    return 0;
                case XFunctions.GetListItem:
                    var li = Get<StrList>(prm0);
                    PutA(prm3, li.Items[prm2], Enc.GetByteCount(li.Items[prm2]) + 1);
                    return 0;
                case (XFunctions)125:
                    PutW(*(int*)prm3, string.Format("{0}:{1}:{2}:{3}", prm0, p[0], p[1], string.Join(",", Args(p[2]).Select(Text))), 256);
                    return 0;
                case (XFunctions)126:
                    *(int*)prm2 = prm0;
                    return 0;
                case (XFunctions)127:
                    PutA(prm2, ("Hello World " + string.Join(",", Args(prm3).Select(Text))).Trim(), 256);
                    return 0;
            }
            throw new HostError(-1, "Function " + (int)f + " not supported");
        }

        int SupportOperation(HostPrg prg, int prm2, int prm3, int op)
        {
            int* p = (int*)prm2;
            XConn* c = (XConn*)prg.Conn;
            switch (op)
            {
                case 0: *(int*)prm3 = CultureInfo.CurrentCulture.LCID; break;
                case 1: Warning = W(prm2); Shown.Add("warning " + Warning); break;
                case 2: Shown.Add("exception " + W(prm2)); throw new HostError(-1, W(prm2));
                case 3:
                case 4:
                    Shown.Add(W(p[0]) + ": " + W(p[1]));
                    *(int*)prm3 = Answer;
                    break;
                case 5:
                    Shown.Add(W(p[0]) + ": " + W(p[1]) + " [" + W(((int*)prm3)[0]) + "]");
                    PutW(((int*)prm3)[1], AnswerText, 512);
                    *(int*)prm3 = Answer;
                    break;
                case 6: Closed = true; break;
                case 7:
                    string dir;
                    switch (W(prm2).ToUpperInvariant())
                    {
                        case "DATA": dir = Path.GetDirectoryName(Path.GetFullPath(db.DataSource ?? ".")); break;
                        case "TEMP": dir = Path.GetTempPath(); break;
                        case "APP": dir = Path.GetDirectoryName(typeof(Host).Assembly.Location); break;
                        default: throw new HostError(-1, "Unknown folder " + W(prm2));
                    }
                    PutW(prm3, dir, 64);
                    break;
                case 9: Shown.Add(XText(p[0].ToString(), p[1])); break;
                case 10:
                    double v = *(double*)prm2;
                    long whole = (long)Math.Truncate(Math.Abs(v));
                    int cents = (int)Math.Round((Math.Abs(v) - whole) * 100);
                    PutW(prm3, (v < 0 ? "minus " : "") + Spell(whole) + (cents > 0 ? " and " + Spell(cents) + " cents" : ""), 128);
                    break;
                case 11: *(int*)prm3 = db.State == System.Data.ConnectionState.Open ? 1 : 0; break;
                case 12: *(int*)prm3 = ValidUser(W(p[0]), W(p[1])) ? 1 : 0; break;
                case 13: *(int*)prm3 = (p[2] != 0 ? Hash("SHA1", W(p[1])) : W(p[1])) == W(p[0]) ? 1 : 0; break;
                case 14: *(int*)prm3 = 0; break;
                case 15:
                    PutW(prm3, string.Format("print://{0}/{1}?key={2}&template={3}", W(p[0]), W(p[1]), W(p[2]), W(p[3])), 512);
                    break;
                case 16:
                    PutW(prm3, W(prm2).Replace(":X.SYS.COMPANY", c->FCompanyId.ToString()).Replace(":X.SYS.BRANCH", c->FBranchId.ToString())
                        .Replace(":X.SYS.USER", c->FUserId.ToString()).Replace(":X.SYS.FISCPRD", c->FYearId.ToString()), 1024);
                    break;
                case 17: PutW(prm3, Hash(W(p[0]), W(p[1])), 256); break;
                case 18:
                    *(int*)prm3 = c->FAdministrator != 0 || Scalar("SELECT count(*) FROM ACCESS WHERE USERID = @p1 AND JOB = @p2", c->FUserId, W(prm2)) != "0" ? 1 : 0;
                    break;
                case 19: PutW(prm3, string.Format("rs {0}/{1}/{2}", W(p[0]), W(p[1]), W(p[2])), 1024); break;
                case 20: PutW(prm3, "agent " + W(prm2), 1024); break;
                case 21: *(int*)prm3 = AllocW(XText(W(prm2), 0)); break;
                default: throw new HostError(-1, "Unknown operation " + op);
            }
            return 0;
        }
    }
}
