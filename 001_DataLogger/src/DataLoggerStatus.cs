#region Using Directives
using System;
#endregion Using Directives

namespace DataLogger
{
    /// <summary>
    /// DataLogger of a drive; holds the decoding of the status word the drive reports for it.
    /// </summary>
    public class DataLogger
    {
        /// <summary>
        /// DataLogger status word: bits 0-3 main state, bits 4-7 trigger state, bits 8-11 buffer
        /// state.
        /// </summary>
        public struct DataLoggerStatus
        {
            public ushort StatusWord;
            public MainState MainState;
            public TriggerState TriggerState;
            public BufferState BufferState;

            public DataLoggerStatus(ushort statusWord)
            {
                StatusWord = statusWord;
                MainState = (MainState)(statusWord & 0x0F);
                TriggerState = (TriggerState)((statusWord >> 4) & 0x0F);
                BufferState = (BufferState)((statusWord >> 8) & 0x0F);
            }
        }
    }
}
