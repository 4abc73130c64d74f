/*
 * Describes one field by name, type, data flag and size, kept in declared order.
 */
using System.Runtime.InteropServices;

namespace Lanrivo
{
    [StructLayout(LayoutKind.Sequential)]
    public struct XFieldDef
    {
        public string FieldName;
        public XFieldType FieldType;
        public bool IsData;
        public ushort Size;
    }
}
