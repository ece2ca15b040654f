// Replacement for the maker's CommUtils library (not to be had): byte order helpers. Written
// from how 002_DCTDomain uses them.
using System;

namespace CommUtils
{
    public class Endianness
    {
        /// <summary>
        /// The bytes of one value in reverse order (little-endian to big-endian and back), as a
        /// new array. Null stays null.
        /// </summary>
        public byte[] SwapBytes(byte[] data)
        {
            if (data == null)
                return null;
            byte[] result = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                result[i] = data[data.Length - 1 - i];
            return result;
        }

        /// <summary>
        /// The two bytes of each 16-bit word swapped, as a new array; a last odd byte stays where
        /// it is. Null stays null.
        /// </summary>
        public byte[] Swap16Endian(byte[] data)
        {
            if (data == null)
                return null;
            byte[] result = (byte[])data.Clone();
            for (int i = 0; i + 1 < result.Length; i += 2)
            {
                result[i] = data[i + 1];
                result[i + 1] = data[i];
            }
            return result;
        }
    }
}
