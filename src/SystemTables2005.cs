using System;
using Quest.Windows.Utils.Logger;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// This class holds the references to the meta-data of the internal system tables.
    /// </summary>    
    internal class SystemTables2005 : SystemTables
    {
        #region column definitions

        #region Sysfiles1Columns
        private static ColumnInfo[] m_sysfiles1Columns;

        /// <summary>
        /// Gets the columns of the data file list.
        /// </summary>
        internal static ColumnInfo[] Sysfiles1ColumnsStatic
        {
            // SystemTables2000.Sysfiles1ColumnsStatic returns this same array, so this layout
            // serves both versions.
            get
            {
                // Built on the first access and then shared by every caller, so its elements must
                // not be changed. There are no key columns. Offsets run without gaps: fileid at 8
                // with 2 bytes puts name at 10, and the 256 bytes of name put filename at 266. The
                // NAME columns take two bytes per character: 256 bytes for 128 and 520 for 260.
                if (m_sysfiles1Columns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    m_sysfiles1Columns = new ColumnInfo[] {
                        new ColumnInfo ("status",1,(int) PlSystemTypeCode.INT,1,4,4,0,10,0),
                        new ColumnInfo ("fileid",2,(int) PlSystemTypeCode.SMALLINT,1,2,8,0,5,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.NAME,1,256,10,0,128,0),
                        new ColumnInfo ("filename",4,(int) PlSystemTypeCode.NAME,1,520,266,0,260,0) };
                }
                return m_sysfiles1Columns;
            }
        }
        #endregion

        #region SysrowsetsColumns
        private static ColumnInfo[] m_sysrowsetsColumns;

        /// <summary>
        /// Gets the column of the system rowsets that form system tables.
        /// </summary>
        internal static ColumnInfo[] SysrowsetsColumns
        {
            get
            {
                // Fixed offsets follow the byte sizes with no padding. The 8-byte rowsetid at 4
                // puts ownertype at 12, and its single byte puts idmajor at 13.
                if (m_sysrowsetsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysrowsetsColumns = new ColumnInfo[] {
                        new ColumnInfo ("rowsetid",1,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),4,0,19,0,1,1,0),
                        new ColumnInfo ("ownertype",2,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),12,0,3,0),
                        new ColumnInfo ("idmajor",3,(int) PlSystemTypeCode.INT,1,sizeof(int),13,0,10,0),
                        new ColumnInfo ("idminor",4,(int) PlSystemTypeCode.INT,1,sizeof(int),17,0,10,0),
                        new ColumnInfo ("numpart",5,(int) PlSystemTypeCode.INT,1,sizeof(int),21,0,10,0),
                        new ColumnInfo ("status",6,(int) PlSystemTypeCode.INT,1,sizeof(int),25,0,10,0),
                        new ColumnInfo ("fgidfs",7,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),29,0,5,0),
                        new ColumnInfo ("rcrows",8,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),31,0,19,0)};
                }
                return m_sysrowsetsColumns;
            }
        }
        #endregion

        #region SysrowsetcolumnsColumns
        private static ColumnInfo[] m_sysrowsetcolumnsColumns;

        /// <summary>
        /// Gets the columns of the system rowsets columns containing meta data of all columns that form rowsets.
        /// </summary>
        internal static ColumnInfo[] SysrowsetcolumnsColumns
        {
            get
            {
                // Key offsets count from 1. The 8-byte rowsetid therefore puts the second key,
                // rowsetcolid, at 1 + 8 = 9.
                if (m_sysrowsetcolumnsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysrowsetcolumnsColumns = new ColumnInfo[] {
                        new ColumnInfo ("rowsetid",1,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),4,0,19,0,1,1,0),
                        new ColumnInfo ("rowsetcolid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),12,0,10,0,2,9,0),
                        new ColumnInfo ("hobtcolid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),16,0,10,0),
                        new ColumnInfo ("status",4,(int) PlSystemTypeCode.INT,1,sizeof(int),20,0,10,0),
                        new ColumnInfo ("rcmodified",5,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),24,0,19,0),
                        new ColumnInfo ("maxinrowlen",6,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),32,0,5,0)};
                }
                return m_sysrowsetcolumnsColumns;
            }
        }
        #endregion

        #region SysallocunitsColumns
        private static ColumnInfo[] m_sysallocunitsColumns;

        /// <summary>
        /// Gets the columns of the system allocation unit.
        /// </summary>
        internal static ColumnInfo[] SysallocunitsColumns
        {
            get
            {
                // The three page ids take 6 bytes each, at 27, 33 and 39, so pcused starts at 45.
                // The constructor reads pgroot by name and auid by position 0, so both must stay
                // as they are.
                if (m_sysallocunitsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysallocunitsColumns = new ColumnInfo[] {
                        new ColumnInfo ("auid",1,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),4,0,19,0,1,1,0),
                        new ColumnInfo ("type",2,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),12,0,3,0),
                        new ColumnInfo ("ownerid",3,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),13,0,19,0),
                        new ColumnInfo ("status",4,(int) PlSystemTypeCode.INT,1,sizeof(int),21,0,10,0),
                        new ColumnInfo ("fgid",5,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),25,0,5,0),
                        new ColumnInfo ("pgfirst",6,(int) PlSystemTypeCode.PID,3,6,27,0,6,0),
                        new ColumnInfo ("pgroot",7,(int) PlSystemTypeCode.PID,3,6,33,0,6,0),
                        new ColumnInfo ("pgfirstiam",8,(int) PlSystemTypeCode.PID,3,6,39,0,6,0),
                        new ColumnInfo ("pcused",9,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),45,0,19,0),
                        new ColumnInfo ("pcdata",10,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),53,0,19,0),
                        new ColumnInfo ("pcreserved",11,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),61,0,19,0)};
                }
                return m_sysallocunitsColumns;
            }
        }
        #endregion

        #region SyscolparsColumns
        private static ColumnInfo[] m_syscolparsColumns;

        /// <summary>
        /// Gets the columns of the system parameter/result columns.
        /// </summary>
        internal static ColumnInfo[] SyscolparsColumns
        {
            get
            {
                // Three keys: id at key offset 1, number at 5 after the 4-byte id, and colid at 7
                // after the 2-byte number.
                if (m_syscolparsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_syscolparsColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("number",2,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),8,0,5,0,2,5,0),
                        new ColumnInfo ("colid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),10,0,10,0,3,7,0),
                        new ColumnInfo ("name",4,(int) PlSystemTypeCode.SYSNAME,2,256,(-1),0,128,0),
                        new ColumnInfo ("xtype",5,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),14,0,3,0),
                        new ColumnInfo ("utype",6,(int) PlSystemTypeCode.INT,1,sizeof(int),15,0,10,0),
                        new ColumnInfo ("length",7,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),19,0,5,0),
                        new ColumnInfo ("prec",8,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),21,0,3,0),
                        new ColumnInfo ("scale",9,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),22,0,3,0),
                        new ColumnInfo ("collationid",10,(int) PlSystemTypeCode.INT,1,sizeof(int),23,0,10,0),
                        new ColumnInfo ("status",11,(int) PlSystemTypeCode.INT,1,sizeof(int),27,0,10,0),
                        new ColumnInfo ("maxinrow",12,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),31,0,5,0),
                        new ColumnInfo ("xmlns",13,(int) PlSystemTypeCode.INT,1,sizeof(int),33,0,10,0),
                        new ColumnInfo ("dflt",14,(int) PlSystemTypeCode.INT,1,sizeof(int),37,0,10,0),
                        new ColumnInfo ("chk",15,(int) PlSystemTypeCode.INT,1,sizeof(int),41,0,10,0),
                        new ColumnInfo ("idtval",16,(int) PlSystemTypeCode.VARBINARY,2,64,(-2),0,64,0)};
                }
                return m_syscolparsColumns;
            }
        }
        #endregion

        #region SyshobtsColumns
        private static ColumnInfo[] m_syshobtsColumns;

        /// <summary>
        /// Gets the columns of the system heaps or b-trees.
        /// </summary>
        internal static ColumnInfo[] SyshobtsColumns
        {
            get
            {
                if (m_syshobtsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_syshobtsColumns = new ColumnInfo[] {
                        new ColumnInfo ("hobtid",1,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),4,0,19,0,1,1,0),
                        new ColumnInfo ("status",2,(int) PlSystemTypeCode.INT,1,sizeof(int),12,0,10,0),
                        new ColumnInfo ("fillfact",3,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),16,0,3,0),
                        new ColumnInfo ("maxnullbit",4,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),17,0,5,0),
                        new ColumnInfo ("maxleaf",5,(int) PlSystemTypeCode.INT,1,sizeof(int),19,0,10,0),
                        new ColumnInfo ("maxint",6,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),23,0,5,0),
                        new ColumnInfo ("minleaf",7,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),25,0,5,0),
                        new ColumnInfo ("minint",8,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),27,0,5,0),
                        new ColumnInfo ("lockres",9,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),29,0,19,0)};
                }
                return m_syshobtsColumns;
            }
        }
        #endregion

        #region SyshobtcolumnsColumns
        private static ColumnInfo[] m_syshobtcolumnsColumns;

        /// <summary>
        /// Gets the columns of the system columns in thsese heaps or b-trees.
        /// </summary>
        internal static ColumnInfo[] SyshobtcolumnsColumns
        {
            get
            {
                // hobtcolumnid, the second key, sits at key offset 9, after the 8-byte hobtid that
                // starts at 1.
                if (m_syshobtcolumnsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_syshobtcolumnsColumns = new ColumnInfo[] {
                        new ColumnInfo ("hobtid",1,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),4,0,19,0,1,1,0),
                        new ColumnInfo ("hobtcolumnid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),12,0,10,0,2,9,0),
                        new ColumnInfo ("status",3,(int) PlSystemTypeCode.INT,1,sizeof(int),16,0,10,0),
                        new ColumnInfo ("ordkey",4,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),20,0,5,0),
                        new ColumnInfo ("xtype",5,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),22,0,3,0),
                        new ColumnInfo ("length",6,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),23,0,5,0),
                        new ColumnInfo ("prec",7,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),25,0,3,0),
                        new ColumnInfo ("scale",8,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),26,0,3,0),
                        new ColumnInfo ("collationid",9,(int) PlSystemTypeCode.INT,1,sizeof(int),27,0,10,0),
                        new ColumnInfo ("offsetleaf",10,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),31,0,5,0),
                        new ColumnInfo ("offsetint",11,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),33,0,5,0),
                        new ColumnInfo ("bitposleaf",12,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),35,0,3,0),
                        new ColumnInfo ("bitposint",13,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),36,0,3,0),
                        new ColumnInfo ("nullbitleaf",14,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),37,0,5,0),
                        new ColumnInfo ("nullbitint",15,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),39,0,5,0)};
                }
                return m_syshobtcolumnsColumns;
            }
        }
        #endregion

        #region SysschobjsColumns
        private static ColumnInfo[] m_sysschobjsColumns;

        /// <summary>
        /// Gets the columns of the system schema objects.
        /// </summary>
        internal static ColumnInfo[] SysschobjsColumns
        {
            get
            {
                // name is the only variable column, hence offset -1. nsid continues the fixed data
                // at 8, right after the 4-byte id at 4.
                if (m_sysschobjsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysschobjsColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("name",2,(int) PlSystemTypeCode.SYSNAME,3,256,(-1),0,128,0),
                        new ColumnInfo ("nsid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),8,0,10,0),
                        new ColumnInfo ("nsclass",4,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),12,0,3,0),
                        new ColumnInfo ("status",5,(int) PlSystemTypeCode.INT,1,sizeof(int),13,0,10,0),
                        new ColumnInfo ("type",6,(int) PlSystemTypeCode.CHAR,3,2,17,0,2,0),
                        new ColumnInfo ("pid",7,(int) PlSystemTypeCode.INT,1,sizeof(int),19,0,10,0),
                        new ColumnInfo ("pclass",8,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),23,0,3,0),
                        new ColumnInfo ("intprop",9,(int) PlSystemTypeCode.INT,1,sizeof(int),24,0,10,0),
                        new ColumnInfo ("created",10,(int) PlSystemTypeCode.DATETIME,1,8,28,0,23,3),
                        new ColumnInfo ("modified",11,(int) PlSystemTypeCode.DATETIME,1,8,36,0,23,3)};
                }
                return m_sysschobjsColumns;
            }
        }
        #endregion

        #region SysclsobjsColumns
        private static ColumnInfo[] m_sysclsobjsColumns;

        /// <summary>
        /// Gets the columns of the system class objects.
        /// </summary>
        internal static ColumnInfo[] SysclsobjsColumns
        {
            get
            {
                // The 1-byte class key at key offset 1 puts id, the second key, at 2.
                if (m_sysclsobjsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysclsobjsColumns = new ColumnInfo[] {
                        new ColumnInfo ("class",1,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),4,0,3,0,1,1,0),
                        new ColumnInfo ("id",2,(int) PlSystemTypeCode.INT,1,sizeof(int),5,0,10,0,2,2,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.SYSNAME,3,256,(-1),0,128,0),
                        new ColumnInfo ("status",4,(int) PlSystemTypeCode.INT,1,sizeof(int),9,0,10,0),
                        new ColumnInfo ("type",5,(int) PlSystemTypeCode.CHAR,3,2,13,0,2,0),
                        new ColumnInfo ("intprop",6,(int) PlSystemTypeCode.INT,1,sizeof(int),15,0,10,0),
                        new ColumnInfo ("created",7,(int) PlSystemTypeCode.DATETIME,1,8,19,0,23,3),
                        new ColumnInfo ("modified",8,(int) PlSystemTypeCode.DATETIME,1,8,27,0,23,3)};
                }
                return m_sysclsobjsColumns;
            }
        }
        #endregion

        #region SysownersColumns
        private static ColumnInfo[] m_sysownersColumns;

        /// <summary>
        /// Gets the columns of the system principles within security.
        /// </summary>
        internal static ColumnInfo[] SysownersColumns
        {
            get
            {
                // The four variable columns are numbered -1 to -4 in the order name, sid,
                // password, dfltsch. The fixed type, status and two dates fill offsets 8 to 28.
                if (m_sysownersColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysownersColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("name",2,(int) PlSystemTypeCode.SYSNAME,3,256,(-1),0,128,0),
                        new ColumnInfo ("type",3,(int) PlSystemTypeCode.CHAR,3,1,8,0,1,0),
                        new ColumnInfo ("sid",4,(int) PlSystemTypeCode.VARBINARY,2,85,(-2),0,85,0),
                        new ColumnInfo ("password",5,(int) PlSystemTypeCode.VARBINARY,2,256,(-3),0,256,0),
                        new ColumnInfo ("dfltsch",6,(int) PlSystemTypeCode.SYSNAME,2,256,(-4),0,128,0),
                        new ColumnInfo ("status",7,(int) PlSystemTypeCode.INT,1,sizeof(int),9,0,10,0),
                        new ColumnInfo ("created",8,(int) PlSystemTypeCode.DATETIME,1,8,13,0,23,3),
                        new ColumnInfo ("modified",9,(int) PlSystemTypeCode.DATETIME,1,8,21,0,23,3)};
                }
                return m_sysownersColumns;
            }
        }
        #endregion

        #region SysobjvaluesColumns
        private static ColumnInfo[] m_sysobjvaluesColumns;

        /// <summary>
        /// Gets the columns of the system properties.
        /// </summary>
        internal static ColumnInfo[] SysobjvaluesColumns
        {
            get
            {
                // Four keys at key offsets 1, 2, 6 and 10: a 1-byte valclass followed by three
                // 4-byte ints.
                if (m_sysobjvaluesColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysobjvaluesColumns = new ColumnInfo[] {
                        new ColumnInfo ("valclass",1,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),4,0,3,0,1,1,0),
                        new ColumnInfo ("objid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),5,0,10,0,2,2,0),
                        new ColumnInfo ("subobjid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),9,0,10,0,3,6,0),
                        new ColumnInfo ("valnum",4,(int) PlSystemTypeCode.INT,1,sizeof(int),13,0,10,0,4,10,0),
                        new ColumnInfo ("value",5,(int) PlSystemTypeCode.SQL_VARIANT,0,8016,(-1),0,0,0),
                        new ColumnInfo ("imageval",6,(int) PlSystemTypeCode.VARBINARY,2,-1,(-2),0,-1,0)};
                }
                return m_sysobjvaluesColumns;
            }
        }
        #endregion

        #region SysidxstatsColumns
        private static ColumnInfo[] m_sysidxstatsColumns;

        /// <summary>
        /// Gets the columns of the system indexes.
        /// </summary>
        internal static ColumnInfo[] SysidxstatsColumns
        {
            get
            {
                // indid is a 4-byte INT here, unlike the SMALLINT indid in the SQL Server 2000
                // sysindexes layout.
                if (m_sysidxstatsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysidxstatsColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("indid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),8,0,10,0,2,5,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.SYSNAME,2,256,(-1),0,128,0),
                        new ColumnInfo ("status",4,(int) PlSystemTypeCode.INT,1,sizeof(int),12,0,10,0),
                        new ColumnInfo ("intprop",5,(int) PlSystemTypeCode.INT,1,sizeof(int),16,0,10,0),
                        new ColumnInfo ("fillfact",6,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),20,0,3,0),
                        new ColumnInfo ("type",7,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),21,0,3,0),
                        new ColumnInfo ("tinyprop",8,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),22,0,3,0),
                        new ColumnInfo ("dataspace",9,(int) PlSystemTypeCode.INT,1,sizeof(int),23,0,10,0),
                        new ColumnInfo ("lobds",10,(int) PlSystemTypeCode.INT,1,sizeof(int),27,0,10,0),
                        new ColumnInfo ("rowset",11,(int) PlSystemTypeCode.BIGINT,1,sizeof(long),31,0,19,0)};
                }
                return m_sysidxstatsColumns;
            }
        }
        #endregion

        #region SysiscolsColumns
        private static ColumnInfo[] m_sysiscolsColumns;

        /// <summary>
        /// Gets the columns of the system index columns.
        /// </summary>
        internal static ColumnInfo[] SysiscolsColumns
        {
            get
            {
                // Three 4-byte INT keys at key offsets 1, 5 and 9.
                if (m_sysiscolsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysiscolsColumns = new ColumnInfo[] {
                        new ColumnInfo ("idmajor",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("idminor",2,(int) PlSystemTypeCode.INT,1,sizeof(int),8,0,10,0,2,5,0),
                        new ColumnInfo ("subid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),12,0,10,0,3,9,0),
                        new ColumnInfo ("status",4,(int) PlSystemTypeCode.INT,1,sizeof(int),16,0,10,0),
                        new ColumnInfo ("intprop",5,(int) PlSystemTypeCode.INT,1,sizeof(int),20,0,10,0),
                        new ColumnInfo ("tinyprop1",6,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),24,0,3,0),
                        new ColumnInfo ("tinyprop2",7,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),25,0,3,0)};
                }
                return m_sysiscolsColumns;
            }
        }
        #endregion

        #region SysscalartypesColumns
        private static ColumnInfo[] m_sysscalartypesColumns;

        /// <summary>
        /// Gets the columns of the system scalartypes.
        /// </summary>
        internal static ColumnInfo[] SysscalartypesColumns
        {
            get
            {
                if (m_sysscalartypesColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_sysscalartypesColumns = new ColumnInfo[] {
                        new ColumnInfo ("id",1,(int) PlSystemTypeCode.INT,1,sizeof(int),4,0,10,0,1,1,0),
                        new ColumnInfo ("schid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),8,0,10,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.SYSNAME,3,256,(-1),0,128,0),
                        new ColumnInfo ("xtype",4,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),12,0,3,0),
                        new ColumnInfo ("length",5,(int) PlSystemTypeCode.SMALLINT,1,sizeof(ushort),13,0,5,0),
                        new ColumnInfo ("prec",6,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),15,0,3,0),
                        new ColumnInfo ("scale",7,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),16,0,3,0),
                        new ColumnInfo ("collationid",8,(int) PlSystemTypeCode.INT,1,sizeof(int),17,0,10,0),
                        new ColumnInfo ("status",9,(int) PlSystemTypeCode.INT,1,sizeof(int),21,0,10,0),
                        new ColumnInfo ("created",10,(int) PlSystemTypeCode.DATETIME,1,8,25,0,23,3),
                        new ColumnInfo ("modified",11,(int) PlSystemTypeCode.DATETIME,1,8,33,0,23,3),
                        new ColumnInfo ("dflt",12,(int) PlSystemTypeCode.INT,1,sizeof(int),41,0,10,0),
                        new ColumnInfo ("chk",13,(int) PlSystemTypeCode.INT,1,sizeof(int),45,0,10,0)};
                }
                return m_sysscalartypesColumns;
            }
        }
        #endregion

        #region SyssingleobjrefsColumns
        private static ColumnInfo[] m_syssingleobjrefsColumns;

        /// <summary>
        /// Gets the columns of the system single objects referential integrity.
        /// </summary>
        internal static ColumnInfo[] SyssingleobjrefsColumns
        {
            get
            {
                // Key order differs from column order. depid is the first key at 1, class the
                // second at 5, and depsubid the third at 6 after the 1-byte class.
                if (m_syssingleobjrefsColumns == null)
                {
                    // field name, field number, type id, storage kind,
                    // length in bytes, offset in row (negative for variable columns), reserved (0), max. length in chars or digits, scale
                    // key ordinal, key offset, index id
                    m_syssingleobjrefsColumns = new ColumnInfo[] {
                        new ColumnInfo ("class",1,(int) PlSystemTypeCode.TINYINT,1,sizeof(byte),4,0,3,0,2,5,0),
                        new ColumnInfo ("depid",2,(int) PlSystemTypeCode.INT,1,sizeof(int),5,0,10,0,1,1,0),
                        new ColumnInfo ("depsubid",3,(int) PlSystemTypeCode.INT,1,sizeof(int),9,0,10,0,3,6,0),
                        new ColumnInfo ("indepid",4,(int) PlSystemTypeCode.INT,1,sizeof(int),13,0,10,0),
                        new ColumnInfo ("indepsubid",5,(int) PlSystemTypeCode.INT,1,sizeof(int),17,0,10,0),
                        new ColumnInfo ("status",6,(int) PlSystemTypeCode.INT,1,sizeof(int),21,0,10,0)};
                }
                return m_syssingleobjrefsColumns;
            }
        }
        #endregion

        #endregion
        #region static values
        /// <summary>
        /// Root pages of the clustered indexes. All but m_root_sysallocunits are filled in the
        /// constructor from rows of sysallocunits.
        /// </summary>
        private PAGE_ID m_root_sysallocunits;
        private PAGE_ID m_root_sysrowsets; // Index root page of sysrowsets, aka owner of sysrowsets rows that contain meta data of tables 
        private PAGE_ID m_root_sysrowsetcolumns;
        private PAGE_ID m_root_syshobts;
        private PAGE_ID m_root_syshobtcolumns;
        #endregion
        #region cached values
        /// <summary>
        /// A null field means the table has not been read yet. A dead reference means it was read
        /// and then collected.
        /// </summary>
        private WeakReference m_sysallocunits;
        private WeakReference m_sysrowsets;
        private WeakReference m_syshobts;
        private WeakReference m_syshobtcolumns;
        private WeakReference m_sysrowsetcolumns;
        private WeakReference m_sysschobjs;
        private WeakReference m_syscolpars;
        private WeakReference m_sysidxstats;
        private WeakReference m_sysiscols;
        private WeakReference m_sysclsobjs;
        private WeakReference m_sysobjvalues;
        private WeakReference m_sysscalartypes;
        private WeakReference m_syssingleobjrefs;
        private WeakReference m_sysowners;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemTables2005"/> class.
        /// 
        /// </summary>
        /// <param name="reader">An instance of the page reader.</param>
        /// <param name="firstSysallocunits">The root page of the sysallocunits table.</param>
        internal SystemTables2005 (IPageReader reader, PAGE_ID firstSysallocunits) : base (reader)
        {
            // Must be set before the next line, because reading sysallocunits starts at this root
            // page. The other four roots are only known once that table has been read.
            m_root_sysallocunits = firstSysallocunits;

            // This goes through Sysallocunits, which reads the clustered index from
            // m_root_sysallocunits and caches the table weakly.
            Table allocunits = GetInternalTable ((int) SystemTableID_2005.sysallocunits);

            // The auid of each table's allocation unit is computed from its table id with 0 as the
            // second argument. It is then compared with the auid of every sysallocunits row.
            long sysrowsetsAu = DataReader.CreateAuid ((int) SystemTableID_2005.sysrowsets, 0);
            long syshobtcolumnsAu = DataReader.CreateAuid ((int) SystemTableID_2005.syshobtcolumns, 0);
            long syshobtsAu = DataReader.CreateAuid ((int) SystemTableID_2005.syshobts, 0);
            long sysrowsetcolumnsAu = DataReader.CreateAuid ((int) SystemTableID_2005.sysrowsetcolumns, 0);
            long au;
            
            foreach (TableRow row in allocunits.Rows) 
            {
                // Column 0 of SysallocunitsColumns is auid, a BIGINT, hence the cast to long.
                // Moving another column to the front of that array would break this lookup.
                au = (long) row [SysallocunitsColumns [0]];
                if (au == sysrowsetsAu) 
                {
                    // pgroot holds a 6-byte page id, which is read as a PAGE_ID from byte 0 of the
                    // value.
                    m_root_sysrowsets = (PAGE_ID) DataReader.ReadStruct ((byte[]) row ["pgroot"], 0, typeof (PAGE_ID));
                } 
                else if (au == syshobtcolumnsAu) 
                {
                    m_root_syshobtcolumns = (PAGE_ID) DataReader.ReadStruct ((byte[]) row ["pgroot"], 0, typeof (PAGE_ID));
                } 
                else if (au == syshobtsAu) 
                {
                    m_root_syshobts = (PAGE_ID) DataReader.ReadStruct ((byte[]) row ["pgroot"], 0, typeof (PAGE_ID));
                } 
                else if (au == sysrowsetcolumnsAu) 
                {
                    m_root_sysrowsetcolumns = (PAGE_ID) DataReader.ReadStruct ((byte[]) row ["pgroot"], 0, typeof (PAGE_ID));
                }
                // Stops as soon as all four roots are set. If no row matches one of the auids,
                // that root stays unassigned and every row is scanned.
                if (!m_root_sysrowsets.IsEmpty && !m_root_sysrowsetcolumns.IsEmpty && !m_root_syshobts.IsEmpty && !m_root_syshobtcolumns.IsEmpty)
                    break;
            }
        }

        /// <summary>
        /// SystemTables2000 reports 8.
        /// </summary>
        public override int Version
        {
            get { return 9; }
        }

        /// <summary>
        /// Gets the Sysallocunits.
        /// </summary>
        protected Table Sysallocunits
        {
            get
            {
                Table result;

                // If the table is collected between the IsAlive check and the read of Target, the
                // cast gives null and the property calls itself. By then IsAlive is false, so the
                // second call rereads the index instead of returning null.
                if (m_sysallocunits != null && m_sysallocunits.IsAlive)
                    result = (Table) m_sysallocunits.Target ?? Sysallocunits;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysallocunits, "sysallocunits", SysallocunitsColumns);
                    // These five tables are read from root pages held in this instance. All the
                    // others go through ReadTable.
                    TableReader.ReadClusteredIndex (Reader, result, SysallocunitsColumns, m_root_sysallocunits);
                    // Only a weak reference is kept, so the rows can be reclaimed once no caller
                    // holds the table. Later accesses read them again.
                    m_sysallocunits = new WeakReference (result);
                }

                return result;
            }
        }

        /// <summary>
        /// Gets the sysrowsets.
        /// </summary>
        protected Table Sysrowsets
        {
            get
            {
                Table result;
                if (m_sysrowsets != null && m_sysrowsets.IsAlive)
                    result = (Table) m_sysrowsets.Target ?? Sysrowsets;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysrowsets, "sysrowsets", SysrowsetsColumns);
                    // Reads from the root found in the constructor. If no sysallocunits row
                    // matched, this root was never assigned.
                    TableReader.ReadClusteredIndex (Reader, result, SysrowsetsColumns, m_root_sysrowsets);
                    m_sysrowsets = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the syshobts.
        /// </summary>
        protected Table Syshobts
        {
            get
            {
                Table result;
                if (m_syshobts != null && m_syshobts.IsAlive)
                    result = (Table) m_syshobts.Target ?? Syshobts;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.syshobts, "syshobts", SyshobtsColumns);
                    TableReader.ReadClusteredIndex (Reader, result, SyshobtsColumns, m_root_syshobts);
                    m_syshobts = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the syshobtcolumns.
        /// </summary>
        protected Table Syshobtcolumns
        {
            get
            {
                Table result;
                if (m_syshobtcolumns != null && m_syshobtcolumns.IsAlive)
                    result = (Table) m_syshobtcolumns.Target ?? Syshobtcolumns;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.syshobtcolumns, "syshobtcolumns", SyshobtcolumnsColumns);
                    TableReader.ReadClusteredIndex (Reader, result, SyshobtcolumnsColumns, m_root_syshobtcolumns);
                    m_syshobtcolumns = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysrowsetcolumns.
        /// </summary>
        protected Table Sysrowsetcolumns
        {
            get
            {
                Table result;
                if (m_sysrowsetcolumns != null && m_sysrowsetcolumns.IsAlive)
                    result = (Table) m_sysrowsetcolumns.Target ?? Sysrowsetcolumns;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysrowsetcolumns, "sysrowsetcolumns", SysrowsetcolumnsColumns);
                    TableReader.ReadClusteredIndex (Reader, result, SysrowsetcolumnsColumns, m_root_sysrowsetcolumns);
                    m_sysrowsetcolumns = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysschobjs.
        /// </summary>
        protected Table Sysschobjs
        {
            get
            {
                Table result;
                if (m_sysschobjs != null && m_sysschobjs.IsAlive)
                    result = (Table) m_sysschobjs.Target ?? Sysschobjs;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysschobjs, "sysschobjs", SysschobjsColumns);
                    // No root page is held for this table. ReadTable is given this instance and
                    // the empty result table to fill.
                    TableReader.ReadTable (Reader, this, result);
                    m_sysschobjs = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysclsobjs.
        /// </summary>
        protected Table Sysclsobjs
        {
            get
            {
                Table result;
                if (m_sysclsobjs != null && m_sysclsobjs.IsAlive)
                    result = (Table) m_sysclsobjs.Target ?? Sysclsobjs;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysclsobjs, "sysclsobjs", SysclsobjsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysclsobjs = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the syscolpars.
        /// </summary>
        protected Table Syscolpars
        {
            get
            {
                Table result;
                if (m_syscolpars != null && m_syscolpars.IsAlive)
                    result = (Table) m_syscolpars.Target ?? Syscolpars;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.syscolpars, "syscolpars", SyscolparsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_syscolpars = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysidxstats.
        /// </summary>
        protected Table Sysidxstats
        {
            get
            {
                Table result;
                if (m_sysidxstats != null && m_sysidxstats.IsAlive)
                    result = (Table) m_sysidxstats.Target ?? Sysidxstats;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysidxstats, "sysidxstats", SysidxstatsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysidxstats = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysiscols.
        /// </summary>
        protected Table Sysiscols
        {
            get
            {
                Table result;
                if (m_sysiscols != null && m_sysiscols.IsAlive)
                    result = (Table) m_sysiscols.Target ?? Sysiscols;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysiscols, "sysiscols", SysiscolsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysiscols = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysobjvalues.
        /// </summary>
        protected Table Sysobjvalues
        {
            get
            {
                Table result;
                if (m_sysobjvalues != null && m_sysobjvalues.IsAlive)
                    result = (Table) m_sysobjvalues.Target ?? Sysobjvalues;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysobjvalues, "sysobjvalues", SysobjvaluesColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysobjvalues = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysscalartypes.
        /// </summary>
        protected Table Sysscalartypes
        {
            get
            {
                Table result;
                if (m_sysscalartypes != null && m_sysscalartypes.IsAlive)
                    result = (Table) m_sysscalartypes.Target ?? Sysscalartypes;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysscalartypes, "sysscalartypes", SysscalartypesColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysscalartypes = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the syssingleobjrefs.
        /// </summary>
        protected Table Syssingleobjrefs
        {
            get
            {
                Table result;
                if (m_syssingleobjrefs != null && m_syssingleobjrefs.IsAlive)
                    result = (Table) m_syssingleobjrefs.Target ?? Syssingleobjrefs;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.syssingleobjrefs, "syssingleobjrefs", SyssingleobjrefsColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_syssingleobjrefs = new WeakReference (result);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets the sysowners.
        /// </summary>
        protected Table Sysowners
        {
            get
            {
                Table result;
                if (m_sysowners != null && m_sysowners.IsAlive)
                    result = (Table) m_sysowners.Target ?? Sysowners;
                else 
                {
                    result = new Table ((int) SystemTableID_2005.sysowners, "sysowners", SysownersColumns);
                    TableReader.ReadTable (Reader, this, result);
                    m_sysowners = new WeakReference (result);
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
            // The id is cast to the enum only to switch on it. Ids with no case here, sysfiles1
            // among them, go to the base class.
            switch ((SystemTableID_2005) objectId)
            {
                case SystemTableID_2005.sysallocunits:
                    return Sysallocunits;
                case SystemTableID_2005.sysrowsets:
                    return Sysrowsets;
                case SystemTableID_2005.syshobts:
                    return Syshobts;
                case SystemTableID_2005.syshobtcolumns:
                    return Syshobtcolumns;
                case SystemTableID_2005.sysrowsetcolumns:
                    return Sysrowsetcolumns;
                case SystemTableID_2005.sysschobjs:
                    return Sysschobjs;
                case SystemTableID_2005.syscolpars:
                    return Syscolpars;
                case SystemTableID_2005.sysidxstats:
                    return Sysidxstats;
                case SystemTableID_2005.sysiscols:
                    return Sysiscols;
                case SystemTableID_2005.sysclsobjs:
                    return Sysclsobjs;
                case SystemTableID_2005.sysobjvalues:
                    return Sysobjvalues;
                case SystemTableID_2005.sysscalartypes:
                    return Sysscalartypes;
                case SystemTableID_2005.syssingleobjrefs:
                    return Syssingleobjrefs;
                case SystemTableID_2005.sysowners:
                    return Sysowners;
            }

            // fall through to the base class
            return base.GetInternalTable (objectId);
        }

        /// <summary>
        /// A stub for the system tables, which only retreives the table schema
        /// but not the contents of the table.
        /// </summary>
        /// <remarks>This function returns a table without any row data, but with columns.</remarks>
        /// <param name="objectId">The id of the system table to be accessed.</param>
        /// <returns>The system table schema; unknown ids are passed on to the base class.</returns>
        public override Table GetInternalTableSchema (int objectId)
        {
            // Builds a new Table with no rows on every call. Nothing is read or cached.
            switch ((SystemTableID_2005) objectId)
            {
                case SystemTableID_2005.sysallocunits:
                    return new Table (objectId, "sysallocunits", SysallocunitsColumns);
                case SystemTableID_2005.sysrowsets:
                    return new Table (objectId, "sysrowsets", SysrowsetsColumns);
                case SystemTableID_2005.syshobts:
                    return new Table (objectId, "syshobts", SyshobtsColumns);
                case SystemTableID_2005.syshobtcolumns:
                    return new Table (objectId, "syshobtcolumns", SyshobtcolumnsColumns);
                case SystemTableID_2005.sysrowsetcolumns:
                    return new Table (objectId, "sysrowsetcolumns", SysrowsetcolumnsColumns);
                case SystemTableID_2005.sysschobjs:
                    return new Table (objectId, "sysschobjs", SysschobjsColumns);
                case SystemTableID_2005.syscolpars:
                    return new Table (objectId, "syscolpars", SyscolparsColumns);
                case SystemTableID_2005.sysidxstats:
                    return new Table (objectId, "sysidxstats", SysidxstatsColumns);
                case SystemTableID_2005.sysiscols:
                    return new Table (objectId, "sysiscols", SysiscolsColumns);
                case SystemTableID_2005.sysclsobjs:
                    return new Table (objectId, "sysclsobjs", SysclsobjsColumns);
                case SystemTableID_2005.sysobjvalues:
                    return new Table (objectId, "sysobjvalues", SysobjvaluesColumns);
                case SystemTableID_2005.sysscalartypes:
                    return new Table (objectId, "sysscalartypes", SysscalartypesColumns);
                case SystemTableID_2005.syssingleobjrefs:
                    return new Table (objectId, "syssingleobjrefs", SyssingleobjrefsColumns);
                case SystemTableID_2005.sysowners:
                    return new Table (objectId, "sysowners", SysownersColumns);
            }

            // fall through to the base class
            return base.GetInternalTableSchema (objectId);
        }

        #region sysfiles1

        /// <summary>
        /// Taken from the enum, unlike the fixed value in SystemTables2000.
        /// </summary>
        public override int Sysfiles1ObjectId
        {
            get { return (int) SystemTableID_2005.sysfiles1; }
        }

        internal override ColumnInfo[] Sysfiles1Columns
        {
            get { return Sysfiles1ColumnsStatic; }
        }

        #endregion
    }
}
