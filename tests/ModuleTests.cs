/*
 * Exercises XModule against the host's objects: editing data and the state changes it brings,
 * parent and child navigation, published calls and formulas, properties, editors and string lists,
 * and actions the host performs such as printing, input boxes, copy and paste. Each test builds
 * its project table afresh through Project, so its rows start as P1 Bridge 100 and P2 Tower 250.5
 * every time.
 */
using System;
using System.IO;
using System.Linq;
using Lanrivo.Interop;
using LanrivoHost;
using Xunit;

namespace Lanrivo.Tests
{
    /// <summary>XModule against the host's objects</summary>
    public class ModuleTests
    {
        static XSupport xs = Hosted.Support;
        static Host host = Hosted.Host;

        /// <summary>A project object of its own, so that these tests change no data the others read</summary>
        static XModule Project(string name = "PRJC")
        {
            // The key column carries the table's name, as CUSTOMER does in the host's tables, and
            // holds the ids that LocateData takes.
            xs.ExecuteSQL("CREATE TABLE IF NOT EXISTS " + name + " (" + name + " INTEGER PRIMARY KEY, CODE VARCHAR(20), NAME VARCHAR(50), AMOUNT REAL)");
            // Deleting before inserting leaves exactly ids 1 and 2 on every call, even when
            // several tests reuse PRJC in the same database.
            xs.ExecuteSQL("DELETE FROM " + name);
            xs.ExecuteSQL("INSERT INTO " + name + " VALUES (1, 'P1', 'Bridge', 100), (2, 'P2', 'Tower', 250.5)");
            // The bracket part sets list and form, which List and Form give back as Active and
            // Main.
            return xs.CreateModule(name + "[LIST=Active,FORM=Main]");
        }

        [Fact]
        public void DataOperations()
        {
            XModule m = Project("PRJD");
            // A new module has no record; locating one moves it to modify.
            Assert.Equal(ModuleState.msNone, m.State);
            m.LocateData(2);
            Assert.Equal(ModuleState.msModify, m.State);
            XTable t = m.GetTable("PRJD");
            Assert.Equal("Tower", t.Current["NAME"]);
            t.Current["NAME"] = "Tall Tower";
            // PostData writes the edited row to the table and returns 1.
            Assert.Equal(1, m.PostData());
            Assert.Equal("Tall Tower", xs.SQL("SELECT NAME FROM PRJD WHERE PRJD = 2"));
            m.InsertData();
            Assert.Equal(ModuleState.msInsert, m.State);
            t = m.GetTable("PRJD");
            // Inserting fills the key with the next id, 3 after rows 1 and 2; InsertData(false)
            // leaves it DBNull instead.
            Assert.Equal(3, t.Current[1]);
            t.Current["CODE"] = "P3";
            Assert.Equal(1, m.PostData());
            m.InsertData(false);
            Assert.Equal(DBNull.Value, m.GetTable("PRJD").Current[1]);
            m.CancelEdits();
            Assert.Equal(ModuleState.msNone, m.State);
            m.LocateData(1);
            m.DeleteData();
            Assert.Equal(ModuleState.msNone, m.State);
            // Deleting record 1 leaves rows 2 and 3, so the count is 2.
            Assert.Equal(2L, Convert.ToInt64(xs.SQL("SELECT count(*) FROM PRJD")));
            m.LocateData(3);
            m.GetTable("PRJD").Current["NAME"] = "Dam";
            // BatchExecute also writes the pending edit to the table.
            Assert.Equal(1, m.BatchExecute());
            Assert.Equal("Dam", xs.SQL("SELECT NAME FROM PRJD WHERE PRJD = 3"));
        }

        [Fact]
        public void OperationsWithoutACurrentRecord()
        {
            XModule m = Project("PRJE");
            // With no located record, post and delete both fail with the host's message.
            Assert.Equal("No Current Record", Assert.Throws<S1Exception>(() => m.PostData()).Message);
            Assert.Equal("No Current Record", Assert.Throws<S1Exception>(() => m.DeleteData()).Message);
        }

        [Fact]
        public void Navigation()
        {
            XModule m = Project();
            // A top-level module has no parent, while a child made from it points back to it by
            // handle.
            Assert.Null(m.GetParentModule());
            XModule child = m.GetChildModule("CUSTOMER");
            Assert.Equal("CUSTOMER", child.ObjName);
            Assert.Equal(m.Handle, child.GetParentModule().Handle);
            Assert.Equal("PRJC", m.ObjName);
            Assert.Equal("Active", m.List());
            Assert.Equal("Main", m.Form());
            m.LocateData(2);
            Assert.Equal(2, m.ObjID());
            // Answer preset to 1 is what OpenSubForm returns; closing the sub form a second time
            // throws because it is no longer open.
            host.Answer = 1;
            Assert.Equal(1, m.OpenSubForm("DETAILS", 0));
            m.CloseSubForm("DETAILS");
            Assert.Throws<S1Exception>(() => m.CloseSubForm("DETAILS"));
            m.CloseForm();
            Assert.True(host.Get<HostModule>(m.Handle).FormClosed);
        }

