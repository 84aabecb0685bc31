/*
 * Names the kinds of Excel data sheet, plus a flags set in which Skaters and Events equal the
 * bitwise union of Competition with Divisions and with Results.
 */
using System;
using OBLAVAN.Tempus.IO.Excel.Finals;

namespace OBLAVAN.Tempus.IO.Excel
{
    public enum DataSheetType
    {
        Skaters,

        Events,
        Rules,
    }

    [Flags]
    public enum SheetTypes
    {
        None          = 0x00,

        Competition   = 0x01,
        Divisions     = 0x02,

        Skaters       = 0x03,

        Results       = 0x04,
        Events        = 0x05,

        All = 0x0f
    }
}
