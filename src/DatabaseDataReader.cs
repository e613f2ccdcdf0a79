/*
 * Reads a database attached to a running server by having the server dump raw pages with DBCC PAGE
 * and decoding them here. Open finds the server's major version and picks a matching system-table
 * reader. The table, schema, reader and blob methods then use that reader to locate objects and
 * rows. Every page request goes through GetPage, which serves pages from a cache kept for each
 * Open and otherwise calls readPageHandler. Each server call locks the shared connection object.
 * If the connection was not already open, the call opens it and closes it again afterwards.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Reads a database of a running server page by page through DBCC PAGE.
    /// </summary>
    public class DatabaseDataReader : IDatabaseReader, IPageReader, IRowReader
    {
        /// <summary>
        /// Empty whenever the reader is closed, and quoted into generated SQL text when open.
        /// </summary>
        private string m_dbname = string.Empty;
        /// <summary>
        /// Owned by the caller: Close only drops this reference and never closes the connection.
        /// Also serves as the open flag behind IsOpen.
        /// </summary>
        private SqlConnection m_connection = null;

        /// <summary>
        /// Created anew on each Open, so pages cached for one database are never served for
        /// another.
        /// </summary>
        private PagesCache m_pagesCache = null;
        private SystemTables m_systemTables = null;
        /// <summary>
        /// Reset to a default value on Close; ServerVersion reads its Major part.
        /// </summary>
        private SQL_VERSION m_version = new SQL_VERSION();

        public DatabaseDataReader()
        {
        }

        #region IDatabaseReader Members

        /// <summary>
        /// Is database opened flag
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return (m_connection != null);
            }
        }

        /// <summary>
        /// SQL Server database connection.
        /// </summary>
        public SqlConnection Connection
        {
            get
            {
                return m_connection;
            }
        }

        /// <summary>
        /// Current database name.
        /// </summary>
        public string DatabaseName
        {
            get
            {
                return m_dbname;
            }
        }

        public int ServerVersion
        {
            get
            {
                return m_version.Major;
            }
        }

        /// <summary>
        /// Open database by name.
        /// This function must be called always for reading of database
        /// latest version.
        /// </summary>
        /// <param name="dbname">database name.</param>
        public void Open(SqlConnection connection, string dbname)
        {
            // Clears any earlier state first, so reopening starts with an empty cache and new
            // system tables.
            Close();
            try
            {
                m_pagesCache = new PagesCache();
                m_connection = connection;
                m_dbname = dbname;

                // The connection object itself is the lock, so readers sharing one connection do
                // not interleave commands on it.
                lock (m_connection)
                {
                    bool closeConnection = false;
                    // Records whether this call opened the connection, so the finally block closes
                    // only a connection it opened itself and leaves one the caller had open as it
                    // was.
                    if (m_connection.State != System.Data.ConnectionState.Open)
                    {
                        m_connection.Open();
                        closeConnection = true;
                    }
                    try
                    {
                        SqlCommand cmd = m_connection.CreateCommand();
                        cmd.CommandText = "EXEC master.dbo.xp_msver N'ProductVersion'";
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The version text is split on dots; for example "10.50.1600.1"
                                // gives Major 10, Minor 50 and Build 1600, and a fourth part is
                                // ignored. A non-numeric part makes the parse throw, which ends in
                                // the catch block below.
                                string[] versionParts = reader["character_value"].ToString().Split('.');
                                if (versionParts.Length > 0)
                                {
                                    m_version.Major = (byte)int.Parse(versionParts[0]);
                                }
                                if (versionParts.Length > 1)
                                {
                                    m_version.Minor = (byte)int.Parse(versionParts[1]);
                                }
                                if (versionParts.Length > 2)
                                {
                                    m_version.Build = UInt16.Parse(versionParts[2]);
                                }
                            }
                        }
                        // Major 8 or lower selects SystemTables2000, 9 selects SystemTables2005
                        // and anything higher SystemTables2008; the last two also need the root
                        // page looked up below.
                        if (this.ServerVersion <= 8)
                        {
                            m_systemTables = new SystemTables2000(this);
                        }
                        else
                        {
                            // get list of allocation units
                            long auid = DataReader.CreateAuid((ushort)AllocationUnitType.BlobData, 0);
                            // The database name sits inside brackets, so each ']' is doubled to
                            // keep it one identifier; the unit id is a number written straight
                            // into the text.
                            cmd.CommandText = string.Format(@"SELECT allocation_unit_id, root_page FROM [{0}].sys.system_internals_allocation_units WHERE allocation_unit_id = {1}", m_dbname.Replace("]", "]]"), auid);
                            // Keeps its default value if the query returns no matching row.
                            PAGE_ID rootPage = new PAGE_ID();
                            using (SqlDataReader reader = cmd.ExecuteReader())  
                            {
                                while (reader.Read())
                                {
                                    Int64 reader_auid = Convert.ToInt64(reader["allocation_unit_id"]);
                                    if (reader_auid == auid)
                                    {
                                        // The root_page column holds raw page-id bytes, which are
                                        // mapped onto the PAGE_ID structure from offset 0.
                                        rootPage = (PAGE_ID)DataReader.ReadStruct((byte[])reader["root_page"], 0, typeof(PAGE_ID));
                                    }
                                }
                            }
                            if (this.ServerVersion <= 9)
                            {
                                m_systemTables = new SystemTables2005(this, rootPage);
                            }
                            else
                            {
                                m_systemTables = new SystemTables2008(this, rootPage);
                            }
                        }
                    }
                    finally
                    {
                        if (closeConnection)
                        {
                            m_connection.Close();
                        }
                    }
                }
            }
            catch
            {
                // Any failure resets every field before rethrowing, so IsOpen is false after a
                // failed Open.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Close database.
        /// </summary>
        public void Close()
        {
            // Only the references are dropped; the connection stays in whatever state the caller
            // left it.
            m_connection = null;
            m_dbname = string.Empty;
            m_pagesCache = null;
            m_systemTables = null;
            m_version = new SQL_VERSION();
        }

        public DatabaseInfo GetDatabaseInfo()
        {
            // The boot page comes through the cache like any other page, and its first row is
            // decoded as a DBINFO structure.
            Page bootPage = ((IPageReader)this).GetPage(DatabaseInfo.BootPage);
            if (bootPage == null)
            {
                // Returns null rather than throwing when the boot page or its first row cannot be
                // read.
                return null;
            }
            PageRow row = bootPage.GetRow(0);
            if (row == null)
            {
                return null;
            }
            DBINFO dbinfo = (DBINFO)DataReader.ReadStruct(row.Data, row.Offset, typeof(DBINFO));
            DatabaseInfo result = new DatabaseInfo(dbinfo);
            lock (m_connection)
            {
                bool closeConnection = false;
                if (m_connection.State != System.Data.ConnectionState.Open)
                {
                    m_connection.Open();
                    closeConnection = true;
                }
                try
                {
                    SqlCommand cmd = m_connection.CreateCommand();
                    cmd.CommandTimeout = 120;
                    cmd.CommandText = "SELECT db_id(@dbname)";
                    // Passed as a parameter, so the name needs no quoting here, unlike in the DBCC
                    // and allocation-unit query text.
                    cmd.Parameters.AddWithValue("@dbname", m_dbname);
                    // The database id comes from the server's db_id function, not from the boot
                    // page.
                    result.DatabaseId = Convert.ToInt32(cmd.ExecuteScalar());
                }
                finally
                {
                    if (closeConnection)
                    {
                        m_connection.Close();
                    }
                }
            }
            return result;
        }

        public int FindObjectID(string objectName)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            // Name lookup is handed to TableReader, working over the system tables chosen for this
            // server version.
            return TableReader.FindObjectID(m_systemTables, objectName);
        }

        public DataTable ReadTable(string tableName)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            int objectId = FindObjectID(tableName);
            return ReadTable(objectId);
        }

        public DataTable ReadTable(int objectId)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            Table table = TableReader.CreateTable(m_systemTables, objectId);
            // Fills in the table's rows, with this reader passed as the page and row source.
            TableReader.ReadTable(this, m_systemTables, table);
            return table.AsDataTable();
        }

        public DataTable ReadSchema(string tableName)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            int objectId = FindObjectID(tableName);
            return ReadSchema(objectId);
        }

        public DataTable ReadSchema(int objectId)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            Table table = TableReader.CreateTable(m_systemTables, objectId);
            // No rows are read here, unlike ReadTable(int); only the table built from the system
            // tables is converted.
            return table.AsDataTable();
        }

        public object ReadBlob(BlobPointer blobPointer)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            // The blob pointer is given this reader so it can fetch its own content.
            return blobPointer.ReadByType(this);
        }

        /// <summary>
        /// Same reading as ReadTable(int), but returns the Table itself instead of a DataTable.
        /// </summary>
        public Table GetInternalUserTable(int objectId)
        {
            Table table = TableReader.CreateTable(m_systemTables, objectId);
            TableReader.ReadTable(this, m_systemTables, table);
            return table;
        }

        public Table GetInternalSystemTable(int objectId)
        {
            return m_systemTables.GetInternalTable(objectId);
        }

        public ITableDataReader OpenReader(string tableName)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            int objectId = FindObjectID(tableName);
            return OpenReader(objectId);
        }

        public ITableDataReader OpenReader(int objectId)
        {
            if (!IsOpen)
            {
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            }
            Table table = TableReader.CreateTable(m_systemTables, objectId);
            // Rows are not read in advance; the returned reader gets the system tables, the table
            // and this page reader.
            return new TableDataReaderEx(m_systemTables, table, this, null, null);
        }

        #endregion

        #region IPageReader Members

        Page IPageReader.GetPage(PAGE_ID pageId)
        {
            // Checks the cache first; only a miss costs a DBCC round trip to the server.
            Page page = m_pagesCache.ReadPage(pageId);
            if (page == null)
            {
                page = readPageHandler(pageId);
                if (page != null)
                {
                    // Only non-null pages are stored in the cache.
                    m_pagesCache.WritePage(page);
                }
            }
            return page;
        }

        #endregion

        #region IRowReader Members

        PageRow IRowReader.GetRow(RECORD_ID recordId)
        {
            Page page = ((IPageReader)this).GetPage(recordId.PageID);
            if (page != null)
            {
                // A slot id at or beyond the page's slot count gives null instead of a read past
                // the slot array.
                if (page.Header.SlotCount > recordId.SlotID)
                {
                    return page.GetRow(recordId.SlotID);
                }
            }
            return null;
        }

        #endregion


        // This is intermediate private reader of one page.
        private Page readPageHandler(PAGE_ID pageId)
        {
            lock (m_connection)
            {
                bool closeConnection = false;
                if (m_connection.State != System.Data.ConnectionState.Open)
                {
                    m_connection.Open();
                    closeConnection = true;
                }
                try
                {
                    SqlCommand cmd = m_connection.CreateCommand();
                    cmd.CommandTimeout = 120;
                    // Trace flag 3604 sends DBCC output to the client, which is what lets the DBCC
                    // PAGE rows come back to this reader.
                    cmd.CommandText = "DBCC TRACEON (3604)";
                    cmd.ExecuteNonQuery();
                    // Print option 2 dumps the whole page in hex, and WITH TABLERESULTS returns it
                    // as rows with ParentObject, Object and VALUE columns. Single quotes in the
                    // name are doubled for the N'' literal.
                    cmd.CommandText = string.Format("DBCC PAGE (N'{0}', {1}, {2}, 2) WITH TABLERESULTS", m_dbname.Replace("'", "''"), pageId.FileID, pageId.PageNo);
                    // Bytes not covered by the dump stay zero.
                    byte[] data = new byte[Page.Size];
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        // Declared outside the loop, so each dump row continues filling the buffer
                        // where the previous row stopped.
                        int offset = 0;
                        while (reader.Read())
                        {
                            // Only the memory-dump rows of the DATA section carry page bytes;
                            // header and other rows are skipped.
                            if (reader["ParentObject"].ToString().Trim() == "DATA:" &&
                                reader["Object"].ToString().StartsWith("Memory Dump"))
                            {
                                char[] delim = { ' ' };
                                string value = reader["VALUE"].ToString();
                                // The text after the first colon holds hex groups separated by
                                // spaces; each 8-character group stands for 4 bytes.
                                string[] values = value.Substring(value.IndexOf(":") + 1).Trim().Split(delim);

                                // The loop also stops once the buffer is full, so extra output
                                // never writes past Page.Size.
                                for (int i = 0;
                                    i < values.Length && offset < data.Length;
                                    offset += 4, i++)
                                {
                                    // The first token that is not exactly 8 hex characters ends
                                    // the row. This stops the loop at any trailing text on a dump
                                    // line and at empty tokens left by repeated spaces.
                                    if (values[i].Length != 8 || !DataReader.IsHex(values[i]))
                                    {
                                        break;
                                    }
                                    DataReader.WriteHex(data, offset, values[i]);
                                }
                            }
                        }
                    }
                    // Turns the trace flag off again before the page is built.
                    cmd.CommandText = "DBCC TRACEOFF (3604)";
                    cmd.ExecuteNonQuery();
                    return new Page(data);
                }
                finally
                {
                    if (closeConnection)
                    {
                        m_connection.Close();
                    }
                }
            }
        }
    }
}
