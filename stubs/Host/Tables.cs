// Host stand-in: memory tables (fields and rows) and SQL handed on to SQLite through Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Lanrivo;
using Lanrivo.Interop;
using Mono.Data.Sqlite;

namespace LanrivoHost
{
    /// <summary>
    /// Keeps query results as MemTable rows of boxed values, each converted to its field's
    /// XFieldType, with SQLite column declarations mapped to those types by TypeOf. TableCall reads
    /// and writes single values by row and field number, where row -99 means the current record.
    /// DataSetOps moves that record, and Output renders the whole table as HTML, XML, JSON or
    /// semicolon text.
    /// </summary>
    public class MemField
    {
        public string Name;
        public XFieldType Type;
        public int Size;
    }

    /// <summary>A memory table: fields with their XFieldType and size, and rows of values (null for null)</summary>
    public class MemTable
    {
        public string Name = "", InternalName = "";
        public List<MemField> Fields = new List<MemField>();
        public List<object[]> Rows = new List<object[]>();
        public int RecNo;        // 1-based, 0 when there is no current record
        public int State;        // 0 browse, 1 edit, 2 insert
        public int Disabled;     // DisableControls depth
        public int Handle;
        public IntPtr Raw;       // the last value handed out by GetAsPointer

        public int FieldNo(string name)
        {
            return Fields.FindIndex(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) + 1;
        }

        public MemField Field(int no)
        {
            if (no < 1 || no > Fields.Count) throw new HostError(-2, "Field " + no + " out of range");
            return Fields[no - 1];
        }

        public int Row(int rowid)
        {
            if (rowid == -99)
            {
                if (RecNo < 1 || RecNo > Rows.Count) throw new HostError(-3, "No current record");
                return RecNo - 1;
            }
            if (rowid < 0 || rowid >= Rows.Count) throw new HostError(-2, "Row " + rowid + " out of range");
            return rowid;
        }

        public object Get(int rowid, int field)
        {
            Field(field);
            return Rows[Row(rowid)][field - 1];
        }

        public void Set(int rowid, int field, object value)
        {
            MemField f = Field(field);
            Rows[Row(rowid)][field - 1] = Convert(f.Type, value);
        }

        public static object Convert(XFieldType t, object v)
        {
            if (v == null || v is DBNull) return null;
            var ci = CultureInfo.InvariantCulture;
            switch (t)
            {
                case XFieldType.ftSmallInt: return System.Convert.ToInt16(v, ci);
                case XFieldType.ftInteger:
                case XFieldType.ftAutoInc: return System.Convert.ToInt32(v, ci);
                case XFieldType.ftFloat: return System.Convert.ToDouble(v, ci);
                case XFieldType.ftDateTime: return v is double ? DateTime.FromOADate((double)v) : System.Convert.ToDateTime(v, ci);
                case XFieldType.ftBlob: return v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString());
                default: return v is DateTime ? ((DateTime)v).ToString("s") : System.Convert.ToString(v, ci);
            }
        }

        public object[] NewRow()
        {
            return new object[Fields.Count];
        }

