using System;
using System.IO;
using System.Data;
using System.Text;
using System.Runtime.InteropServices;
using System.Reflection;
using Lanrivo.Interop;

namespace Lanrivo
{
    public class XRow
    {
        XTable databuf;


        /// <summary>Initializes the current XRow object </summary>
        /// <param name="table">The parent XTable object</param>
        internal XRow(XTable table)
        {
            databuf = table;
        }

        /// <summary>Gets or sets field value as object </summary>
        /// <param name="fieldno">Field number</param>
        public object this[int fieldno]
        {
            // Every access passes the fixed row id -99 instead of a row number, so an XRow holds
            // no row number of its own.
            get { return databuf[-99, fieldno]; }
            set { databuf[-99, fieldno] = value; }
        }

        /// <summary>Gets or sets field value as object </summary>
        /// <param name="fieldname">Field Name</param>
        public object this[string fieldname]
        {
            get { return databuf[-99, fieldname]; }
            set { databuf[-99, fieldname] = value; }
        }

        /// <summary>Emulates TDataSet.Edit() method </summary>
        /// <param name="recno">Edits the specific record</param>
        public void Edit(int recno)
        {
            databuf.Invoke(XFunctions.TDataSet_Ops, 3, recno);
        }

        /// <summary>Emulates TDataSet.Insert() method </summary>
        public void Insert()
        {
            databuf.Invoke(XFunctions.TDataSet_Ops, 4);
        }

        /// <summary>Emulates TDataSet.Post() method </summary>
        public void Post()
        {
            databuf.Invoke(XFunctions.TDataSet_Ops, 5);
        }

        /// <summary>Emulates TDataSet.Delete() method </summary>
        public void Delete()
        {
            databuf.Invoke(XFunctions.TDataSet_Ops, 6);
        }

        /// <summary>Emulates TDataSet.Append() method </summary>
        public void Append()
        {
            databuf.Invoke(XFunctions.TDataSet_Ops, 7);
        }

        /// <summary>Gets or sets the current record
        /// number of the parent XTable object </summary>
        public unsafe int RecNo
        {
            get
            {
                int a;

                databuf.Invoke(XFunctions.TDataSet_Ops, 1, (int)&a);

                // The native record number is 1-based. Native 1 becomes 0, and native 0 stays 0,
                // so both read as 0 here.
                if (a > 0)
                {
                    a--;
                }
                return a;
            }
            // The setter adds 1 to match: RecNo = 0 sends 1.
            set { databuf.Invoke(XFunctions.TDataSet_Ops, 2, value + 1); }
        }
    }

    /// <summary>XTable is the object that represents a multidimensional 
    /// in-memory table </summary>
    public partial class XTable : XDisposable
    {
        /// <summary>The pointer to the actual C++/Delphi data structure</summary>
        public Int64 TablePtr;
        XFieldType[] FieldTypes;
        XRow current;
        Encoding enc;

        /// <summary>Initializes the current XTable object based on
        /// a specific C++ or Delphi pointer</summary>
        /// <param name="data">C++ or Delphi data structure</param>
        /// <param name="dispose">if true will free memory upon XTable disposal</param>
        /// <param name="enc">Encoding used for ANSI string fields</param>
        public XTable(Int64 data, bool dispose = false, Encoding enc = null)
        {
            TablePtr = data;
            // The field definitions are read once here. The indexer setter reads them again only
            // if FieldTypes is empty.
            GetFieldDefs(null, false);
            current = new XRow(this);
            this.enc = enc;
            // handle and Destroy are set only when dispose is true.
            if (dispose)
            {
                handle = (int)data;
                Destroy = 1;
            }
        }

        internal unsafe int Invoke(XFunctions disp, int prm2, int prm3 = 0, int prm4 = 0)
        {
            // The address of a local copy of TablePtr is passed, not its value. Anything the
            // native side writes through it never reaches TablePtr.
            Int64 ptr = TablePtr;
            return XInterop.Invoke((int) &ptr, disp, prm2, prm3, prm4);
        }

        unsafe int intInvoke(XFunctions disp)
        {
            int result;
            Invoke(disp, (int)(&result));
            return result;
        }


        private unsafe string strInvoke(XFunctions disp, int prm2 = 0)
        {
            // The native side must write a null-terminated string of at most 511 characters.
            char* result = stackalloc char[512];

            Invoke(disp, (int)result, prm2);
            return new string(result);
        }


        /// <summary>Returns the number of fields in memory table </summary>
        public int FieldCount
        {
            get { return intInvoke(XFunctions.TDatabuf_FieldCount); }
        }

        /// <summary>Returns the number of records in memory table </summary>
        public int Count
        {
            get { return intInvoke(XFunctions.TDatabuf_RecordCount); }
        }

        /// <summary>Creates a ADO.NET DataTable object based on the current
        /// XTable object without Move to Native code.
        /// </summary>
        /// <param name="FillData">Indicates if the Generated DataTable will have data</param> 
        public DataTable CreateDataTable(bool FillData)
        {
            var result = new DataTable(TableName);

            GetFieldDefs(result, false);

            // Count and FieldCount are read once, before the loop. Rows are 0-based while fields
            // are 1-based, so column j reads field j + 1.
            int count = this.Count;
            int fields = this.FieldCount;

            if (FillData)
            {
                for (int i = 0; i < count; i++)
                {
                    DataRow row = result.NewRow();
                    for (int j = 0; j < fields; j++)
                    {
                        row[j] = this[i, j + 1];
                    }
                    result.Rows.Add(row);
                }
            }
            return result;
        }

        static DataTable CreateDataTable(Int64 Ptr)
        {
            return new XTable(Ptr).CreateDataTable(true);
        }

