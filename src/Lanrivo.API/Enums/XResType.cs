/*
 * Numbers resource kinds; values 1 to 14 run in sequence, while rtReportObj stands apart at 99.
 */
namespace Lanrivo
{
    /// <summary>
    /// The int base is the enum default, so each value takes four bytes.
    /// </summary>
    public enum XResType : int
    {
        rtTable = 1,
        rtReport = 2,
        rtObject = 3,
        rtMenu = 4,
        rtStringList = 5,
        rtDlgTable = 6,
        rtDlgObject = 7,
        rtViewTable = 8,
        rtMessageGroup = 9,
        rtScript = 10,
        rtPreHeader = 11,
        rtFieldHelp = 12,
        rtTableExtension = 13,
        rtDBViewTable = 14,
        rtReportObj = 99
    }
}
