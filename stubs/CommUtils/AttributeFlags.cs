// Replacement for the maker's CommUtils library (not to be had): bits of the "Attributes" and
// "MenuAttributes" columns of drive tables. Written from how 002_DCTDomain uses them.
using System;

namespace CommUtils
{
    [Flags]
    public enum AttributeFlags
    {
        None = 0,
        /// <summary>
        /// The row is hidden from this tool (DriveCommunication.VisibleToDCT tests bit 0 too).
        /// </summary>
        Hidden = 0x01
    }
}
