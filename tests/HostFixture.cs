using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Lanrivo;
using LanrivoHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanrivo.Tests
{
    /// <summary>One host stand-in for the run, with a fresh database and a program opened as the ERP opens it</summary>
    public static class Hosted
    {
        public static readonly Host Host;
        public static readonly HostPrg Prg;
        public static readonly string Bin = Path.GetDirectoryName(typeof(Hosted).Assembly.Location);

        /// <summary>
        /// This runs once for the whole run. Every test shares this program and database, which is
        /// why test parallelization is disabled above.
        /// </summary>
        static Hosted()
        {
            string db = Path.Combine(Path.GetTempPath(), "lanrivo-tests-" + Guid.NewGuid() + ".db");
            Host = new Host(db) { CodePage = 1253, Enc = System.Text.Encoding.GetEncoding(1253) };
            Prg = Host.OpenPrg("admin", 1000, 2, new DateTime(2026, 5, 10), true);
            // The path travels as an ANSI buffer in the host's code page. The buffer is only
            // needed during Send, so it is freed right after.
            IntPtr asm = Host.AllocA(Path.Combine(Bin, "Example.dll"), Host.Enc);
            Host.Send(Prg.Handle, 2, asm.ToInt32(), 0);
            Marshal.FreeHGlobal(asm);
        }

        public static XSupport Support { get { return Example.S1init.Support; } }

        /// <summary>What the host showed the user while the action ran</summary>
        public static string[] ShownDuring(Action a)
        {
            // Shown only grows, so the items past the count taken beforehand are exactly what the
            // action showed.
            int from = Host.Shown.Count;
            a();
            return Host.Shown.Skip(from).ToArray();
        }
    }
}
