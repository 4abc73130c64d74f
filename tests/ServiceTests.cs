/*
 * Runs the XSupport services against the in-process host from Hosted. Most results are texts the
 * host builds from the call's arguments, or the lines it records as shown while a call runs,
 * captured by Hosted.ShownDuring. xs and host are static and shared, so state set here carries
 * across tests, such as scripted answers, the login date and interop setup. ExternalProgramLogsIn
 * ends interop, starts it again from XDll.dll, and re-initializes it with the same library before
 * it returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanrivo.Interop;
using LanrivoHost;
using Xunit;

namespace Lanrivo.Tests
{
    /// <summary>ERP services on XSupport, and external programs that log in to the engine</summary>
    public class ServiceTests
    {
        /// <summary>
        /// One support object and one host serve every test in the class, so tests here are not
        /// isolated from each other's side effects.
        /// </summary>
        static XSupport xs = Hosted.Support;
        static Host host = Hosted.Host;

        [Fact]
        public void Objects()
        {
            // Disposing a module must also remove its handle from the host registry, which is why
            // Get returns null for the freed handle.
            XModule m = xs.CreateModule("CUSTOMER");
            int handle = m.Handle;
            m.Dispose();
            Assert.Null(host.Get<HostModule>(handle));
            // With the create flag false, GetStockObj returns null when no stock object exists.
            // With true it creates one, and a later lookup with false returns that same object,
            // compared by Handle.
            Assert.Null(xs.GetStockObj("SALDOC", false));
            var stock = (XModule)xs.GetStockObj("SALDOC", true);
            Assert.Equal(stock.Handle, ((XModule)xs.GetStockObj("SALDOC", false)).Handle);
            var control = new Panel { Name = "host1" };
            XModule embedded = null;
            // The ref parameter hands back the created module, and the return value is its handle.
            // The form's control is added to the panel and named after the object.
            int form = xs.CreateEmbeddedForm("CUSTOMER", control, ref embedded);
            Assert.Equal(form, embedded.Handle);
            Assert.Equal("CUSTOMER", embedded.ObjName);
            Assert.Equal("CUSTOMER", control.Controls[0].Name);
            int other = xs.CreateEmbeddedForm("SALDOC", control);
            // The first destroy of a form handle returns 0. A second destroy of the same handle
            // throws.
            Assert.Equal(0, xs.DestroyEmbeddedForm(other));
            Assert.Throws<S1Exception>(() => xs.DestroyEmbeddedForm(other));
            // ExecS1Command returns 1 for a known object name and 0 for an unknown one. When a
            // parent control is passed, the shown line ends with "in" and that control's Name.
            Assert.Equal(new[] { "command CUSTOMER" }, Hosted.ShownDuring(() => Assert.Equal(1, xs.ExecS1Command("CUSTOMER", null))));
            Assert.Equal(new[] { "command NOSUCH[A=1] in host1" }, Hosted.ShownDuring(() => Assert.Equal(0, xs.ExecS1Command("NOSUCH[A=1]", control))));
        }

        [Fact]
        public void ReportsAndTexts()
        {
            // Each of these services returns a text the host builds from its arguments, so these
            // checks cover argument passing and order.
            Assert.Equal("report CUSTOMER/Default as PDF (x=1)", xs.ExecReport("CUSTOMER", "Default", "PDF", "x=1"));
            Assert.Equal("dialog of report CUSTOMER/Default", xs.GetReportDialog("CUSTOMER", "Default"));
            Assert.Equal("menu of user 1, application 2, mode 0", xs.GetUserMenu(1, 2, 0));
            Assert.Equal("editor CUSTOMER: C0", xs.GetEditorData("CUSTOMER", "C0"));
            // GetXString reads a string table entry and returns it. GetMessage shows its text
            // instead, so its result is captured through ShownDuring.
            Assert.Equal("Delete this customer?", xs.GetXString("100", 2));
            Assert.Equal("Welcome to Lanrivo", xs.XGetText("GREETING"));
            Assert.Equal(new[] { "Customer code is missing" }, Hosted.ShownDuring(() => xs.GetMessage(100, 1)));
            Assert.Equal("one thousand two hundred thirty-four and fifty cents", xs.Spell(1234.5));
            Assert.Equal("print://SALDOC/Main?key=10&template=T1", xs.PrintDocUrl("SALDOC", "Main", "10", "T1"));
            // The :X.SYS.COMPANY parameter is replaced by the current company id, which is 1000 in
            // this host.
            Assert.Equal("SELECT * FROM SALDOC WHERE COMPANY = 1000", xs.ResolveQuery("SELECT * FROM SALDOC WHERE COMPANY = :X.SYS.COMPANY"));
            // SHA1 gives an uppercase hex digest. An algorithm name the host does not know throws
            // S1Exception.
            Assert.Equal("7110EDA4D09E062AA5E4A390B0A572AC0D2C0220", xs.Encrypt("SHA1", "1234"));
            Assert.Throws<S1Exception>(() => xs.Encrypt("ROT13", "1234"));
            Assert.Equal("rs a/b/c", xs.InternalRS("a", "b", "c"));
            Assert.Equal("agent ping", xs.WebAgent("ping"));
            // "TEMP" maps to the system temp path. Locale returns the LCID of the current culture.
            Assert.Equal(Path.GetTempPath(), xs.Dir("TEMP"));
            Assert.Equal(CultureInfo.CurrentCulture.LCID, xs.Locale());
        }

        [Fact]
        public void MessagesAndDialogs()
        {
            // Warning stores the text, and GetWarning reads it back.
            xs.Warning("low stock");
            Assert.Equal("low stock", xs.GetWarning());
            // This raises a plain Exception carrying the given message, not an S1Exception.
            Assert.Equal("stop here", Assert.Throws<Exception>(() => xs.Exception("stop here")).Message);
            // These two values script the replies of every dialog that follows. They stay set for
            // later tests because host is shared.
            host.Answer = 6;
            host.AnswerText = "new name";
            // XQuestion shows the same string table entry that GetXString returned for 100 and 2,
            // then returns the scripted answer.
            Assert.Equal(new[] { "Delete this customer?" }, Hosted.ShownDuring(() => Assert.Equal(6, xs.XQuestion(100, 2, 7))));
            Assert.Equal(6, xs.AskYesNo("Title", "Sure?"));
            Assert.Equal(6, xs.AskYesNoCancel("Title", "Sure?"));
            string value = "old name";
            // The shown line holds the title, the prompt and the current value in brackets.
            // Afterwards the ref value is replaced by host.AnswerText.
            Assert.Equal(new[] { "Title: Name [old name]" }, Hosted.ShownDuring(() => Assert.Equal(6, xs.InputQuery("Title", "Name", ref value, 0))));
            Assert.Equal("new name", value);
            // CloseApplication only sets host.Closed, so the test keeps running after it.
            xs.CloseApplication();
            Assert.True(host.Closed);
        }

        [Fact]
        public void Session()
        {
            int year, period;
            // A date inside a configured year returns true, with the period equal to the month
            // here, for example 8. A date outside any configured year returns false and sets year
            // to 0.
            Assert.True(xs.GetYearPeriod(new DateTime(2026, 8, 3), out year, out period));
            Assert.Equal(2026, year);
            Assert.Equal(8, period);
            Assert.False(xs.GetYearPeriod(new DateTime(2025, 12, 31), out year, out period));
            Assert.Equal(0, year);
            // SetLoginDate updates both LoginDate and PeriodId, so a seventh-month date gives
            // period 7.
            xs.SetLoginDate(new DateTime(2026, 7, 1), 1);
            Assert.Equal(new DateTime(2026, 7, 1), xs.ConnectionInfo.LoginDate);
            Assert.Equal(7, xs.ConnectionInfo.PeriodId);
            xs.SetLoginDate(new DateTime(2026, 5, 10), 1);
            Assert.Equal(1, xs.ConnectionStatus());
            Assert.True(xs.UserValidate("maria", "secret"));
            Assert.False(xs.UserValidate("maria", "1234"));
            // The same stored value and password pass by default, but fail when false is passed as
            // the third argument.
            Assert.True(xs.PasswordValidate("E5937D08C6B48E1212D1437483308CBA6F117DF9", "secret"));
            Assert.False(xs.PasswordValidate("E5937D08C6B48E1212D1437483308CBA6F117DF9", "secret", false));
            Assert.True(xs.CheckAccess("ANYTHING"));
            // CompareEncoded is static. It accepts the digest Encrypt returned for "1234" and
            // rejects any other text.
            Assert.True(XSupport.CompareEncoded("7110EDA4D09E062AA5E4A390B0A572AC0D2C0220", "1234"));
            Assert.False(XSupport.CompareEncoded("7110EDA4D09E062AA5E4A390B0A572AC0D2C0220", "12345"));
            // The result is an unmanaged pointer to a UTF-16 string, so it is read with
            // PtrToStringUni. An unknown resource name throws.
            Assert.Equal("Customers;Sales;Reports", Marshal.PtrToStringUni(xs.GetResourceItem(XResType.rtMenu, "MAINMENU")));
            Assert.Throws<S1Exception>(() => xs.GetResourceItem(XResType.rtMenu, "NOSUCH"));
            Assert.False(xs.CheckModule(1));
            Assert.False(xs.CheckModule(0));
        }

        [Fact]
        public void CallsOut()
        {
            XModule m = xs.CreateModule("CUSTOMER");
            // LocateData positions the module on record 3, so the published call reads that
            // record's NAME.
            m.LocateData(3);
            Assert.Equal("Gamma Ltd", xs.CallPublished(m, "CUSTOMER.GETFIELD", "NAME"));
            Assert.Equal("CallX(1,a)", xs.CallX(5, 1, "a"));
            string context, type;
            // The context comes back through the out parameter as the given context, '+', and the
            // method name.
            Assert.Equal("getItems({})", XSupport.s1WebRequest("ctx1", "getItems", "{}", out context));
            Assert.Equal("ctx1+getItems", context);
            // With a body only, the body is echoed back as JSON. With a URL and a body, the result
            // is plain text naming both.
            Assert.Equal("{\"a\":1}", xs.CallWebService("{\"a\":1}", out type));
            Assert.Equal("application/json", type);
            Assert.Equal("http://localhost/api <- ping", xs.CallWebService("http://localhost/api", "ping", out type));
            Assert.Equal("text/plain", type);
            Assert.Equal("agent of admin, company 1000", xs.GetAgentInfo());
        }

        [Fact]
        public void ExternalProgramLogsIn()
        {
            string xdll = Path.Combine(Hosted.Bin, "XDll.dll");
            // Interop is ended first, so EchoInt runs with only S1PATH pointing at the bin folder
            // and no explicit InitInterop.
            XSupport.EndInterop();
            Environment.SetEnvironmentVariable("S1PATH", Hosted.Bin);
            Assert.Equal(7, XInterop.EchoInt(7));
            XSupport.EndInterop();
            XSupport.InitInterop(0, xdll);

            // PrgPath is the folder where XCO files are written and resolved. shop.xco is a
            // template whose {0} and {1} placeholders PrepareXCO fills with the user and the
            // company.
            XInterop.PrgPath = Path.GetTempPath();
            File.WriteAllText(Path.Combine(XInterop.PrgPath, "shop.xco"), "USER={0}\nCOMPANY={1}\n");
            string xco = Path.Combine(XInterop.PrgPath, "maria.xco");
            File.WriteAllText(xco, XSupport.PrepareXCO("shop.xco", "maria", 1001));
            // GetSupport with an empty serial and password connects from the XCO alone. The using
            // block disposes the connection afterwards.
            using (XSupport support = XSupport.GetSupport(xco, "", ""))
            {
                Assert.Equal(2, support.ConnectionInfo.UserId);
                Assert.Equal(1001, support.ConnectionInfo.CompanyId);
                Assert.False(support.ConnectionInfo.IsAdministrator);
            }
            // A non-empty serial number is refused by the constructor with this message.
            Assert.Equal("Serial number refused", Assert.Throws<S1Exception>(() => new XSupport(xco, "SERIAL-123", "")).Message);

            // Login also sets the branch and the login date. This user may access CUSTOMER but not
            // SALDOC.
            using (XSupport maria = XSupport.Login(xco, "maria", "secret", 1001, 3, new DateTime(2026, 2, 2)))
            {
                Assert.Equal(3, maria.ConnectionInfo.BranchId);
                Assert.True(maria.CheckAccess("CUSTOMER"));
                Assert.False(maria.CheckAccess("SALDOC"));
                XModule m = maria.CreateModule("CUSTOMER");
                m.LocateData(1);
            }
            // A wrong password throws, and the message names the user. The correct one logs in as
            // an administrator.
            Assert.Equal("Login failed for user admin", Assert.Throws<S1Exception>(() => XSupport.Login(xco, "admin", "wrong", 1000, 1, DateTime.Today, 1)).Message);
            XSupport admin = XSupport.Login(xco, "admin", "1234", 1000, 1, DateTime.Today, 1);
            Assert.True(admin.ConnectionInfo.IsAdministrator);
            // Interop is initialized again from the same library, so it is left initialized for
            // whatever runs next.
            XSupport.EndInterop();
            XSupport.InitInterop(0, xdll);
        }

        [Fact]
        public void InteropHelpers()
        {
            // TestProc joins the first arguments with ':' and the last two with ','.
            Assert.Equal("5:1:2:a,3", XInterop.TestProc(5, 1, 2, "a", 3));
            Assert.Equal("Hello World x", XInterop.HelloWorld("x"));
            Assert.Equal(125, XInterop.EchoInt(125));
            unsafe
            {
                // AllocMem returns native memory, used here as four ints, that has to be released
                // with FreeMem.
                int* p = (int*)XInterop.AllocMem(16);
                p[3] = 42;
                Assert.Equal(42, p[3]);
                XInterop.FreeMem(p);
            }
            // host.Add registers the string object and returns its handle. Greek text written
            // through interop must read back identical on both the host side and the interop side,
            // and so must an empty string.
            int s = host.Add(new DelphiStr());
            XInterop.SetDelphiString(s, "Ελληνικά");
            Assert.Equal("Ελληνικά", host.DelphiValue(s));
            Assert.Equal("Ελληνικά", XInterop.GetDelphiString(s));
            XInterop.SetDelphiString(s, "");
            Assert.Equal("", XInterop.GetDelphiString(s));
        }
    }
}
