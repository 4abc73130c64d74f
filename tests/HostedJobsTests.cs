/*
 * Drives the fixture's host the way the ERP drives the library: loading modules, sending module
 * messages and events, embedding and closing forms, calling static functions by name, writing XML,
 * and asking for rights and external commands. All tests share the single Host and program opened
 * by the static fixture, so modules and forms made here live beside those of the other test
 * classes. Test parallelization is off for the assembly, which keeps the Shown slices taken by
 * ShownDuring from mixing between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LanrivoHost;
using Xunit;

namespace Lanrivo.Tests
{
    /// <summary>What the ERP sends to Lanrivo.dll, sent the way the host does</summary>
    public class HostedJobsTests
    {
        /// <summary>
        /// Reading Hosted.Host runs the fixture's static constructor first, so the example assembly
        /// is loaded before any test here starts.
        /// </summary>
        static Host host = Hosted.Host;

        [Fact]
        public void LoadAssemblyCreatesS1initAtOnce()
        {
            // The support handle equals the program handle, so the fixture's Send call created
            // S1init bound to that program at once, with its access delegate already set.
            Assert.Equal(Hosted.Prg.Handle, Hosted.Support.Handle);
            Assert.NotNull(Hosted.Support.AccessDlg);
        }

        [Fact]
        public void LoadModuleAttachesTheCodeThatWorksOnIt()
        {
            HostModule customer = host.NewModule(Hosted.Prg, "CUSTOMER"), saldoc = host.NewModule(Hosted.Prg, "SALDOC");
            // Only CUSTOMER has code attached by name: its load returns 1 and Initialize shows one
            // warning, while a plain SALDOC load returns 0.
            Assert.Equal(new[] { "warning CUSTOMER Initialize" }, Hosted.ShownDuring(() => Assert.Equal(1, host.LoadModule(customer, null, false))));
            Assert.Equal(0, host.LoadModule(saldoc, null, false));
            // A fresh SALDOC given a code string, and the earlier SALDOC loaded again with the
            // last argument true, both return 1 where the plain load gave 0.
            Assert.Equal(1, host.LoadModule(host.NewModule(Hosted.Prg, "SALDOC"), "SomeCode;customercode", false));
            Assert.Equal(1, host.LoadModule(saldoc, null, true));
            host.UnloadModule(customer);
            // Once unloaded, the module's code no longer reacts, so AfterPost shows nothing.
            Assert.Empty(Hosted.ShownDuring(() => host.Message(customer, Msg.AfterPost)));
        }

        [Fact]
        public void ModuleMessagesReachTheAttachedCode()
        {
            HostModule m = host.NewModule(Hosted.Prg, "CUSTOMER");
            host.LoadModule(m, null, false);
            // Locating record 2 is what makes AfterLocate report Beta Foods, the second customer's
            // name.
            host.Locate(m, 2);
            var shown = Hosted.ShownDuring(() =>
            {
                // Each Msg before ExecCommand is sent with no argument; Enum.GetValues returns
                // values sorted, so the expected list follows the enum's order.
                foreach (Msg msg in Enum.GetValues(typeof(Msg)))
                    if (msg < Msg.ExecCommand) host.Message(m, msg);
                host.Message(m, Msg.ExecCommand, 42);
                // The form name reaches the code through an unmanaged ANSI buffer in the host's
                // code page, whose address is the message argument.
                IntPtr form = Host.AllocA("CUSTFORM", host.Enc);
                host.Message(m, Msg.LoadForm, form.ToInt32());
            });
            Assert.Equal(new[] { "BeforePost", "BeforeDelete", "AfterPost", "AfterDelete", "AfterLocate Beta Foods", "AfterCancel",
                "AfterInsert", "BatchExec", "ExecCommand 42", "OnFormLoad CUSTFORM" }.Select(s => "warning CUSTOMER " + s), shown);
        }

        [Fact]
        public void EventsRunTheirOwnHandlerOnly()
        {
            // The module is created from the code side; host.Get maps its handle back to the
            // host's object so the host can fire events on it.
            XModule xm = Hosted.Support.CreateModule("CUSTOMER");
            HostModule m = host.Get<HostModule>(xm.Handle);
            string ran = "";
            Assert.True(xm.SetEvent("CUSTOMER.AfterRowPost", (s, e) => ran += "post;"));
            Assert.True(xm.SetEvent("CUSTOMER.NewRow", (s, e) => ran += "new;"));
            // SetEvent returns false for an event name the host does not know.
            Assert.False(xm.SetEvent("CUSTOMER.NoSuchEvent", (s, e) => ran += "never;"));
            // Firing one event runs only that event's handler, so ran ends as post; and the NewRow
            // handler stays idle.
            Assert.Equal(0, host.FireEvent(m, "CUSTOMER.AfterRowPost", 7));
            Assert.Equal("post;", ran);
        }

        [Fact]
        public void FormsAreEmbeddedAndClosed()
        {
            // OpenForm takes the assembly path and form class joined by a semicolon, plus call
            // parameters, and returns the created form's window handle.
            int handle = host.OpenForm(Hosted.Prg, Path.Combine(Hosted.Bin, "Example.dll") + ";CustomerForm", "CUSTOMER=1");
            var form = (Example.CustomerForm)Control.FromHandle(new IntPtr(handle));
            Assert.Same(Hosted.Support, form.XSupport);
            Assert.Equal("CUSTOMER=1", form.XCallParams);
            // The form is embedded rather than top level, and closing its handle through the host
            // disposes it.
            Assert.False(form.TopLevel);
            host.CloseHandle(Hosted.Prg, handle);
            Assert.True(form.IsDisposed);
            // An unknown form class yields -2 instead of a handle.
            Assert.Equal(-2, host.OpenForm(Hosted.Prg, Path.Combine(Hosted.Bin, "Example.dll") + ";NoSuchForm", ""));

            XModule xm = Hosted.Support.CreateModule("CUSTOMER");
            var panel = new Panel();
            Assert.True(xm.InsertControl(panel, "PANEL1"));
            // InsertControl parents the control into the host panel keyed by object and panel
            // name; a plain Form is made a child too, and closing its handle through the host
            // raises FormClosed.
            Assert.Same(host.Panels["CUSTOMER.PANEL1"], panel.Parent);
            var plain = new Form();
            Assert.True(xm.InsertControl(plain, "PANEL1"));
            Assert.False(plain.TopLevel);
            bool closed = false;
            plain.FormClosed += (s, e) => closed = true;
            host.CloseHandle(Hosted.Prg, plain.Handle.ToInt32());
            Assert.True(closed);
        }

        [Fact]
        public void ClosePrgClosesEveryForm()
        {
            // A second program with its own user opens a form, and closing that program disposes
            // the form while the fixture's program stays open.
            HostPrg other = host.OpenPrg("maria", 1000, 1, DateTime.Today, false);
            int handle = host.OpenForm(other, Path.Combine(Hosted.Bin, "Example.dll") + ";CustomerForm", "");
            var form = Control.FromHandle(new IntPtr(handle));
            host.ClosePrg(other);
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void CallFunctionCallsAStaticMethodByName()
        {
            // The name is split at its last dot into type and method; Greet gets the support
            // object and the parameter and includes the user id in its text.
            Assert.Equal("Hello world from user 1", host.CallFunction(Hosted.Prg, "Example", "Example.Functions.Greet", "world"));
            Assert.Equal("No such type [Example.Nothing].", Assert.Throws<HostError>(() => host.CallFunction(Hosted.Prg, "Example", "Example.Nothing.Greet", "")).Message);
            Assert.Equal("No such method [Missing].", Assert.Throws<HostError>(() => host.CallFunction(Hosted.Prg, "Example", "Example.Functions.Missing", "")).Message);
            // A void method yields an empty string.
            Assert.Equal("", host.CallFunction(Hosted.Prg, "Lanrivo.Tests", "Lanrivo.Tests.VoidFunction.Run", ""));
        }

        [Fact]
        public void WriteXmlWritesTheHostsTables()
        {
            string file = Path.GetTempFileName();
            // Each query passed becomes one table of the named data set, in order, so the second
            // table row of the first query is Beta Foods.
            host.WriteXml(Hosted.Prg, file, "SHOP", false, host.Query("SELECT CODE, NAME FROM CUSTOMER WHERE CUSTOMER < 3"), host.Query("SELECT FINDOC FROM SALDOC"));
            var ds = new System.Data.DataSet();
            ds.ReadXml(file);
            Assert.Equal("SHOP", ds.DataSetName);
            Assert.Equal(2, ds.Tables.Count);
            Assert.Equal("Beta Foods", ds.Tables[0].Rows[1]["NAME"]);
            // With the flag true the file also holds the schema.
            host.WriteXml(Hosted.Prg, file, "SHOP", true, host.Query("SELECT CODE FROM CUSTOMER"));
            Assert.Contains("xs:schema", File.ReadAllText(file));
        }

        [Fact]
        public void AccessRightsAndExtCommandReachTheProgramsDelegates()
        {
            // These results come from delegates the example program registered: 3 for CUSTOMER, 0
            // for SALDOC, and JOB1 answering with its data upper-cased after the command name.
            Assert.Equal(3, host.AccessRights(Hosted.Prg, "CUSTOMER"));
            Assert.Equal(0, host.AccessRights(Hosted.Prg, "SALDOC"));
            Assert.Equal("JOB1: SOME DATA", host.ExtCommand(Hosted.Prg, "JOB1", "some data"));
        }

        [Fact]
        public void GetExceptionHandsTheLastExceptionOnce()
        {
            // CallFunction already took the exception text to raise HostError, so the following
            // GetException finds nothing left.
            Assert.Throws<HostError>(() => host.CallFunction(Hosted.Prg, "Example", "Example.Nothing.Greet", ""));
            Assert.Equal("", host.GetException());
            // A 300-character non-ASCII type name checks that a long message still comes back, at
            // least its start.
            string name = new string('Ω', 300);
            Assert.StartsWith("No such type [Example.", Assert.Throws<HostError>(() => host.CallFunction(Hosted.Prg, "Example", "Example." + name + ".Greet", "")).Message);
        }
    }

    /// <summary>A static function that returns nothing, for CallFunction</summary>
    public static class VoidFunction
    {
        /// <summary>
        /// Has the signature CallFunction calls: the support object and one string parameter.
        /// </summary>
        public static void Run(XSupport xs, string prm) { }
    }
}
