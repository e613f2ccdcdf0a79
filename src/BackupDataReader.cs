/*
 * Reads a SQL Server backup, either a native block-structured file or an SlsStream-based backup,
 * and records where every database page lies in the source streams; it then serves pages and rows
 * on demand to the table and blob readers. Open checks the file format, resets all state and calls
 * readBackup, which walks the blocks: readMSCI fills BackupInfo and the list of data files, and
 * readMSDA/readMQDA enter each page's stream id and offset into PagesMap. Page bytes are loaded
 * lazily by GetPage, which asks PagesCache first and then PagesMap, and PagesMap calls back into
 * readPageHandler. Append reads a differential backup over the opened full one and remaps a page
 * only when its LSN is newer. m_readMode is shared state during a read and selects how
 * configuration records are checked. File info must be collected before a page group is accepted,
 * because readMQDA only keeps pages whose file id is already in m_files.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Runtime.InteropServices;
using Quest.DatabaseReader.SqlServer.PL.Memory;
using Quest.DatabaseReader.SqlServer.SLS;
using System.Collections.Generic;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Holds one opened full backup, plus any appended differentials, behind the database, page and
	/// row reader interfaces. Open must succeed before any read member is used; until then IsOpen
	/// is false and the public readers throw.
	/// </summary>
	public class BackupDataReader: IDisposable, IDatabaseReader, IPageReader, IRowReader
	{
        /// <summary>
        /// Shared page memory, handed to PagesMap and to SlsStream; this class only passes it on.
        /// </summary>
        private MemoryPages m_memory;
        /// <summary>
        /// Number of the media part being parsed, counted from 1. readMSCI uses it in its error
        /// messages.
        /// </summary>
        private int m_mediaNo;

		#region Internal members
		private string m_fileName = string.Empty;
		private string m_password = string.Empty;
		
        /// <summary>
        /// Stream ids are handed out by incrementing this counter under a lock on m_streams. Ids
        /// are not reused until Close resets the counter, and PagesMap entries refer to them, so a
        /// stream must stay registered and open while its pages can still be read.
        /// </summary>
        private short m_lastStreamId = 0;
		private Dictionary<short, Stream> m_streams = new Dictionary<short, Stream>();
		/// <summary>
		/// A null page map is the closed state that IsOpen tests.
		/// </summary>
		private PagesMap m_pagesMap = null;
		/// <summary>
		/// In-memory copies of pages already loaded. Append replaces the cache so that pages loaded
		/// before a differential was read are not served again.
		/// </summary>
		private PagesCache m_pagesCache = null;
		private SystemTables m_systemTables = null;
		private BackupInfo m_backupInfo = null;

		/// <summary>
		/// Data files collected from file info records. readMQDA accepts a page group only when the
		/// file id of its first page is listed here.
		/// </summary>
		private List<FileInfo> m_files = new List<FileInfo>();
		/// <summary>
		/// Open mode checks for a full backup and fills BackupInfo; Append mode checks for a
		/// matching differential and compares page LSNs. readBackup sets it and always resets it to
		/// None when it finishes.
		/// </summary>
		private ReadMode m_readMode = ReadMode.None;
		/// <summary>
		/// File name used in Append-mode error messages.
		/// </summary>
		private string m_appendFileName = string.Empty;
		#endregion

		#region Block and stream types
		/// <summary>
		/// Each tag is four ASCII bytes read as a little-endian uint, so the first character is the
		/// low byte; the bytes of the first tag are 54 41 50 45.
		/// </summary>
		private const uint BLOCK_TAPE = 0x45504154;		// "TAPE"
		private const uint BLOCK_MSSQ = 0x5153534D;		// "MSSQ" - header of compressed native backup
		private const uint BLOCK_SFMB = 0x424D4653;		// "SFMB"
		private const uint BLOCK_SSET = 0x54455353;		// "SSET"
		private const uint BLOCK_ESET = 0x54455345;		// "ESET"
		private const uint BLOCK_EOTM = 0x4D544F45;		// "EOTM"
		private const uint BLOCK_VOLB = 0x424C4F56;		// "VOLB"
		private const uint BLOCK_MSCI = 0x4943534D;		// "MSCI"
		private const uint BLOCK_MSDA = 0x4144534D;		// "MSDA"
		private const uint BLOCK_MSTL = 0x4C54534D;		// "MSTL"
		private const uint BLOCK_MSLS = 0x534C534D;		// "MSLS"

		private const uint STREAM_SPAD = 0x44415053;	// "SPAD"
		private const uint STREAM_APAD = 0x44415041;	// "APAD"
		private const uint STREAM_CSUM = 0x4D555343;	// "CSUM"
		private const uint STREAM_RAID = 0x44494152;	// "RAID"
		private const uint STREAM_MQCI = 0x4943514D;	// "MQCI"
		private const uint STREAM_MQDA = 0x4144514D;	// "MQDA"

		/// <summary>
		/// Record types inside the configuration stream, compared with SQL_HEADER.Type.
		/// </summary>
		private const int SQL_TYPE_CONFIG_INFO = 0x4E494353;	// "SCIN"
		private const int SQL_TYPE_FILE_INFO = 0x4E494653;		// "SFIN"
		/// <summary>
		/// Only file info records of this type enter m_files; records of any other type are
		/// ignored.
		/// </summary>
		private const uint FILEINFO_TYPE_DATA = 1;
		/// <summary>
		/// Attribute bit in the TAPE block meaning that a RAID stream follows its first event.
		/// </summary>
		private const uint TAPE_ATTR_REDUNDANT_STREAM = 4;
		#endregion

        /// <summary>
        /// Crreate BackupDataReader object.
        /// </summary>
        /// <param name="memory">global MemoryPages object.</param>
        public BackupDataReader(MemoryPages memory)
        {
            // Only stores the memory object; nothing is opened until Open.
            m_memory = memory;
        }

		/// <summary>
		/// Release resources.
		/// </summary>
		~BackupDataReader()
		{
			// Close frees the registered streams if the object was never closed or disposed.
			this.Close();
		}

		#region Properties

		/// <summary>
		/// Backup information.
		/// </summary>
		public BackupInfo BackupInfo
		{
			get
			{ return m_backupInfo; }
		}

		/// <summary>
		/// Backup file name.
		/// </summary>
		public string BackupFile
		{
			get
			{ return m_fileName; }
		}

		/// <summary>
		/// Backup file password.
		/// </summary>
		public string BackupPassword
		{
			get
			{ return m_password; }
		}

		/// <summary>
		/// Returns true if Backup file is opened.
		/// </summary>
		public bool IsOpen
		{
			// The page map exists only between a successful start of Open and Close.
			get
			{ return m_pagesMap != null; }
		}

		/// <summary>
		/// Returns true if backup is correct.
		/// </summary>
		public Boolean IsValid
		{
			// IsOpen guarantees that m_backupInfo is set, because Open creates both and Close
			// clears both. Only full database backups count as valid.
			get
			{ return this.IsOpen && m_backupInfo.BackupType ==SQL_BACKUP_TYPE.DATABASE ; }
		}

		/// <summary>
		/// Sql Server version in backup.
		/// </summary>
		public int ServerVersion
		{
			get
			{ if (m_backupInfo == null) return 0;
                // Only the major number is returned, for example 8 or 9; Open uses the same value
                // to pick the system table layout.
                return m_backupInfo.ServerVersion.Major; }
		}

		/// <summary>
		/// Name of database.
		/// </summary>
		public string DatabaseName
		{
			get
			{ if (m_backupInfo == null) return string.Empty;
				return m_backupInfo.DatabaseName; }
		}

		/// <summary>
		/// Returns SystemTables object.
		/// </summary>
		public SystemTables SystemTables 
		{ get { return m_systemTables; } }

		#endregion

		/// <summary>
		/// Test backup type of file.
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		public static BackupType TestBackupType(string fileName)
		{
			// Reads the first 128 bytes and tests the signatures in order: a Unicode text prefix
			// in the first 48 bytes (24 characters), then the TAPE tag, then the MSSQ tag in the
			// first four bytes. If the file is shorter, the unread part of the buffer stays zero.
			BackupType type = BackupType.Unknown;
			Stream stream = System.IO.File.OpenRead(fileName);
			try
			{
				byte[] data = new byte[128];
				stream.Read(data, 0, 128);

				// Tested first; a file without this prefix falls through to the tag checks.
				if (Encoding.Unicode.GetString(data, 0, 48) == "AB467008-8B95-12D1-92DB-")
					type = BackupType.LiteSpeed;
				else
					if (DataReader.ReadInt32(data, 0) == BLOCK_TAPE)
					type = BackupType.Native;
				else
					if (DataReader.ReadInt32(data, 0) == BLOCK_MSSQ)
                    type = BackupType.NativeCompressed;
			}
			finally
			{ stream.Close(); } 
			// Unknown when no signature matched.
			return type;
		}

		/// <summary>
		/// Open specified backup file with using 1St part of backup media.
		/// </summary>
		/// <param name="fileName">Backup file to open.</param>
		public void Open(string fileName)
		{
            // Media number 0 means all media parts are read.
            this.Open(fileName, 0, null);
		}

		/// <summary>
		/// Open specified backup file with using specified part of backup media.
		/// </summary>
		/// <param name="fileName">Backup file to open.</param>
		/// <param name="mediaNo">Number of part to open.</param>
		public void Open(string fileName, int mediaNo, ICallbackHandler callback)
		{
			// Close suppresses finalization, so the finalizer is registered again for the state
			// that follows.
			Close();
			GC.ReRegisterForFinalize(this);

			// Tests the format before any state is changed; Open throws for unknown and compressed
			// native files.
			BackupType backupType = BackupDataReader.TestBackupType(fileName);
			switch (backupType)
			{
				case BackupType.Unknown:
					throw new Exception(Resources.GetString("Error_FileIsNotBackup", fileName));
				case BackupType.NativeCompressed:
					throw new Exception(Resources.GetString("Error_FileIsNativeCompressedBakcup", fileName));
			}

			try
			{
				m_fileName = fileName;
                // The map only stores where a page lies and calls readPageHandler to load its
                // bytes, so the streams registered during readBackup must stay open.
                m_pagesMap = new PagesMap(m_memory, new ReadPageDelegate(this.readPageHandler));
				m_pagesCache = new PagesCache();
				m_backupInfo = new BackupInfo();
				m_files.Clear();

				// Fills m_backupInfo and m_files, and registers every page position in m_pagesMap.
				readBackup(fileName, backupType, mediaNo, ReadMode.Open, callback);
				// && binds tighter than ||, so the test means cancelled, or closed during the
				// read, for example when a password prompt was declined. Both cases return without
				// an exception and leave the reader closed.
				if (callback != null && callback.IsCanceled || !this.IsOpen)
				{ Close(); return; }
                
                // Major version 8 or lower uses the 2000 layout, which needs no boot page. Version
                // 9 uses the 2005 layout and 10 or higher the 2008 layout; both start from the
                // first sysindexes page named in the boot page.
                if (m_backupInfo.ServerVersion.Major <= 8)
                    m_systemTables = new SystemTables2000(this);
                else
                {
                    // Reads the boot page through GetPage, so pages must already be mapped by
                    // readBackup.
                    DatabaseInfo database_info = this.GetDatabaseInfo();
                    if (database_info == null)
                    {
                        throw new Exception(Resources.GetString("Error_CannotReadBootInfo"));
                    }

                    if (m_backupInfo.ServerVersion.Major <= 9)
                        m_systemTables = new SystemTables2005(this, database_info.FirstSysIndexes);
                    else
                        m_systemTables = new SystemTables2008(this, database_info.FirstSysIndexes);
                }
			
                // A backup that is not a full database backup stays open without system tables;
                // the read methods guarded by IsValid then throw.
                if (!this.IsValid)
                {
                    m_systemTables = null;
                }
            }
			catch
			{
				// Clears every partly built structure and closes the registered streams before the
				// exception is rethrown.
				Close();
                throw;
			}
		}

        /// <summary>Append differential backup file to the opened full backup.</summary>
        /// <remarks>
        /// The opened backup should be a full database backup. Only differential
        /// backup files of the same database could be added to backup.
        /// </remarks>
        /// <param name="fileName">Differential backup file name</param>
        public void Append(String fileName)
        {
            // Reads all media parts of the differential file.
            this.Append(fileName, 0, null);
        }
        /// <summary>Append differential backup file to the opened full backup.</summary>
        /// <remarks>
        /// The opened backup should be a full database backup. Only differential
        /// backup files of the same database could be added to backup.
        /// </remarks>
        /// <param name="fileName">Differential backup file name</param>
        public void Append(String fileName, int mediaNo, ICallbackHandler callback)
        {
            // A full database backup must already be open; the differential is checked against its
            // family id and LSNs.
            if (!this.IsOpen)
                throw new Exception(Resources.GetString("Error_FullBackupNotOpen"));
            if (m_backupInfo.BackupType != SQL_BACKUP_TYPE.DATABASE)
                throw new Exception(Resources.GetString("Error_BackupIsNotFullBackup"));

            // Same format test and rejections as Open.
            BackupType backupType = BackupDataReader.TestBackupType(fileName);
            switch (backupType)
            {
                case BackupType.Unknown:
                    throw new Exception(Resources.GetString("Error_FileIsNotBackup", fileName));
                case BackupType.NativeCompressed:
                    throw new Exception(Resources.GetString("Error_FileIsNativeCompressedBakcup", fileName));
            }

            try
            {
                m_appendFileName = fileName;
                // In Append mode readMSCI validates each configuration record against the open
                // backup, and readMQDA remaps only pages with a newer LSN.
                readBackup(fileName, backupType, mediaNo, ReadMode.Append, callback);

                // Create new Cache for memory.
                m_pagesCache = new PagesCache();

                // Create new System tables.
                if (m_backupInfo.ServerVersion.Major <= 8)
                    m_systemTables = new SystemTables2000(this);
                else
                {
                    // The boot page is read again, so a boot page remapped from the differential
                    // is used.
                    DatabaseInfo database_info = this.GetDatabaseInfo();

                    if (m_backupInfo.ServerVersion.Major <= 9)
                        m_systemTables = new SystemTables2005(this, database_info.FirstSysIndexes);
                    else
                        m_systemTables = new SystemTables2008(this, database_info.FirstSysIndexes);
                }
            }
            catch
            {
                // Only the name used in messages is cleared before the exception is rethrown.
                m_appendFileName = string.Empty;
                throw;
            }
        }

		/// <summary>Close all allocated resources.</summary>
		public void Close()
		{
			// Closes every registered stream; the page map refers to them by id and offset, so the
			// map and everything built on it are dropped too.
			GC.SuppressFinalize(this);
			
            foreach (Stream stream in m_streams.Values)
                stream.Close();

            m_streams.Clear();
		    // The next Open starts numbering streams from 1 again.
		    m_lastStreamId = 0;

			m_fileName = string.Empty;
			m_password = string.Empty;

			// IsOpen becomes false from here on.
			m_pagesMap = null;
			m_pagesCache = null;
			m_systemTables = null;
			m_backupInfo = null;

			m_files.Clear();
		}

        /// <summary>Reading database info.</summary>
		/// <returns>DatabaseInfo object</returns>
		public DatabaseInfo GetDatabaseInfo()
		{
			// The first row of the boot page holds a DBINFO struct. The method returns null when
			// the boot page is not mapped or has no row 0.
			Page page = ((IPageReader)this).GetPage(DatabaseInfo.BootPage);
			if (page == null) return null;
			PageRow first_row = page.GetRow(0);
			if (first_row == null) return null;

			DBINFO dbinfo_struct = (DBINFO)DataReader.ReadStruct(first_row.Data, first_row.Offset, typeof(DBINFO));
			return new DatabaseInfo(dbinfo_struct);
		}

        /// <summary>Find ObjectId for specified object.</summary>
		/// <param name="objectName">Name of object to find</param>
		/// <returns>ObjectId of object or 0 if object name is unknown</returns>
		public int FindObjectID(string objectName)
		{
			// The name lookup needs system tables, which exist only for valid backups.
			if (!IsOpen) 
				throw new Exception(Resources.GetString("Error_BackupNotOpen"));
			if (!this.IsValid)
				throw new Exception(Resources.GetString("Error_BackupNotValid"));

            return TableReader.FindObjectID(this.m_systemTables, objectName);
		}

        /// <summary>Read table and return its content. Only Database and System tables could be readed.</summary>
        /// <remarks>
        /// This method is processed table before return. Only system tables and some of database tables are supported. 
        /// </remarks>
        /// <param name="tableName">Name of table</param>
        /// <returns>result of command execution. DataTable consist all rows readed from an assigned table.</returns>
		public DataTable ReadTable(string tableName)
		{
			if (!IsOpen) 
				throw new Exception(Resources.GetString("Error_BackupNotOpen"));
			if (!this.IsValid)
				throw new Exception(Resources.GetString("Error_BackupNotValid"));

            // The objectId overload repeats the open and valid checks.
            Int32 objectId = this.FindObjectID(tableName);
            return this.ReadTable(objectId);
		}
        /// <summary>Read table and return its content. Only Database and System tables could be readed.</summary>
        /// <remarks>
        /// This method is processed table before return. Only system tables and some of database tables are supported. 
        /// </remarks>
        /// <param name="objectId">Object Id belong to table</param>
        /// <returns>result of command execution. DataTable consist all rows readed from an assigned table.</returns>
		public DataTable ReadTable(int objectId)
		{
			if (!IsOpen) 
				throw new Exception(Resources.GetString("Error_BackupNotOpen"));
			if (!this.IsValid)
				throw new Exception(Resources.GetString("Error_BackupNotValid"));
			
            // The schema comes from the system tables; TableReader then fills the rows by reading
            // pages through this reader.
            Table table = TableReader.CreateTable(m_systemTables, objectId);
			TableReader.ReadTable(this, m_systemTables, table);
			return table.AsDataTable();
		}

        /// <summary>Read specified table structure. Only the table structure will be returns. No row will be readed.</summary>
        /// <param name="tableName">Name of table</param>
        /// <returns>DataTable with structure of readed table. Some columns could be out of order.</returns>
		public DataTable ReadSchema(string tableName)
		{
			if (!IsOpen) 
				throw new Exception(Resources.GetString("Error_BackupNotOpen"));
			if (!this.IsValid)
				throw new Exception(Resources.GetString("Error_BackupNotValid"));

            Int32 objectId = this.FindObjectID(tableName);
            return this.ReadSchema(objectId);
		}

        /// <summary>Read specified table structure. Only the table structure will be returns. No row will be readed.</summary>
        /// <param name="objectId">Id of table</param>
        /// <returns>DataTable with structure of readed table. Some columns could be out of order.</returns>
		public DataTable ReadSchema(int objectId)
		{
			if (!IsOpen) 
				throw new Exception(Resources.GetString("Error_BackupNotOpen"));
			if (!this.IsValid)
				throw new Exception(Resources.GetString("Error_BackupNotValid"));

            // Builds only the column structure; no data page is read.
            Table table = TableReader.CreateTable(m_systemTables, objectId);
			return table.AsDataTable();
		}
        /// <summary>Read Blob value persisted by BlobPointer.</summary>
        /// <param name="blobPointer">reference to blob storage</param>
        /// <returns>Value readed from blob storage</returns>
        public Object ReadBlob(BlobPointer blobPointer)
        {
            if (!IsOpen)
                throw new Exception(Resources.GetString("Error_BackupNotOpen"));
            if (!this.IsValid)
                throw new Exception(Resources.GetString("Error_BackupNotValid"));

            // The pointer is given this reader as its page and row source.
            return blobPointer.ReadByType(this);
        }

        /// <summary>
        /// Gets internal user table.
        /// </summary>
        /// <param name="objectId">table object id.</param>
        /// <returns>Table.</returns>
        public Table GetInternalUserTable(Int32 objectId)
        {
            // No open or valid check is made here, so m_systemTables must already be set.
            Table table = TableReader.CreateTable(m_systemTables, objectId);
            TableReader.ReadTable(this, m_systemTables, table);
            return table;
        }

        /// <summary>
        /// Gets internal system table.
        /// </summary>
        /// <param name="objectId">table object id.</param>
        /// <returns>Table</returns>
        public Table GetInternalSystemTable(Int32 objectId)
        {
            // Served directly by the system tables object.
            return m_systemTables.GetInternalTable(objectId);
        }


        /// <summary>
        /// Return reader for specified table.
        /// </summary>
        /// <param name="tableName">name of table</param>
        /// <returns>DataReader object reader object</returns>
        public ITableDataReader OpenReader(String tableName)
        {
            // Checks only IsOpen, not IsValid.
            if (!IsOpen)
                throw new Exception(Resources.GetString("Error_DbNotOpen"));

            Int32 objectID = this.FindObjectID(tableName);
            return this.OpenReader(objectID);
        }

        /// <summary>
        /// Return reader for specified table.
        /// </summary>
        /// <param name="objectId">Object id</param>
        /// <returns>DataReader object reader object</returns>
        public ITableDataReader OpenReader(int objectId)
        {
            if (!IsOpen)
                throw new Exception(Resources.GetString("Error_DbNotOpen"));
            
            Table table = TableReader.CreateTable(this.m_systemTables, objectId);
            // The table reader is given the system tables and this object as its page source.
            return new TableDataReaderEx(this.m_systemTables, table, this, null, null);
        }

		#region PasswordQuery Event

		/// <summary>Password query event.</summary>
		public event PasswordQueryEventHandler PasswordQuery
		{
			// Explicit accessors keep the handlers in e_passwordQuery.
			add
			{	e_passwordQuery += value; }
			remove
			{	e_passwordQuery -= value; }
		}
	
		private PasswordQueryEventHandler e_passwordQuery = null;

		/// <summary>Password query event.</summary>
		/// <param name="e">PasswordQueryEventArgs object</param>
		protected virtual void OnPasswordQuery(PasswordQueryEventArgs e)
		{
			// readBackup raises the event only when it was given no callback handler.
			if (e_passwordQuery != null)
				e_passwordQuery(this, e);
		}

		#endregion


		#region private
		/// <summary>
		/// Tells readMSCI and readMQDA whether they are reading the base backup or an added one.
		/// </summary>
		internal enum ReadMode { None, Open, Append }

		/// <summary>
		/// Handles each media stream opened by SlsStream: it registers the stream's file under a
		/// new id, opens it and parses it at once. It passes no callback, so cancellation is not
		/// checked inside that parse.
		/// </summary>
		private void stream_OpenMedia(object sender, SlsStream.OpenMediaEventArgs e)
		{
			SlsStream.SlsMediaStream stream = e.Stream;

            short streamId;
            // The same lock as readPageHandler, which looks up streams by id.
            lock (this.m_streams)
            {
                this.m_lastStreamId++;
                streamId = this.m_lastStreamId;
                m_streams.Add(streamId, stream.FileStream);
            }

            stream.FileStream.Open();

            readBackupStreamSLS(stream, streamId, null);
		}

		private void readBackup(string fileName, BackupType backupType, int mediaNo, ReadMode readMode, ICallbackHandler callback)
		{
            // The finally block resets the mode to None on success, cancel and failure alike.
            m_readMode = readMode;
            try
            {
			if (backupType == BackupType.Native)
			{
				// A native backup is one file stream registered under one id, and every page
				// offset refers to it.
				Stream stream = new ReadFileStream(fileName, callback);
				short streamId;
				lock (this.m_streams)
				{
				    this.m_lastStreamId++;
				    streamId = this.m_lastStreamId;
			        m_streams.Add(streamId, stream);
				}
                
				// Stored before parsing so that error messages name the requested part;
				// readBackupStreamNative updates it as TAPE blocks are counted.
				this.m_mediaNo = mediaNo;
				readBackupStreamNative(stream, streamId, mediaNo, callback);
			}
			else if (backupType == BackupType.LiteSpeed)
			{
				// SlsStream backups are opened part by part, counting from 1; the parsing itself
				// runs in stream_OpenMedia.
				PlatformDependentSlsLibraryLoader.Init();
				string password = string.Empty;
				SlsStream stream = new SlsStream(m_memory, callback);
				stream.OpenMedia += new SlsStream.OpenMediaEventHandler(this.stream_OpenMedia);

                // testPassword allows one password per part: the first encrypted error prompts for
                // a password, and a second one after a password was given throws the
                // invalid-password error.
                bool eofMedia = false;
                bool testPassword = true;
                int count = 1;
                
                while (!eofMedia)
                {
                    // Use only selected media to restore.
                    // Set mediaNo to 0, if all parts has to rpocess.
                    if (mediaNo <= 0 || mediaNo == count) 
                    {
                        // The retry loop ends on success, on cancel, or when the end of the media
                        // is reached.
                        while (true)
                        {
                            if (callback != null && callback.IsCanceled) 
                                break;
                    
                            try
                            {
                                // Open LiteSpeed backup file
                                this.m_mediaNo = count;
					            // On success, the password that worked is kept in m_password.
					            stream.Open(fileName, password, count);
					            m_password = password;
					            break;
                            }
                            catch (SlsStream.SlsStreamException e)
                            {
                                if (e.Code == (int)SlsStream.Error.WB_LIB_BACKUP_IS_ENCRYPTED)
                                {
                                    if (!testPassword)
                                        throw new Exception(Resources.GetString("Error_InvalidPassword"));

                                    if (callback != null)
                                    {
                                        // The prompt names the file and the part number; if it is
                                        // declined, an Open-mode read is closed before the
                                        // exception.
                                        if (!callback.QueryPassword(fileName + " #" + count, out password))
                                        {
                                            if (readMode == ReadMode.Open) this.Close();
                                            throw new Exception(Resources.GetString("Error_BackupEncrypted"));
                                        }
                                    }
                                    else
                                    {
                                        // Without a callback, handlers of PasswordQuery are asked.
                                        // Cancel closes an Open-mode read and returns quietly, and
                                        // Open then sees IsOpen false.
                                        PasswordQueryEventArgs ea = new PasswordQueryEventArgs(fileName, count);
                                        this.OnPasswordQuery(ea);
                                        if (ea.Cancel)
                                        {
                                            if (readMode == ReadMode.Open) this.Close();
                                            return;
                                        }
                                        // An empty password is treated as a refusal.
                                        if (ea.Password == string.Empty)
                                            throw new Exception(Resources.GetString("Error_BackupEncrypted"));
                                        else
                                            password = ea.Password;
                                    }
                                    testPassword = false;
                                }
                                else
                                {
                                    // End of media stops both loops: for a two-part backup, counts
                                    // 1 and 2 open and count 3 ends the read.
                                    if (e.Code == (int)SlsStream.Error.WB_LIB_READ_BACKUP_END_OF_MEDIA)
                                    {
                                        eofMedia = true; break;
                                    }
									else
										throw new Exception(string.Format("Error opening LiteSpeed backup file. Error code: {0}.\r\nName: {1}. Index: {2}.", e.Code, fileName, count), e);
                                }
                            }

                        } // while (try open file)

                        // The next part gets its own password retry.
                        testPassword = true;
                        // If mediaNo != 0, then only single media should be processed.
                        if (callback != null && callback.IsCanceled || mediaNo > 0) return;

                        // Change backup Read mode to Append
                        this.m_readMode = ReadMode.Append;
                        // From the next part on, records are handled in Append mode: configuration
                        // is checked as a differential and pages are compared by LSN. Messages
                        // name the main file.
                        this.m_appendFileName = this.m_fileName;
                    }

                    // Advances to the next part number whether or not this one was read.
                    count++;
                } // while (eofMedia)
			}
            }
            finally
            { this.m_readMode = ReadMode.None; }
		}

		/// <summary>
		/// Walks blocks until the stream ends or a stop condition is met. TAPE blocks are counted
		/// as media parts, and with a nonzero mediaNo every block of another part is skipped. With
		/// mediaNo 2: the first TAPE (count 1) is skipped along with its blocks, the ESET at count
		/// 1 is skipped, the second TAPE is read, and the next ESET stops the loop.
		/// </summary>
		private void readBackupStreamNative(Stream stream, short streamId, int mediaNo, ICallbackHandler callback)
		{
			bool readBackup = true;
			int media_count = 0;

			while (readBackup && stream.Position < stream.Length)
			{
				if (callback != null && callback.IsCanceled) return;
				uint blkType = readBlockType(stream);

				switch (blkType)
				{
					// Pad and checksum streams.
					case STREAM_SPAD :
					case STREAM_CSUM :
						skipStream(stream, blkType);
						break;

					case BLOCK_TAPE :
						// Each TAPE block starts a new media part.
						media_count++;
						if (mediaNo == 0 || media_count == mediaNo)
						{
							// Set media number to actual read part.
							this.m_mediaNo = media_count;
							// If only Full backup readed and backup set have few parts then
							// set m_readMode to Append
							if (m_readMode == ReadMode.Open && mediaNo == 0 && media_count > 1)
							{
								this.m_readMode = ReadMode.Append;
								m_appendFileName = m_fileName;
							}
							// Records the soft filemark size that skipBlock needs later.
							readTAPE(stream, blkType);
						}
						else
							// skip this media part
							skipBlock(stream, blkType);
						break;
									
					case BLOCK_MSCI :
						if (mediaNo == 0 || media_count == mediaNo)
							readMSCI(stream, blkType);
						else
							// skip this media part
							skipBlock(stream, blkType);
						break;

					// Microsoft SQL data block
					case BLOCK_MSDA :
						if (mediaNo == 0 || media_count == mediaNo)
							readMSDA(stream, streamId, blkType);
						else
							skipBlock(stream, blkType);
						break;

					case BLOCK_ESET :
						// If need to process all media parts, or part to process is not readed yet, then read next part.
						if (mediaNo == 0 || media_count < mediaNo)
							skipBlock(stream, blkType);
						else
							// Media readed from media, exit
							readBackup = false;
						break;

					default :
						skipBlock(stream, blkType);
						break;
				}
			}
		}

		/// <summary>
		/// Same walk for an SlsStream media stream, without part filtering, because each such
		/// stream is one part. ESET is skipped and the loop ends only at Eof or on cancel.
		/// </summary>
		private void readBackupStreamSLS(SlsStream.SlsMediaStream stream, short streamId, ICallbackHandler callback)
		{
			bool readBackup = true;

			while (readBackup && !stream.Eof)
			{
				if (callback != null && callback.IsCanceled) return;
				uint blkType = readBlockType(stream);

				switch (blkType)
				{
					// Pad and checksum streams.
					case STREAM_SPAD :
					case STREAM_CSUM :
						skipStream(stream, blkType);
						break;

					case BLOCK_TAPE :
						readTAPE(stream, blkType);
						break;
									
					case BLOCK_MSCI :
						readMSCI(stream, blkType);
						break;

					// Microsoft SQL data block
					case BLOCK_MSDA :
						readMSDA(stream, streamId, blkType);
						break;

					case BLOCK_ESET :
						skipBlock(stream, blkType);
						break;

					default :
						skipBlock(stream, blkType);
						break;
				}
			}
		}

		/// <summary>
		/// ReadAtLeast is called with throwOnEndOfStream false, so near the end of the stream the
		/// unread bytes stay zero instead of raising an error.
		/// </summary>
		private uint readBlockType(Stream stream)
		{
			byte[] blockType = new byte[4];
			stream.ReadAtLeast(blockType, 4, false);
			return DataReader.ReadInt32(blockType, 0);
		}

		/// <summary>
		/// Offset and size are checked as longs, so their sum cannot overflow. For example, offset
		/// 100 and size 20 in a 110-byte buffer gives 120 &gt; 110 and throws. The string type
		/// comes from the block header: 1 is ASCII, 2 is UTF-16, and any other value gives an empty
		/// string.
		/// </summary>
		private string readString(byte[] data, MTF_TAPE_ADDRESS addr, byte strType)
		{
			if ((long)addr.Offset < 0 || (long)addr.Size < 0 || (long)addr.Offset + (long)addr.Size > data.Length)
				throw new Exception(Resources.GetString("Error_UnrecognizedBackupStructure"));

			switch (strType)
			{
				case 1: // ASCII
					return Encoding.ASCII.GetString(data, (int)addr.Offset, (int)addr.Size);
				case 2: // Unicode
					return Encoding.Unicode.GetString(data, (int)addr.Offset, (int)addr.Size);
				default :
					return string.Empty;
			}
		}

		/// <summary>
		/// The tag was already read, so the block starts 4 bytes back. The method jumps to the
		/// block's first event, rounded by ShiftToWord, then scans the streams until a known block
		/// tag, which is left unread for the caller, or an SPAD stream, which ends the block.
		/// </summary>
		private void skipBlock(Stream stream, uint blkType)
		{
			long prevPos = stream.Position - 4;
			MTF_DB_HDR dbHeader = (MTF_DB_HDR)DataReader.ReadStruct(stream, typeof(MTF_DB_HDR));
			
			// Last readed block was empty.
			if (dbHeader.OffsetToFirstEvent < Marshal.SizeOf(typeof(MTF_DB_HDR)))
			{
				if (blkType == BLOCK_SFMB && MediaInfo.SFMB_Size > 0)
					prevPos = DataReader.ShiftToWord(prevPos + MediaInfo.SFMB_Size);
				else
					throw new Exception(Resources.GetString("Error_UnrecognizedBackupStructure"));
			}
			else
				prevPos = DataReader.ShiftToWord(prevPos + dbHeader.OffsetToFirstEvent);

			stream.Seek(prevPos, SeekOrigin.Begin);

			// Search in backup stream next block.
			while (stream.Position < stream.Length)
			{
				uint readBlkType = readBlockType(stream);

				switch (readBlkType)
				{
					case BLOCK_MSDA:
					case BLOCK_VOLB:
					case BLOCK_SFMB:
					case BLOCK_TAPE:
					case BLOCK_MSCI:
					case BLOCK_MSTL:
					case BLOCK_EOTM:
					case BLOCK_MSLS:
					case BLOCK_ESET:
					case BLOCK_SSET:

						// Steps back over the tag so the caller's readBlockType sees it.
						stream.Seek(-4, SeekOrigin.Current);
						return;

					// SPAD pads out the end of a block; once it is skipped, the next block starts.
					case STREAM_SPAD:
						skipStream(stream, readBlkType); return;

					// Checksum streams and unknown stream tags are skipped by their headers, and
					// the scan goes on.
					case STREAM_CSUM:
						skipStream(stream, readBlkType);
						break;

					default:
						skipStream(stream, readBlkType);
						break;
				}
			}
		}

		/// <summary>
		/// Skips one stream whose tag was already read: it reads the stream header and seeks past
		/// Length data bytes, rounded by ShiftToWord.
		/// </summary>
		private void skipStream(Stream stream, uint stmType)
		{
			long prevPos = stream.Position - 4;
			MTF_STREAM_HDR strHeader = (MTF_STREAM_HDR)DataReader.ReadStruct(stream, typeof(MTF_STREAM_HDR));
			prevPos = DataReader.ShiftToWord(stream.Position + (long)strHeader.Length);
			stream.Seek(prevPos, SeekOrigin.Begin);
		}

		/// <summary>
		/// Stores the soft filemark size as 512 times SoftFilemarkBlockSize (a value of 2 gives
		/// 1024 bytes) and the logical block size in MediaInfo, then jumps to the first event.
		/// </summary>
		private void readTAPE(Stream stream, uint blkType)
		{
			long pos = stream.Position - 4;
			MTF_TAPE_DBLK tape_struct = (MTF_TAPE_DBLK)DataReader.ReadStruct(stream, typeof(MTF_TAPE_DBLK));

			MediaInfo.SFMB_Size = 512 * tape_struct.SoftFilemarkBlockSize;
			MediaInfo.Format_Size = tape_struct.FormatLogicalBlockSize;
			
			// Seek and reads block
			long nextPos = DataReader.ShiftToWord(pos + tape_struct.Header.OffsetToFirstEvent);
			stream.Seek(nextPos, SeekOrigin.Begin);
			// If the redundant-stream bit is set and a RAID stream follows, it is skipped.
			// Otherwise the position returns to nextPos, so the main loop reads that tag again.
			if ((tape_struct.Attributes & TAPE_ATTR_REDUNDANT_STREAM) != 0)
			{
				uint readBlkType = readBlockType(stream);
				if (readBlkType == STREAM_RAID)
					readRAID(stream, readBlkType);
				else
					stream.Seek(nextPos, SeekOrigin.Begin);
			}
		}

		private void readRAID(Stream stream, uint stmType)
		{
			// The tag was already consumed; the RAID data is skipped by its header length.
			MTF_STREAM_HDR streamHeader = (MTF_STREAM_HDR)DataReader.ReadStruct(stream, typeof(MTF_STREAM_HDR));
			long shiftPos = DataReader.ShiftToWord(stream.Position + (long)streamHeader.Length);

			stream.Seek(shiftPos, SeekOrigin.Begin);
		}

		/// <summary>
		/// Reads the configuration block. Its MQCI stream is a sequence of records, each starting
		/// with an SQL_HEADER whose Size counts header plus payload. Records that are too small, or
		/// larger than what is left of the stream, throw: with a stream Length of 1000 and 900
		/// bytes already read, a record of Size 200 fails.
		/// </summary>
		private void readMSCI(Stream stream, uint blkType)
		{
			long pos = stream.Position - 4;
			MTF_MSCI_DBLK dblk = (MTF_MSCI_DBLK)DataReader.ReadStruct(stream, typeof(MTF_MSCI_DBLK));
			long nextPos = DataReader.ShiftToWord(pos + dblk.Header.OffsetToFirstEvent);
			stream.Seek(nextPos, SeekOrigin.Begin);
			
			uint readBlkType = readBlockType(stream);
			if (readBlkType == STREAM_MQCI)
			{
				MTF_STREAM_HDR strHeader = (MTF_STREAM_HDR)DataReader.ReadStruct(stream, typeof(MTF_STREAM_HDR));
				long shiftPos = DataReader.ShiftToWord(stream.Position + (long)strHeader.Length);

				ulong readLeft = 0;
				while (readLeft < strHeader.Length) 
				{
					// Cancellation is checked only when the stream carries a callback.
					if (stream is ICallbackSupport && (stream as ICallbackSupport).Callback != null && (stream as ICallbackSupport).Callback.IsCanceled) break;

					SQL_HEADER sqlHeader = (SQL_HEADER)DataReader.ReadStruct(stream, typeof(SQL_HEADER));
					if ((ulong)sqlHeader.Size < (ulong)Marshal.SizeOf(sqlHeader) || (ulong)sqlHeader.Size > strHeader.Length - readLeft)
						throw new Exception(Resources.GetString("Error_UnrecognizedBackupStructure"));
					byte[] data = new byte[sqlHeader.Size];
					// The buffer has the full record size, with the header area left zero and the
					// payload read after it. The struct offsets and readString therefore index
					// from the start of the record.
					stream.ReadAtLeast(data.AsSpan(Marshal.SizeOf(sqlHeader)), data.Length - Marshal.SizeOf(sqlHeader), false);
						
					switch (sqlHeader.Type)
					{
						case SQL_TYPE_CONFIG_INFO:
							SQL_CONFIG_INFO configInfo = (SQL_CONFIG_INFO)DataReader.ReadStruct(data, Marshal.SizeOf(sqlHeader), typeof(SQL_CONFIG_INFO));
							// Open mode rejects anything but a full database backup and copies its
							// configuration into BackupInfo.
							if (m_readMode == ReadMode.Open)
							{
								if (configInfo.BackupType != SQL_BACKUP_TYPE.DATABASE)
									throw new Exception(Resources.GetString("Error_BackupIsNotFullBackup1", m_fileName, m_mediaNo));

								m_backupInfo.m_backupCreationDate = configInfo.BackupStartDate.Value;
								m_backupInfo.m_backupType = configInfo.BackupType;
								m_backupInfo.m_checkpointLsn = configInfo.CheckpointLsn;
								m_backupInfo.m_compatibilityLevel = configInfo.CompatibilityLevel;
								m_backupInfo.m_databaseBackupLsn = configInfo.DatabaseBackupLsn;
								m_backupInfo.m_databaseCreationDate = configInfo.DatabaseCreationDate.Value;
								m_backupInfo.m_databaseID = configInfo.DatabaseID;
								// String values are given as address and size within this record
								// and decoded with the block header's string type.
								m_backupInfo.m_databaseName = readString(data, configInfo.DatabaseName, dblk.Header.StringType);
								m_backupInfo.m_databaseVersion = configInfo.DatabaseVersion;
								m_backupInfo.m_firstLsn = configInfo.FirstLsn;
								m_backupInfo.m_lastLsn = configInfo.LastLsn;
								m_backupInfo.m_serverName = readString(data, configInfo.ServerName, dblk.Header.StringType);
								m_backupInfo.m_serverVersion = configInfo.ServerVersion;
								m_backupInfo.m_lastFullDatabaseBackup = configInfo.LastFullDatabaseBackup;
								m_backupInfo.m_databaseFamilyID = configInfo.DatabaseFamilyID;

							} 
							else if (m_readMode == ReadMode.Append)
							{
								// Append mode rejects full and file backups. It also requires the
								// same database family and a base LSN equal to the full backup's
								// FirstLsn, so only differentials taken from this exact full
								// backup pass.
								if (configInfo.BackupType == SQL_BACKUP_TYPE.DATABASE || configInfo.BackupType == SQL_BACKUP_TYPE.FILE)
									throw new Exception(Resources.GetString("Error_BackupIsNotDiffBackup", this.m_appendFileName, this.m_mediaNo));

								if (m_backupInfo.m_databaseFamilyID != configInfo.DatabaseFamilyID)
									throw new Exception(Resources.GetString("Error_BackupErrDb", this.m_appendFileName, this.m_mediaNo));
								if (m_backupInfo.FirstLsn != configInfo.DatabaseBackupLsn)
									throw new Exception(Resources.GetString("Error_BackupErrBullBkp", this.m_appendFileName, this.m_mediaNo));

								if (configInfo.BackupType == SQL_BACKUP_TYPE.DIFFERENTIAL || configInfo.BackupType == SQL_BACKUP_TYPE.FILE_DIFFERENTIAL)
								{
									// LastLsn only moves forward: full 500 with a differential at
									// 800 gives 800, and a later-read differential at 700 leaves
									// 800.
									if (m_backupInfo.LastLsn < configInfo.LastLsn)
										m_backupInfo.m_lastLsn = configInfo.LastLsn;
								}
							}

							break;
						case SQL_TYPE_FILE_INFO:
							SQL_FILE_INFO fileInfo = (SQL_FILE_INFO)DataReader.ReadStruct(data, Marshal.SizeOf(sqlHeader), typeof(SQL_FILE_INFO));
							// Only data files are collected; a record whose id is already listed
							// overwrites that entry instead of adding a duplicate.
							if (fileInfo.FileType == FILEINFO_TYPE_DATA)
							{
								FileInfo info = new FileInfo();
								info.Id = (int)fileInfo.FileNumber;
								info.LogicalName = readString(data, fileInfo.LogicalName, dblk.Header.StringType);
								info.PhysicalName = readString(data, fileInfo.PhysicalName, dblk.Header.StringType);

								lock(this.m_files)
								{
									bool fileExists = false;
									foreach(FileInfo dbFileInfo in m_files)
										if (dbFileInfo.Id == info.Id)
										{
											dbFileInfo.Copy(info);
											fileExists = true;
											break;
										}
									if (!fileExists) 
										m_files.Add(info);
								}
							}
							break;
					}
					// Advances by the whole record, header included.
					readLeft += sqlHeader.Size;
				}

				// Jumps to the stream end, rounded by ShiftToWord, even after a cancel has broken
				// the loop.
				stream.Seek(shiftPos, SeekOrigin.Begin);
			} else
				skipStream(stream, readBlkType);
		}

		/// <summary>Read Microsoft SQL data block.</summary>
		private void readMSDA(Stream stream, short streamId, uint blkType)
		{
			// The tag was already read, so the block starts 4 bytes back.
			long prevPos = stream.Position - 4;
			MTF_MSDA_DBLK dblk = (MTF_MSDA_DBLK)DataReader.ReadStruct(stream, typeof(MTF_MSDA_DBLK));

			long nextPos = DataReader.ShiftToWord(prevPos + dblk.Header.OffsetToFirstEvent);
			stream.Seek(nextPos, SeekOrigin.Begin);

			bool readMSDAData = true;
			// Reads the block's streams until an SPAD stream, which is skipped and ends the block,
			// or an unknown tag, which is stepped back over and left for the caller.
			while (readMSDAData)
			{
				uint readBlkType = readBlockType(stream);
				switch (readBlkType) 
				{
					case STREAM_APAD:
						skipStream(stream, readBlkType);
						break;

					case STREAM_MQDA:
						// MQDA streams carry the page images.
						readMQDA(stream, streamId, readBlkType);
						break;

					case STREAM_CSUM:
						skipStream(stream, readBlkType);
						break;

					case STREAM_SPAD:
						skipStream(stream, readBlkType);
						readMSDAData = false;
						break;

					default:
						stream.Seek(-4, SeekOrigin.Current);
						readMSDAData = false;
						break;
				}
			}
		}

		/// <summary>
		/// Pages in the stream data start 2 bytes in and follow each other at Page.Size intervals.
		/// Only the first 96 bytes of each page are read and parsed as PAGE_HEADER. The stream
		/// position of each accepted page is stored, not its content.
		/// </summary>
		private void readMQDA(Stream stream, short streamId, uint blkType)
		{
			MTF_STREAM_HDR strHeader = (MTF_STREAM_HDR)DataReader.ReadStruct(stream, typeof(MTF_STREAM_HDR));
			long nextPos = DataReader.ShiftToWord(stream.Position + (long)strHeader.Length);
			
			long begPos = stream.Position;
			byte[] data = new byte[96];
			PAGE_ID expect_pageId = new PAGE_ID();
			int group_pages_counter = 0;

			for (long mqdaBegin = 2; mqdaBegin < (long)strHeader.Length; mqdaBegin += Page.Size)
			{
				if (stream is ICallbackSupport && (stream as ICallbackSupport).Callback != null && (stream as ICallbackSupport).Callback.IsCanceled) break;

				stream.Seek(begPos + mqdaBegin, SeekOrigin.Begin);
				stream.ReadAtLeast(data, data.Length, false);
				PAGE_HEADER pg_head = (PAGE_HEADER)DataReader.ReadStruct(data, 0, typeof(PAGE_HEADER));

				// Pages are handled in groups of 8. The first page of a group sets the expected id
				// when its file is known; otherwise the expected id is an empty PAGE_ID.
				if (group_pages_counter == 0) 
					if (testFileExists(pg_head.PageID.FileID)) 
						expect_pageId = pg_head.PageID;
					else
						expect_pageId = new PAGE_ID();

                // A page is mapped only if it is the expected page of its group: a group starting
                // at file 1 page 40 accepts pages 40 to 47 in order, and a slot holding page 90 is
                // skipped.
                if (!pg_head.PageID.IsEmpty &&
                        pg_head.PageID.FileID == expect_pageId.FileID && pg_head.PageID.PageNo == expect_pageId.PageNo + group_pages_counter)
                {
                    // If reading all backups
                    bool writePage = true;
                    // In Append mode the mapped page is read and replaced only when it is missing
                    // or has an older LSN.
                    if (m_readMode == ReadMode.Append)
                    {
                        Page page = ((IPageReader)this).GetPage(pg_head.PageID);
                        writePage = (page == null || page.Header.Lsn < pg_head.Lsn); // Write page only if allready exists page has old LSN.
                    }

                    if (writePage)
                    {
                        // The map keeps the stream id and absolute offset. The cached copy is
                        // dropped so the next GetPage loads the new bytes.
                        m_pagesMap.WritePage(pg_head.PageID, streamId, begPos + mqdaBegin);
                        m_pagesCache.CleanPage(pg_head.PageID);
                    }
                }

				// Cycles through 0 to 7 to mark the position within the group of 8.
				if (group_pages_counter == 7)
					group_pages_counter = 0;
				else
					group_pages_counter++;
			}

			// Leaves the stream positioned at the next tag, even after a cancel.
			stream.Seek(nextPos, SeekOrigin.Begin);
		}

		/// <summary>
		/// Lock shared with the file list updates in readMSCI.
		/// </summary>
		private bool testFileExists(int fileId)
		{
			lock (this.m_files)
				foreach (FileInfo item in m_files)
					if (item.Id == fileId) return true;
			return false;
		}

		/// <summary>
		/// Rejects empty or negative page ids, header versions other than 1 and undefined page
		/// types.
		/// </summary>
		private bool testPageHeader(PAGE_HEADER pg_head)
		{
			if (pg_head.PageID.IsEmpty)
				return false;
			if (pg_head.PageID.FileID < 0 || pg_head.PageID.PageNo < 0)
				return false;
			if (pg_head.HeaderVersion != 1)
				return false;
			if (!Enum.IsDefined(typeof(PageType), pg_head.Type))
				return false;
			return true;
		}

		/// <summary>
		/// Cache first, then the map, which loads through readPageHandler; a freshly loaded page is
		/// added to the cache. Returns null when neither source has the page.
		/// </summary>
		Page IPageReader.GetPage(PAGE_ID pageId)
		{
			Page page = m_pagesCache.ReadPage(pageId);
			if (page == null)
			{
				page = m_pagesMap.ReadPage(pageId);
			
				if (page != null)
					m_pagesCache.WritePage(page);
			}
			return page;
		}

		PageRow IRowReader.GetRow(RECORD_ID recordId)
		{
			Page page = ((IPageReader)this).GetPage(recordId.PageID);
			
			// Slot ids at or beyond SlotCount give null instead of a row.
			if (page != null && page.Header.SlotCount > recordId.SlotID)
				return page.GetRow(recordId.SlotID);

			return null;
		}

        /// <summary>
        /// Looks up the stream under the lock, then seeks and reads one page at the stored offset.
        /// Returns null for an unknown stream id or a short read.
        /// </summary>
        private Page readPageHandler(Int16 streamId, Int64 streamOffset)
        {
            Stream stream;
			lock (this.m_streams)
				if (!m_streams.TryGetValue(streamId, out stream))
					return null;
        
        	byte[] pageData = new byte[Page.Size];
	        stream.Seek(streamOffset, SeekOrigin.Begin);
            if (stream.Read(pageData, 0, Page.Size) != Page.Size)
                return null;

			return new Page(pageData);
        }

		#endregion

		#region Dispose
		/// <summary>Imlements Dispose. Free all resources.</summary>
		public void Dispose()
		{
			// Same cleanup as Close.
			GC.SuppressFinalize(this);
			Close();
		}
		#endregion
	}
}
