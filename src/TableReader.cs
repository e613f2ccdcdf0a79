/*
 * Finds a table's metadata in the system tables by name or object id, builds its column lists, and
 * reads row data from pages fetched through an IPageReader. OpenRowsets creates one TableReader
 * per matching rowset. Each instance either follows the NextPageID chain from the leftmost leaf,
 * found by descending index pages from the root, or walks a heap page list built from the IAM
 * chain. NextRecord returns rows one at a time, skipping forwarding stubs and ghost records, and
 * wraps each in a TableRow bound to the reader's columns. The static ReadTable overloads and
 * Read*Table helpers push every row straight into table.Rows instead, and the callback overload
 * reports percentage progress and stops on cancellation.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Quest.DatabaseReader.SqlServer.PL.Exceptions;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Reads database table.
    /// </summary>
    public class TableReader
    {
        /// <summary>
        /// Position in the page sequence. For heaps it indexes m_allPages; for clustered reads it
        /// counts loaded pages. It starts at -1, so ProcessedPages reports 0 before the first page
        /// is loaded.
        /// </summary>
        private int m_currPageIndex = -1;
        /// <summary>
        /// Slot index of the last examined row on m_currPage. It is reset to 0 whenever a new page
        /// is loaded.
        /// </summary>
        private int m_currRowIndex = -1;
        /// <summary>
        /// Optional handler. When set, it forces heap mode, and an unreadable heap page asks
        /// QueryContinue instead of throwing.
        /// </summary>
        private ICallbackHandler m_callback;

        private IPageReader m_reader;
        private bool m_isClustered;
        /// <summary>
        /// Table whose metadata this reader serves; rows produced by NextRecord are not added to
        /// it.
        /// </summary>
        private Table m_table;
        /// <summary>
        /// Columns used to decode every row; for rowsets read through the hobt tables this is the
        /// rowset column list rather than table.Columns.
        /// </summary>
        private ColumnInfo[] m_columns;
        /// <summary>
        /// Leftmost leaf page of the clustered index. In heap mode it stays empty and is never
        /// used.
        /// </summary>
        private PAGE_ID m_firstData;
        private PAGE_ID m_firstIam;
        /// <summary>
        /// Heap page list built from the IAM chain. It is null in clustered mode until GetAllPages
        /// builds it on demand.
        /// </summary>
        private List<PAGE_ID> m_allPages;

        /// <summary>
        /// Page whose slots NextRecord is walking. It is null before the first read and after the
        /// end is reached.
        /// </summary>
        private Page m_currPage;
        private TableRow m_currRow;
        /// <summary>
        /// Once true, NextRecord returns false at once without touching the page reader again.
        /// </summary>
        private bool m_eof;

        /// <summary>
        /// Initializes instance of <see cref="TableReader"/> class.
        /// </summary>
        private TableReader(IPageReader reader, Table table, ColumnInfo[] columns, bool isClustered, PAGE_ID dataRoot, PAGE_ID firstIam,
            ICallbackHandler callback)
        {
            m_reader = reader;
            m_table = table;
            // Clustered traversal is chosen only when no callback is given. With a callback, even
            // a clustered rowset is read through its IAM page list, so a lost page goes through
            // nextPageHeap's QueryContinue path.
            m_isClustered = isClustered && callback == null;
            m_columns = columns;
            // Reset here so that heap-mode readers keep an empty first data page.
            m_firstData = default(PAGE_ID);
            m_firstIam = firstIam;

            m_callback = callback;

            if (!m_isClustered)
            {
                m_allPages = new List<PAGE_ID>();
                // The whole heap page list is built eagerly, so a missing IAM page throws
                // NoDataException from the constructor itself.
                scanAllocChain(m_reader, m_firstIam, m_allPages);
            }
            else
            {
                try
                {
                    // Descends from the root to the leftmost leaf. An unexpected page type raises
                    // InvalidPageTypeException, which is logged with the table details and the
                    // failing page header.
                    m_firstData = findFirstDataPage(reader, dataRoot);
                }
                catch (InvalidPageTypeException exc)
                {
                    string errorMessage = string.Format("Error reading table '{0}' (Id:{1}). Clustered: {2}.  Data root: {3}. First IAM: {4}.",
                        table.Name, table.ObjectID, isClustered, dataRoot, firstIam);
                    InternalLogger.Logger.WriteError(errorMessage);
                    if (exc.Page != null)
                    {
                        InternalLogger.Logger.WriteError(string.Format("Failed page:\r\n{0}", exc.Page.GetHeaderInfo()));
                    }
                    // The bare throw rethrows the same exception object with its original stack
                    // trace.
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets currently loading table.
        /// </summary>
        public Table Table { get { return m_table; } }

        /// <summary>
        /// Gets array of table's columns.
        /// </summary>
        public ColumnInfo[] Columns { get { return m_columns; } }

        /// <summary>
        /// Gets currently loading table's row.
        /// </summary>
        public TableRow CurrentRow { get { return m_currRow; } }

        /// <summary>
        /// Gets number of processed pages.
        /// </summary>
        public int ProcessedPages { get { return m_currPageIndex + 1; } }

        /// <summary>
        /// Reads next record of table.
        /// </summary>
        /// <returns><c>true</c> is new record has been successfully read, otherwise <c>false</c>.</returns>
        public bool NextRecord()
        {
            // NextRecord advances slot by slot, loading pages through nextPage when the current
            // one is used up, and stops at the first usable row.
            if (m_eof)
                return false;

            PageRow row;
            do
            {
                // A new page is needed when none is loaded or the last slot has been consumed.
                // With SlotCount 3, slots 0, 1 and 2 are read, and the call after slot 2 moves to
                // the next page.
                if (m_currPage == null || m_currRowIndex >= m_currPage.Header.SlotCount - 1)
                {
                    // If nextPage fails, the reader is marked at end of data and every later call
                    // returns false.
                    if (!nextPage())
                    {
                        m_currPage = null;
                        m_eof = true;
                        return false;
                    }
                    // Each newly loaded page is read from slot 0.
                    m_currRowIndex = 0;
                }
                else
                    m_currRowIndex++;

                // GetRow may return null for a slot; the loop condition then moves on to the next
                // slot.
                row = m_currPage.GetRow(m_currRowIndex);
            }
            // Forwarding stubs and ghost records carry no row to return, so the loop keeps going
            // until a real data row appears or the pages run out.
            while (
                row == null
                ||
                (
                    row.RowType == RecordType.FORWARDING_STUB
                    ||
                    row.RowType == RecordType.GHOST_DATA_RECORD
                )
            );

            // A fresh TableRow is built per record, so a row returned earlier stays valid after
            // later calls.
            m_currRow = new TableRow(row, m_columns);
            return true;
        }

        /// <summary>
        /// Moves to next page of table.
        /// </summary>
        /// <returns><c>true</c>if reader successfully moved to the next page, otherwise <c>false</c>.</returns>
        private bool nextPage()
        {
            // Loads pages until a DATA_PAGE is current. Pages of any other type in the chain or
            // heap list are passed over, and their slots are never read.
            do
            {
                if (m_isClustered)
                {
                    if (!nextPageClustered())
                        return false;
                }
                else
                {
                    if (!nextPageHeap())
                        return false;
                }
            }
            while (m_currPage.Header.Type != PageType.DATA_PAGE);

            return true;
        }

        /// <summary>
        /// Moves to next page of table using clustered index.
        /// </summary>
        /// <returns><c>true</c> if reader successfully moved to the next page, otherwise <c>false</c>.</returns>
        private bool nextPageClustered()
        {
            // The first call starts at m_firstData; later calls follow the current page's
            // NextPageID link.
            PAGE_ID nextPage;
            if (m_currPage == null)
                nextPage = m_firstData;
            else
                nextPage = m_currPage.Header.NextPageID;

            // Cleared before the emptiness check, so at the end of the chain m_currPage is null.
            m_currPage = null;
            if (nextPage.IsEmpty)
                return false;

            var page = m_reader.GetPage(nextPage);
            if (page == null)
            {
                // A page missing from the clustered chain is fatal, because the link to the page
                // after it cannot be known.
                throw new Exception(Resources.GetString("Error_CannotReadPage", nextPage));
            }

            m_currPage = page;
            // In clustered mode this index only counts loaded pages, so ProcessedPages reflects
            // pages read so far.
            m_currPageIndex++;

            return true;
        }

        /// <summary>
        /// Moves to next page of table using heap structure.
        /// </summary>
        /// <returns><c>true</c> if reader successfully moved to the next page, otherwise <c>false</c>.</returns>
        private bool nextPageHeap()
        {
            // Stops after the last list entry. With 5 pages the index runs 0 to 4, and the next
            // call returns false.
            if (m_currPageIndex >= m_allPages.Count - 1)
                return false;

            // The index is advanced before the read, so a page that fails to load is not retried
            // on the next call.
            m_currPageIndex++;
            var nextPage = m_allPages[m_currPageIndex];
            var page = m_reader.GetPage(nextPage);

            if (page == null)
            {
                if (m_callback != null)
                {
                    if (!m_callback.QueryContinue("DATA_LOST", false, Resources.GetString("Error_DataLost")))
                    {
                        return false;
                    }
                    else
                    {
                        // Each consecutive lost page adds one recursion level and one prompt
                        // before a readable page or the end of the list is reached.
                        return nextPageHeap();
                    }
                }
                else
                {
                    // Without a callback, an unreadable heap page stops reading with an exception.
                    throw new Exception(Resources.GetString("Error_CannotReadPage", nextPage));
                }
            }

            m_currPage = page;
            return true;
        }

        /// <summary>
        /// Builds the IAM-based page list on first use, even for a clustered reader. Repeated calls
        /// return the same list instance, which the progress overload of ReadTable uses both to
        /// count and to read pages.
        /// </summary>
        public List<PAGE_ID> GetAllPages()
        {
            if (m_allPages == null)
            {
                m_allPages = new List<PAGE_ID>();
                scanAllocChain(m_reader, m_firstIam, m_allPages);
            }

            return m_allPages;
        }

        /// <summary>
        /// Finds table object id by it's name.
        /// </summary>
        /// <param name="objectName"></param>
        /// <returns></returns>
        public static int FindObjectID(SystemTables systemTables, string objectName)
        {
            // Splits the name, resolves the optional owner to an id, then scans the object table
            // for a name match, using different system tables depending on systemTables.Version.
            string tableName = string.Empty, ownerName = string.Empty;

            parseObjectName(objectName, ref ownerName, ref tableName);

            int ownerId = 0;
            if (ownerName != string.Empty)
            {
                // At version 8 or below, owners come from SysUsers, matched by name to uid.
                // Otherwise they come from SysClsObjs2005 rows whose class is 50.
                if (systemTables.Version <= 8)
                {
                    var users = systemTables.GetInternalTable(SystemTables.InternalTables.SysUsers);
                    foreach (var row in users.Rows)
                    {
                        if (row["name"].ToString() == ownerName)
                        {
                            ownerId = Convert.ToInt32(row["uid"]);
                            break;
                        }
                    }
                }
                else
                {
                    var schemas = systemTables.GetInternalTable(SystemTables.InternalTables.SysClsObjs2005);
                    foreach (var row in schemas.Rows)
                    {
                        if (Convert.ToInt32(row["class"]) == 50 && row["name"].ToString() == ownerName)
                        {
                            ownerId = Convert.ToInt32(row["id"]);
                            break;
                        }
                    }
                }

                // A named owner that cannot be resolved fails immediately, rather than falling
                // back to an unqualified search.
                if (ownerId == 0)
                    throw new TableNotFoundException(objectName, systemTables);
            }

            int objectId = 0;

            if (systemTables.Version <= 8)
            {
                var objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects);
                foreach (var row in objects.Rows)
                {
                    if (row["name"].ToString() == tableName)
                        if (ownerId == 0 || Convert.ToInt32(row["uid"]) == ownerId)
                        {
                            objectId = Convert.ToInt32(row["id"]);
                            break;
                        }
                }
            }
            else
            {
                Table objects;
                if (systemTables.Version <= 9)
                {
                    objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects2005);
                }
                else
                {
                    objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects2005);
                }

                foreach (var row in objects.Rows)
                {
                    // Only rows with nsclass 0 and pclass 1 are considered as candidates.
                    if (Convert.ToInt32(row["nsclass"]) != 0)
                        continue;
                    if (Convert.ToInt32(row["pclass"]) != 1)
                        continue;
                    if (row["name"].ToString() == tableName)
                        if (ownerId == 0 || Convert.ToInt32(row["nsid"]) == ownerId)
                        {
                            objectId = Convert.ToInt32(row["id"]);
                            break;
                        }
                }
            }

            // An id of 0 is treated as not found.
            if (objectId == 0)
                throw new TableNotFoundException(objectName, systemTables);

            return objectId;
        }

        /// <summary>
        /// Parses table name, returns schema name and table name.
        /// </summary>
        /// <param name="fullName"></param>
        /// <param name="schema"></param>
        /// <param name="name"></param>
        private static void parseObjectName(string fullName, ref string schema, ref string name)
        {
            // Accepts "name" or "schema.name". Square brackets quote a part, and a doubled "]]"
            // inside them stands for one "]". For example, "[dbo].[my]]tab]" yields schema "dbo"
            // and name "my]tab", and "[a.b]" is a single name "a.b".
            fullName = fullName.Trim();
            if (fullName == string.Empty)
            {
                throw new Exception(Resources.GetString("Error_InvalidObjectName"));
            }

            string node1 = string.Empty, node2 = string.Empty;
            string currNode = string.Empty;
            int pointNo = 1;
            bool bracket = false;

            for (int i = 0; i < fullName.Length; i++)
            {
                char ch = fullName[i];

                if (bracket)
                {
                    if (ch == ']')
                    {
                        // Past the end of the string a space is used as the lookahead, so a
                        // closing bracket at the very end simply ends the quoted part.
                        char nextCh = fullName.Length > i + 1 ? fullName[i + 1] : ' ';
                        if (nextCh == ']')
                        {
                            currNode += ch;
                            // Skips the second bracket of the escaped pair so it is not read again
                            // as a closing bracket.
                            i++;
                        }
                        else
                            bracket = false;
                    }
                    else
                    {
                        currNode += ch;
                    }

                    continue;
                }

                if (ch == '[')
                {
                    bracket = true;
                    continue;
                }

                // A dot outside brackets ends the current part and stores it as the first or
                // second node.
                if (ch == '.')
                {
                    if (pointNo == 1)
                        node1 = currNode;
                    else
                        if (pointNo == 2)
                            node2 = currNode;

                    currNode = string.Empty;
                    pointNo++;

                    // A second dot makes pointNo 3, so three-part names such as "db.dbo.t" are
                    // rejected.
                    if (pointNo > 2)
                        throw new Exception(Resources.GetString("Error_InvalidObjectName"));

                    continue;
                }

                // Characters outside brackets, including inner spaces, are copied unchanged.
                currNode += ch;
            }

            if (pointNo == 1)
                node1 = currNode;
            else
                if (pointNo == 2)
                    node2 = currNode;

            // Empty parts such as ".t", "dbo." or "[]" raise the invalid-name exception.
            if (pointNo == 1)
            {
                if (node1 == string.Empty)
                    throw new Exception(Resources.GetString("Error_InvalidObjectName"));
                schema = string.Empty;
                name = node1;
            }
            else
                if (pointNo == 2)
                {
                    if (node1 == string.Empty || node2 == string.Empty)
                        throw new Exception(Resources.GetString("Error_InvalidObjectName"));
                    schema = node1;
                    name = node2;
                }
                else
                    throw new Exception(Resources.GetString("Error_InvalidObjectName"));
        }

        /// <summary>
        /// Reads columns for table by specified object id.
        /// </summary>
        /// <param name="objectId"></param>
        /// <param name="fullSchema"></param>
        /// <returns></returns>
        private static ColumnInfo[] readColumns(SystemTables systemTables, int objectId, bool fullSchema)
        {
            // Collects the rows for objectId from the version-specific column table and builds
            // each with the matching ColumnInfo factory. Computed columns are left out unless
            // fullSchema is true.
            List<ColumnInfo> columns = new List<ColumnInfo>();

            if (systemTables.Version <= 8)
            {
                var systemColumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysColumns);

                foreach (var row in systemColumns.Rows)
                {
                    if (Convert.ToInt32(row["id"]) == objectId)
                    {
                        ColumnInfo column = ColumnInfo.CreateColumn_2000(row);
                        if (fullSchema || !column.IsComputed)
                            columns.Add(column);
                    }
                }
            }
            else if (systemTables.Version <= 9)
            {
                var systemColumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysColumns2005);

                foreach (var row in systemColumns.Rows)
                {
                    if (Convert.ToInt32(row["id"]) == objectId)
                    {
                        ColumnInfo column = ColumnInfo.CreateColumn_2005(row);
                        if (fullSchema || !column.IsComputed)
                            columns.Add(column);
                    }
                }
            }
            else
            {
                // Versions above 9 read the same SysColumns2005 table but build columns with
                // CreateColumn_2008.
                var systemColumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysColumns2005);

                foreach (var row in systemColumns.Rows)
                {
                    if (Convert.ToInt32(row["id"]) == objectId)
                    {
                        ColumnInfo column = ColumnInfo.CreateColumn_2008(row);
                        if (fullSchema || !column.IsComputed)
                            columns.Add(column);
                    }
                }
            }

            // List.Sort with no comparer uses ColumnInfo's own default ordering.
            columns.Sort();

            return columns.ToArray();
        }

        /// <summary>
        /// Reads columns for rowset.
        /// </summary>
        /// <param name="rowsetId"></param>
        /// <param name="systemTables"></param>
        /// <param name="tableColumns"></param>
        /// <returns></returns>
        private static ColumnInfo[] readRowsetColumns2005(long rowsetId, SystemTables systemTables, ColumnInfo[] tableColumns)
        {
            // Works in two passes. The first maps each hobt column number of this rowset to the
            // table column whose Id equals its rowsetcolid. The second builds rowset columns from
            // the hobt column rows that have such a mapping.
            var rowsetColumns = new List<ColumnInfo>();
            var sysRowsetsColumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysRowsetsCols2005);
            var hobtColumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysHobtColumns2005);
            var hobtNoToTableRef = new Dictionary<int, ColumnInfo>();

            foreach (var row in sysRowsetsColumns.Rows)
            {
                if (Convert.ToInt64(row["rowsetid"]) == rowsetId)
                {
                    int curRowsetColId = Convert.ToInt32(row["rowsetcolid"]);
                    int hobtColNo = Convert.ToInt32(row["hobtcolid"]);
                    foreach (var tc in tableColumns)
                    {
                        if (tc.Id == curRowsetColId)
                        {
                            // If two rows give the same hobt column number, the later one replaces
                            // the earlier mapping.
                            hobtNoToTableRef[hobtColNo] = tc;
                            break;
                        }
                    }
                }
            }

            foreach (var row in hobtColumns.Rows)
            {
                if (Convert.ToInt64(row["hobtid"]) == rowsetId)
                {
                    int curHobtNo = Convert.ToInt32(row["hobtcolumnid"]);
                    ColumnInfo tableColumn;
                    // Hobt columns with no matching table column are dropped from the rowset.
                    if (hobtNoToTableRef.TryGetValue(curHobtNo, out tableColumn))
                    {
                        ColumnInfo column = ColumnInfo.CreateColumn_2005_Hobt(row, tableColumn);
                        rowsetColumns.Add(column);
                    }
                }
            }

            rowsetColumns.Sort();
            return rowsetColumns.ToArray();
        }

        /// <summary>
        /// Reads columns for rowset.
        /// </summary>
        /// <param name="rowsetId"></param>
        /// <param name="systemTables"></param>
        /// <param name="tableColumns"></param>
        /// <returns></returns>
        private static ColumnInfo[] readRowsetColumns2008(long rowsetId, SystemTables systemTables, ColumnInfo[] tableColumns)
        {
            // Single pass over SysRSCols2005. Each row of this rowset whose rscolid equals a table
            // column Id becomes a rowset column, and rows with no match are dropped.
            var rowsetColumns = new List<ColumnInfo>();
            var rscolumns = systemTables.GetInternalTable(SystemTables.InternalTables.SysRSCols2005);

            foreach (var row in rscolumns.Rows)
            {
                if (Convert.ToInt64(row["rsid"]) == rowsetId)
                {
                    int curTableColId = Convert.ToInt32(row["rscolid"]);
                    foreach (var tc in tableColumns)
                    {
                        if (tc.Id == curTableColId)
                        {
                            ColumnInfo column = ColumnInfo.CreateColumn_2008_Rscol(row, tc);
                            rowsetColumns.Add(column);
                            break;
                        }
                    }
                }
            }

            rowsetColumns.Sort();
            return rowsetColumns.ToArray();
        }

        /// <summary>
        /// Creates table.
        /// </summary>
        /// <param name="objectId">Id of table object.</param>
        /// <returns>Created object.</returns>
        public static Table CreateTable(SystemTables systemTables, int objectId)
        {
            // The default overload includes computed columns.
            return CreateTable(systemTables, objectId, true);
        }

        /// <summary>
        /// Creates table.
        /// </summary>
        /// <param name="objectId">Id of table object.</param>
        /// <param name="fullSchema">Specifies whether add all columns or only columns
        /// that should be added if one need to read whole table, including computed columns.</param>
        /// <returns>Created object.</returns>
        public static Table CreateTable(SystemTables systemTables, int objectId, bool fullSchema)
        {
            // Ids below 99 are first looked up among the built-in internal table schemas. A null
            // result falls through to the normal system-table lookup.
            if (objectId < 99)
            {
                Table schema = systemTables.GetInternalTableSchema(objectId);
                if (schema != null)
                    return schema;
            }

            if (systemTables.Version <= 8)
            {
                var objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects);
                foreach (var row in objects.Rows)
                {
                    if (Convert.ToInt32(row["id"]) == objectId)
                    {
                        string xtype = row["xtype"].ToString().Trim();
                        // Only objects whose trimmed type code is "U" or "S" are accepted. A found
                        // object of any other type throws instead of continuing the search.
                        if (xtype != "U" && xtype != "S")
                            throw new Exception(Resources.GetString("Error_InvalidObjectType"));

                        // The columns are read only after the object row is found and its type is
                        // checked.
                        ColumnInfo[] columns = readColumns(systemTables, objectId, fullSchema);
                        return new Table(objectId, row["name"].ToString(), columns);
                    }
                }
            }
            else
            {
                Table objects;
                if (systemTables.Version <= 9)
                {
                    objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects2005);
                }
                else
                {
                    objects = systemTables.GetInternalTable(SystemTables.InternalTables.SysObjects2005);
                }

                foreach (var row in objects.Rows)
                {
                    // Rows must also have nsclass 0 and pclass 1, the same filter FindObjectID
                    // uses.
                    if (
                        Convert.ToInt32(row["nsclass"]) == 0
                        &&
                        Convert.ToInt32(row["pclass"]) == 1
                        &&
                        Convert.ToInt32(row["id"]) == objectId
                        )
                    {

                        string xtype = row["type"].ToString().Trim();
                        if (xtype != "U" && xtype != "S")
                            throw new Exception(Resources.GetString("Error_InvalidObjectType"));

                        ColumnInfo[] columns = readColumns(systemTables, objectId, fullSchema);
                        return new Table(objectId, row["name"].ToString(), columns);
                    }
                }
            }

            // The error is logged with its detailed info before being thrown.
            var exc = new TableNotFoundException(objectId, systemTables);
            InternalLogger.Logger.WriteError(exc.GetDetailedInfo());

            throw exc;
        }

        /// <summary>
        /// Opens list of readers for reading table data.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public static List<TableReader> OpenRowsets(IPageReader reader, SystemTables systemTables, Table table, ICallbackHandler callback)
        {
            // Finds the table's rowsets and creates one TableReader for each data-bearing
            // allocation.
            var rowsets = new List<TableReader>();

            if (systemTables.Version <= 8)
            {
                var systemIndexes = systemTables.GetInternalTable(SystemTables.InternalTables.SysIndexes);

                foreach (var row in systemIndexes.Rows)
                {
                    int objectId = Convert.ToInt32(row["id"]);
                    int indexId = Convert.ToInt32(row["indid"]);

                    // Only index id 0 or 1 qualifies, and an id other than 0 marks the reader as
                    // clustered. The break means this branch yields at most one reader.
                    if (objectId == table.ObjectID && indexId <= 1)
                    {
                        // The FirstIAM and root values are stored as byte arrays in the row and
                        // decoded from offset 0 into PAGE_ID structures.
                        var firstIAM = (PAGE_ID)DataReader.ReadStruct((byte[])row["FirstIAM"], 0, typeof(PAGE_ID));
                        var root = (PAGE_ID)DataReader.ReadStruct((byte[])row["root"], 0, typeof(PAGE_ID));

                        // This branch passes table.Columns directly, with no rowset-specific
                        // column list.
                        rowsets.Add(new TableReader(reader, table, table.Columns, indexId != 0, root, firstIAM, callback));
                        break;
                    }
                }
            }
            else
            {
                Table hobts;
                Table allocUnits;
                if (systemTables.Version <= 9)
                {
                    hobts = systemTables.GetInternalTable(SystemTables.InternalTables.SysHobts2005);
                    allocUnits = systemTables.GetInternalTable(SystemTables.InternalTables.SysAllocUnits2005);
                }
                else
                {
                    hobts = systemTables.GetInternalTable(SystemTables.InternalTables.SysHobts2005);
                    allocUnits = systemTables.GetInternalTable(SystemTables.InternalTables.SysAllocUnits2005);
                }

                foreach (var row in hobts.Rows)
                {
                    int objectId = Convert.ToInt32(row["idmajor"]);
                    int indexId = Convert.ToInt32(row["idminor"]);

                    // idmajor holds the object id and idminor the index id. Only index ids 0 and 1
                    // are taken, as in the branch above.
                    if (objectId == table.ObjectID && indexId <= 1)
                    {
                        long hobtId = Convert.ToInt64(row["rowsetid"]);

                        ColumnInfo[] rowsetColumns;
                        if (systemTables.Version <= 9)
                        {
                            rowsetColumns = readRowsetColumns2005(hobtId, systemTables, table.Columns);
                        }
                        else
                        {
                            rowsetColumns = readRowsetColumns2008(hobtId, systemTables, table.Columns);
                        }

                        // Every allocation unit owned by this hobt with a type other than 2 gets
                        // its own reader. One hobt can therefore yield several readers sharing the
                        // same rowsetColumns.
                        foreach (var parow in allocUnits.Rows)
                        {
                            if (Convert.ToInt64(parow["ownerid"]) == hobtId && Convert.ToInt32(parow["type"]) != 2)
                            {
                                var root = (PAGE_ID)DataReader.ReadStruct((byte[])parow["pgroot"], 0, typeof(PAGE_ID));
                                var firstIAM = (PAGE_ID)DataReader.ReadStruct((byte[])parow["pgfirstiam"], 0, typeof(PAGE_ID));

                                rowsets.Add(new TableReader(reader, table, rowsetColumns, indexId != 0, root, firstIAM, callback));
                            }
                        }
                    }
                }
            }

            // Finding no rowset is treated as a missing table and is logged before throwing.
            if (rowsets.Count == 0)
            {
                var exc = new TableNotFoundException(table, systemTables);
                InternalLogger.Logger.WriteError(exc.GetDetailedInfo());
                throw exc;
            }

            return rowsets;
        }

        /// <summary>
        /// Reads whole table.
        /// </summary>
        /// <param name="reader">Reader interface.</param>
        /// <param name="systemTables">System tables.</param>
        /// <param name="table">Table to read.</param>
        public static void ReadTable(IPageReader reader, SystemTables systemTables, Table table)
        {
            // Without a callback, clustered rowsets follow their page chain. Every readable row of
            // every reader is appended to table.Rows in reader order.
            var readers = OpenRowsets(reader, systemTables, table, null);

            foreach (var rd in readers)
            {
                while (rd.NextRecord())
                {
                    table.Rows.Add(rd.CurrentRow);
                }
            }
        }

        /// <summary>
        /// Reads table with notification.
        /// </summary>
        /// <param name="reader">Reader interface.</param>
        /// <param name="systemTables">System table.</param>
        /// <param name="table">Table to read.</param>
        /// <param name="callback">Callback handler.</param>
        public static void ReadTable(IPageReader reader, SystemTables systemTables, Table table,
            ICallbackHandler callback)
        {
            // Cancellation is checked both before and after the rowsets are opened.
            if (callback != null && callback.IsCanceled)
                return;
            var readers = OpenRowsets(reader, systemTables, table, callback);
            if (callback != null && callback.IsCanceled)
                return;

            // The page total is summed from every reader's IAM-based list. These readers were
            // built with a callback, so they are all in heap mode, and this overload reads pages
            // directly rather than through NextRecord.
            int totalPages = 0;
            foreach (var rd in readers)
            {
                var pageIds = rd.GetAllPages();
                totalPages += pageIds.Count;
            }

            int counter = 0, lastProgress = 0;

            foreach (var rd in readers)
            {
                foreach (var p in rd.GetAllPages())
                {
                    var page = reader.GetPage(p);

                    // When the callback chooses to continue, the null page goes on to
                    // readDataPage, which ignores it, and it still counts toward progress.
                    if (page == null)
                    {
                        if (callback != null)
                        {
                            if (!callback.QueryContinue("DATA_LOST", false, Resources.GetString("Error_DataLost")))
                            {
                                return;
                            }
                        }
                        else
                        {
                            throw new Exception(Resources.GetString("Error_CannotReadPage", p));
                        }
                    }

                    readDataPage(reader, table, rd.Columns, page);

                    counter++;

                    if (callback != null)
                    {
                        // Progress is reported only when the integer percentage changes. With 250
                        // pages, page 3 gives 300/250 = 1 and page 5 gives 2. If totalPages is 0,
                        // this loop never runs.
                        if (lastProgress != counter*100/totalPages)
                        {
                            lastProgress = counter * 100 / totalPages;
                            callback.ProgressStep(lastProgress);
                        }
                        // Cancellation is checked after each page, and rows already added to
                        // table.Rows are kept.
                        if (callback.IsCanceled)
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// Follows IAM pages through NextPageID until an empty id. Row 0 of each IAM page supplies
        /// up to 8 single-page slots and the start page, and row 1 supplies the extent bitmap. Each
        /// used extent expands to 8 consecutive pages, filtered by the PFS allocation state.
        /// </summary>
        private static void scanAllocChain(IPageReader reader, PAGE_ID pageId, List<PAGE_ID> pages)
        {
            Page p = null;
            PAGE_ID lastPfs = new PAGE_ID();
            PfsPageDataRow pfs = null;

            while (!pageId.IsEmpty)
            {
                Page iam = reader.GetPage(pageId);

                // A missing IAM page stops the scan with NoDataException, and pages gathered so
                // far stay in the list.
                if (iam == null)
                {
                    throw new NoDataException(
                        Resources.GetString("Error_CannotReadPage", pageId));
                }

                // A non-IAM page in the chain adds no pages, but its next link is still followed.
                if (iam.Header.Type == PageType.IAM_PAGE)
                {
                    ExtentPageHeaderRow extentHeaderRow = new ExtentPageHeaderRow(iam.GetRow(0));

                    ExtentPageDataRow headerExtentDataRow = new ExtentPageDataRow(iam.GetRow(1));

                    for (int i = 0; i < 8; i++)
                    {
                        PAGE_ID singlePageAllocId = extentHeaderRow.GetSinglePage(i);
                        if (!singlePageAllocId.IsEmpty)
                            pages.Add(singlePageAllocId);
                    }

                    var usedExtents = headerExtentDataRow.GetUsedExtents(extentHeaderRow.StartPage);

                    foreach (var usedExtent in usedExtents)
                    {
                        for (int i = 0; i < 8; i++)
                        {
                            PAGE_ID curID = new PAGE_ID(usedExtent.PageNo + i, usedExtent.FileID);

                            // Rounds down to a multiple of 8088 to find the PFS page covering
                            // curID. Page 20000 gives 16176. Page 5 gives 0, which is bumped to 1.
                            var deltaLast = 8088 * (curID.PageNo / 8088);
                            if (deltaLast == 0)
                                deltaLast++;

                            PAGE_ID curAllocPageID = new PAGE_ID(deltaLast, curID.FileID);

                            // The PFS page is reloaded only when the covering page changes. The
                            // cached pfs carries over across extents and IAM pages.
                            if (curAllocPageID != lastPfs)
                            {
                                lastPfs = curAllocPageID;

                                // Any exception while reading a PFS page is treated the same as a
                                // missing page.
                                try
                                {
                                    p = reader.GetPage(curAllocPageID);
                                }
                                catch
                                {
                                    p = null;
                                }

                                if (p != null)
                                {
                                    pfs = new PfsPageDataRow(p.GetRow(0));
                                }
                                else
                                {
                                    pfs = null;
                                }
                            }

                            // Without a readable PFS page, every page of the extent is kept.
                            // Otherwise only pages the PFS marks as allocated are added.
                            if (pfs == null || pfs.IsPageAllocated(curID))
                                pages.Add(curID);
                        }
                    }
                }

                // Advances along the IAM chain, whether or not this page was an IAM page.
                pageId = iam.Header.NextPageID;
            }
        }

        /// <summary>
        /// Reads clustered index.
        /// </summary>
        /// <param name="reader">Reader.</param>
        /// <param name="table">Table.</param>
        /// <param name="columns">Columns.</param>
        /// <param name="firstPageId">First page in cluster.</param>
        public static void ReadClusteredIndex(IPageReader reader, Table table, ColumnInfo[] columns, PAGE_ID firstPageId)
        {
            // Descends from the given page through row 0's DownPageID. A level-0 index page hands
            // its child to ReadClusteredTable, and higher levels recurse. An unreadable page or a
            // missing header row returns without reading anything.
            PAGE_ID currPageId = firstPageId;

            if (!currPageId.IsEmpty)
            {
                var page = reader.GetPage(currPageId);
                if (page == null)
                    return;

                if (page.Header.Type == PageType.DATA_PAGE)
                {
                    ReadClusteredTable(reader, table, columns, currPageId);
                    return;
                }
                else
                    if (page.Header.Type == PageType.INDEX_PAGE)
                    {
                        var headerRow = page.GetRow(0);
                        if (headerRow == null)
                            return;

                        var indexRow = new ClusterIndexRow(headerRow);

                        currPageId = indexRow.DownPageID;

                        if (page.Header.Level == 0)
                        {
                            ReadClusteredTable(reader, table, columns, currPageId);
                        }
                        else
                        {
                            ReadClusteredIndex(reader, table, columns, currPageId);
                        }
                    }
            }
        }

        /// <summary>
        /// Reads table using clustered index.
        /// </summary>
        /// <param name="reader">Reader.</param>
        /// <param name="table">Table.</param>
        /// <param name="columns">Columns.</param>
        /// <param name="firstPageId">First page in cluster.</param>
        public static void ReadClusteredTable(IPageReader reader, Table table, ColumnInfo[] columns, PAGE_ID firstPageId)
        {
            // Follows the NextPageID chain until it ends or a page cannot be read; in both cases
            // it stops without error. Pages that are not data pages add no rows.
            PAGE_ID currPageId = firstPageId;

            while (!currPageId.IsEmpty)
            {
                var page = reader.GetPage(currPageId);
                if (page == null)
                    return;

                readDataPage(reader, table, columns, page);

                currPageId = page.Header.NextPageID;
            }
        }

        /// <summary>
        /// Reads table using heap structure.
        /// </summary>
        /// <param name="reader">Reader.</param>
        /// <param name="table">Table.</param>
        /// <param name="columns">Columns.</param>
        /// <param name="firstIAM">First IAM in heap.</param>
        public static void ReadHeapTable(IPageReader reader, Table table, ColumnInfo[] columns, PAGE_ID firstIAM)
        {
            // Pages that cannot be read come back null and are skipped by readDataPage.
            var pages = new List<PAGE_ID>();

            scanAllocChain(reader, firstIAM, pages);

            foreach (var p in pages)
                readDataPage(reader, table, columns, reader.GetPage(p));
        }

        /// <summary>
        /// Reads data page.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="table"></param>
        /// <param name="columns"></param>
        /// <param name="page"></param>
        private static void readDataPage(IPageReader reader, Table table, ColumnInfo[] columns, Page page)
        {
            // Null pages and pages that are not data pages add nothing. Null slots, forwarding
            // stubs and ghost records are skipped, as in NextRecord.
            if (page == null)
                return;

            if (page.Header.Type == PageType.DATA_PAGE)
            {
                for (int i = 0; i < page.Header.SlotCount; i++)
                {
                    var row = page.GetRow(i);
                    if (
                        row != null
                        &&
                        row.RowType != RecordType.FORWARDING_STUB
                        &&
                        row.RowType != RecordType.GHOST_DATA_RECORD
                       )
                    {
                        TableRow tableRow = new TableRow(row, columns);
                        table.Rows.Add(tableRow);
                    }
                }
            }
        }

        /// <summary>
        /// Finds first data page in clustered index.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="root"></param>
        /// <returns></returns>
        private static PAGE_ID findFirstDataPage(IPageReader reader, PAGE_ID root)
        {
            // An empty root, an unreadable page or a missing header row all yield an empty
            // PAGE_ID, so the clustered reader returns no rows.
            PAGE_ID currPage = root;

            if (currPage.IsEmpty)
                return currPage;

            var page = reader.GetPage(currPage);
            if (page == null)
                return new PAGE_ID();

            if (page.Header.Type == PageType.DATA_PAGE)
                return currPage;

            if (page.Header.Type == PageType.INDEX_PAGE)
            {
                var headerRow = page.GetRow(0);
                if (headerRow == null)
                    return new PAGE_ID();
                ClusterIndexRow idxItem = new ClusterIndexRow(headerRow);

                currPage = idxItem.DownPageID;

                // At level 0 the child is returned without being loaded, and nextPage later skips
                // it if it is not a data page.
                if (page.Header.Level == 0)
                    return currPage;
                else
                    return findFirstDataPage(reader, currPage);
            }

            // Any page type other than data or index is reported through InvalidPageTypeException,
            // which the constructor logs and rethrows.
            throw new InvalidPageTypeException(page);
        }
    }
}
