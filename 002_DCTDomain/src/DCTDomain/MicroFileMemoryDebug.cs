/*
 * Treats a file as a flat byte memory whose ranges are read and written by address. Every read and
 * write first loads the whole file. Write then patches the range and rewrites the whole file, so
 * the file length never changes. Failures are rethrown as plain exceptions that keep the cause
 * only in the message, for example a missing file during read gives "Failed to read from file.
 * Failed to open file. Reason: ...".
 */
using System;
using RendaNia;
using System.IO;


namespace DCTDomain
{
    public class MicroFileMemoryDebug
    {
        private string m_filePath;

        public MicroFileMemoryDebug(string filePath)
        {
            m_filePath = filePath;
        }

        /// <summary>
        /// Reads the file one byte at a time into an array sized from the stream length.
        /// </summary>
        byte[] getFileData(string path)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    byte[] fileData = new byte[fs.Length];
                    for (int n = 0; n < fs.Length; n++)
                    {
                        fileData[n] = (byte)fs.ReadByte();
                    }
                    fs.Close();

                    return fileData;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to open file. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies length bytes starting at address into data, starting at index 0. Example: address
        /// 4 and length 3 on a 10-byte file fill data[0..2] from file bytes 4 to 6. A length of 0
        /// copies nothing.
        /// </summary>
        public void read(uint address, uint length, byte[] data)
        {
            try
            {
                byte[] buffer = getFileData(m_filePath);
                // The check is done in 64 bits, so address plus length cannot wrap past the maximum.
                if ((ulong)address + length > (ulong)buffer.Length)
                {
                    throw new Exception("Index out of memory range.");
                }
                if (length > data.Length)
                {
                    throw new Exception("Length size bigger than actual data size.");
                }

                int n = 0;
                for (uint i = address; i < address + length; i++)
                {
                    data[n] = buffer[i];
                    n++;
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to read from file. " + ex.Message);
            }
        }

        public void write(uint address, uint length, byte[] data)
        {
            try
            {
                byte[] buffer = getFileData(m_filePath);
                if (address + length > buffer.Length)
                {
                    throw new Exception("Index out of memory range.");
                }
                if (length > data.Length)
                {
                    throw new Exception("Length size bigger than actual data size.");
                }

                for (uint i = 0; i < length; i++)
                {
                    buffer[address + i] = data[i];
                }

                // FileMode.Create truncates the file and writes back the whole patched buffer, and
                // the local copy is zeroed afterwards.
                using (FileStream fs = new FileStream(m_filePath, FileMode.Create))
                {
                    fs.Write(buffer, 0, buffer.Length);
                    Array.Clear(buffer, 0, buffer.Length);

                    fs.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to write into file. " + ex.Message);
            }
        }
    }
}
