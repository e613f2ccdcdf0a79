/*
 * Records, for each database page identified by file id and page number, which stream and offset
 * hold it. The entries are stored in pages from MemoryPages, so large maps can spill to the temp
 * file. m_mapList holds one array per file id whose slots point to map pages; WritePage fills
 * entries, and ReadPage looks them up and hands the location to the supplied delegate to load the
 * page.
 */
using System;
using System.Collections.Generic;
using Quest.DatabaseReader.SqlServer.PL.Memory;

namespace Quest.DatabaseReader.SqlServer.PL
{
    internal class PagesMap
    {
        /// <summary>
        /// Each entry is a 2-byte stream id followed by an 8-byte offset, so one map page holds
        /// 65535 / 10 = 6553 entries and uses 65530 of its 65536 bytes.
        /// </summary>
        const int c_pageInfoSize = 10;
        const int c_pagesOnMapPage = ushort.MaxValue / c_pageInfoSize;

        MemoryPages m_memory;
        /// <summary>
        /// Index is file id - 1; slot n covers page numbers n * 6553 through n * 6553 + 6552 of
        /// that file.
        /// </summary>
        List<long[]> m_mapList;
        ReadPageDelegate m_readPageDelegate;

        public PagesMap(MemoryPages memory, ReadPageDelegate readPageDelegate)
        {
            this.m_memory = memory;
            this.m_mapList = new List<long[]>();
            this.m_readPageDelegate = readPageDelegate;
        }

        public void WritePage(PAGE_ID pageId, short streamId, long streamOffset)
        {
            lock (this)
            {
                if (pageId.FileID < 1)
                {
                    InternalLogger.Logger.WriteWarning(string.Format("File Id is less than 1. Page Id: {0}, stream Id: {1}, stream offset: {2}",
                        pageId, streamId, streamOffset));
                    return;
                }
                if (pageId.FileID > 100000)
                {
                    InternalLogger.Logger.WriteWarning(string.Format("File Id is greater than 100000. Page Id: {0}, stream Id: {1}, stream offset: {2}",
                        pageId, streamId, streamOffset));
                }

                // File ids are 1-based and may arrive out of order, so any missing lower files get
                // empty arrays.
                while (m_mapList.Count < pageId.FileID)
                {
                    m_mapList.Add(new long[0]);
                }
                long[] map = m_mapList[pageId.FileID - 1];
                int mapPos = pageId.PageNo / c_pagesOnMapPage;
                if (mapPos < 0)
                {
                    InternalLogger.Logger.WriteWarning(string.Format("Map index is less than zero. Page Id: {0}, stream Id: {1}, stream offset: {2}",
                        pageId, streamId, streamOffset));
                    return;
                }
                if (mapPos >= map.Length)
                {
                    // Grows to mapPos + 10 slots, reusing the entry size as spare room, so each
                    // new range does not force a reallocation; new slots are 0, meaning not
                    // allocated.
                    long[] temp = new long[mapPos + c_pageInfoSize];
                    Array.Copy(map, temp, map.Length);
                    map = temp;
                    m_mapList[pageId.FileID - 1] = map;
                }
                long mapPageId = map[mapPos];
                MemoryPage mapPage;
                if (mapPageId <= 0)
                {
                    mapPage = m_memory.AllocPage();
                    map[mapPos] = mapPage.PageId + 1; // 0 stands for no map page, and memory page 0 is a page
                }
                else
                {
                    mapPage = m_memory.ReadPage(mapPageId - 1);
                }
                // Example: page number 13110 falls in slot 13110 / 6553 = 2, at byte (13110 %
                // 6553) * 10 = 40.
                int offset = (pageId.PageNo % c_pagesOnMapPage) * c_pageInfoSize;
                DataReader.WriteInt16(mapPage.Data, offset, (ushort)streamId);
                DataReader.WriteInt64(mapPage.Data, offset + 2, (ulong) streamOffset);
                // Marks the map page changed so the entry survives eviction; Dispose then unlocks
                // it so the cache may evict it.
                m_memory.WritePage(mapPage);
                mapPage.Dispose();
            }
        }

        public Page ReadPage(PAGE_ID pageId)
        {
            lock (this)
            {
                if (pageId.FileID > m_mapList.Count || pageId.FileID < 1)
                {
                    return null;
                }
                long[] map = m_mapList[pageId.FileID - 1];
                int mapPos = pageId.PageNo / c_pagesOnMapPage;

                if (mapPos >= map.Length)
                {
                    return null;
                }

                long mapPageId = map[mapPos];
                if (mapPageId <= 0)
                {
                    return null;
                }

                short streamId;
                long streamOffset;
                using (MemoryPage mapPage = m_memory.ReadPage(mapPageId - 1))
                {
                    int offset = (pageId.PageNo % c_pagesOnMapPage) * c_pageInfoSize;
                    streamId = (short)DataReader.ReadInt16(mapPage.Data, offset);
                    streamOffset = (long)DataReader.ReadInt64(mapPage.Data, offset + 2);
                }

                // Map pages start zero-filled, so an entry never written reads as stream id 0 and
                // is reported as absent; an entry written with stream id 0 reads the same way.
                if (streamId == 0)
                {
                    return null;
                }

                return m_readPageDelegate(streamId, streamOffset);
            }
        }
    }
}
