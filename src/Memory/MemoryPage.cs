/*
 * Wraps one page buffer handed out by MemoryPages with the state that cache keeps on it: a read
 * sequence for eviction order and a changed flag.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL.Memory
{
    public class MemoryPage : IDisposable
    {
        internal long m_readSeq;
        internal bool m_changed;

        long m_pageId;
        byte[] m_data;
        bool m_locked;

        internal MemoryPage(long pageId, byte[] data)
        {
            this.m_pageId = pageId;
            this.m_data = data;
            this.m_changed = false;
            this.m_locked = true;
        }

        public long PageId
        {
            get { return m_pageId; }
        }

        public byte[] Data
        {
            get { return m_data; }
        }

        public bool Locked
        {
            get { return m_locked; }
        }

        public void Dispose()
        {
            // Only unlocks the page so the cache may evict it; the buffer stays usable.
            this.m_locked = false;
        }
    }
}
