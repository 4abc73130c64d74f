using System;
using System.Data;
using Lanrivo.Interop;

namespace Lanrivo
{
    public partial class XTable
    {
        /// <summary>Reads the field list of the memory table: fills FieldTypes,
        /// adds a column per field to dt (when given) and returns the
        /// definitions when asked</summary>
        unsafe XFieldDef[] GetFieldDefs(DataTable dt, bool result)
        {
            // The native call fills exactly FieldCount entries here. FieldTypes is replaced on
            // every call, but columns are appended to dt, so a table that already has one of these
            // names throws DuplicateNameException.
            int count = FieldCount;
            FieldDef* defs = stackalloc FieldDef[count];
            XFieldDef[] xdefs = result ? new XFieldDef[count] : null;

            Invoke(XFunctions.TDatabuf_GetFields, (int)defs, count);
            FieldTypes = new XFieldType[count];

            for (int i = 0; i < count; i++)
            {
                string name = new string(defs[i].FieldName);
                FieldTypes[i] = (XFieldType)defs[i].FieldType;
                if (dt != null)
                    dt.Columns.Add(name, GetFieldType(defs[i].FieldType));
                if (result)
                {
                    xdefs[i].FieldName = name;
                    xdefs[i].FieldType = FieldTypes[i];
                    xdefs[i].IsData = defs[i].IsData != 0;
                    xdefs[i].Size = defs[i].Size;
                }
            }
            // Null when result is false.
            return xdefs;
        }
    }
}
