// Replacement for the maker's CommUtils library (not to be had): a thread-safe double buffer.
// Written from how 002_DCTDomain (Drive.DownloadItemsBuffer) uses it.
using System;
using System.Collections.Generic;

namespace CommUtils.Buffer
{
    /// <summary>
    /// One side of a TDoubleBuffer: writers Add to the write side, a reader takes items from the
    /// read side with Next. Every call locks the owning double buffer.
    /// </summary>
    public class TBuffer<T> where T : class
    {
        private readonly object m_lock;
        private readonly List<T> m_items = new List<T>();
        private int m_readIndex;

        internal TBuffer(object lockObject)
        {
            m_lock = lockObject;
        }

        public void Add(T item)
        {
            lock (m_lock)
            {
                m_items.Add(item);
            }
        }

        /// <summary>
        /// The next unread item, or null when all have been read.
        /// </summary>
        public T Next()
        {
            lock (m_lock)
            {
                if (m_readIndex >= m_items.Count)
                    return null;
                return m_items[m_readIndex++];
            }
        }

        /// <summary>
        /// Takes the unread items out and empties the buffer. Caller holds the lock.
        /// </summary>
        internal List<T> TakeUnread()
        {
            List<T> unread = m_items.GetRange(m_readIndex, m_items.Count - m_readIndex);
            m_items.Clear();
            m_readIndex = 0;
            return unread;
        }

        /// <summary>
        /// Puts items in front of the buffer's content. Caller holds the lock.
        /// </summary>
        internal void InsertFirst(List<T> items)
        {
            m_items.InsertRange(m_readIndex, items);
        }
    }

    /// <summary>
    /// Two buffers: writers fill ActiveWriteBuffer while a reader empties ActiveReadBuffer;
    /// Update swaps them. Items the reader had not taken before Update are kept ahead of the
    /// newly written ones, so nothing is lost.
    /// </summary>
    public class TDoubleBuffer<T> where T : class
    {
        private readonly object m_lock = new object();
        private TBuffer<T> m_readBuffer;
        private TBuffer<T> m_writeBuffer;

        public TDoubleBuffer()
        {
            m_readBuffer = new TBuffer<T>(m_lock);
            m_writeBuffer = new TBuffer<T>(m_lock);
        }

        public TBuffer<T> ActiveReadBuffer
        {
            get
            {
                lock (m_lock)
                {
                    return m_readBuffer;
                }
            }
        }

        public TBuffer<T> ActiveWriteBuffer
        {
            get
            {
                lock (m_lock)
                {
                    return m_writeBuffer;
                }
            }
        }

        /// <summary>
        /// Makes the written items readable and gives writers an empty buffer.
        /// </summary>
        public void Update()
        {
            lock (m_lock)
            {
                List<T> unread = m_readBuffer.TakeUnread();
                TBuffer<T> swap = m_readBuffer;
                m_readBuffer = m_writeBuffer;
                m_writeBuffer = swap;
                m_readBuffer.InsertFirst(unread);
            }
        }
    }
}
