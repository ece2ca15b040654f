// Replacement for the maker's CommUtils library (not to be had): the IEC type codes as an
// enum. Written from how 002_DCTDomain uses it (cast to and from int).
namespace CommUtils
{
    /// <summary>
    /// The values are the IEC type codes (see IECTypeConverter). 12 to 15 and 950 and up are
    /// special (structured) types; any such code can be held by a cast.
    /// </summary>
    public enum IECDataTypes
    {
        BOOL = 1,
        SINT = 2,
        INT = 3,
        DINT = 4,
        USINT = 5,
        UINT = 6,
        UDINT = 7,
        REAL = 8,
        STRING = 9,
        REAL4 = 10,
        LREAL = 11,
        SPECIAL12 = 12,
        SPECIAL13 = 13,
        SPECIAL14 = 14,
        SPECIAL15 = 15,
        ENUM = 16
    }
}
