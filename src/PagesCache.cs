/*
 * Caches pages by id behind a single lock on the dictionary, so that reads and writes from
 * different threads do not interleave.
 */
using System.Collections.Generic;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Keeps the pages read last in memory.
    /// </summary>
    public class PagesCache
    {
        private const int c_maxPages = 4096;

        private Dictionary<PAGE_ID, Page> m_pages = new Dictionary<PAGE_ID, Page>();

        public Page ReadPage(PAGE_ID pageId)
        {
            Page page;
            lock (m_pages)
            {
                return m_pages.TryGetValue(pageId, out page) ? page : null;
            }
        }

        public void WritePage(Page page)
        {
            lock (m_pages)
            {
                // On reaching 4096 pages the cache is emptied in full instead of dropping a single
                // page, and a page whose id is already present is replaced.
                if (m_pages.Count >= c_maxPages)
                    m_pages.Clear();
                m_pages[page.Header.PageID] = page;
            }
        }

        public void CleanPage(PAGE_ID pageId)
        {
            lock (m_pages)
            {
                m_pages.Remove(pageId);
            }
        }
    }
}