        /// <summary>
        /// A result of 0 means the name was not found, because valid field numbers start at 1.
        /// </summary>
        unsafe int GetFieldNo(String fieldname, bool error = false)
        {
            int result;

            fixed (char* ffieldname = fieldname)
            {
                Invoke(XFunctions.TDatabuf_GetFieldNo, (int)ffieldname, (int)&result);
            }

            if (result == 0 && error)
                throw new Exception(String.Format("Field '{0}' not Found", fieldname));
            return result;
        }

        /// <summary>
        /// tmp is a three-int record: row id, field id, and a slot where the native side writes the
        /// value length.
        /// </summary>
        unsafe void* AsPointer(int rowid, int fieldid, int* len, int* ftype)
        {
            void* p;
            int* tmp = stackalloc int[3];
            tmp[0] = rowid;
            tmp[1] = fieldid;

            Invoke(XFunctions.TDatabuf_GetAsPointer, (int)tmp, (int)&p, (int)ftype);

            *len = tmp[2];
            return p;
        }

        static unsafe Int64 FromDelphiDate(Double* p)
        {
            // The double is truncated to a whole number first and then scaled by 10,000 ticks. One
            // day is subtracted: 24*60*60*10,000,000 = 864,000,000,000 ticks. For example,
            // 2,000,000,000.7 becomes 20,000,000,000,000 - 864,000,000,000 = 19,136,000,000,000
            // ticks.
            return (Int64)(*p) * 10000 - (24 * 60 * 60 * (Int64)10000000L);
        }


        //https://msdn.microsoft.com/en-us/library/system.datetime(v=vs.110).aspx

        /// <summary>Gets field value as Integer as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <returns>A 32-bit integer</returns>
        public unsafe int GetAsInteger(int rowid, int fieldid)
        {
            int ret;
            Invoke(XFunctions.TDatabuf_GetAsInteger, rowid, fieldid, (int)&ret);
            return ret;
        }

        /// <summary>Sets field value as Integer as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <param name="value">The value to assign to the field</param>
        public void SetAsInteger(int rowid, int fieldid, int value)
        {
            Invoke(XFunctions.TDatabuf_SetAsInteger, rowid, fieldid, value);
        }


        /// <summary>Gets field value as Integer as it is stored
        /// in the memory table</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <returns>A 32-bit integer</returns>
        public int GetAsInteger(int rowid, String fieldname)
        {
            return GetAsInteger(rowid, GetFieldNo(fieldname, true));
        }

        /// <summary>Gets field value as Integer as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <param name="value">A 32-bit integer</param>
        public void SetAsInteger(int rowid, String fieldname, int value)
        {
            SetAsInteger(rowid, GetFieldNo(fieldname, true), value);
        }

        /// <summary>Gets field value as Float as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <returns>A 64-bit float</returns>
        public unsafe double GetAsFloat(int rowid, int fieldid)
        {
            double ret;
            Invoke(XFunctions.TDatabuf_GetAsFloat, rowid, fieldid, (int)&ret);
            return ret;
        }


        /// <summary>Sets field value as Float as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <param name="value">A 64-bit float</param>
        public unsafe void SetAsFloat(int rowid, int fieldid, double value)
        {
            Invoke(XFunctions.TDatabuf_SetAsFloat, rowid, fieldid, (int)&value);
        }

        /// <summary>Gets field value as Float as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <returns>A 64-bit float</returns>
        public double GetAsFloat(int rowid, String fieldname)
        {
            return GetAsFloat(rowid, GetFieldNo(fieldname, true));
        }

        /// <summary>Sets field value as Float as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <param name="value">A 64-bit float</param>
        public void SetAsFloat(int rowid, String fieldname, double value)
        {
            SetAsFloat(rowid, GetFieldNo(fieldname, true), value);
        }


        /// <summary>Gets field value as DateTime as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <returns>a DateTime structure</returns>
        public unsafe DateTime GetAsDateTime(int rowid, int fieldid)
        {
            double p;
            Invoke(XFunctions.TDatabuf_GetAsDateTime, rowid, fieldid, (int)&p);
            return DateTime.FromOADate(p);
        }


        /// <summary>Sets field value as DateTime as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <param name="value">A DateTime structure</param>
        public unsafe void SetAsDateTime(int rowid, int fieldid, DateTime value)
        {
            double dbl = value.ToOADate();
            Invoke(XFunctions.TDatabuf_SetAsDateTime, rowid, fieldid, (int)&dbl);
        }


        /// <summary>Gets field value as DateTime as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <returns>a DateTime structure</returns>
        public DateTime GetAsDateTime(int rowid, String fieldname)
        {
            return GetAsDateTime(rowid, GetFieldNo(fieldname, true));
        }

        /// <summary>Sets field value as DateTime as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <param name="value">a DateTime structure</param>
        public void SetAsDateTime(int rowid, String fieldname, DateTime value)
        {
            SetAsDateTime(rowid, GetFieldNo(fieldname, true), value);
        }


        /// <summary>Gets field value as a string as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <returns>a string</returns>
        public unsafe string GetAsString(int rowid, int fieldid)
        {
            char* tmp = stackalloc char[4096];
            int len = Invoke(XFunctions.TDatabuf_GetAsString, rowid, fieldid, (int)tmp);
            string result;
            if (len > 0)
            {
                // A positive return means the value is fetched a second time through GetExtString
                // into a heap buffer of len characters. For example, len 5000 allocates 10,000
                // bytes. The terminator must fall inside those len characters, because new
                // string(char*) scans for it.
                var p = Marshal.AllocHGlobal(len * 2);
                Invoke(XFunctions.TDatabuf_GetExtString, rowid, fieldid, p.ToInt32());
                result = new string((char*)p.ToPointer());
                Marshal.FreeHGlobal(p);
            }
            else
                result = new String(tmp);

            return result;
        }

