#region Using Directives
using System;
using System.Collections.Generic;

using CommUtils;
using FileHandler;
#endregion Using Directives

namespace DataLogger
{
    /// <summary>
    /// Possible DataLogger's Status bye values
    /// </summary>
    public enum StatusByte
    {
        OK = 0,
        InvalidHandle = 2,
        InvalidControl = 3,
        TooManyDataLogger = 24,
        /// <summary>
        /// Stands for any status code not listed above.
        /// </summary>
        Unknown = -1
    }

    #region Out Classes
    /// <summary>
    /// Structure presenting DL signal and its value at given time(if DL is NOT RefreshWDCT)
    /// </summary>
    public struct StatusSignalValue
    {
        #region Properties
        /// <summary>
        /// Index of the signal in DL
        /// </summary>
        public byte Index;
        /// <summary>
        /// Name of the signal
        /// </summary>
        public string Name;
        /// <summary>
        /// IEC type of the signal
        /// </summary>
        public ushort IECType;
        /// <summary>
        /// Raw value of the signal
        /// </summary>
        public byte[] Value;

        /// <summary>
        /// Once set, this cached value is used instead of decoding Value.
        /// </summary>
        private double? m_actual;
        /// <summary>
        /// Actual value of the signal
        /// </summary>
        public double ActualValue
        {
            get
            {
                double actual = 0;
                if (m_actual == null)
                {
                    IECTypeConverter converter = new IECTypeConverter();
                    string tempValue = string.Empty;

                    if (converter.ConvertToType(Value, IECType, ref tempValue))
                    {
                        // When conversion or parsing fails, the value silently reads as 0.
                        double.TryParse(tempValue, out actual);
                    }
                }
                else
                {
                    actual = (double)m_actual;
                }
                // REAL4 values are scaled by 10000, so they are divided back here, and this
                // applies to cached values too.
                if (IECType == (int)IECDataTypes.REAL4)
                {
                    actual /= 10000;
                }

                return actual;
            }
            set
            {
                m_actual = value;
            }
        }
        #endregion Properties
    }

    /// <summary>
    /// Holds and returns time and signals values captured at that time
    /// </summary>
    public class TimeAndValues
    {
        /// <summary>
        /// Values of DL signals captured at this time
        /// </summary>
        public List<StatusSignalValue> Values;
        /// <summary>
        /// Time of capturing DL signals
        /// </summary>
        public decimal Time;
    }
    #endregion Out Classes
}
