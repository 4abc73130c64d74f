/*
 * Checks, through the shared host fixture, that the support object created when the example
 * assembly was loaded carries the connection block the program was opened with, and that refusals
 * from the host reach code as S1Exception with the host's own message text.
 */
using System;
using Lanrivo.Interop;
using Xunit;

namespace Lanrivo.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void OpenPrgGivesTheHostsConnectionBlock()
        {
            // The expected company, branch, login date and administrator flag repeat the arguments
            // of the fixture's OpenPrg call, so changing either side means changing both.
            XConnectionInfo info = Hosted.Support.ConnectionInfo;
            Assert.Equal(1, info.UserId);
            Assert.Equal(1000, info.CompanyId);
            Assert.Equal(2, info.BranchId);
            Assert.Equal(2026, info.YearId);
            Assert.Equal(5, info.PeriodId);
            Assert.True(info.IsAdministrator);
            Assert.Equal(new DateTime(2026, 5, 10), info.LoginDate);
            Assert.Equal(new DateTime(2026, 1, 1), info.StartFyDate);
            Assert.Equal(new DateTime(2026, 5, 31), info.EndPeriodDate);
            // ANSI text from the host is decoded with the block's code page (1253, Greek)
            Assert.Equal("Άλφα", Hosted.Support.GetSQLDataSet("SELECT 'Άλφα' AS NAME")[0, 1]);
        }

        [Fact]
        public void HostRefusalsRaiseS1Exception()
        {
            var xs = Hosted.Support;
            // XError with code 100 throws instead of returning, with the host's text for that code
            // as the message.
            Assert.Equal("Customer code is missing", Assert.Throws<S1Exception>(() => xs.XError(100, 1, 0)).Message);
            var table = xs.GetSQLDataSet("SELECT NAME FROM CUSTOMER WHERE 0");
            // WHERE 0 gives an empty table, so both row 0 and the current record fail.
            Assert.Equal("Lanrivo range Error", Assert.Throws<S1Exception>(() => table[0, 1]).Message);
            Assert.Equal("No Current Record", Assert.Throws<S1Exception>(() => table.Current[1]).Message);
            Assert.Equal("Cannot Create Object", Assert.Throws<S1Exception>(() => xs.CreateModule("NOSUCHOBJECT")).Message);
        }
    }
}