        /// <summary>Sets field value as a string as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        /// <param name="value">a string</param>
        public unsafe void SetAsString(int rowid, int fieldid, String value)
        {
            // A null string pins to a null pointer, which is passed through as 0. The indexer
            // setter sends null through SetNull instead.
            fixed (char* p = value)
                Invoke(XFunctions.TDatabuf_SetAsString, rowid, fieldid, (int)p);
        }

        /// <summary>Gets field value as a string as it is stored
        /// in the memory table.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <returns>a string</returns>
        public String GetAsString(int rowid, String fieldname)
        {
            return GetAsString(rowid, GetFieldNo(fieldname, true));
        }

        /// <summary>Sets field value as a string as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        /// <param name="value">a string</param>
        public void SetAsString(int rowid, String fieldname, String value)
        {
            SetAsString(rowid, GetFieldNo(fieldname, true), value);
        }

        /// <summary>Sets field value as a buffer as it is stored
        /// in the memory table. This method moves directly
        /// to Delphi (or C++) without marshalling</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field name in memory table</param>
        /// <param name="value">a byte array</param>
        public unsafe void SetAsBuffer(int rowid, int fieldid, byte[] value)
        {
            int* pp = stackalloc int[2];
            pp[0] = value.Length;

            fixed (byte* b = value)
            {
                // The {length, address} record is valid only inside this fixed block. An empty
                // array pins to a null pointer, and it is sent with length 0.
                pp[1] = (int)b;
                Invoke(XFunctions.TDatabuf_SetAsBuffer, rowid, fieldid, (int)pp);
            }
        }

        /// <summary>Gets or sets field value for XTable class.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldname">Field name in memory table</param>
        public Object this[int rowid, String fieldname]
        {
            get { return this[rowid, GetFieldNo(fieldname, true)]; }
            set { this[rowid, GetFieldNo(fieldname, true)] = value; }
        }

        /// <summary>Gets or sets field value for XTable class.</summary>
        /// <param name="rowid">Record number in memory table</param>
        /// <param name="fieldid">Field number in memory table</param>
        public unsafe Object this[int rowid, int fieldid]
        {
            get
            {
                int len, atype;
                void* tmp = AsPointer(rowid, fieldid, &len, &atype);

                // A length of -1 marks a null field, and it is returned as DBNull.Value. String,
                // memo and blob fields of length 0 return null, not DBNull.
                if (len == -1)
                {
                    return DBNull.Value;
                }

                XFieldType xtype = (XFieldType)atype;

                switch (xtype)
                {
                    case XFieldType.ftInteger:
                    case XFieldType.ftAutoInc:
                        return *(int*)tmp;
                    case XFieldType.ftFloat:
                        return *(double*)tmp;
                    case XFieldType.ftSmallInt:
                        return *(Int16*)tmp;
                    case XFieldType.ftDateTime:
                        // This path converts the raw value with FromDelphiDate, while
                        // GetAsDateTime converts through FromOADate.
                        return new DateTime((long)FromDelphiDate((Double*)tmp));
                    case XFieldType.ftString:
                    case XFieldType.ftMemo:
                        // ANSI strings are decoded with the enc passed to the constructor and use
                        // exactly len bytes.
                        return len > 0 ? new string((sbyte*)tmp,0,len,enc) : null;
                    case XFieldType.ftWideString:
                    case XFieldType.ftWideMemo:
                        // Wide strings ignore len and are read up to their null terminator.
                        return len > 0 ? new string((char*)tmp) : null;
                    case XFieldType.ftBlob:
                        if (len == 0)
                        {
                            return null;
                        }
                        byte[] result = new byte[len];
                        for (int j = 0; j < len; j++)
                        {
                            result[j] = ((byte*)tmp)[j];
                        }
                        return result;

                    default:
                        return null;
                }
            }

            set
            {
                // Only a real null is routed to SetNull. DBNull.Value is not null, so it reaches
                // the casts below and throws for every listed type.
                if (value != null)
                {
                    if (FieldTypes.Length == 0)
                    {
                        GetFieldDefs(null, false);
                    }

                    // Field numbers start at 1, so field n is described by FieldTypes[n - 1].
                    // Types not listed here are ignored without any write.
                    switch (FieldTypes[fieldid - 1])
                    {
                        case XFieldType.ftSmallInt:
                        case XFieldType.ftInteger:
                        case XFieldType.ftAutoInc:
                            SetAsInteger(rowid, fieldid, Convert.ToInt32(value));
                            break;
                        case XFieldType.ftFloat:
                            // Unboxing does not convert, so a Float field needs a boxed double. A
                            // boxed int or decimal throws InvalidCastException. The integer cases
                            // above go through Convert.ToInt32 and accept any convertible value.
                            SetAsFloat(rowid, fieldid, (double)value);
                            break;
                        case XFieldType.ftDateTime:
                            SetAsDateTime(rowid, fieldid, (DateTime)value);
                            break;
                        case XFieldType.ftString:
                        case XFieldType.ftMemo:
                        case XFieldType.ftWideString:
                        case XFieldType.ftWideMemo:
                            SetAsString(rowid, fieldid, (string)value);
                            break;
                        case XFieldType.ftBlob:
                            SetAsBuffer(rowid, fieldid, (byte[])value);
                            break;
                    }
                }
                else
                    Invoke(XFunctions.TDatabuf_SetNull, rowid, fieldid);                    
            }
        }

