// Host stand-in: the ERP's objects (modules). Their tables are read from the database table of the same name;
// insert, locate, post, delete, cancel and batch send Lanrivo.dll the module messages before and after.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Lanrivo;
using Lanrivo.Interop;

namespace LanrivoHost
{
    public class HostModule
    {
        public int Handle;
        public string Name, ListName = "", FormName = "";
        public HostPrg Prg;
        public ModuleState State;
        public MemTable Main;
        public Dictionary<string, MemTable> Tables = new Dictionary<string, MemTable>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Editors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> Colors = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<string> Params = new List<string>(), SubForms = new List<string>(), Resolved = new List<string>();
        public Dictionary<int, string> Events = new Dictionary<int, string>();
        public int Callback;
        public HostModule Parent;
        public string Focused, DocPrint;
        public bool FormClosed;
    }

    /// <summary>The module messages the ERP sends about an object (ModuleMessage of Lanrivo.dll)</summary>
    public enum Msg { BeforePost = 10, BeforeDelete, AfterPost, AfterDelete, AfterLocate, AfterCancel, AfterInsert, BatchExec, ExecCommand, LoadForm }

    /// <summary>A string list the host hands out (AnalyzeStringList, GetListItem)</summary>
    public class StrList
    {
        public List<string> Items;
    }

    public unsafe partial class Host
    {
        /// <summary>The record Copy took, for Paste</summary>
        public object[] Clipboard;
        public readonly Dictionary<string, Panel> Panels = new Dictionary<string, Panel>();
        /// <summary>The windows HostHandle placed in a panel, by window handle</summary>
        public readonly Dictionary<int, Panel> HostedWindows = new Dictionary<int, Panel>();

