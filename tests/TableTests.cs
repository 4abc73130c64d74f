/*
 * Tests XTable, the wrapper over host memory tables that come from SQL run through the shared
 * XSupport. It covers typed value round trips, table shape, sorting and searching, editing through
 * the current row, export formats, direct SQL and field errors. In the indexer and the typed
 * accessors, rows count from 0 and field numbers from 1, as t[0, i + 1] shows. Most tests read the
 * CUSTOMER table and rely on its three rows.
 */
using System;
using System.Linq;
using Lanrivo.Interop;
using LanrivoHost;
using Xunit;

namespace Lanrivo.Tests
{
    /// <summary>Memory tables and SQL through the host</summary>
    public class TableTests
    {
        static XSupport xs = Hosted.Support;

        /// <summary>
        /// Creates ALLTYPES if it does not exist, selects it and appends one blank row, so the
        /// returned dataset can be written to straight away.
        /// </summary>
        static XTable Types()
        {
            xs.ExecuteSQL("CREATE TABLE IF NOT EXISTS ALLTYPES (N AUTOINC, S SMALLINT, I INTEGER, F REAL, D DATETIME, A VARCHAR(20), M MEMO, W NVARCHAR(20), WM NTEXT, B BLOB)");
            var t = xs.GetSQLDataSet("SELECT * FROM ALLTYPES");
            t.Add();
            return t;
        }

        [Fact]
        public void ValuesOfEveryFieldTypeGoBothWays()
        {
            XTable t = Types();
            var date = new DateTime(2026, 3, 4, 5, 6, 7);
            // Holds one value per column in CREATE TABLE order, so values[i] goes to field i + 1,
            // starting with the AUTOINC column N.
            object[] values = { 9, 2, 40, 2.5, date, "Καλή", "memo €", "Ωmega", "wide memo", new byte[] { 1, 0, 255 } };
            for (int i = 0; i < values.Length; i++)
                t[0, i + 1] = values[i];
            for (int i = 0; i < values.Length; i++)
                Assert.Equal(i == 1 ? (short)2 : values[i], t[0, i + 1]);
            Assert.Equal(date, t.GetAsDateTime(0, "D"));
            // The typed setters and getters take a field either by name or by number, and mixing
            // them checks both overloads.
            t.SetAsInteger(0, "I", 41);
            t.SetAsFloat(0, 4, 1.25);
            t.SetAsString(0, "A", "abc");
            t.SetAsDateTime(0, 5, date.AddDays(1));
            t.SetAsBuffer(0, 10, new byte[] { 7 });
            Assert.Equal(41, t.GetAsInteger(0, 3));
            Assert.Equal(1.25, t.GetAsFloat(0, "F"));
            Assert.Equal("abc", t.GetAsString(0, 6));
            Assert.Equal(date.AddDays(1), t[0, "D"]);
            Assert.Equal(new byte[] { 7 }, t[0, "B"]);
            t[0, "S"] = (short)3;
            Assert.Equal((short)3, t[0, "S"]);
            // 5003 characters in the NTEXT column check that long wide values come back in full.
            string longText = new string('x', 5000) + "end";
            t[0, "WM"] = longText;
            Assert.Equal(longText, t.GetAsString(0, "WM"));
            // A null write reads back as DBNull.Value, not null.
            t[0, "A"] = null;
            Assert.Equal(DBNull.Value, t[0, "A"]);
        }

        [Fact]
        public void ShapeOfATable()
        {
            XTable t = xs.GetSQLDataSet("SELECT CUSTOMER, CODE, NAME FROM CUSTOMER");
            Assert.Equal(3, t.FieldCount);
            Assert.Equal(3, t.Count);
            // GetFieldNo ignores case and returns 0 for an unknown name, since 0 is never a valid
            // field number.
            Assert.Equal("CODE", t.FieldName(2));
            Assert.Equal(3, t.GetFieldNo("name"));
            Assert.Equal(0, t.GetFieldNo("NOSUCH"));
            XFieldDef[] defs = t.GetFieldDefs();
            Assert.Equal(new[] { "CUSTOMER", "CODE", "NAME" }, defs.Select(d => d.FieldName));
            Assert.Equal("ftInteger ftString ftString", string.Join(" ", defs.Select(d => d.FieldType)));
            // defs[2] is NAME, a string field of size 128.
            Assert.Equal(128, defs[2].Size);
            t.TableName = "CUST";
            t.InternalTableName = "CUSTINT";
            Assert.Equal("CUST", t.TableName);
            Assert.Equal("CUSTINT", t.InternalTableName);
            // Add appends at the end and returns the new row's index, 3 with three rows. Removing
            // row 0 brings Count back to 3 and moves the former second row to index 0.
            Assert.Equal(3, t.Add());
            t.Remove(0);
            Assert.Equal(3, t.Count);
            Assert.Equal("C002", t[0, "CODE"]);
        }

