/*
 * Lists field data types; ftNone is zero and the rest count up from one.
 */
namespace Lanrivo
{
    public enum XFieldType
    {
        ftNone = 0,
        ftSmallInt,
        ftInteger,
        ftFloat,
        ftString,
        ftDateTime,
        ftBlob,
        ftMemo,
        ftAutoInc,
        ftWideString,
        ftWideMemo
    }
}