        bool DbTable(string name)
        {
            using (var cmd = Command("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@p1 COLLATE NOCASE", new object[] { name }))
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>Creates an object "NAME[LIST=..,FORM=..]"; -4 when no such object exists</summary>
        public HostModule NewModule(HostPrg prg, string name)
        {
            var m = new HostModule { Prg = prg, Name = name };
            var opts = Regex.Match(name, @"^(\w+)\[(.*)\]$");
            if (opts.Success)
            {
                m.Name = opts.Groups[1].Value;
                foreach (var o in opts.Groups[2].Value.Split(','))
                {
                    var kv = o.Split('=');
                    if (kv[0].Trim().Equals("LIST", StringComparison.OrdinalIgnoreCase)) m.ListName = kv[1].Trim();
                    if (kv[0].Trim().Equals("FORM", StringComparison.OrdinalIgnoreCase)) m.FormName = kv[1].Trim();
                }
            }
            if (!DbTable(m.Name)) throw new HostError(-4, "Cannot create object " + name);
            m.Main = Query("SELECT * FROM " + m.Name + " WHERE 0");
            m.Main.Name = m.Name;
            m.Tables[m.Name] = m.Main;
            m.Handle = Add(m);
            return m;
        }

        HostModule Module(int handle)
        {
            var m = Get<HostModule>(handle);
            if (m == null) throw new HostError(-1, "Unknown object " + handle);
            return m;
        }

        /// <summary>The ERP loads an object: LoadModule tells Lanrivo.dll, which attaches its custom code</summary>
        public int LoadModule(HostModule m, string codes, bool force)
        {
            IntPtr n = AllocA(m.Name, Enc), c = codes == null ? IntPtr.Zero : AllocA(codes, Enc);
            int* p = stackalloc int[3];
            p[0] = n.ToInt32();
            p[1] = c.ToInt32();
            p[2] = force ? 1 : 0;
            try { return Send(m.Prg.Handle, 3, (int)p, m.Handle); }
            finally { Marshal.FreeHGlobal(n); Marshal.FreeHGlobal(c); }
        }

        public void UnloadModule(HostModule m)
        {
            Send(m.Prg.Handle, 4, m.Handle, 0);
        }

        public int Message(HostModule m, Msg msg, int ext = 0)
        {
            return Send(m.Prg.Handle, (int)msg, m.Handle, ext);
        }

        MemTable ModuleTable(HostModule m, string name)
        {
            MemTable t;
            if (m.Tables.TryGetValue(name, out t)) return t;
            if (!DbTable(name)) return null;
            string key = m.Main.Fields[0].Name;
            bool related = m.Main.RecNo > 0 && name != m.Name && Query("SELECT * FROM " + name + " WHERE 0").FieldNo(key) > 0;
            t = related ? Query("SELECT * FROM " + name + " WHERE " + key + " = @p1", m.Main.Rows[m.Main.RecNo - 1][0])
                        : Query("SELECT * FROM " + name);
            t.Name = name;
            return m.Tables[name] = t;
        }

        object[] CurrentRow(HostModule m)
        {
            return m.Main.Rows[m.Main.Row(-99)];
        }

        public void Locate(HostModule m, object key)
        {
            var t = Query("SELECT * FROM " + m.Name + " WHERE " + m.Main.Fields[0].Name + " = @p1", key);
            if (t.Rows.Count == 0) throw new HostError(-1, "Record " + key + " of " + m.Name + " not found");
            t.Name = m.Name;
            m.Tables.Clear();
            m.Tables[m.Name] = m.Main = t;
            m.State = ModuleState.msModify;
            Message(m, Msg.AfterLocate);
        }

        public void Insert(HostModule m, bool usedefault)
        {
            var row = m.Main.NewRow();
            if (usedefault)
                using (var cmd = Command("SELECT ifnull(max(" + m.Main.Fields[0].Name + "), 0) + 1 FROM " + m.Name, new object[0]))
                    row[0] = MemTable.Convert(m.Main.Fields[0].Type, cmd.ExecuteScalar());
            m.Main.Rows.Clear();
            m.Main.Rows.Add(row);
            m.Main.RecNo = 1;
            m.State = ModuleState.msInsert;
            Message(m, Msg.AfterInsert);
        }

        int Store(HostModule m, object[] row, bool insert)
        {
            var f = m.Main.Fields;
            var cols = Enumerable.Range(0, f.Count).Where(i => !insert || row[i] != null).ToList();
            string sql = insert
                ? "INSERT INTO " + m.Name + " (" + string.Join(",", cols.Select(i => f[i].Name)) + ") VALUES (" + string.Join(",", cols.Select(i => "@p" + (i + 1))) + ")"
                : "UPDATE " + m.Name + " SET " + string.Join(",", cols.Select(i => f[i].Name + " = @p" + (i + 1))) + " WHERE " + f[0].Name + " = @p1";
            return Exec(sql, row.Select(v => v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : v).ToArray());
        }

        public int Post(HostModule m)
        {
            var row = CurrentRow(m);
            Message(m, Msg.BeforePost);
            int n = Store(m, row, m.State == ModuleState.msInsert);
            m.State = ModuleState.msModify;
            Message(m, Msg.AfterPost);
            return n;
        }

        public void Delete(HostModule m)
        {
            var row = CurrentRow(m);
            Message(m, Msg.BeforeDelete);
            Exec("DELETE FROM " + m.Name + " WHERE " + m.Main.Fields[0].Name + " = @p1", row[0]);
            m.Main.Rows.Clear();
            m.Main.RecNo = 0;
            m.State = ModuleState.msNone;
            Message(m, Msg.AfterDelete);
        }

        public void Cancel(HostModule m)
        {
            m.Main.Rows.Clear();
            m.Main.RecNo = 0;
            m.State = ModuleState.msNone;
            Message(m, Msg.AfterCancel);
        }

        public int Batch(HostModule m)
        {
            var keep = m.State;
            m.State = ModuleState.msExecute;
            Message(m, Msg.BatchExec);
            int n = 0;
            foreach (var row in m.Main.Rows)
                n += Store(m, row, Query("SELECT 1 FROM " + m.Name + " WHERE " + m.Main.Fields[0].Name + " = @p1", row[0]).Rows.Count == 0);
            m.State = keep;
            return n;
        }

        /// <summary>Fires an event the library registered with SetEvent ("TABLE.EventType")</summary>
        public int FireEvent(HostModule m, string name, int data)
        {
            foreach (var e in m.Events)
                if (e.Value.Equals(name, StringComparison.OrdinalIgnoreCase) && m.Callback != 0)
                {
                    XEventType type = (XEventType)Enum.Parse(typeof(XEventType), name.Substring(name.LastIndexOf('.') + 1), true);
                    return XCall3(m.Callback, (int)type, e.Key, data);
                }
            throw new HostError(-1, "No handler for " + name);
        }

        /// <summary>Replaces TABLE.FIELD and FIELD references with the current row's values</summary>
        string Resolve(HostModule m, string expr, bool quote)
        {
            return Regex.Replace(expr, @"[A-Za-z_][\w]*(\.[A-Za-z_]\w*)?", x =>
            {
                string[] parts = x.Value.Split('.');
                MemTable t = parts.Length == 2 ? ModuleTable(m, parts[0]) : m.Main;
                int no = t == null ? 0 : t.FieldNo(parts[parts.Length - 1]);
                if (no == 0) return x.Value;
                object v = t.Get(-99, no);
                return quote && (v is string || v is DateTime) ? "'" + Text(v).Replace("'", "''") + "'" : Text(v);
            });
        }

        object Eval(HostModule m, string formula)
        {
            return new DataTable().Compute(Resolve(m, formula, true), null);
        }

        int Strings(List<string> items, int dest)
        {
            *(int*)dest = Add(new StrList { Items = items });
            return 0;
        }

        int ModuleCall(HostModule m, XFunctions f, int prm2, int prm3, int prm4)
        {
            switch (f)
            {
                case XFunctions.TObject_GetTable:
                    var t = ModuleTable(m, W(prm2));
                    if (t == null) *(long*)prm3 = 0; else PutTable(prm3, t);
                    return 0;
                case XFunctions.TObject_GetState:
                    *(int*)prm2 = (int)m.State;
                    return 0;
                case XFunctions.TObject_GetName:
                    PutA(prm2, m.Name, 256);
                    return 0;
                case XFunctions.TObject_SetFieldEditor:
                    m.Editors[W(prm2)] = W(prm3);
                    return 0;
                case XFunctions.TObject_ResolveEditors:
                    string table = W(prm2);
                    m.Resolved.AddRange(m.Editors.Where(e => e.Key.StartsWith(table + ".", StringComparison.OrdinalIgnoreCase)).Select(e => e.Key + "=" + e.Value));
                    return 0;
                case XFunctions.TObject_SubForm:
                    m.SubForms.Add(W(prm2));
                    *(int*)prm4 = Answer;
                    return 0;
                case XFunctions.TObject_GetProperty:
                    object v;
                    m.Props.TryGetValue(W(prm2), out v);
                    WriteVar(prm3, v);
                    return 0;
                case XFunctions.TObject_SetProperty:
                    m.Props[A(prm2)] = ReadVar(prm3);
                    return 0;
                case XFunctions.TObject_InsertControl:
                    string pname = m.Name + "." + W(prm3);
                    Panel panel;
                    if (!Panels.TryGetValue(pname, out panel))
                        Panels[pname] = panel = new Panel { Name = pname };
                    panel.Controls.Add(Control.FromHandle(new IntPtr(prm2)));
                    *(int*)prm4 = panel.Handle.ToInt32();
                    return 0;
                case XFunctions.TObject_SetEvent:
                    string ev = W(prm2);
                    int dot = ev.LastIndexOf('.');
                    XEventType et = XEventType.None;
                    bool known = dot > 0 && Enum.TryParse(ev.Substring(dot + 1), true, out et) && et != XEventType.None
                        && ModuleTable(m, ev.Substring(0, dot)) != null;
                    *(int*)prm3 = known ? Add(ev) : 0;
                    *(int*)prm4 = known ? (int)et : 0;
                    if (known) m.Events[*(int*)prm3] = ev;
                    return 0;
                case XFunctions.TObject_SetCallback:
                    m.Callback = prm2;
                    return 0;
                case XFunctions.TObject_InsertData:
                    Insert(m, prm2 != 0);
                    return 0;
                case XFunctions.TObject_LocateData:
                    Locate(m, Args(prm2)[0]);
                    return 0;
                case XFunctions.TObject_DeleteData:
                    Delete(m);
                    return 0;
                case XFunctions.TObject_PostData:
                    *(int*)prm2 = Post(m);
                    return 0;
                case XFunctions.TObject_BatchExecute:
                    *(int*)prm2 = Batch(m);
                    return 0;
                case XFunctions.TObject_GetParentModule:
                    *(int*)prm2 = m.Parent == null ? 0 : m.Parent.Handle;
                    return 0;
                case XFunctions.TObject_GetChildModule:
                    var child = NewModule(m.Prg, W(prm2));
                    child.Parent = m;
                    *(int*)prm4 = child.Handle;
                    return 0;
                case XFunctions.TObject_BrowserSelected:
                    return Strings(m.Main.Rows.Select(r => Text(r[0])).ToList(), prm2);
                case XFunctions.TObject_FindStrings:
                    string[] tf = W(prm2).Split('.');
                    var st = tf.Length == 2 ? ModuleTable(m, tf[0]) : m.Main;
                    int fno = st == null ? 0 : st.FieldNo(tf[tf.Length - 1]);
                    if (fno == 0) throw new HostError(-1, "Field '" + W(prm2) + "' not Found");
                    return Strings(st.Rows.Select(r => Text(r[fno - 1])).ToList(), prm3);
                case XFunctions.TObject_GetParams:
                    return Strings(m.Params, prm2);
                case XFunctions.TObject_EvalFormula:
                    WriteVar(prm3, Eval(m, W(prm2)));
                    return 0;
                case XFunctions.TObject_Exec:
                    object[] args = Args(prm3);
                    WriteVar(prm3, Exec(m, W(prm2), args));
                    return 0;
                case XFunctions.TObject_Operations:
                    return ModuleOperation(m, prm2, prm3, prm4);
                case XFunctions.XSupport_CallPublished:
                    WriteVar(prm4, CallPublished(m, W(prm2), Args(prm3)));
                    return 0;
            }
            throw new HostError(-1, "Function " + (int)f + " not supported");
        }

        /// <summary>Object commands: COUNT, LOCATE key, INSERT, POST, SETFIELD name value</summary>
        object Exec(HostModule m, string command, object[] args)
        {
            switch (command.ToUpperInvariant())
            {
                case "COUNT": return m.Main.Rows.Count;
                case "LOCATE": Locate(m, args[0]); return m.Main.Rows.Count;
                case "POST": return Post(m);
                case "SETFIELD": m.Main.Set(-99, m.Main.FieldNo((string)args[0]), args[1]); return args[1];
            }
            throw new HostError(-1, "Unknown command " + command);
        }

        /// <summary>A published method "OBJECT.METHOD": GETFIELD name of the located record, COUNT</summary>
        object CallPublished(HostModule caller, string name, object[] args)
        {
            string[] om = name.Split('.');
            var m = caller.Name.Equals(om[0], StringComparison.OrdinalIgnoreCase) ? caller : objects.Values.OfType<HostModule>().FirstOrDefault(x => x.Name.Equals(om[0], StringComparison.OrdinalIgnoreCase));
            if (m == null || om.Length != 2) throw new HostError(-1, "No published method " + name);
            switch (om[1].ToUpperInvariant())
            {
                case "GETFIELD": return m.Main.Get(-99, m.Main.FieldNo((string)args[0]));
                case "COUNT": return m.Main.Rows.Count;
            }
            throw new HostError(-1, "No published method " + name);
        }

        int ModuleOperation(HostModule m, int prm2, int prm3, int op)
        {
            int* p = (int*)prm2;
            switch (op)
            {
                case 0:
                    PutW(prm3, "s360://" + m.Name + "/" + W(p[0]) + "?key=" + W(p[1]), 1024);
                    break;
                case 1:
                    PutW(prm3, Resolve(m, W(prm2), false), 2048);
                    break;
                case 2:
                    m.DocPrint = string.Format("{0};{1};{2};{3};{4}", p[0], p[1], p[2], W(p[3]), W(p[4]));
                    break;
                case 3:
                    string field = W(prm2);
                    if (m.Main.FieldNo(field.Substring(field.IndexOf('.') + 1)) == 0) throw new HostError(-1, "Field '" + field + "' not Found");
                    m.Focused = field;
                    break;
                case 4:
                    WriteVar(prm3, Eval(m, W(prm2)));
                    break;
                case 5: PutW(prm3, m.ListName, 256); break;
                case 6: PutW(prm3, m.FormName, 256); break;
                case 7:
                    if (!m.SubForms.Remove(W(prm2))) throw new HostError(-1, "Sub-form " + W(prm2) + " is not open");
                    break;
                case 8: Cancel(m); break;
                case 9: m.Colors[W(p[0])] = p[1]; break;
                case 10:
                    Shown.Add(W(p[0]) + ": " + W(p[1]));
                    PutW(prm3, AnswerText != "" ? AnswerText : W(p[2]), 2048);
                    break;
                case 11: m.FormClosed = true; break;
                case 12:
                    *(int*)prm3 = m.Main.RecNo > 0 ? Convert.ToInt32(CurrentRow(m)[0]) : 0;
                    break;
                case 13:
                    string file = W(p[2]);
                    File.WriteAllText(file, string.Format("{0} form {1}: {2}", m.Name, p[0], string.Join(";", CurrentRow(m).Select(Text))));
                    PutW(prm3, file, 1024);
                    break;
                case 14:
                    Clipboard = m.Main.RecNo > 0 ? (object[])CurrentRow(m).Clone() : null;
                    *(int*)prm3 = Clipboard != null ? 1 : 0;
                    break;
                case 15:
                    bool paste = Clipboard != null && m.Main.RecNo > 0;
                    if (paste)
                        for (int i = 1; i < Clipboard.Length; i++) CurrentRow(m)[i] = Clipboard[i];
                    *(int*)prm3 = paste ? 1 : 0;
                    break;
                case 16:
                    string obj = W(p[0]);
                    var qt = DbTable(obj) ? Query("SELECT * FROM " + obj) : null;
                    *(int*)prm3 = qt != null && qt.Find(new[] { 1 }, new object[] { W(p[2]) }) >= 0 ? 1 : 0;
                    Shown.Add("quickview " + obj + "/" + W(p[1]) + "/" + W(p[2]));
                    break;
                case 17:
                case 18:
                    string[] sf = W(op == 17 ? prm2 : p[0]).Split('.');
                    var t = sf.Length == 2 ? ModuleTable(m, sf[0]) : m.Main;
                    object sum = t.ToDataTable().Compute("SUM(" + sf[sf.Length - 1] + ")", op == 18 ? W(p[1]) : null);
                    *(double*)prm3 = sum is DBNull ? 0 : Convert.ToDouble(sum);
                    break;
                case 19: m.Params.Add(W(p[0]) + "=" + W(p[1])); break;
                default: throw new HostError(-1, "Unknown object operation " + op);
            }
            return 0;
        }
    }
}
