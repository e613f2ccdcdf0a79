/*
 * Reads a database straight from its detached data files, with no server involved. Open checks
 * that the first page of the primary file is a file header, reads the boot page into DatabaseInfo,
 * and maps its DbVersion to a version number from 7 to 10. It then adds the secondary files,
 * either those given by the caller or those listed in sysfiles1, and builds the system tables for
 * that version. Every page is fetched through IPageReader.GetPage, which tries PagesCache first
 * and otherwise reads from the file whose FileID matches. Row, table, schema and reader calls all
 * depend on that state, and Close resets it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
	public class DetachDataReader : IDatabaseReader, IPageReader, IRowReader
	{
		/// <summary>
		/// One database file: its path, its ID and type as read from its header page, and a stream
		/// that Open creates when needed.
		/// </summary>
		public class DbFileInfo
		{
			public DbFileInfo(int fileId, DbFileType type, string logicalName, string originalName, string fileName)
			{
				m_fileId = fileId;
				m_type = type;
				m_logicalName = logicalName;
				m_originalName = originalName;
				m_fileName = fileName;
			}

			/// <summary>
			/// Type and FileID keep their defaults until Open has read the header page.
			/// </summary>
			public DbFileInfo(string fileName)
			{
				m_fileName = fileName;
				m_originalName = Path.GetFileName(m_fileName);
			}

			public Stream Stream
			{
				get { return m_stream; }
			}
			public int FileID
			{
				get { return m_fileId; }
			}
			public DbFileType Type
			{
				get { return m_type; }
			}
			public string LogicalName
			{
				get { return m_logicalName; }
			}
			public string OriginalName
			{
				get { return m_originalName; }
			}
			public string FileName
			{
				get { return m_fileName; }
				set { m_fileName = value; }
			}

			/// <summary>
			/// Does nothing if the stream is already open. If the first page is not a file header
			/// page, the type stays Unknown and FileID is left as it was. If reading fails, the
			/// stream is closed and reset before the exception is rethrown, so a later call starts
			/// over.
			/// </summary>
			public void Open()
			{
				if (m_stream == null)
				{
					m_stream = File.OpenRead(m_fileName);
					try
					{
						m_type = DbFileType.Unknown;
						Byte[] buff=new Byte[Page.Size];
						m_stream.Read(buff, 0, Page.Size);
						Page page = new Page(buff);
						if (page.Header.Type == PageType.FILEHEADER_PAGE)
						{
							FileHeaderRow fileHeader = new FileHeaderRow(page.GetRow(0));
							m_type = fileHeader.FileType;
							m_fileId = fileHeader.FileID;
						}
					}
					catch
					{
						m_stream.Close();
						m_stream = null;
						throw;
					}
				}
			}
			/// <summary>
			/// Can be called more than once; a later Open reopens the file.
			/// </summary>
			public void Close()
			{
				if (m_stream != null)
				{
					m_stream.Close();
					m_stream = null;
				}
			}

			private Stream m_stream;
			private int m_fileId;
			private DbFileType m_type;
			private string m_logicalName = string.Empty;
			private string m_originalName = string.Empty;
			private string m_fileName = string.Empty;
		}

		/// <summary>
		/// No file is open yet, so there is nothing to finalize; Open registers the object for
		/// finalization again.
		/// </summary>
		public DetachDataReader()
		{
			GC.SuppressFinalize(this);
		}

		~DetachDataReader()
		{
			Close();
		}

		public bool IsOpen
		{
			get { return m_files != null; }
		}

		public string DatabaseName
		{
			get { return m_dbname; }
		}

		public int ServerVersion
		{
			get { return m_version; }
		}

		/// <summary>
		/// When closed, a new empty list is returned each time, so anything added to it is lost.
		/// </summary>
		public List<DbFileInfo> Files
		{
			get { return IsOpen? m_files : new List<DbFileInfo>(); }
		}

		public DatabaseInfo DBInfo { get; private set; }

		/// <summary>
		/// Returns Unknown when the file is shorter than one page, when its first page is not a
		/// file header, or when parsing throws. The file is opened before the try block, so a
		/// missing or locked file still throws.
		/// </summary>
		public static DbFileType TestFileType(string fileName)
		{
			DbFileType type = DbFileType.Unknown;
			Stream inputStream = File.OpenRead(fileName);
			try
			{
				Byte[] buff = new Byte[Page.Size];
				if (inputStream.Read(buff, 0, buff.Length) == buff.Length)
				{
					Page page = new Page(buff);
					if (page.Header.Type == PageType.FILEHEADER_PAGE)
					{
						FileHeaderRow row = new FileHeaderRow(page.GetRow(0));
						type = row.FileType;
					}
				}
			}
			catch
			{
				type = DbFileType.Unknown;
			}
			finally
			{
				inputStream.Close();
			}

			return type;
		}

		/// <summary>
		/// Adds the non-primary files listed in sysfiles1. It needs m_version to be set and
		/// m_files[0] to hold the primary file, because the files are looked for in the primary
		/// file's directory.
		/// </summary>
		private void ReadSecondaryFilesFromSysfiles1()
		{
            Table table;

		    // The column layout depends on the version; versions other than 7 to 10 use the 2008
		    // layout.
		    switch (m_version)
		    {
		        case 7:
		        case 8:
                    table = new Table(8, "sysfiles1", SystemTables2000.Sysfiles1ColumnsStatic);
                    break;
		        case 9:
		            table = new Table(8, "sysfiles1", SystemTables2005.Sysfiles1ColumnsStatic);
		            break;
		        case 10:
		            table = new Table(8, "sysfiles1", SystemTables2008.Sysfiles1ColumnsStatic);
		            break;
                default:
                    table = new Table(8, "sysfiles1", SystemTables2008.Sysfiles1ColumnsStatic);
		            break;
		    }
            TableReader.ReadClusteredTable(this, table, table.Columns, SystemTables.FirstSysFiles1);

			DataTable dt = table.AsDataTable();

			string filename = m_files[0].FileName;
			string dir = Path.GetDirectoryName(filename);
			foreach (DataRow row in dt.Rows)
			{
				int id = Convert.ToInt32(row["fileid"]);
				// File 1 is the primary file, which is already in m_files.
				if (id == 1)
					continue;

				int st = Convert.ToInt32(row["status"]);

				DbFileType type;
				// Status bit 0x0040 marks a log file; every other file is taken as secondary data.
				if ((st & 0x0040) != 0)
					type = DbFileType.TransactionLog;
				else
					type = DbFileType.SecondaryData;

				// Backslashes become '/' so that Path.GetFileName can split the stored path on any
				// platform. For example, a stored "D:\data\db_log.ldf" becomes "db_log.ldf" in the
				// primary file's directory.
				string originalName = Path.GetFileName(row["filename"].ToString().Trim().Replace('\\', '/'));
				string fileName = Path.Combine(dir, originalName);
				DbFileInfo info = new DbFileInfo(id, type, row["name"].ToString(), originalName, fileName);
				m_files.Add(info);
			}
		}

		public void Open(string primaryDataFile, params string[] secondaryDataFiles)
		{
			// Releases any files from an earlier Open.
			Close();

            // Close suppressed finalization, so it is registered again while files are open.
            System.GC.ReRegisterForFinalize(this);

            try
			{
				m_files = new List<DbFileInfo>();
				m_pagesCache = new PagesCache();

				DbFileInfo info = new DbFileInfo(primaryDataFile);
				info.Open();
				if (info.Type != DbFileType.PrimaryData)
					throw new Exception(Resources.GetString("Error_FileNotPrimaryData", primaryDataFile));

				m_files.Add(info);
				// The boot page is read through GetPage, so the primary file must already be in
				// m_files.
				DBInfo = GetDatabaseInfo();
				m_dbname  = DBInfo.DatabaseName;
				// Example: DbVersion 611 maps to 9, and 655 maps to 10. Values of 660 and above
				// also map to 10.
				if (DBInfo.DbVersion < 520)
					m_version = 7;
				else if (DBInfo.DbVersion < 600)
					m_version = 8;
				else if (DBInfo.DbVersion < 630)
					m_version = 9;
				else if (DBInfo.DbVersion < 660)
					m_version = 10;
                else
                    m_version = 10;

				// If no secondary files are given, their names come from sysfiles1; otherwise each
				// given file must have a SecondaryData header.
				if (secondaryDataFiles == null || secondaryDataFiles.Length == 0)
					ReadSecondaryFilesFromSysfiles1();
				else
					foreach (string fileName in secondaryDataFiles)
					{
						info = new DbFileInfo(fileName);
						info.Open();
						if (info.Type != DbFileType.SecondaryData)
							throw new Exception(Resources.GetString("Error_FileNotSecondaryData", fileName));

						m_files.Add(info);
					}

				if (m_version <= 8)
					m_systemTables = new SystemTables2000(this);
				else if (m_version <= 9)
					m_systemTables = new SystemTables2005(this, DBInfo.FirstSysIndexes);
				else
					m_systemTables = new SystemTables2008(this, DBInfo.FirstSysIndexes);
			}
			catch
			{
				// Leaves the reader fully closed, so IsOpen is false after a failed Open.
				Close();
				throw;
			}
		}

		/// <summary>
		/// Can be called more than once, and also suppresses finalization.
		/// </summary>
		public void Close()
		{
            System.GC.SuppressFinalize(this);
            if (m_files != null)
			{
				foreach (DbFileInfo info in m_files)
					info.Close();

				m_files = null;
			}
			m_pagesCache = null;
			m_systemTables = null;
			m_dbname = string.Empty;
			m_version = 0;
		    DBInfo = null;
		}
		
		/// <summary>
		/// Reads row 0 of the boot page as a DBINFO structure. Returns null if the page or the row
		/// is missing.
		/// </summary>
		public DatabaseInfo GetDatabaseInfo()
		{
			Page page = ((IPageReader)this).GetPage(DatabaseInfo.BootPage);
			if (page == null)
				return null;

			PageRow row = page.GetRow(0);
			if (row == null)
				return null;

			DBINFO info = (DBINFO)DataReader.ReadStruct(row.Data, row.Offset, typeof(DBINFO));
			return new DatabaseInfo(info);
		}

		public int FindObjectID(string objectName)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			return TableReader.FindObjectID(m_systemTables, objectName);
		}


		public DataTable ReadTable(string tableName)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			int objId = FindObjectID(tableName);
			return ReadTable(objId);
		}

		public DataTable ReadTable(int objectId)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			Table table = TableReader.CreateTable(m_systemTables, objectId);
			TableReader.ReadTable(this, m_systemTables, table);
			return table.AsDataTable();
		}

		public DataTable ReadSchema(string tableName)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			int objId = FindObjectID(tableName);
			return ReadSchema(objId);
		}

		/// <summary>
		/// Builds only the table definition from the system tables and reads no rows.
		/// </summary>
		public DataTable ReadSchema(int objectId)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			Table table = TableReader.CreateTable(m_systemTables, objectId);
			return table.AsDataTable();
		}

        public Object ReadBlob(BlobPointer blobPointer)
        {
            if (!IsOpen)
                throw new Exception(Resources.GetString("Error_DbNotOpen"));

            return blobPointer.ReadByType(this);
        }

        /// <summary>
        /// Unlike ReadTable, it does not check IsOpen and returns the Table itself rather than a
        /// DataTable.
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
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			int objId = FindObjectID(tableName);
			return OpenReader(objId);
		}

		/// <summary>
		/// Rows are not read here; the returned reader gets the system tables, the table definition
		/// and this object to read with.
		/// </summary>
		public ITableDataReader OpenReader(int objectId)
		{
			if (!IsOpen)
				throw new Exception(Resources.GetString("Error_DbNotOpen"));

			Table table = TableReader.CreateTable(m_systemTables, objectId);
			return new TableDataReaderEx(m_systemTables, table, this, null, null);
		}

		/// <summary>
		/// Scans pages 1 to 999 of file 1 for a data or index page of the given object and index
		/// that has no previous page. Any exception ends the scan, and an empty PAGE_ID means
		/// nothing was found.
		/// </summary>
		private PAGE_ID findRootPage(int objectId, int indexId)
		{
			const int maxPage = 1000;
			PAGE_ID pageid = new PAGE_ID(1, 1);
			try
			{
				while (pageid.PageNo < maxPage)
				{
					Page page = ((IPageReader)this).GetPage(pageid);
					if (page.Header.ObjectID == objectId && page.Header.IndexID == indexId)
						if (page.Header.Type == PageType.INDEX_PAGE || page.Header.Type == PageType.DATA_PAGE)
						{
							PAGE_ID prev = page.Header.PrevPageID;
							if (prev.IsEmpty)
								return page.Header.PageID;
						}
					pageid.PageNo++;
				}
			}
#pragma warning disable 0168
            catch (Exception ex)
#pragma warning restore 0168
            {}
			return new PAGE_ID();
		}

		/// <summary>
		/// Pages read from disk are added to the cache, so later requests for the same page do not
		/// touch the file again.
		/// </summary>
		Page IPageReader.GetPage(PAGE_ID pageId)
		{
			Page page = m_pagesCache.ReadPage(pageId);
			if (page == null)
			{
				page = readPageHandler(pageId);
				if (page != null)
					m_pagesCache.WritePage(page);
			}
			return page;
		}

		/// <summary>
		/// Returns null when the page is missing or the slot number is not below the page's slot
		/// count.
		/// </summary>
		PageRow IRowReader.GetRow(RECORD_ID recordId)
		{
			Page page = ((IPageReader)this).GetPage(recordId.PageID);
			if ((page != null) && (page.Header.SlotCount > recordId.SlotID))
				return page.GetRow(recordId.SlotID);
			return null;
		}


		/// <summary>
		/// Finds the file by FileID and opens it if needed. The byte offset is PageNo * Page.Size,
		/// computed as long so large page numbers do not overflow int. A failed seek or a short
		/// read throws.
		/// </summary>
		private Page readPageHandler(PAGE_ID pageId)
		{
			DbFileInfo info = null;
			foreach (DbFileInfo file in m_files)
				if (file.FileID == pageId.FileID)
				{
					info = file;
					break;
				}
			if (info == null)
				throw new Exception(Resources.GetString("Error_PageNotFound", pageId.ToString()));
			info.Open();

			const int pageSize = Page.Size;
			long offset = (long)pageId.PageNo * pageSize;
			if (info.Stream.Seek(offset, SeekOrigin.Begin) != offset)
				throw new Exception(Resources.GetString("Error_PageNotFound", pageId.ToString()));
			Byte[] page = new Byte[pageSize];
			if (info.Stream.Read(page, 0, pageSize) != pageSize)
				throw new Exception(Resources.GetString("Error_PageNotFound", pageId.ToString()));

			return new Page(page);
		}

		/// <summary>
		/// Null while closed; IsOpen is based on this field.
		/// </summary>
		private List<DbFileInfo> m_files;
		private PagesCache m_pagesCache;
		private SystemTables m_systemTables;
		private string m_dbname = string.Empty;
		private int m_version;
	}
}
