using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// This class holds the references to the meta-data of the system tables of SQL Server 7/2000.
    /// </summary>
    internal class SystemTables2000 : SystemTables
    {
        #region column definitions

        /// <summary>
        /// Gets the columns of the data file list: the same in SQL Server 2000 and 2005.
        /// </summary>
        internal static ColumnInfo[] Sysfiles1ColumnsStatic
        {
            // Returns the SystemTables2005 array itself, so a change to that list changes both
            // versions.
            get { return SystemTables2005.Sysfiles1ColumnsStatic; }
        }

        #region SysobjectsColumns
        private static ColumnInfo[] m_sysobjectsColumns;

        /// <summary>
        /// Gets the columns of the objects of the database.
        /// </summary>
        internal static ColumnInfo[] SysobjectsColumns
        {
            get
            {
                // Built on the first access and then shared by every caller and by every Table
                // made from it, so its elements must not be changed. Fixed columns start at row
                // offset 4, and name is the only variable column, hence offset -1.
                if (m_sysobjectsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), precision, scale
                    // key ordinal, key offset, index id
                    m_sysobjectsColumns = new ColumnInfo[] {
                        new ColumnInfo ("name",1,(int) PlSystemTypeCode.SYSNAME,1,256,(-1),0,0,0),
                        new ColumnInfo ("id",2,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("xtype",3,(int) PlSystemTypeCode.CHAR,1,2,8,0,0,0),
                        new ColumnInfo ("uid",4,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),12,0,5,0),
                        new ColumnInfo ("info",5,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),14,0,5,0),
                        new ColumnInfo ("status",6,(int) PlSystemTypeCode.INT,1,sizeof(int),16,0,10,0),
                        new ColumnInfo ("base_schema_ver",7,(int) PlSystemTypeCode.INT,1,sizeof(int),20,0,10,0),
                        new ColumnInfo ("replinfo",8,(int) PlSystemTypeCode.INT,1,sizeof(int),24,0,10,0),
                        new ColumnInfo ("parent_obj",9,(int) PlSystemTypeCode.INT,1,sizeof(int),28,0,10,0),
                        new ColumnInfo ("crdate",10,(int) PlSystemTypeCode.DATETIME,1,8,32,0,23,3),
                        new ColumnInfo ("ftcatid",11,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),40,0,5,0)};
                }
                return m_sysobjectsColumns;
            }
        }
        #endregion

        #region SysindexesColumns
        private static ColumnInfo[] m_sysindexesColumns;

        /// <summary>
        /// Gets the columns of the indexes and heaps with their first, root and first IAM pages.
        /// </summary>
        internal static ColumnInfo[] SysindexesColumns
        {
            get
            {
                // Each fixed offset is the previous offset plus its length: first at 12 with 6
                // bytes puts indid at 18, and rowcnt at 44 with 8 bytes puts rowmodctr at 52. Key
                // offsets follow the same rule from 1, so the 4-byte id at 1 puts indid, the
                // second key, at 5. The variable columns keys, name and statblob count down as -1,
                // -2, -3.
                if (m_sysindexesColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), precision, scale
                    // key ordinal, key offset, index id
                    m_sysindexesColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("status",2,(int) PlSystemTypeCode.INT,1,sizeof(int),8,0,10,0),
                        new ColumnInfo ("first",3,(int) PlSystemTypeCode.PID,1,6,12,0,0,0),
                        new ColumnInfo ("indid",4,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),18,0,5,0,2,5,0),
                        new ColumnInfo ("root",5,(int) PlSystemTypeCode.PID,1,6,20,0,0,0),
                        new ColumnInfo ("minlen",6,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),26,0,5,0),
                        new ColumnInfo ("keycnt",7,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),28,0,5,0),
                        new ColumnInfo ("groupid",8,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),30,0,5,0),
                        new ColumnInfo ("dpages",9,(int) PlSystemTypeCode.INT,1,sizeof(int),32,0,10,0),
                        new ColumnInfo ("reserved",10,(int) PlSystemTypeCode.INT,1,sizeof(int),36,0,10,0),
                        new ColumnInfo ("used",11,(int) PlSystemTypeCode.INT,1,sizeof(int),40,0,10,0),
                        new ColumnInfo ("rowcnt",12,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),44,0,19,0),
                        new ColumnInfo ("rowmodctr",13,(int) PlSystemTypeCode.INT,1,sizeof(int),52,0,10,0),
                        new ColumnInfo ("reserved3",14,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),56,0,3,0),
                        new ColumnInfo ("reserved4",15,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),57,0,3,0),
                        new ColumnInfo ("xmaxlen",16,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),58,0,5,0),
                        new ColumnInfo ("maxirow",17,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),60,0,5,0),
                        new ColumnInfo ("OrigFillFactor",18,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),62,0,3,0),
                        new ColumnInfo ("StatVersion",19,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),63,0,3,0),
                        new ColumnInfo ("reserved2",20,(int) PlSystemTypeCode.INT,1,sizeof(int),64,0,10,0),
                        new ColumnInfo ("FirstIAM",21,(int) PlSystemTypeCode.PID,1,6,68,0,0,0),
                        new ColumnInfo ("impid",22,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),74,0,5,0),
                        new ColumnInfo ("lockflags",23,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),76,0,5,0),
                        new ColumnInfo ("pgmodctr",24,(int) PlSystemTypeCode.INT,1,sizeof(int),78,0,10,0),
                        new ColumnInfo ("keys",25,(int) PlSystemTypeCode.VARBINARY,0,1088,(-1),0,0,0),
                        new ColumnInfo ("name",26,(int) PlSystemTypeCode.SYSNAME,1,256,(-2),0,0,0),
                        new ColumnInfo ("statblob",27,(int) ColumnType.Image,0,16,(-3),0,0,0)};
                }
                return m_sysindexesColumns;
            }
        }
        #endregion

        #region SyscolumnsColumns
        private static ColumnInfo[] m_syscolumnsColumns;

        /// <summary>
        /// Gets the columns of the columns of tables, views and parameters of procedures.
        /// </summary>
        internal static ColumnInfo[] SyscolumnsColumns
        {
            get
            {
                // The three keys are id, colid and number at key offsets 1, 5 and 7. That is 1
                // plus the 4 bytes of id, then 5 plus the 2 bytes of colid.
                if (m_syscolumnsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), precision, scale
                    // key ordinal, key offset, index id
                    m_syscolumnsColumns = new ColumnInfo[] {
                        new ColumnInfo ("name",1,(int) PlSystemTypeCode.SYSNAME,1,256,(-1),0,0,0),
                        new ColumnInfo ("id",2,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("xtype",3,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),8,0,3,0),
                        new ColumnInfo ("typestat",4,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),9,0,3,0),
                        new ColumnInfo ("xusertype",5,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),10,0,5,0),
                        new ColumnInfo ("length",6,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),12,0,5,0),
                        new ColumnInfo ("xprec",7,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),14,0,3,0),
                        new ColumnInfo ("xscale",8,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),15,0,3,0),
                        new ColumnInfo ("colid",9,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),16,0,5,0,2,5,0),
                        new ColumnInfo ("xoffset",10,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),18,0,5,0),
                        new ColumnInfo ("bitpos",11,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),20,0,3,0),
                        new ColumnInfo ("reserved",12,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),21,0,3,0),
                        new ColumnInfo ("colstat",13,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),22,0,5,0),
                        new ColumnInfo ("cdefault",14,(int) PlSystemTypeCode.INT,1,sizeof(int),24,0,10,0),
                        new ColumnInfo ("domain",15,(int) PlSystemTypeCode.INT,1,sizeof(int),28,0,10,0),
                        new ColumnInfo ("number",16,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),32,0,5,0,3,7,0),
                        new ColumnInfo ("colorder",17,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),34,0,5,0),
                        new ColumnInfo ("autoval",18,(int) PlSystemTypeCode.VARBINARY,2,8000,(-2),0,0,0),
                        new ColumnInfo ("offset",19,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),36,0,5,0),
                        new ColumnInfo ("collationid",20,(int) PlSystemTypeCode.INT,0,sizeof(int),38,0,10,0),
                        new ColumnInfo ("language",21,(int) PlSystemTypeCode.INT,1,sizeof(int),42,0,10,0)};
                }
                return m_syscolumnsColumns;
            }
        }
        #endregion

        #region SysusersColumns
        private static ColumnInfo[] m_sysusersColumns;

        /// <summary>
        /// Gets the columns of the users and roles of the database.
        /// </summary>
        internal static ColumnInfo[] SysusersColumns
        {
            get
            {
                // sid is the first key and, being variable, has key offset -1; uid is the second
                // key. The four variable columns are numbered -1 to -4 in the order name, sid,
                // roles, password.
                if (m_sysusersColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), precision, scale
                    // key ordinal, key offset, index id
                    m_sysusersColumns = new ColumnInfo[] {
                        new ColumnInfo ("uid",1,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),4,0,5,0,2,1,0),
                        new ColumnInfo ("status",2,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),6,0,5,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.SYSNAME,1,256,(-1),0,0,0),
                        new ColumnInfo ("sid",4,(int) PlSystemTypeCode.VARBINARY,2,85,(-2),0,0,0,1,(-1),0),
                        new ColumnInfo ("roles",5,(int) PlSystemTypeCode.VARBINARY,1,2048,(-3),0,0,0),
                        new ColumnInfo ("createdate",6,(int) PlSystemTypeCode.DATETIME,1,8,8,0,23,3),
                        new ColumnInfo ("updatedate",7,(int) PlSystemTypeCode.DATETIME,1,8,16,0,23,3),
                        new ColumnInfo ("altuid",8,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),24,0,5,0),
                        new ColumnInfo ("password",9,(int) PlSystemTypeCode.VARBINARY,2,256,(-4),0,0,0)};
                }
                return m_sysusersColumns;
            }
        }
        #endregion

        #endregion

        #region member fields
        /// <summary>
        /// Set once in the constructor, and the start page of every sysindexes read.
        /// </summary>
        private PAGE_ID m_first_sysindexes;
        /// <summary>
        /// A null field means the table has not been read yet. A dead reference means it was read
        /// and then collected.
        /// </summary>
        private WeakReference m_sysindexes;
        private WeakReference m_sysobjects;
        private WeakReference m_syscolumns;
        private WeakReference m_sysusers;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemTables2000"/> class.
        /// </summary>
        /// <param name="reader">An instance of the page reader.</param>
        internal SystemTables2000(IPageReader reader)
            : base(reader)
        {
            // the boot page holds the first page of sysindexes
            PageRow row = reader.GetPage (DatabaseInfo.BootPage).GetRow (0);
            // Row 0 of the boot page is read as a DBINFO struct. Only its first-sysindexes page is
            // kept.
            DBINFO info = (DBINFO) DataReader.ReadStruct (row.Data, row.Offset, typeof (DBINFO));
            m_first_sysindexes = new DatabaseInfo (info).FirstSysIndexes;
        }

        /// <summary>
        /// SystemTables2005 reports 9.
        /// </summary>
        public override int Version
        {
            get { return 8; }
        }

        /// <summary>
        /// Gets the sysindexes: its data pages are read along their chain from the first one.
        /// </summary>
        protected Table Sysindexes
        {
            get
            {
                Table result;
                // If the table is collected between the IsAlive check and the read of Target, the
                // cast gives null and the property calls itself. By then IsAlive is false, so the
                // second call rereads the table from its pages instead of returning null.
                if (m_sysindexes != null && m_sysindexes.IsAlive)
                    result = (Table) m_sysindexes.Target ?? Sysindexes;
                else
                {
                    result = new Table (InternalTables.SysIndexes, "sysindexes", SysindexesColumns);
                    // Unlike the other tables here, sysindexes is located only by the page taken
                    // from the boot page in the constructor, and is read along its page chain from
                    // there.
                    TableReader.ReadClusteredTable (Reader, result, SysindexesColumns, m_first_sysindexes);
                    // Only a weak reference is kept, so the garbage collector may reclaim the rows
                    // once no caller holds the table. The next access then reads them again from
                    // the pages.
                    m_sysindexes = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysobjects.
        /// </summary>
        protected Table Sysobjects
        {
            get
            {
                Table result;
                if (m_sysobjects != null && m_sysobjects.IsAlive)
                    result = (Table) m_sysobjects.Target ?? Sysobjects;
                else
                {
                    result = new Table (InternalTables.SysObjects, "sysobjects", SysobjectsColumns);
                    // No start page is kept for this table. ReadTable is given this instance
                    // together with the empty result table to fill.
                    TableReader.ReadTable (Reader, this, result);
                    m_sysobjects = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the syscolumns.
        /// </summary>
        protected Table Syscolumns
        {
            get
            {
                Table result;
                if (m_syscolumns != null && m_syscolumns.IsAlive)
                    result = (Table) m_syscolumns.Target ?? Syscolumns;
                else
                {
                    result = new Table (InternalTables.SysColumns, "syscolumns", SyscolumnsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_syscolumns = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysusers.
        /// </summary>
        protected Table Sysusers
        {
            get
            {
                Table result;
                if (m_sysusers != null && m_sysusers.IsAlive)
                    result = (Table) m_sysusers.Target ?? Sysusers;
                else
                {
                    result = new Table (InternalTables.SysUsers, "sysusers", SysusersColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysusers = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the table with the specified object id.
        /// </summary>
        /// <param name="objectId">The id of the system table object to be read.</param>
        /// <returns>The <see cref="Table"/> with its columns described and its rows read;
        /// unknown ids are passed on to the base class.</returns>
        public override Table GetInternalTable (int objectId)
        {
            // Only these four ids are read here. Any other id goes to the base class.
            switch (objectId)
            {
                case InternalTables.SysIndexes:
                    return Sysindexes;
                case InternalTables.SysObjects:
                    return Sysobjects;
                case InternalTables.SysColumns:
                    return Syscolumns;
                case InternalTables.SysUsers:
                    return Sysusers;
            }

            // fall through to the base class
            return base.GetInternalTable (objectId);
        }

        /// <summary>
        /// A stub for the system tables, which only retreives the table schema
        /// but not the contents of the table.
        /// </summary>
        /// <param name="objectId">The id of the system table to be accessed.</param>
        /// <returns>The system table schema; unknown ids are passed on to the base class.</returns>
        public override Table GetInternalTableSchema (int objectId)
        {
            // Builds a new Table on every call without reading any page. Only the column array is
            // shared.
            switch (objectId)
            {
                case InternalTables.SysIndexes:
                    return new Table (objectId, "sysindexes", SysindexesColumns);
                case InternalTables.SysObjects:
                    return new Table (objectId, "sysobjects", SysobjectsColumns);
                case InternalTables.SysColumns:
                    return new Table (objectId, "syscolumns", SyscolumnsColumns);
                case InternalTables.SysUsers:
                    return new Table (objectId, "sysusers", SysusersColumns);
            }

            // fall through to the base class
            return base.GetInternalTableSchema (objectId);
        }

        #region sysfiles1

        /// <summary>
        /// A fixed object id in this layout. SystemTables2005 takes it from SystemTableID_2005
        /// instead.
        /// </summary>
        public override int Sysfiles1ObjectId
        {
            get { return 8; }
        }

        /// <summary>
        /// Same array as Sysfiles1ColumnsStatic, which comes from SystemTables2005.
        /// </summary>
        internal override ColumnInfo[] Sysfiles1Columns
        {
            get { return Sysfiles1ColumnsStatic; }
        }

        #endregion
    }
}
