// Replacement for the maker's CommUtils library (not to be had): converts between text and
// IEC-typed raw bytes. Raw values are little-endian, the order the Mondeo drive sends and the
// order micro drives keep in memory; variables that micro drives send by ID come in the
// opposite order, and their callers swap them with Endianness.SwapBytes first.
using System;
using System.Globalization;
using System.Text;

namespace CommUtils
{
    /// <summary>
    /// IEC type codes: 1 BOOL, 2 SINT, 3 INT, 4 DINT, 5 USINT, 6 UINT, 7 UDINT, 8 REAL,
    /// 9 STRING (sized by its column), 10 REAL4 (DINT holding the value times 10000),
    /// 11 LREAL, 16 ENUM (UINT index of a conversion pair). 12 to 15 and 950 and up are
    /// special (structured) types, described by a SpecialDataTypeFormatInfo.
    /// </summary>
    public class IECTypeConverter
    {
        private const int StringType = 9;

        public bool IsSpecialType(int iecType)
        {
            return (iecType >= 12 && iecType <= 15) || iecType >= 950;
        }

        /// <summary>
        /// Byte size of a plain type; 0 for strings, special and unknown types.
        /// </summary>
        public int GetIECSize(int iecType)
        {
            switch (iecType)
            {
                case 1: case 2: case 5: return 1;
                case 3: case 6: case 16: return 2;
                case 4: case 7: case 8: case 10: return 4;
                case 11: return 8;
                default: return 0;
            }
        }

        public bool ConvertToType(byte[] raw, int iecType, ref string value)
        {
            if (raw == null)
                return false;
            return ConvertToType(raw, 0, raw.Length, iecType, ref value);
        }

        /// <summary>
        /// Decodes data[offset .. offset + size) as the given type.
        /// </summary>
        public bool ConvertToType(byte[] data, int offset, int size, int iecType, ref string value)
        {
            if (data == null || offset < 0 || size < 0 || offset + size > data.Length)
                return false;
            if (iecType == StringType)
            {
                int end = offset;
                while (end < offset + size && data[end] != 0)
                    end++;
                value = Encoding.GetEncoding("ISO-8859-1").GetString(data, offset, end - offset);
                return true;
            }
            int typeSize = GetIECSize(iecType);
            if (typeSize == 0 || size != typeSize)
                return false;
            ulong bits = 0;
            for (int i = size - 1; i >= 0; i--)
                bits = (bits << 8) | data[offset + i];
            switch (iecType)
            {
                case 1: value = bits != 0 ? "1" : "0"; break;
                case 2: value = ((sbyte)bits).ToString(); break;
                case 3: value = ((short)bits).ToString(); break;
                case 4: case 10: value = ((int)bits).ToString(); break;
                case 8: value = BitConverter.ToSingle(BitConverter.GetBytes((uint)bits), 0).ToString(); break;
                case 11: value = BitConverter.Int64BitsToDouble((long)bits).ToString(); break;
                default: value = bits.ToString(); break;
            }
            return true;
        }

        /// <summary>
        /// Decodes a special type value (raw, little-endian, laid out as info's members) as text,
        /// shown with format, or with info's own format string when format is empty (syntax in
        /// FormatRuleManager). False when the value is too short or cannot be shown.
        /// </summary>
        public bool ConvertToTypeWithFormatInfo(SpecialDataTypeFormatInfo info, byte[] raw, string format, ref string value)
        {
            if (info == null || raw == null || raw.Length < info.Size)
                return false;
            try
            {
                value = FormatRuleManager.Format(info, raw, string.IsNullOrEmpty(format) ? info.FormatString : format);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// Encodes text as the given type; false when it does not parse or does not fit.
        /// </summary>
        public bool ConvertToType(string value, int iecType, ref byte[] raw)
        {
            if (value == null)
                return false;
            if (iecType == StringType)
            {
                raw = Encoding.GetEncoding("ISO-8859-1").GetBytes(value);
                return true;
            }
            int size = GetIECSize(iecType);
            if (size == 0)
                return false;
            string text = value.Trim();
            ulong bits;
            if (iecType == 8 || iecType == 11)
            {
                double d;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                    return false;
                if (iecType == 8)
                {
                    if (Math.Abs(d) > float.MaxValue)
                        return false;
                    bits = BitConverter.ToUInt32(BitConverter.GetBytes((float)d), 0);
                }
                else
                    bits = (ulong)BitConverter.DoubleToInt64Bits(d);
            }
            else if (iecType == 1)
            {
                if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
                    bits = 1;
                else if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
                    bits = 0;
                else
                    return false;
            }
            else
            {
                long number;
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out number))
                    return false;
                bool signed = iecType == 2 || iecType == 3 || iecType == 4 || iecType == 10;
                long min = signed ? -(1L << (size * 8 - 1)) : 0;
                long max = signed ? (1L << (size * 8 - 1)) - 1 : (1L << (size * 8)) - 1;
                if (number < min || number > max)
                    return false;
                bits = (ulong)number;
            }
            byte[] result = new byte[size];
            for (int i = 0; i < size; i++)
            {
                result[i] = (byte)bits;
                bits >>= 8;
            }
            raw = result;
            return true;
        }
    }
}