        /// <summary>Converts an XFieldType to an ADO.NET Type (e.g System.Int32)</summary> 
        static Type GetFieldType(sbyte atype)
        {
            Type ret;
            switch ((XFieldType)atype)
            {
                case XFieldType.ftInteger:
                case XFieldType.ftAutoInc:
                    ret = typeof(int);
                    break;
                case XFieldType.ftFloat:
                    ret = typeof(double);
                    break;
                case XFieldType.ftSmallInt:
                    ret = typeof(Int16);
                    break;
                case XFieldType.ftDateTime:
                    ret = typeof(DateTime);
                    break;
                case XFieldType.ftString:
                case XFieldType.ftMemo:
                case XFieldType.ftWideString:
                case XFieldType.ftWideMemo:
                    ret = typeof(string);
                    break;
                case XFieldType.ftBlob:
                    ret = typeof(byte[]);
                    break;
                default:
                    ret = null;
                    break;

            }
            return ret;
        }

        /// <summary>Emulates TDataSet.EnableControls() method</summary>
        public void EnableControls()
        {
            Invoke(XFunctions.TDataSet_Ops, 8);
        }

        /// <summary>Emulates TDataSet.DisableControls() method</summary>
        public void DisableControls()
        {
            Invoke(XFunctions.TDataSet_Ops, 9);
        }

        /// <summary>Emulates TDataSet.Resync() method</summary>
        public void Resync()
        {
            Invoke(XFunctions.TDataSet_Ops, 10);
        }

        /// <summary>Returns an array with field definitions</summary> 
        public XFieldDef[] GetFieldDefs()
        {
            return GetFieldDefs(null, true);
        }