        [Fact]
        public void SortFindAndLookup()
        {
            XTable t = xs.GetSQLDataSet("SELECT CUSTOMER, CODE, NAME, PRIORITY FROM CUSTOMER");
            // Field names are separated by ';'. The result is ordered by PRIORITY and then by
            // NAME. The second Sort uses field numbers, and afterwards CUSTOMER reads 1, 3, 2.
            t.Sort("PRIORITY;NAME", true, true);
            Assert.Equal(new object[] { "Beta Foods", "Gamma Ltd", "Alpha Trading" }, Enumerable.Range(0, 3).Select(i => t[i, "NAME"]));
            t.Sort(4, 1, 0);
            Assert.Equal(new object[] { 1, 3, 2 }, Enumerable.Range(0, 3).Select(i => t[i, 1]));
            // Find returns a row index, or -1 when no row matches. It accepts field numbers in an
            // array or a ';' list of names. The match on "code" and "c001" shows that both the
            // field name and the value ignore case.
            Assert.Equal(2, t.Find(new[] { 1 }, 2));
            Assert.Equal(1, t.Find(new[] { 4, 1 }, (short)1, 3));
            Assert.Equal(0, t.Find("code", "c001"));
            Assert.Equal(-1, t.Find("CODE;PRIORITY", "C001", (short)2));
            Assert.Equal("Gamma Ltd", t.Lookup("CODE", "NAME", "C003"));
            // Lookup returns a single value for one result field, an object[] for several, and
            // null when nothing matches.
            Assert.Equal(new object[] { "Gamma Ltd", (short)1 }, (object[])t.Lookup("CUSTOMER", "NAME;PRIORITY", 3));
            Assert.Null(t.Lookup("CODE", "NAME", "C999"));
        }

        [Fact]
        public void TheCurrentRow()
        {
            XTable t = xs.GetSQLDataSet("SELECT CUSTOMER, NAME FROM CUSTOMER");
            // Current is a cursor over the table that starts at RecNo 0.
            XRow row = t.Current;
            Assert.Equal(0, row.RecNo);
            row.RecNo = 2;
            Assert.Equal("Gamma Ltd", row["NAME"]);
            row.Edit(1);
            // State is 1 while editing, 2 while inserting and 0 once Post has run.
            Assert.Equal(1, t.State());
            row["NAME"] = "Beta Foods SA";
            row.Post();
            Assert.Equal(0, t.State());
            Assert.Equal("Beta Foods SA", t[1, 2]);
            row.Insert();
            Assert.Equal(2, t.State());
            row[1] = 4;
            row.Post();
            // The inserted row, with key 4, lands at index 1, the current position, which shifts
            // the later rows down.
            Assert.Equal(new object[] { 1, 4, 2, 3 }, Enumerable.Range(0, 4).Select(i => t[i, 1]));
            row.Append();
            // Append moves the cursor to the new end row. Deleting it brings Count back to 4, and
            // after Resync RecNo reads 3.
            Assert.Equal(4, row.RecNo);
            row.Delete();
            Assert.Equal(4, t.Count);
            t.DisableControls();
            t.EnableControls();
            t.Resync();
            Assert.Equal(3, row.RecNo);
        }

