// Host stand-in's driver: typed commands, one a line, from a file or standard input; prints what came back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lanrivo;

namespace LanrivoHost
{
    public static class Driver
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
                    host.LoadAssembly(prg, Rest(w, 1));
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
                    return "form " + host.OpenForm(prg, w[1], Rest(w, 2));
                case "closeform":
                    host.CloseHandle(prg, int.Parse(w[1]));
                    return "closed";
                case "call":
                    return host.CallFunction(prg, w[1], w[2], Rest(w, 3));
                case "xml":
                    // xml FILE DATASET schema|noschema TABLE...
                    host.WriteXml(prg, w[1], w[2], w[3] == "schema", w.Skip(4).Select(name => host.Query("SELECT * FROM " + name)).ToArray());
                    return File.ReadAllText(w[1]);
                case "access":
                    return "rights " + host.AccessRights(prg, w[1]);
                case "ext":
                    return host.ExtCommand(prg, w[1], Rest(w, 2));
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