        public int Compare(object[] a, object[] b, int[] fields, bool ci, bool desc)
        {
            foreach (int f in fields)
            {
                object x = a[f - 1], y = b[f - 1];
                int r = x == null ? (y == null ? 0 : -1) : y == null ? 1
                    : x is string ? string.Compare((string)x, (string)y, ci ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                    : ((IComparable)x).CompareTo(y);
                if (r != 0) return desc ? -r : r;
            }
            return 0;
        }

        public void Sort(int[] fields, bool ci, bool desc)
        {
            var sorted = Rows.Select((r, i) => new { r, i }).ToList();
            sorted.Sort((x, y) => { int c = Compare(x.r, y.r, fields, ci, desc); return c != 0 ? c : x.i.CompareTo(y.i); });
            Rows = sorted.Select(x => x.r).ToList();
        }

        public int[] FieldNos(string names)
        {
            return names.Split(';').Select(n =>
            {
                int no = FieldNo(n.Trim());
                if (no == 0) throw new HostError(-1, "Field '" + n + "' not Found");
                return no;
            }).ToArray();
        }

        /// <summary>The first row whose key fields hold the values, or -1</summary>
        public int Find(int[] fields, object[] values)
        {
            return Rows.FindIndex(r => fields.Select((f, i) => Equal(r[f - 1], Convert(Fields[f - 1].Type, values[i]))).All(e => e));
        }

        static bool Equal(object a, object b)
        {
            return a == null ? b == null : b != null && (a is string ? ((string)a).Equals((string)b, StringComparison.OrdinalIgnoreCase) : a.Equals(b));
        }

        public DataTable ToDataTable()
        {
            var dt = new DataTable(Name == "" ? "TABLE" : Name);
            foreach (var f in Fields)
                dt.Columns.Add(f.Name, Convert(f.Type, f.Type == XFieldType.ftDateTime ? (object)0.0 : "0").GetType());
            foreach (var r in Rows)
                dt.Rows.Add(r.Select(v => v ?? DBNull.Value).ToArray());
            return dt;
        }
    }

    public unsafe partial class Host
    {
        SqliteConnection db;

