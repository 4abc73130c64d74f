/*
 * Holds session values in a fixed byte layout: explicit offsets place six doubles, ten 32-bit
 * integers, one signed byte and four sbyte buffers at set positions, with the code page at 208.
 * The fixed buffers are why the struct must be unsafe.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanrivo.Interop
{
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct XConn
    {
        [FieldOffset(0)] public Double FLoginTime;
        [FieldOffset(8)] public Double FLoginDate;
        [FieldOffset(16)] public Double FStartPeriodDate;
        [FieldOffset(24)] public Double FEndPeriodDate;
        [FieldOffset(32)] public Double FStartFyeDate;
        [FieldOffset(40)] public Double FEndFyeDate;
        [FieldOffset(48)] public Int32 FUserId;
        [FieldOffset(52)] public Int32 FGroupId;
        [FieldOffset(56)] public Int32 FCompanyId;
        [FieldOffset(60)] public Int32 FBranchId;
        [FieldOffset(64)] public Int32 FYearId;
        [FieldOffset(68)] public Int32 FPeriodId;
        [FieldOffset(72)] public Int32 FAccSchema;
        [FieldOffset(76)] public Int32 FCountryId;
        [FieldOffset(80)] public Int32 FCurrencyId;
        [FieldOffset(84)] public Int32 FTaxPrinterId;
        [FieldOffset(88)] public SByte FAdministrator;
        /// <summary>
        /// These three bytes run from 89 and end at 92, where FUserName starts, so the buffers sit
        /// back to back.
        /// </summary>
        [FieldOffset(89)] public fixed sbyte FLangExt[3];
        [FieldOffset(92)] public fixed sbyte FUserName[32];
        [FieldOffset(124)] public fixed sbyte FComputerName[32];
        [FieldOffset(156)] public fixed sbyte FSerialNum[16];
        /// <summary>
        /// FSerialNum ends at 172, so bytes 172 to 207 belong to no field.
        /// </summary>
        [FieldOffset(208)] public Int32 FCodePage;
    } //XConn
}