        public void WriteXML(String filename, bool WriteSchema)
        {
            // The whole table is first copied into a DataTable in memory and only then written to
            // the file.
            var dt = CreateDataTable(true);

            dt.WriteXml(filename, WriteSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
        }

        public unsafe void Sort(String fieldnames, bool caseinsensitive, bool descending)
        {
            fixed (char* p = fieldnames)
            {
                Invoke(XFunctions.TDatabuf_SortString, (int)p, caseinsensitive ? 1 : 0, descending ? 1 : 0);
            }
        }

        /// <summary>Sorts the table </summary>
        /// <param name="fieldnames">String with the field names. For example:
        /// to sort by CODE and COMPANY you could call table.Sort('CODE;COMPANY')
        /// </param> 
        public void Sort(String fieldnames)
        {
            Sort(fieldnames, true, false);
        }

        /// <summary>Sorts the table </summary>
        /// <param name="field1">Field number</param>
        /// <param name="field2">Field number</param>
        /// <param name="field3">Field number</param> 
        /// <param name="caseinsensitive">Case Insensitive Sorting</param>
        /// <param name="descending">Sorts in Descending Mode</param>
        public unsafe void Sort(int field1, int field2, int field3, bool caseinsensitive, bool descending)
        {

            int* p = stackalloc int[4];
            p[0] = field1;
            p[1] = field2;
            p[2] = field3;
            // The fourth slot is always 0, so the three field numbers are followed by a zero
            // entry.
            p[3] = 0;

            Invoke(XFunctions.TDatabuf_SortInt, (int)p, caseinsensitive ? 1 : 0, descending ? 1 : 0);
        }

        /// <summary>Sorts the table </summary>
        /// <param name="field1">Field number</param>
        /// <param name="field2">Field number</param>
        /// <param name="field3">Field number</param> 
        public void Sort(int field1, int field2, int field3)
        {
            Sort(field1, field2, field3, true, false);
        }

        /// <summary>Emulates TDataSet.CurrentRow</summary>
        public XRow Current
        {
            get { return current; }
        }

        /// <summary>Adds a row in the current table</summary>
        /// <returns>the id of the newly added row</returns>
        public int Add()
        {
            return intInvoke(XFunctions.TDatabuf_Add);
        }

        /// <summary>Removes a row in the current table</summary>
        /// <param name="rowid">The row id that need to be removed</param>
        public void Remove(int rowid)
        {
            Invoke(XFunctions.TDatabuf_Remove, rowid);
        }

        /// <summary>Sets or retrieves the table name on the current
        ///  table. This is the name used when sorting a table using
        ///  user's sorting preferences</summary>
        public unsafe String TableName
        {
            get { return strInvoke(XFunctions.TDatabuf_TableName); }
            // The 1 in prm3 selects the write. The getter's strInvoke sends 0 there.
            set { fixed (char* p = value) Invoke(XFunctions.TDatabuf_TableName, (int)p, 1); }
        }

        /// <summary>Sets or retrieves the Internal table name on the current
        ///  table. This is the name used for table identification for things
        ///  form's persistency encryption and sorting.</summary>
        public unsafe String InternalTableName
        {
            get { return strInvoke(XFunctions.TDatabuf_IntTableName); }
            set { fixed (char* p = value) Invoke(XFunctions.TDatabuf_IntTableName, (int)p, 1); }
        }

        /// <summary>Gets the field name based on its field position
        /// in the record layout</summary>
        /// <example>
        /// FieldName(1)
        /// </example>
        public unsafe String FieldName(int fieldno)
        {
            sbyte* result = stackalloc sbyte[256];
            // The result is decoded with the system ANSI code page by new string(sbyte*), not with
            // enc. It must be null-terminated within 256 bytes.
            Invoke(XFunctions.TDatabuf_GetFieldName, fieldno, (int)result);
            return new string(result);
        }

        /// <summary>Gets the field number based on its position
        /// in the layout</summary>
        /// <param name="fieldname">Field name</param>
        /// <example>
        /// GetFieldNo('CODE')</example>
        public unsafe int GetFieldNo(String fieldname)
        {
            int result;
            fixed (char* ffieldname = fieldname)
            {
                Invoke(XFunctions.TDatabuf_GetFieldNo, (int)ffieldname, (int)&result);
            }
            return result;
        }

        /// <summary>Emulates TClientDataSet.Find() method.
        /// Search in memory tables by using an integer key
        /// which may also be a composite key, that is formed
        /// by several integer values.</summary>
        /// <param name="keys">An array with search key positions</param>
        /// <param name="values">Search values</param>
        public unsafe int Find(int[] keys, params Object[] values)
        {
            sbyte* p = stackalloc sbyte[16];

            // Room for ten key positions only, so keys must have at most ten entries.
            int* k = stackalloc int[10];

            for (int i = 0; i < keys.Length; i++)
            {
                k[i] = keys[i];
            }

            int result;
            // VarParams fills the 16-byte VARIANT p. VariantClear afterwards releases whatever
            // marshalling stored in it, such as strings or arrays.
            Invoke(XFunctions.TDatabuf_FindInt, (int)k, XInterop.VarParams(p, values), (int)&result);
            XInterop.VariantClear(p);
            return result;
        }

        /// <summary>Emulates TClientDataSet.Find() method.
        /// Search in memory tables. This method call the
        /// corresponding IndexString() method after formatting
        /// the variant data</summary>
        /// <param name="keys">String with search field names, e.g. CODE;COMPANY</param>
        /// <param name="values">Search values</param>
        public unsafe int Find(String keys, params Object[] values)
        {
            Int32 result;

            sbyte* p = stackalloc sbyte[16];
            fixed (char* pc = keys)
            {
                Invoke(XFunctions.TDatabuf_FindStr, (int)pc, XInterop.VarParams(p, values), (int)&result);
            }
            XInterop.VariantClear(p);
            return result;
        }

        #region FormatOutput
        /// <summary>
        /// Each char is narrowed to one byte and its high byte is dropped, e.g. 'é' (U+00E9)
        /// becomes 0xE9. p needs s.Length + 1 bytes for the terminating zero.
        /// </summary>
        unsafe void StringToChar(string s, sbyte* p)
        {
            int i = 0;

            while (i < s.Length)
            {
                *p = (sbyte)s[i];
                i++;
                p++;
            }
            *p = 0;
        }

        /// <summary>Returns the current table's buffer as an 
        /// HTML valid string. Integers and floats are right-aligned
        /// and strings are left-aligned</summary>
        /// <param name="fieldnames">The fieldnames to be included
        /// in the output. Default value's to '*' (all of the fields)
        /// are expected.</param>
        public unsafe string GetHTML(string fieldnames)
        {
            object result = null;
            sbyte* v = stackalloc sbyte[16];

            fixed (char* f = fieldnames)
            {
                try
                {
                    // The last argument selects the operation: 0 HTML, 1 XML, 2 JSON, 3 CSV, 4
                    // JSON array, 5 Lookup and 6 State.
                    Invoke(XFunctions.TDatabuf_Operations, (int) f, XInterop.VarInit(v), 0);
                    result = Marshal.GetObjectForNativeVariant((IntPtr) v);
                }
                finally
                {
                    XInterop.VariantClear(v);
                }
            }
            // If the native side leaves the variant empty, result is null and ToString throws
            // NullReferenceException.
            return result.ToString();
        }

        /// <summary>Creates an XML output of the memory table contents.</summary>
        ///<param name="writemetadata">If true will add precise metadata for
        ///record layout. Otherwise, field types will be based on field names</param>
        public unsafe string GetXML(bool writemetadata)
        {
            object result;
            sbyte* v = stackalloc sbyte[16];
            int metadata = writemetadata ? 1 : 0;
            try
            {
                Invoke(XFunctions.TDatabuf_Operations, metadata, XInterop.VarInit(v), 1);
                result = Marshal.GetObjectForNativeVariant((IntPtr)v);
            }
            finally
            {
                XInterop.VariantClear(v);
            }
            return result.ToString();
        }

        /// <summary>Creates a JSON output of dataset contents.  This method calls
        /// the corresponding XSupport.TDatabuf method to generate output. </summary>
        public unsafe string JSON()
        {
            object result = null;
            sbyte* v = stackalloc sbyte[16];

            try
            {
                Invoke(XFunctions.TDatabuf_Operations, 0, XInterop.VarInit(v), 2);
                result = Marshal.GetObjectForNativeVariant((IntPtr)v);
            }
            finally
            {
                XInterop.VariantClear(v);
            }
            return result.ToString();
        }

        /// <summary>Returns the current table's buffer as a 
        /// CSV formatted string.</summary>
        public unsafe string CSV()
        {
            object result = null;
            sbyte* v = stackalloc sbyte[16];

            try
            {
                Invoke(XFunctions.TDatabuf_Operations, 0, XInterop.VarInit(v), 3);
                result = Marshal.GetObjectForNativeVariant((IntPtr)v);
            }
            finally
            {
                XInterop.VariantClear(v);
            }
            return result.ToString();
        }

        /// <summary>Returns the current table's buffer (which might have only
        /// a single column) as a JSON array of data.</summary>
        public unsafe string JSON_ARRAY()
        {
            object result = null;
            sbyte* v = stackalloc sbyte[16];

            try
            {
                Invoke(XFunctions.TDatabuf_Operations, 0, XInterop.VarInit(v), 4);
                result = Marshal.GetObjectForNativeVariant((IntPtr)v);
            }
            finally
            {
                XInterop.VariantClear(v);
            }
            return result.ToString();
        }

        /// <summary>Emulates TClientDataSet.Lookup() method. 
        /// Look-up data from in-memory tables</summary>
        /// <param name="keyfields">The keyfields to be used in the search.
        /// You may use a single field or multiple fields separated with semi-colons 
        /// (e.g, 'CODE;COMPANY' )</param>
        /// <param name="keyvalues">An object holding the search values</param>
        /// <param name="resultfields">The fields to be returned by the search</param>
        /// <returns>An object or array of objects depending on the number of resultfields</returns>
        public unsafe Object Lookup(String keyfields, String resultfields, params Object[] keyvalues)
        {
            object result = null;
            sbyte* v = stackalloc sbyte[16];
            sbyte* n = stackalloc sbyte[16];
            Int32* p = stackalloc Int32[3];

            // Both name strings stay pinned for the native call, because p stores their raw
            // addresses.
            fixed (char* k = keyfields, r = resultfields)
            {
                try
                {
                    // p is a three-int record: key field names, the key values VARIANT, and the
                    // result field names.
                    p[0] = (int)k;
                    p[1] = XInterop.VarParams(n, keyvalues);
                    p[2] = (int)r;

                    Invoke(XFunctions.TDatabuf_Operations, (int)p, XInterop.VarInit(v), 5);
                    result = Marshal.GetObjectForNativeVariant((IntPtr)v);
                }
                finally
                {
                    // Both variants are cleared even when the native call throws.
                    XInterop.VariantClear(n);
                    XInterop.VariantClear(v);
                }
            }
            return result;
        }

        public unsafe int State()
        {
            int result = 0;
            // State writes its int straight through prm3 instead of through a VARIANT.
            Invoke(XFunctions.TDatabuf_Operations, 0, (int)&result, 6);
            return result;
        }

        #endregion

    }
}

namespace Lanrivo.Interop
{
    /// <summary>S1Exception was created in order to emulate 
    /// the Delphi exceptions on the .Net side.  
    /// </summary>
    public class S1Exception : Exception
    {
        public S1Exception(String msg)
            : base(msg)
        {
        }
    }