        [Fact]
        public void CallsAndFormulas()
        {
            XModule m = Project();
            m.LocateData(2);
            Assert.Equal("Tower", m.CallPublished("PRJC.GETFIELD", "NAME"));
            // AMOUNT 250.5 doubled gives 501.
            Assert.Equal(501.0, Convert.ToDouble(m.EvalFormula("PRJC.AMOUNT * 2")));
            Assert.Equal("P2-Tower", m.Eval("CODE + '-' + NAME"));
            Assert.Equal(1, m.Exec("COUNT"));
            // SETFIELD returns the value it set and changes the current record.
            Assert.Equal("Bridge", m.Exec("SETFIELD", "NAME", "Bridge"));
            Assert.Equal("Bridge", m.GetTable("PRJC").Current["NAME"]);
            Assert.Equal("P2 costs 250.5", m.ResolveExpression("CODE costs AMOUNT"));
            XModule all = Project();
            all.Exec("LOCATE", 1);
            // Sum covers only the located record, so it is 100 rather than 350.5, and FilterSum
            // gives 0 when no row matches.
            Assert.Equal(100.0, all.Sum("AMOUNT"));
            Assert.Equal(100.0, all.FilterSum("PRJC.AMOUNT", "CODE = 'P1'"));
            Assert.Equal(0.0, all.FilterSum("AMOUNT", "CODE = 'P9'"));
        }

        [Fact]
        public void PropertiesEditorsAndStringLists()
        {
            XModule m = Project();
            m.SetProperty("CAPTION", "Projects");
            // Property names match regardless of case; an unknown one gives null.
            Assert.Equal("Projects", m.GetProperty("caption"));
            Assert.Null(m.GetProperty("NONE"));
            m.SetFieldEditor("PRJC.CODE", "PRJC(W[ISACTIVE=1])");
            m.ResolveEditors("PRJC");
            m.FieldColor("NAME", 255);
            m.LocateData(1);
            m.FocusField("PRJC.NAME");
            Assert.Throws<S1Exception>(() => m.FocusField("PRJC.NOSUCH"));
            var hm = host.Get<HostModule>(m.Handle);
            // The host records resolved editors, field colours and the focused field, which these
            // checks read back.
            Assert.Equal(new[] { "PRJC.CODE=PRJC(W[ISACTIVE=1])" }, hm.Resolved);
            Assert.Equal(255, hm.Colors["NAME"]);
            Assert.Equal("PRJC.NAME", hm.Focused);
            // string lists with more items than the longest is long come back whole
            foreach (var c in "abcd") m.AddParam(c.ToString(), "1");
            // Each AddParam adds a name=value item in call order.
            Assert.Equal(new[] { "a=1", "b=1", "c=1", "d=1" }, m.Params);
            Assert.Equal(new[] { "Bridge" }, m.FindStrings("NAME"));
            Assert.Equal(new[] { "1" }, m.BrowserSelected());
        }

        [Fact]
        public void HostSideActions()
        {
            XModule m = Project();
            m.LocateData(1);
            Assert.Equal("s360://PRJC/Main?key=1", m.GetS360ViewLink("Main", "1"));
            m.SetDocPrint(2, 1, 5, "LaserJet", "Invoice");
            // SetDocPrint's five arguments reach the host joined by semicolons.
            Assert.Equal("2;1;5;LaserJet;Invoice", host.Get<HostModule>(m.Handle).DocPrint);
            string file = Path.GetTempFileName();
            Assert.Equal(file, m.PrintForm(7, "LaserJet", file));
            // PrintForm returns the file name and writes the form number and the record's fields
            // joined by semicolons.
            Assert.Equal("PRJC form 7: 1;P1;Bridge;100", File.ReadAllText(file));
            host.AnswerText = "";
            // An empty host answer makes InputBox return the default.
            Assert.Equal("default", m.InputBox("Title", "Name?", "default"));
            host.AnswerText = "typed";
            Assert.Equal("typed", m.InputBox("Title", "Name?", "default"));
            Assert.True(m.Copy());
            XModule other = Project();
            // Paste fails on a module with no located record and succeeds once one is located,
            // copying NAME from the copied record.
            Assert.False(other.Paste());
            other.LocateData(2);
            Assert.True(other.Paste());
            Assert.Equal("Bridge", other.GetTable("PRJC").Current["NAME"]);
            Assert.True(m.QuickView("CUSTOMER", "Default", "2"));
            // QuickView returns false for a customer id with no row.
            Assert.False(m.QuickView("CUSTOMER", "Default", "99"));
        }
    }
}