        [Fact]
        public void ExportsBuiltFromTheRows()
        {
            XTable t = xs.GetSQLDataSet("SELECT CODE, BALANCE FROM CUSTOMER WHERE CUSTOMER < 3");
            // With true, CreateDataTable copies the rows into typed columns, so BALANCE is double.
            // With false it gives the columns only, with no rows.
            var dt = t.CreateDataTable(true);
            Assert.Equal(typeof(double), dt.Columns["BALANCE"].DataType);
            Assert.Equal("C002", dt.Rows[1]["CODE"]);
            Assert.Equal(0, t.CreateDataTable(false).Rows.Count);
            // GetHTML takes a field list or "*". Text cells are left-aligned and numeric cells
            // right-aligned.
            Assert.Equal("<table><tr><th>CODE</th></tr><tr><td align=\"left\">C001</td></tr><tr><td align=\"left\">C002</td></tr></table>", t.GetHTML("CODE"));
            Assert.Contains("<td align=\"right\">120.5</td>", t.GetHTML("*"));
            Assert.Contains("<CODE>C002</CODE>", t.GetXML(false));
            // GetXML(true) includes an inline xs:schema, and GetXML(false) leaves it out.
            Assert.Contains("xs:schema", t.GetXML(true));
            Assert.DoesNotContain("xs:schema", t.GetXML(false));
            Assert.Equal("[{\"CODE\":\"C001\",\"BALANCE\":120.5},{\"CODE\":\"C002\",\"BALANCE\":80}]", t.JSON());
            // The CSV output uses ';' between fields and CRLF between lines, with a header row and
            // no trailing line break.
            Assert.Equal("CODE;BALANCE\r\nC001;120.5\r\nC002;80", t.CSV());
            Assert.Equal("[\"C001\",\"C002\"]", t.JSON_ARRAY());
            string file = System.IO.Path.GetTempFileName();
            t.WriteXML(file, false);
            Assert.Contains("<CODE>C001</CODE>", System.IO.File.ReadAllText(file));
        }

        [Fact]
        public void SqlThroughTheHost()
        {
            // Parameters @p1, @p2, ... are bound in argument order. ExecuteSQL returns 0 on
            // success and a nonzero value on failure instead of throwing.
            Assert.Equal(0, xs.ExecuteSQL("INSERT INTO ITELINES (MTRLINES, FINDOC, CODE) VALUES (@p1, @p2, @p3)", 100, 99, "NEW"));
            Assert.NotEqual(0, xs.ExecuteSQL("INSERT INTO NOSUCHTABLE VALUES (1)"));
            XTable lines = xs.GetSQLDataSet("SELECT CODE FROM ITELINES WHERE FINDOC = @p1", 99);
            Assert.Equal("NEW", lines[0, 1]);
            // Statements separated by ';' produce one table each, in order.
            XTable[] sets = xs.GetSQLDataSets("SELECT CODE FROM CUSTOMER; SELECT FINDOC FROM SALDOC");
            Assert.Equal(new[] { 3, 1 }, sets.Select(s => s.Count));
            // SQL returns a single value for one column, and an object[] of the first row's values
            // for several columns.
            Assert.Equal(3L, Convert.ToInt64(xs.SQL("SELECT count(*) FROM CUSTOMER")));
            Assert.Equal(new object[] { "C002", 80.0 }, (object[])xs.SQL("SELECT CODE, BALANCE FROM CUSTOMER WHERE CUSTOMER = @p1", 2));
            // An unknown name gives null unless the create flag is true, in which case an empty
            // table with no fields is returned.
            Assert.Null(xs.GetMemoryTable("SCRATCH"));
            Assert.Equal(0, xs.GetMemoryTable("SCRATCH", true).FieldCount);
            Assert.Equal(3, xs.GetMemoryTable("CUSTOMER").Count);
            var owned = xs.GetSQLDataSet("SELECT 1");
            // TablePtr holds the host handle. Disposing the dataset removes that handle from the
            // host registry.
            int handle = (int)owned.TablePtr;
            Assert.NotNull(Hosted.Host.Get<MemTable>(handle));
            owned.Dispose();
            Assert.Null(Hosted.Host.Get<MemTable>(handle));
        }

        [Fact]
        public void FieldErrors()
        {
            XTable t = xs.GetSQLDataSet("SELECT CODE FROM CUSTOMER");
            // A field number past the last field throws S1Exception, while an unknown field name
            // throws a plain Exception.
            Assert.Equal("Lanrivo range Error", Assert.Throws<S1Exception>(() => t[0, 2]).Message);
            Assert.Equal("Field 'NOSUCH' not Found", Assert.Throws<Exception>(() => t[0, "NOSUCH"]).Message);
        }
    }
}