    public class XInterop
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SoInvoke(int prm0, int prm1, int prm2, int prm3, int prm4);
        private static SoInvoke soInvoke = null;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr XInitFromNet(Int32 handle);

        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        private static IntPtr handle = new IntPtr(0);

        [DllImport("oleaut32.dll")]
        unsafe public static extern int VariantClear(void* v);

        [DllImport("kernel32.dll")]
        public static extern int SetThreadLocale(int Locale);

        [DllImport("kernel32.dll")]
        unsafe static extern int MultiByteToWideChar(uint CodePage, uint dwFlags, IntPtr lpMultiByteStr, int cbMultiByte, IntPtr lpWideCharStr, int cchWideChar);

        public static string PrgPath = @"c:\cloudrun";

        public static String PrgXCO = null;
        private static string logfilename = null;

        public static void LogData(String line)
        {
        }

        static unsafe int strlen(sbyte* s)
        {
            int i = 0;
            while (s[i] != 0)
            {
                i++;
            }
            return i;
        }

        /// <summary>The majority of strings returned from Delphi (and C++) in order to be used 
        /// in .Net framework should be marshaled via this method. The reason for this is that
        /// strings returned from Delphi/C++ do not contain any encoding identifier on their end.
        /// This method converts ANSI/UTF strings to .Net'ish strings using the given encoding.
        /// </summary>
        public static unsafe string EncStr(sbyte* s, Encoding enc)
        {
            // The bytes are read up to the first zero byte, so s must be null-terminated.
            return new string(s, 0, strlen(s), enc);
        }

        static unsafe void ThrowSoError(int ptr)
        {
            char* msg = stackalloc char[512];

            // This calls soInvoke directly rather than Invoke, so a failure while reading the
            // message is not turned into another ThrowSoError call. The native side must write a
            // null-terminated message of at most 511 characters.
            soInvoke(ptr, (int)XFunctions.GetLastError, (int)msg, 0, 0);

            throw new S1Exception(new String(msg));
        }

        public static unsafe void* AllocMem(Int32 size)
        {
            Int32 result;
            // Operation 1 allocates size bytes and writes the address through prm0. FreeMem uses
            // operation 0 with the pointer itself as prm0.
            XInterop.Invoke((int)(&result), XFunctions.MemoryOps, 1, size, 0);
            return (void*)result;
        }

        public static unsafe void FreeMem(void* ptr)
        {
            XInterop.Invoke((Int32)ptr, XFunctions.MemoryOps, 0, 0, 0);
        }

        /// <summary>
        /// An empty string is sent as a null pointer with length 0 rather than as a pinned pointer.
        /// A null s throws on s.Length.
        /// </summary>
        public static unsafe void SetDelphiString(int prm, String s)
        {
            int len = s.Length;

            if (len > 0)
            {
                fixed (char* p = s)
                    Invoke(prm, XFunctions.MemoryOps, 11, (int)p, len);
            }
            else
                Invoke(prm, XFunctions.MemoryOps, 11, 0,0);
        }

        public static unsafe string GetDelphiString(int prm)
        {
            char* d;
            int len;

            // Operation 10 returns a pointer and a UTF-16 length. At length 0 the pointer is never
            // read.
            Invoke(prm, XFunctions.MemoryOps, 10, (int)&d, (int)&len);

            if (len == 0)
            {
                return "";
            }
            else
                return new string(d, 0, len);
        }

        /// <summary>
        /// prm must have room for four ints.
        /// </summary>
        static unsafe void SetParamValues(Int32* prm, Int32 value0, Int32 value1, Int32 value2 = 0, Int32 value3 = 0)
        {
            prm[0] = value0;
            prm[1] = value1;
            prm[2] = value2;
            prm[3] = value3;
        }