        void OpenDatabase(string file)
        {
            bool fresh = !File.Exists(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (fresh)
                Exec(File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(Host).Assembly.Location), "lanrivo.sql")));
        }

        public int Exec(string sql, params object[] prms)
        {
            using (var cmd = Command(sql, prms))
                return cmd.ExecuteNonQuery();
        }

        SqliteCommand Command(string sql, object[] prms)
        {
            var cmd = new SqliteCommand(sql, db);
            for (int i = 0; i < prms.Length; i++)
                cmd.Parameters.Add(new SqliteParameter("@p" + (i + 1), prms[i] ?? DBNull.Value));
            return cmd;
        }

        static XFieldType TypeOf(string decl, out int size)
        {
            decl = (decl ?? "").ToUpperInvariant();
            size = 0;
            int open = decl.IndexOf('(');
            if (open > 0)
            {
                int.TryParse(decl.Substring(open + 1).TrimEnd(')'), out size);
                decl = decl.Substring(0, open);
            }
            switch (decl)
            {
                case "SMALLINT": return XFieldType.ftSmallInt;
                case "INT": case "INTEGER": case "BIGINT": return XFieldType.ftInteger;
                case "AUTOINC": return XFieldType.ftAutoInc;
                case "REAL": case "FLOAT": case "DOUBLE": case "NUMERIC": return XFieldType.ftFloat;
                case "DATE": case "DATETIME": return XFieldType.ftDateTime;
                case "BLOB": return XFieldType.ftBlob;
                case "TEXT": case "MEMO": return XFieldType.ftMemo;
                case "NVARCHAR": return XFieldType.ftWideString;
                case "NTEXT": return XFieldType.ftWideMemo;
                default: if (size == 0) size = 255; return XFieldType.ftString;
            }
        }

        /// <summary>Runs a query; its result becomes a memory table</summary>
        public MemTable Query(string sql, params object[] prms)
        {
            var t = new MemTable();
            using (var cmd = Command(sql, prms))
            using (var r = cmd.ExecuteReader())
            {
                for (int i = 0; i < r.FieldCount; i++)
                {
                    int size;
                    XFieldType type = TypeOf(r.GetDataTypeName(i), out size);
                    t.Fields.Add(new MemField { Name = r.GetName(i), Type = type, Size = size });
                }
                while (r.Read())
                {
                    var row = t.NewRow();
                    for (int i = 0; i < r.FieldCount; i++)
                        row[i] = MemTable.Convert(t.Fields[i].Type, r.GetValue(i));
                    t.Rows.Add(row);
                }
            }
            t.RecNo = t.Rows.Count > 0 ? 1 : 0;
            var from = System.Text.RegularExpressions.Regex.Match(sql, @"\bFROM\s+(\w+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t.Name = from.Success ? from.Groups[1].Value.ToUpperInvariant() : "QUERY";
            return t;
        }

        public int AddTable(MemTable t)
        {
            if (t.Handle == 0) t.Handle = Add(t);
            return t.Handle;
        }

        /// <summary>Writes the 8-byte table reference: the handle in both dwords</summary>
        void PutTable(int dest, MemTable t)
        {
            ((int*)dest)[0] = ((int*)dest)[1] = AddTable(t);
        }

        MemTable Table(int prm0)
        {
            int* r = (int*)prm0;
            var t = Get<MemTable>(r[1] != 0 ? r[1] : r[0]);
            if (t == null) throw new HostError(-1, "Unknown table");
            return t;
        }

        int TableCall(MemTable t, XFunctions f, int prm2, int prm3, int prm4)
        {
            switch (f)
            {
                case XFunctions.TDatabuf_GetAsPointer:
                    return GetAsPointer(t, (int*)prm2, (void**)prm3, (int*)prm4);
                case XFunctions.TDatabuf_GetAsInteger:
                    *(int*)prm4 = System.Convert.ToInt32(t.Get(prm2, prm3) ?? 0, CultureInfo.InvariantCulture);
                    return 0;
                case XFunctions.TDatabuf_SetAsInteger:
                    t.Set(prm2, prm3, prm4);
                    return 0;
                case XFunctions.TDatabuf_GetAsFloat:
                    *(double*)prm4 = System.Convert.ToDouble(t.Get(prm2, prm3) ?? 0, CultureInfo.InvariantCulture);
                    return 0;
                case XFunctions.TDatabuf_SetAsFloat:
                    t.Set(prm2, prm3, *(double*)prm4);
                    return 0;
                case XFunctions.TDatabuf_GetAsDateTime:
                    object d = t.Get(prm2, prm3);
                    *(double*)prm4 = d == null ? 0 : ((DateTime)MemTable.Convert(XFieldType.ftDateTime, d)).ToOADate();
                    return 0;
                case XFunctions.TDatabuf_SetAsDateTime:
                    t.Set(prm2, prm3, DateTime.FromOADate(*(double*)prm4));
                    return 0;
                case XFunctions.TDatabuf_GetAsString:
                    string s = Text(t.Get(prm2, prm3));
                    if (s.Length >= 4096) return s.Length + 1;
                    PutW(prm4, s, 4096);
                    return 0;
                case XFunctions.TDatabuf_GetExtString:
                    string e = Text(t.Get(prm2, prm3));
                    PutW(prm4, e, e.Length + 1);
                    return 0;
                case XFunctions.TDatabuf_SetAsString:
                    t.Set(prm2, prm3, W(prm4));
                    return 0;
                case XFunctions.TDatabuf_SetAsBuffer:
                    int* pp = (int*)prm4;
                    var bytes = new byte[pp[0]];
                    Marshal.Copy(new IntPtr(pp[1]), bytes, 0, pp[0]);
                    t.Set(prm2, prm3, bytes);
                    return 0;
                case XFunctions.TDatabuf_SetNull:
                    t.Set(prm2, prm3, null);
                    return 0;
                case XFunctions.TDatabuf_RecordCount:
                    *(int*)prm2 = t.Rows.Count;
                    return 0;
                case XFunctions.TDatabuf_FieldCount:
                    *(int*)prm2 = t.Fields.Count;
                    return 0;
                case XFunctions.TDatabuf_GetFieldNo:
                    *(int*)prm3 = t.FieldNo(W(prm2));
                    return 0;
                case XFunctions.TDatabuf_GetFieldName:
                    PutA(prm3, t.Field(prm2).Name, 256);
                    return 0;
                case XFunctions.TDatabuf_GetFields:
                    for (int i = 0; i < Math.Min(prm3, t.Fields.Count); i++)
                    {
                        byte* def = (byte*)prm2 + 32 * i;
                        PutA((int)def, t.Fields[i].Name, 28);
                        def[28] = (byte)t.Fields[i].Type;
                        def[29] = 1;
                        *(ushort*)(def + 30) = (ushort)t.Fields[i].Size;
                    }
                    return 0;
                case XFunctions.TDatabuf_TableName:
                    if (prm3 == 1) t.Name = W(prm2); else PutW(prm2, t.Name, 512);
                    return 0;
                case XFunctions.TDatabuf_IntTableName:
                    if (prm3 == 1) t.InternalName = W(prm2); else PutW(prm2, t.InternalName, 512);
                    return 0;
                case XFunctions.TDatabuf_SortString:
                    t.Sort(t.FieldNos(W(prm2)), prm3 != 0, prm4 != 0);
                    return 0;
                case XFunctions.TDatabuf_SortInt:
                    var nos = new List<int>();
                    for (int* k = (int*)prm2; *k != 0; k++) nos.Add(*k);
                    t.Sort(nos.ToArray(), prm3 != 0, prm4 != 0);
                    return 0;
                case XFunctions.TDatabuf_FindInt:
                    var keys = new List<int>();
                    for (int* k = (int*)prm2; *k != 0; k++) keys.Add(*k);
                    *(int*)prm4 = t.Find(keys.ToArray(), Args(prm3));
                    return 0;
                case XFunctions.TDatabuf_FindStr:
                    *(int*)prm4 = t.Find(t.FieldNos(W(prm2)), Args(prm3));
                    return 0;
                case XFunctions.TDatabuf_Add:
                    t.Rows.Add(t.NewRow());
                    *(int*)prm2 = t.Rows.Count - 1;
                    return 0;
                case XFunctions.TDatabuf_Remove:
                    t.Rows.RemoveAt(t.Row(prm2));
                    t.RecNo = Math.Min(t.RecNo, t.Rows.Count);
                    return 0;
                case XFunctions.TDataSet_Ops:
                    return DataSetOps(t, prm2, prm3);
                case XFunctions.TDatabuf_Operations:
                    return Output(t, prm2, prm3, prm4);
            }
            throw new HostError(-1, "Function " + (int)f + " not supported");
        }

        static string Text(object v)
        {
            return v == null ? "" : v is DateTime ? ((DateTime)v).ToString("s") : System.Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        int GetAsPointer(MemTable t, int* tmp, void** p, int* ftype)
        {
            MemField f = t.Field(tmp[1]);
            object v = t.Get(tmp[0], tmp[1]);
            *ftype = (int)f.Type;
            byte[] raw;
            if (v == null)
            {
                tmp[2] = -1;
                *p = null;
                return 0;
            }
            switch (f.Type)
            {
                case XFieldType.ftSmallInt: raw = BitConverter.GetBytes((short)v); break;
                case XFieldType.ftInteger:
                case XFieldType.ftAutoInc: raw = BitConverter.GetBytes((int)v); break;
                case XFieldType.ftFloat: raw = BitConverter.GetBytes((double)v); break;
                case XFieldType.ftDateTime:
                    raw = BitConverter.GetBytes((double)(((DateTime)v).Ticks / 10000 + 24L * 60 * 60 * 1000));
                    break;
                case XFieldType.ftBlob: raw = (byte[])v; break;
                case XFieldType.ftWideString:
                case XFieldType.ftWideMemo:
                    raw = Encoding.Unicode.GetBytes((string)v);
                    tmp[2] = raw.Length / 2;
                    raw = Encoding.Unicode.GetBytes((string)v + "\0");
                    break;
                default: raw = Enc.GetBytes((string)v); break;
            }
            if (f.Type != XFieldType.ftWideString && f.Type != XFieldType.ftWideMemo)
                tmp[2] = raw.Length;
            if (t.Raw != IntPtr.Zero) Marshal.FreeHGlobal(t.Raw);
            t.Raw = Marshal.AllocHGlobal(raw.Length + 1);
            Marshal.Copy(raw, 0, t.Raw, raw.Length);
            *p = t.Raw.ToPointer();
            return 0;
        }

        int DataSetOps(MemTable t, int op, int a)
        {
            switch (op)
            {
                case 1: *(int*)a = t.RecNo; break;
                case 2:
                    if (a < 1 || a > t.Rows.Count) throw new HostError(-2, "Record " + a + " out of range");
                    t.RecNo = a;
                    break;
                case 3: t.RecNo = t.Row(a) + 1; t.State = 1; break;
                case 4:
                    int at = t.RecNo > 0 ? t.RecNo - 1 : 0;
                    t.Rows.Insert(at, t.NewRow());
                    t.RecNo = at + 1;
                    t.State = 2;
                    break;
                case 5: t.Row(-99); t.State = 0; break;
                case 6:
                    t.Rows.RemoveAt(t.Row(-99));
                    t.RecNo = Math.Min(t.RecNo, t.Rows.Count);
                    t.State = 0;
                    break;
                case 7: t.Rows.Add(t.NewRow()); t.RecNo = t.Rows.Count; t.State = 2; break;
                case 8: if (t.Disabled > 0) t.Disabled--; break;
                case 9: t.Disabled++; break;
                case 10: t.RecNo = Math.Min(Math.Max(t.RecNo, t.Rows.Count > 0 ? 1 : 0), t.Rows.Count); break;
                default: throw new HostError(-1, "Unknown dataset operation " + op);
            }
            return 0;
        }

        static string Json(object v)
        {
            if (v == null) return "null";
            if (v is string) return "\"" + ((string)v).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            if (v is DateTime) return "\"" + ((DateTime)v).ToString("s") + "\"";
            if (v is byte[]) return "\"" + System.Convert.ToBase64String((byte[])v) + "\"";
            return System.Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        int Output(MemTable t, int prm2, int prm3, int op)
        {
            object result;
            switch (op)
            {
                case 0:
                    string names = W(prm2);
                    int[] cols = names == null || names == "*" ? Enumerable.Range(1, t.Fields.Count).ToArray() : t.FieldNos(names);
                    var html = new StringBuilder("<table><tr>");
                    foreach (int c in cols) html.Append("<th>" + t.Fields[c - 1].Name + "</th>");
                    html.Append("</tr>");
                    foreach (var r in t.Rows)
                    {
                        html.Append("<tr>");
                        foreach (int c in cols)
                            html.Append((r[c - 1] is string || r[c - 1] == null ? "<td align=\"left\">" : "<td align=\"right\">") + Text(r[c - 1]) + "</td>");
                        html.Append("</tr>");
                    }
                    result = html.Append("</table>").ToString();
                    break;
                case 1:
                    var sw = new StringWriter();
                    t.ToDataTable().WriteXml(sw, prm2 != 0 ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
                    result = sw.ToString();
                    break;
                case 2:
                    result = "[" + string.Join(",", t.Rows.Select(r => "{" + string.Join(",", t.Fields.Select((f, i) => Json(f.Name) + ":" + Json(r[i]))) + "}")) + "]";
                    break;
                case 3:
                    result = string.Join("\r\n", new[] { string.Join(";", t.Fields.Select(f => f.Name)) }
                        .Concat(t.Rows.Select(r => string.Join(";", r.Select(Text)))));
                    break;
                case 4:
                    result = "[" + string.Join(",", t.Rows.Select(r => Json(r[0]))) + "]";
                    break;
                case 5:
                    int* p = (int*)prm2;
                    int row = t.Find(t.FieldNos(W(p[0])), Args(p[1]));
                    int[] res = t.FieldNos(W(p[2]));
                    result = row < 0 ? null : res.Length == 1 ? t.Rows[row][res[0] - 1] : res.Select(c => t.Rows[row][c - 1]).ToArray();
                    break;
                case 6:
                    *(int*)prm3 = t.State;
                    return 0;
                default:
                    throw new HostError(-1, "Unknown table operation " + op);
            }
            WriteVar(prm3, result);
            return 0;
        }
    }
}
