/*
 * Keeps a growing set of 64 KiB pages, holding about 100 of them in memory and the rest in a
 * temporary file. An allocation bitmap hands out page ids, and the cache dictionary holds live
 * pages stamped with a rising read sequence. When the cache grows past its limit, the least
 * recently touched unlocked page is dropped, and it is written to the file first if it changed.
 * Every public method locks the instance, so calls from several threads are serialized.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL.Memory
{
    public class MemoryPages : IDisposable
    {
        /// <summary>
        /// 65536 bytes, used both as the page size and as the byte length of each allocation
        /// bitmap, so one bitmap covers 65536 * 8 = 524288 page ids.
        /// </summary>
        public const int PageSize = (ushort.MaxValue + 1);
        /// <summary>
        /// Eviction threshold: cleanPages trims the cache down to this count, but locked pages are
        /// never evicted, so the count can stay above it.
        /// </summary>
        const int PagesInMemory = 100;

        /// <summary>
        /// Bit k of byte j in map i marks page id i * 524288 + j * 8 + k as in use; one empty map
        /// is created up front.
        /// </summary>
        List<byte[]> m_allocMap;
        Stream m_cacheStream; 
        Dictionary<long, MemoryPage> m_cachePages;
        long m_readSeq = 1;
        /// <summary>
        /// When empty, saveDiskPage generates a unique name under the system temp folder on the
        /// first eviction of a changed page.
        /// </summary>
        private string m_tempFileName = string.Empty;

        public MemoryPages(string tempFileName)
            : this()
        {
            this.m_tempFileName = tempFileName;
        }

        public MemoryPages()
        {
            m_allocMap = new List<byte[]>();
            m_allocMap.Add(new byte[PageSize]);
            m_cachePages = new Dictionary<long, MemoryPage>();
        }

        public MemoryPage AllocPage()
        {
            lock (this)
            {
                long pageId = -1;
                // Finds the lowest clear bit: bytes equal to 0xFF are skipped whole, then bits are
                // tested from least significant up; e.g. if map 0 byte 2 is 0x07, bit 3 is taken
                // and the id is 2 * 8 + 3 = 19.
                for (int i = 0; i < m_allocMap.Count; i++)
                {
                    byte[] map = m_allocMap[i];
                    for (int j = 0; j < PageSize; j++)
                    {
                        if (map[j] != byte.MaxValue)
                        {
                            for (int k = 0; k < 8; k++)
                            {
                                if ((map[j] & (1 << k)) == 0)
                                {
                                    map[j] |= (byte)(1 << k);
                                    pageId = i * PageSize * 8 + j * 8 + k;
                                    break;
                                }
                            }
                            if (pageId >= 0)
                            {
                                break;
                            }
                        }
                    }

                    if (pageId >= 0)
                            break;
                }

                // Every existing map is full, so a new map is appended with its bit 0 already set,
                // and its first id is used, e.g. 524288 for the second map.
                if (pageId < 0)
                {
                    byte[] map = new byte[PageSize];
                    map[0] = 1;
                    pageId = m_allocMap.Count * PageSize * 8;
                    m_allocMap.Add(map);
                }

                // The new page is zero-filled and locked; WritePage marks it changed and caches
                // it, so it is saved if evicted, since it has never been on disk and
                // restoreDiskPage could not load it.
                MemoryPage page = new MemoryPage(pageId, new byte[PageSize]);
                WritePage(page);
                return page;
            }
        }

        public void FreePage(long pageId)
        {
            lock (this)
            {
                // The cached copy is dropped without being saved, so its contents are lost; its
                // slot in the file is left as is until the id is reused.
                if (m_cachePages.ContainsKey(pageId))
                {
                    m_cachePages.Remove(pageId);
                }

                // Inverse of AllocPage's id formula, e.g. id 19 gives map 0, byte 2, bit 3; an id
                // beyond the existing maps is ignored.
                int mapIndex = (int)(pageId / (PageSize * 8));
                int mapPos = (int)((pageId % (PageSize * 8)) / 8);
                int mapBit = (int)(pageId % 8);
                if (mapIndex < m_allocMap.Count)
                {
                    byte[] map = m_allocMap[mapIndex];
                    map[mapPos] &= (byte)~(1 << mapBit);
                }
            }
        }

        public MemoryPage ReadPage(long pageId)
        {
            lock (this)
            {
                MemoryPage page = null;

                // On a miss the page is read back from the temp file, which throws if it was never
                // saved; the fresh copy starts locked, so the cleanPages call that follows cannot
                // evict it.
                if (!m_cachePages.TryGetValue(pageId, out page))
                {
                    page = new MemoryPage(pageId, new byte[PageSize]);
                    restoreDiskPage(pageId, page.Data);
                    page.m_changed = false;
                    page.m_readSeq = m_readSeq++;
                    m_cachePages.Add(pageId, page);
                    cleanPages();
                }
                else
                {
                    page.m_readSeq = m_readSeq++;
                }

                return page;
            }
        }

        public void WritePage(MemoryPage page)
        {
            lock (this)
            {
                // Always marks the page dirty, so it is saved on eviction even if its bytes did
                // not change; if another object with the same id is already cached, that one stays
                // and the passed object is not stored.
                page.m_readSeq = m_readSeq++;
                page.m_changed = true;
                if (!m_cachePages.ContainsKey(page.PageId))
                {
                    m_cachePages.Add(page.PageId, page);
                    cleanPages();
                }
            }
        }

        public long Length
        {
            get
            {
                if (m_cacheStream == null)
                {
                    return 0;
                }
                return m_cacheStream.Length;
            }
        }

        private void saveDiskPage(long pageId, byte[] data)
        {
            if (m_cacheStream == null)
            {
                if (m_tempFileName == string.Empty)
                {
                    string folder = Path.GetTempPath();
                    folder = Path.Combine(folder, "Fabrikam Tools");
                    Directory.CreateDirectory(folder);
                    m_tempFileName = Path.Combine(folder, Guid.NewGuid().ToString() + ".tmp");
                }

                // DeleteOnClose removes the file when Dispose closes the stream, so evicted page
                // contents do not outlive this object.
                m_cacheStream = File.Create(m_tempFileName, PageSize, FileOptions.DeleteOnClose);
            }
            // Each page sits at pageId * 65536, e.g. page 3 at byte 196608; a shorter file is
            // extended first so the write lands at that offset.
            Int64 pos = pageId * PageSize;
            if (m_cacheStream.Length < pos)
            {
                m_cacheStream.SetLength(pos);
            }
            m_cacheStream.Seek(pos, SeekOrigin.Begin);
            m_cacheStream.Write(data, 0, PageSize);
        }

        private void restoreDiskPage(long pageId, byte[] data)
        {
            Int64 pos = pageId * PageSize;
            // The whole page must lie within the file; a page that was never evicted while changed
            // has no backing data and raises an exception.
            if (m_cacheStream == null || m_cacheStream.Length < pos + PageSize)
            {
                throw new Exception(string.Format("Page {0} is out of range.", pageId));
            }
            m_cacheStream.Seek(pos, SeekOrigin.Begin);
            m_cacheStream.Read(data, 0, PageSize);
        }

        private void cleanPages()
        {
            // Stops early when every cached page is locked, leaving the cache over the limit
            // rather than looping forever.
            while (m_cachePages.Count > PagesInMemory)
            {
                MemoryPage page = findPageToRemove();
                if (page == null)
                    break;

                m_cachePages.Remove(page.PageId);
                if (page.m_changed)
                {
                    saveDiskPage(page.PageId, page.Data);
                }
            }
        }

        private MemoryPage findPageToRemove()
        {
            MemoryPage result = null;
            foreach (MemoryPage page in m_cachePages.Values)
            {
                // Picks the unlocked page with the smallest read sequence; locked pages are
                // skipped whatever their age, and null comes back if all are locked.
                if ((result == null) || (page.m_readSeq < result.m_readSeq))
                {
                    if (!page.Locked)
                    {
                        result = page;
                    }
                }
            }
            return result;
        }

        #region IDisposable Members

        /// <summary>
        /// Closes and so deletes the temp file; pages still in the cache are neither saved nor
        /// released.
        /// </summary>
        public void Dispose()
        {
            if (m_cacheStream != null)
            {
                m_cacheStream.Close();
                m_cacheStream = null;
            }
        }

        #endregion
    }
}