        /// <summary>
        /// The native buffer is freed after copying, so callers must not free it again. A null
        /// pointer returns null and frees nothing.
        /// </summary>
        internal static unsafe string GetAndReleaseString(char* data)
        {
            String result = null;

            if (data != null)
            {
                result = new string(data);
                FreeMem(data);
            }
            return result;
        }

        /// <summary>
        /// At most 16 int parameters fit in prm. The native string written to strprm is copied and
        /// then freed here. A null strprm yields an empty string.
        /// </summary>
        internal static unsafe string StrResultCall(Int32 Handle, XFunctions disp, params Int32[] vprms)
        {
            string result;
            Int32* prm = stackalloc int[16];
            char* strprm = null;

            for (int i = 0; i < vprms.Length; i++)
            {
                prm[i] = vprms[i];
            }

            try
            {
                Invoke(Handle, disp, (int)prm, (int)&strprm, 0);
                result = new string(strprm);
            }
            finally
            {
                FreeMem(strprm);
            }

            return result;
        }

        /// <summary>Generic call to Delphi or C++ exported functions.
        /// Normally you will not need to call this method.
        /// Data is the  prm0 in every DLL!</summary>
        public static Int32 Invoke(int ptr, XFunctions disp, int prm2, int prm3, int prm4)
        {
            string folder;

            // The library is loaded on first use, from S1PATH if that is set and from PrgPath
            // otherwise.
            if (soInvoke == null)
            {
                folder = Environment.GetEnvironmentVariable("S1PATH");
                if (folder == null)
                    folder = PrgPath;
                LoadLanrivo(0, folder);
            }

            Int32 result = XInterop.soInvoke(ptr, (int)disp, prm2, prm3, prm4);

            // Negative results become exceptions, except for XSupport_FreeObject, whose result is
            // always passed back as is. Negative codes other than -1 to -4 are also returned
            // unchanged.
            if (result < 0 && disp != XFunctions.XSupport_FreeObject)
            {
                switch (result)
                {
                    case -1:
                        ThrowSoError(ptr);
                        break;
                    case -2:
                        throw new S1Exception("Lanrivo range Error");
                    case -3:
                        throw new S1Exception("No Current Record");
                    case -4:
                        throw new S1Exception("Cannot Create Object");
                }
            }

            return result;
        }

        public static void LoadLanrivo(int winhandle, String path = null, String dllname = null)
        {
            if (dllname == null)
            {
                dllname = "XDll.dll";
            }

            if (path != null)
            {
                string envpath = Environment.GetEnvironmentVariable("PATH");

                // The path is appended only when it is not already in PATH as a whole entry,
                // meaning it must end either at a ';' or at the end of the string. For example,
                // with PATH "C:\a;C:\b", the path "C:\a" is followed by ';' and is not added
                // again.
                if (envpath.IndexOf(path, StringComparison.OrdinalIgnoreCase) < 0 || ((envpath.Length != path.Length + envpath.IndexOf(path, StringComparison.OrdinalIgnoreCase)) && envpath[envpath.IndexOf(path, StringComparison.OrdinalIgnoreCase) + path.Length] != ';'))
                {
                    // With its folder on PATH, the libraries XDll.dll depends on can be found by
                    // the Windows loader.
                    Environment.SetEnvironmentVariable("PATH", envpath + ";" + path);
                }
                dllname = Path.Combine(path, dllname);
            }

            LogData("before LoadLibrary...dllname: " + dllname);
            handle = LoadLibrary(dllname);
            LogData("After Load Library " + handle.ToString());

            if (handle.ToInt32() != 0)
            {
                // XInitFromNet is called once with winhandle, and the pointer it returns becomes
                // the single dispatcher that every later Invoke goes through.
                soInvoke =
                 (SoInvoke)Marshal.GetDelegateForFunctionPointer
                 (((XInitFromNet)Marshal.GetDelegateForFunctionPointer
                              (GetProcAddress(XInterop.handle, "XInitFromNet"), typeof(XInitFromNet))
                 )(winhandle), typeof(SoInvoke));
            }
            else
                throw (new Exception("Cannot Initialize "+dllname+" Path: "+path));
        }

        public static void UnloadLanrivo()
        {
            // soInvoke is cleared before the library is freed, so the next Invoke loads it again
            // instead of calling into unloaded code.
            soInvoke = null;

            if (handle.ToInt32() != 0)
            {
                FreeLibrary(handle);
            }
        }

        #region TestFunctions


        public static unsafe string TestProc(int handle, int testprm, int testprm2, params object[] aparams)
        {
            Int32* parms = stackalloc int[16];
            Int32* result = stackalloc int[16];
            char* strresult = stackalloc char[256];
            sbyte* prms = stackalloc sbyte[16];


            parms[0] = testprm;
            parms[1] = testprm2;
            parms[2] = XInterop.VarParams(prms, aparams);
            result[0] = (int)strresult;


            Invoke(handle, (XFunctions)125, (int)parms, (int)result, 0);
            VariantClear(prms);


            return new String(strresult);
        }

        public static unsafe string HelloWorld(params Object[] aparams)
        {
            sbyte* result = stackalloc sbyte[256];
            sbyte* v = stackalloc sbyte[16];

            Invoke(0, (XFunctions)127, (Int32)result, XInterop.VarParams(v, aparams), 0);
            VariantClear(v);
            return new String(result);
        }

        public static unsafe int EchoInt(int prm)
        {
            int result;
            Invoke(prm, (XFunctions)126, (int)&result, 0, 0);
            return result;
        }
        #endregion

