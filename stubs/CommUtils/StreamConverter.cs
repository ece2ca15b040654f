// Replacement for the maker's PELDEBEX.CommUtils.Common library (not to be had).
using System;
using System.IO;

namespace PELDEBEX.CommUtils.Common
{
    public class StreamConverter
    {
        /// <summary>
        /// Reads exactly length bytes from the stream's current position.
        /// </summary>
        public byte[] GetFileAsByteArray(Stream stream, int length)
        {
            byte[] content = new byte[length];
            int read = 0;
            while (read < length)
            {
                int count = stream.Read(content, read, length - read);
                if (count == 0)
                    throw new EndOfStreamException("Stream ended after " + read + " of " + length + " bytes.");
                read += count;
            }
            return content;
        }
    }
}
