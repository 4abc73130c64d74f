// Host stand-in's driver: typed commands, one a line, from a file or standard input; prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lanrivo;

namespace LanrivoHost
{
    public static unsafe class Driver
    {
        static Host host;
        static HostPrg prg;
        static readonly Dictionary<string, HostModule> modules = new Dictionary<string, HostModule>(StringComparer.OrdinalIgnoreCase);

        /// <summary>LanrivoHost.exe [--db FILE] [SCRIPT]; the database file defaults to $LANRIVO_DB or lanrivo.db</summary>
        [STAThread]
        public static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--db");
            string db = at >= 0 ? args[at + 1] : Environment.GetEnvironmentVariable("LANRIVO_DB") ?? "lanrivo.db";
            string script = args.Where((a, i) => at < 0 || (i != at && i != at + 1)).FirstOrDefault();
            host = new Host(db);
            TextReader input = script == null ? Console.In : new StreamReader(script);
            int errors = 0;
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                int shown = host.Shown.Count;
                try
                {
                    Console.WriteLine(Run(line));
                }
                catch (Exception e)
                {
                    errors++;
                    Console.WriteLine("error: " + (e.InnerException ?? e).Message);
                }
                foreach (var s in host.Shown.Skip(shown)) Console.WriteLine("  shown: " + s);
            }
            return errors == 0 ? 0 : 1;
        }

        static string Rest(string[] w, int from)
        {
            return string.Join(" ", w.Skip(from));
        }

        static int DelphiStr(string s)
        {
            return host.Add(new DelphiStr { Value = s });
        }

        static string Run(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            HostModule m = w.Length > 1 && modules.ContainsKey(w[1]) ? modules[w[1]] : null;
            switch (w[0].ToLowerInvariant())
            {
                case "open":
                    // open [USER] [COMPANY] [BRANCH] [yyyy-MM-dd] [admin] [codepage=N]
                    var cp = w.FirstOrDefault(a => a.StartsWith("codepage="));
                    if (cp != null)
                    {
                        host.CodePage = int.Parse(cp.Substring(9));
                        host.Enc = System.Text.Encoding.GetEncoding(host.CodePage);
                    }
                    prg = host.OpenPrg(w.Length > 1 ? w[1] : "admin", w.Length > 2 ? int.Parse(w[2]) : 1000, w.Length > 3 ? int.Parse(w[3]) : 1,
                        w.Length > 4 ? DateTime.Parse(w[4]) : DateTime.Today, w.Contains("admin"));
                    return "program " + prg.Handle + ", user " + host.UserId(w.Length > 1 ? w[1] : "admin");
                case "load":
                    var asm = Host.AllocA(Rest(w, 1), host.Enc);
                    host.Send(prg.Handle, 2, asm.ToInt32(), 0);
                    Marshal.FreeHGlobal(asm);
                    return "loaded";
                case "module":
                    m = host.NewModule(prg, w[1]);
                    modules[m.Name] = m;
                    string codes = w.Length > 2 && w[2] != "force" ? w[2] : null;
                    return "module " + m.Name + " " + m.Handle + ": " + host.LoadModule(m, codes, w.Contains("force")) + " code(s)";
                case "unload":
                    host.UnloadModule(m);
                    modules.Remove(w[1]);
                    return "unloaded";
                case "message":
                    var msg = (Msg)Enum.Parse(typeof(Msg), w[2], true);
                    IntPtr ext = w.Length > 3 && msg == Msg.LoadForm ? Host.AllocA(w[3], host.Enc) : new IntPtr(w.Length > 3 ? int.Parse(w[3]) : 0);
                    return "result " + host.Message(m, msg, ext.ToInt32());
                case "locate": host.Locate(m, long.Parse(w[2])); return m.State.ToString();
                case "insert": host.Insert(m, w.Length < 3 || w[2] != "nodefault"); return m.State.ToString();
                case "post": return host.Post(m) + " row(s)";
                case "delete": host.Delete(m); return m.State.ToString();
                case "cancel": host.Cancel(m); return m.State.ToString();
                case "batch": return host.Batch(m) + " row(s)";
                case "event": return "result " + host.FireEvent(m, w[2], w.Length > 3 ? int.Parse(w[3]) : 0);
                case "form":
                    var name = Host.AllocA(w[1], host.Enc);
                    var prms = Host.AllocA(w.Length > 2 ? Rest(w, 2) : "", host.Enc);
                    try
                    {
                        host.Send(prg.Handle, 6, name.ToInt32(), prms.ToInt32());
                        return "form " + *(int*)prms;
                    }
                    finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(prms); }
                case "closeform":
                    host.Send(prg.Handle, 7, int.Parse(w[1]), 0);
                    return "closed";
                case "call":
                    int* p = stackalloc int[4];
                    p[0] = DelphiStr(w[1]);
                    p[1] = DelphiStr(w[2]);
                    p[2] = DelphiStr(Rest(w, 3));
                    p[3] = DelphiStr("");
                    host.Send(prg.Handle, 20, (int)p, 0);
                    return host.Get<DelphiStr>(p[3]).Value;
                case "xml":
                    // xml FILE DATASET schema|noschema TABLE...
                    int* data = stackalloc int[w.Length];
                    for (int i = 4; i < w.Length; i++)
                        data[i - 4] = host.AddTable(host.Query("SELECT * FROM " + w[i]));
                    IntPtr file = Host.AllocA(w[1], host.Enc), ds = Host.AllocA(w[2], host.Enc);
                    int* x = stackalloc int[4];
                    x[0] = w.Length - 4;
                    x[1] = w[3] == "schema" ? 1 : 0;
                    x[2] = file.ToInt32();
                    x[3] = ds.ToInt32();
                    host.Send(prg.Handle, 8, (int)data, (int)x);
                    return File.ReadAllText(w[1]);
                case "access":
                    int rights = -1;
                    fixed (char* o = w[1])
                        host.Send(prg.Handle, 21, (int)o, (int)&rights);
                    return "rights " + rights;
                case "ext":
                    int* e = stackalloc int[3];
                    e[0] = DelphiStr(w[1]);
                    e[1] = DelphiStr(Rest(w, 2));
                    e[2] = DelphiStr("");
                    host.Send(prg.Handle, 22, (int)e, 0);
                    return host.Get<DelphiStr>(e[2]).Value;
                case "sql":
                    string sql = Rest(w, 1);
                    if (!sql.StartsWith("select", StringComparison.OrdinalIgnoreCase)) return host.Exec(sql) + " row(s)";
                    var t = host.Query(sql);
                    return string.Join(Environment.NewLine, t.Rows.Select(r => string.Join(" | ", r.Select(v => v == null ? "null" : v.ToString()))));
                case "answer":
                    host.Answer = int.Parse(w[1]);
                    host.AnswerText = Rest(w, 2);
                    return "answer " + host.Answer;
                case "close":
                    host.ClosePrg(prg);
                    return "closed";
            }
            throw new Exception("unknown command " + w[0]);
        }
    }
}