        /// <summary>
        /// data must point to at least 16 bytes, the size of a VARIANT. The return value is that
        /// same address as an int.
        /// </summary>
        public static unsafe int VarParams(void* data, params Object[] aparams)
        {
            IntPtr p = new IntPtr(data);
            object aparam = null;

            // An all-empty argument list is written as VT_NULL (1) in the variant type word. In
            // that case GetNativeVariantForObject is skipped.
            if (aparams == null)
            {
                *(short*)data = 1;
            }
            else
            {

                // Two or more values are copied into an object[], which marshals as a SAFEARRAY of
                // variants. A single value is marshalled as itself.
                if (aparams.Length > 1)
                {
                    Object[] parms = new Object[aparams.Length];

                    for (int i = 0; i < aparams.Length; i++)
                    {
                        parms[i] = aparams[i];
                    }
                    aparam = parms;
                }
                else if (aparams.Length == 1)
                {
                    aparam = aparams[0];
                }
                else
                {
                    *(short*)data = 1;
                }

                if (aparams.Length != 0)
                    Marshal.GetNativeVariantForObject(aparam, p);
            }
            return p.ToInt32();
        }

        public static unsafe int VarInit(void* data)
        {
            // Four ints zero all 16 bytes of the VARIANT, leaving it VT_EMPTY. That keeps a later
            // VariantClear valid even if the native call never fills it.
            int* p = (int*)data;

            int i = 0;
            while (i < 4)
            {
                *p = 0;
                p++;
                i++;
            }
            return (int)data;
        }

        public static int BooleanInt(bool value)
        {
            return (value ? 1 : 0);
        }

        public static int HelloFromNet(String data)
        {
            return 19;
        }

        public static void SetInvokePointer(int ptr, bool check = false)
        {
            // With check true, an existing dispatcher is kept and the pointer is only used when
            // none is loaded yet.
            if (!check || soInvoke == null)
                soInvoke = (SoInvoke)Marshal.GetDelegateForFunctionPointer(new IntPtr(ptr), typeof(SoInvoke));

        }


        /// <summary>Auxiliary function for managing external functions callbacks.</summary> 
        public static int InitControlFunction(String data)
        {
            InitResolve();
            if (data != null && data != "")
            {
                // AllowHexSpecifier takes bare hex digits only, so the data must not carry a "0x"
                // prefix.
                int ptr = int.Parse(data, System.Globalization.NumberStyles.AllowHexSpecifier);
                SetInvokePointer(ptr);
            }
            s1NetControl = new S1NetControl(XControl.NetControlFunc);
            // The GCHandle and the static field keep the delegate reachable, so the function
            // pointer returned below stays callable from native code.
            netControlHandle = GCHandle.Alloc(s1NetControl);


            return Marshal.GetFunctionPointerForDelegate(s1NetControl).ToInt32();
        }




        private delegate Int32 S1NetControl(Int32 Ptr, Int32 Msg, Int32 Data, Int32 Ext);

        private static S1NetControl s1NetControl = null;
        private static String assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public unsafe static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            // Only the simple name before the first comma is used, and it is looked up next to
            // this assembly. Returning null leaves resolution to other handlers.
            string assemblyPath = Path.Combine(assemblyDir, args.Name.Split(',')[0] + ".dll");
            return (File.Exists(assemblyPath) ? Assembly.LoadFile(assemblyPath) : null);
        }

        public static void InitResolve()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(XInterop.MyResolveEventHandler);
        }

        private static GCHandle netControlHandle;
    }
}


namespace Lanrivo
{
    /// <summary>
    /// These are bit flags and can be combined, e.g. acNew | acModify = 3.
    /// </summary>
    public enum AccRights : int
    {
        acNew = 1,
        acModify = 2,
        acDelete = 4,
        acNoExecute = 8
    }
    // Module Messages. these are the basic interrupts of the .NET framework with the 
    // Guest application. Each interrupt contains method generic parameters whose values
    // are used depending on the context of each integration method. For example:
    // Method: OpenPrg, Prm: LS1Control, Data: User Data as String, Ext: reUsed as an Int32
    internal enum ModuleMessage : int
    {
        OpenPrg = 0,
        ClosePrg = 1,
        LoadAssembly = 2,
        LoadModule = 3,
        UnloadModule = 4,
        GetException = 5,
        OpenForm = 6,
        CloseHandle = 7,
        WriteXml = 8,
        BeforePost = 10,
        BeforeDelete = 11,
        AfterPost = 12,
        AfterDelete = 13,
        AfterLocate = 14,
        AfterCancel = 15,
        AfterInsert = 16,
        BatchExec = 17,
        ExecCommand = 18,
        LoadForm = 19,
        /// <summary>
        /// LastMessage has the same value as LoadForm (19), even though CallFunction, AccessRights
        /// and ExtCommand have higher values.
        /// </summary>
        LastMessage = 19,
        CallFunction = 20,	// External Function Call
        AccessRights = 21,  // Access Rights Verification
        ExtCommand = 22     // External command
    }

    // Module state refers to primary internal operations
    // of the standard table form
    // related to Transaction identification, queries etc.
    public enum ModuleState : int
    {
        msNone = 0,
        msInsert = 1,
        msModify = 2,
        msDelete = 3,
        msExecute = 4,
    }

    // Event handler delegates required for Open and close module events
    public delegate void XEventDlg(object Sender, XEventArgs e);
    public delegate int AccessDelegate(String objname);
    public delegate int EventProcDlg(Int32 Evt, Int32 Obj, Int32 Data);
    public delegate string ExtDelegate(string command, string data);

    /// <summary>
    /// With Pack = 4 the layout is 28 + 1 + 1 + 2 = 32 bytes. The field order and sizes must match
    /// the native record exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    unsafe struct FieldDef
    {
        public fixed sbyte FieldName[28];
        public sbyte FieldType;
        public sbyte IsData;
        public UInt16 Size;
    }
}
