/*
 * Gives the readers access to a database's internal catalog tables by reading them straight from
 * data pages and caching what it reads. The abstract base knows only the sysfiles1 table, which it
 * reads from a fixed starting page, and leaves that table's object id and column layout to
 * subclasses. The 2008 subclass adds twelve more tables, each with a hard-coded column layout that
 * is built once into a static array. Building that subclass is a bootstrap in a set order: the
 * caller supplies the root page of sysallocunits, that table is read, and its rows give the root
 * pages of sysrowsets and sysrscols. Every loaded table is held only through a WeakReference, so
 * it is read again from pages whenever the garbage collector has reclaimed it.
 */
using System;
namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Base for version-specific catalog access. A subclass must supply Version, the sysfiles1
    /// object id and its column layout. It may also override the two lookup methods to expose more
    /// tables, falling back to these base versions for sysfiles1.
    /// </summary>
    public abstract class SystemTables
    {
        /// <summary>
        /// Page source shared by every table read made through this instance. It is set once in the
        /// constructor and never replaced.
        /// </summary>
        private IPageReader m_reader;
        /// <summary>
        /// Version number reported by the concrete subclass. The 2008 subclass returns 10.
        /// </summary>
        public abstract int Version { get;}

        /// <summary>
        /// Fixed page where reading of sysfiles1 starts. A new PAGE_ID value is built on each
        /// access. It does not depend on any other catalog table, so sysfiles1 can be read before
        /// anything else is known about the database.
        /// </summary>
        public static PAGE_ID FirstSysFiles1
        {
            get
            {
                return (new PAGE_ID(32, 1));
            }
        }

        /// <summary>
        /// Weak cache for the sysfiles1 table. A null value means the table has not been read yet.
        /// A dead reference means the collector has reclaimed it. In both cases the Sysfiles1
        /// getter reads the table again.
        /// </summary>
        private WeakReference m_sysfiles1;

        /// <summary>
        /// Object ids of the system tables the readers ask for.
        /// </summary>
        public static class InternalTables
        {
            public const int SysObjects = 1;
            public const int SysIndexes = 2;
            public const int SysColumns = 3;
            public const int SysUsers = 10;
            public const int SysRSCols2005 = (int)SystemTableID_2008.sysrscols;
            public const int SysRowsetsCols2005 = (int)SystemTableID_2005.sysrowsetcolumns;
            public const int SysHobts2005 = (int)SystemTableID_2005.sysrowsets;
            public const int SysAllocUnits2005 = (int)SystemTableID_2005.sysallocunits;
            public const int SysHobtColumns2005 = (int)SystemTableID_2005.syshobtcolumns;
            public const int SysObjects2005 = (int)SystemTableID_2005.sysschobjs;
            public const int SysColumns2005 = (int)SystemTableID_2005.syscolpars;
            public const int SysClsObjs2005 = (int)SystemTableID_2005.sysclsobjs;
        }

        /// <summary>
        /// Stores the page reader. Nothing is read here; every table is loaded lazily on its first
        /// request.
        /// </summary>
        protected SystemTables(IPageReader reader)
        {
            m_reader = reader;
        }

        /// <summary>
        /// Exposes the page reader so that subclasses can pass it to TableReader.
        /// </summary>
        public IPageReader Reader
        {
            get
            {
                return m_reader;
            }
        }

        /// <summary>
        /// Returns the loaded sysfiles1 table when its id is asked for, and throws an Exception
        /// with a localized message for any other id. Subclasses call this from the default branch
        /// of their own switch, so an id that nobody recognizes always ends in this throw.
        /// </summary>
        public virtual Table GetInternalTable(int objectId)
        {
            if (objectId == Sysfiles1ObjectId)
            {
                return Sysfiles1;
            }
            throw new Exception(Resources.GetString("Error_TableNotSupported"));
        }

        /// <summary>
        /// Returns an empty Table that carries only the sysfiles1 name and columns; no pages are
        /// read. Any other id gives null rather than an exception, unlike GetInternalTable.
        /// </summary>
        public virtual Table GetInternalTableSchema(int objectId)
        {
            if (objectId == Sysfiles1ObjectId)
            {
                return new Table(objectId, "sysfiles1", Sysfiles1Columns);
            }
            return null;
        }

#region Tables

        /// <summary>
        /// Lazily reads sysfiles1 with ReadClusteredTable from FirstSysFiles1 and keeps it only
        /// through a weak reference. The fresh table is returned through the local variable tb, so
        /// it cannot be collected before the caller holds it.
        /// </summary>
        protected Table Sysfiles1
        {
            get
            {
                // The table is rebuilt when it has never been read or when the collector has
                // already reclaimed it.
                if (m_sysfiles1 == null || m_sysfiles1.IsAlive == false)
                {
                    Table tb = new Table(Sysfiles1ObjectId, "sysfiles1",
                        Sysfiles1Columns);
                    TableReader.ReadClusteredTable(Reader, tb,
                        Sysfiles1Columns, SystemTables.FirstSysFiles1);
                    m_sysfiles1 = new WeakReference(tb);
                    return tb;
                }
                // The target can be collected between the IsAlive check and this read, and then
                // Target is null. In that case the recursive call sees a dead reference and takes
                // the rebuild branch, so the getter never returns null.
                return ((Table)m_sysfiles1.Target) ?? Sysfiles1;
            }
        }
        #endregion /* Tables */

        #region Virtual members
        //just in case we ever find versions with a changed sysfiles1 table
        public abstract int Sysfiles1ObjectId
        {
            // Object id of sysfiles1 for this version. It is compared in both lookup methods and
            // used when the table is built.
            get;
        }
        /// <summary>
        /// Column layout used both to build the sysfiles1 Table and to decode its rows.
        /// </summary>
        internal abstract ColumnInfo[] Sysfiles1Columns
        {
            get;
        }
        #endregion /* Virtual members */
    }

    // --------------------------------------------------------------------------
    // SQL2k5/2k8 data structures
    // --------------------------------------------------------------------------
    internal class SystemTables2008 : SystemTables
    {
        /// <summary>
        /// Column layouts are kept in static fields, so every SystemTables2008 instance shares the
        /// same arrays. A change made to one array would be seen by all instances.
        /// </summary>
        private static ColumnInfo[] m_sysfiles1Columns;
        private static ColumnInfo[] m_sysrowsetsColumns;
        private static ColumnInfo[] m_sysrscolsColumns;
        private static ColumnInfo[] m_sysallocunitsColumns;
        private static ColumnInfo[] m_syscolparsColumns;
        private static ColumnInfo[] m_sysschobjsColumns;
        private static ColumnInfo[] m_sysclsobjsColumns;
        private static ColumnInfo[] m_sysownersColumns;
        private static ColumnInfo[] m_sysobjvaluesColumns;
        private static ColumnInfo[] m_sysidxstatsColumns;
        private static ColumnInfo[] m_sysiscolsColumns;
        private static ColumnInfo[] m_sysscalartypesColumns;
        private static ColumnInfo[] m_syssingleobjrefsColumns;

        /// <summary>
        /// Root page of sysallocunits, as passed to the constructor. It must be set before the
        /// first read of Sysallocunits.
        /// </summary>
        private PAGE_ID m_root_sysallocunits;
        /// <summary>
        /// Root pages of sysrowsets and sysrscols, found by scanning sysallocunits in the
        /// constructor. If a row is never found, the field keeps its default PAGE_ID.
        /// </summary>
        private PAGE_ID m_root_sysrowsets;
        private PAGE_ID m_root_sysrscols;
        /// <summary>
        /// Weak caches for each table that has been loaded. Each one follows the same rule as
        /// m_sysfiles1: if it is null or dead, the table is read again on the next access.
        /// </summary>
        private WeakReference m_sysallocunits;
        private WeakReference m_sysrowsets;
        private WeakReference m_sysrscols;
        private WeakReference m_sysschobjs;
        private WeakReference m_syscolpars;
        private WeakReference m_sysidxstats;
        private WeakReference m_sysiscols;
        private WeakReference m_sysclsobjs;
        private WeakReference m_sysobjvalues;
        private WeakReference m_sysscalartypes;
        private WeakReference m_syssingleobjrefs;
        private WeakReference m_sysowners;

        /// <summary>
        /// Static form of the sysfiles1 layout, so it can be reached without an instance. The
        /// Sysfiles1Columns override returns this same array.
        /// </summary>
        internal static ColumnInfo[] Sysfiles1ColumnsStatic
        {
            get
            {
                // Built on first access only. Later calls return the cached array.
                if (m_sysfiles1Columns == null)
                {
                    m_sysfiles1Columns = new ColumnInfo[] {
                    new ColumnInfo("status", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0),
                    new ColumnInfo("fileid", 2, (int)PlSystemTypeCode.SMALLINT, 1, 2, 8, 0, 5, 0),
                    new ColumnInfo("name", 3, (int)PlSystemTypeCode.NAME, 3, 0x100, 10, 0, 0x80, 0),
                    new ColumnInfo("filename", 4, (int)PlSystemTypeCode.NAME, 3, 520, 0x10a, 0, 260, 0)
                    };
                }
                return m_sysfiles1Columns;
            }
        }

        /// <summary>
        /// Layout of sysrowsets, used when reading that table from m_root_sysrowsets.
        /// </summary>
        internal static ColumnInfo[] SysrowsetsColumns
        {
            get
            {
                if (m_sysrowsetsColumns == null)
                {
                    m_sysrowsetsColumns = new ColumnInfo[] {
                    new ColumnInfo("rowsetid", 1, (int)PlSystemTypeCode.BIGINT, 1, 8, 4, 0, 0x13, 0, 1, 1, 0),
                    new ColumnInfo("ownertype", 2, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x0c, 0, 3, 0),
                    new ColumnInfo("idmajor", 3, (int)PlSystemTypeCode.INT, 1, 4, 13, 0, 10, 0),
                    new ColumnInfo("idminor", 4, (int)PlSystemTypeCode.INT, 1, 4, 0x11, 0, 10, 0),
                    new ColumnInfo("numpart", 5, (int)PlSystemTypeCode.INT, 1, 4, 0x15, 0, 10, 0),
                    new ColumnInfo("status", 6, (int)PlSystemTypeCode.INT, 1, 4, 0x19, 0, 10, 0),
                    new ColumnInfo("fgidfs", 7, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x1d, 0, 5, 0),
                    new ColumnInfo("rcrows", 8, (int)PlSystemTypeCode.BIGINT, 1, 8, 0x1f, 0, 0x13, 0),
                    new ColumnInfo("cmprlevel", 9, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x27, 0, 3, 0),
                    new ColumnInfo("fillfact", 10, (int)PlSystemTypeCode.TINYINT, 1, 1, 40, 0, 3, 0),
                    new ColumnInfo("maxnullbit", 11, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x29, 0, 5, 0),
                    new ColumnInfo("maxleaf", 12, (int)PlSystemTypeCode.INT, 1, 4, 0x2b, 0, 10, 0),
                    new ColumnInfo("maxint", 13, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x2f, 0, 5, 0),
                    new ColumnInfo("minleaf", 14, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x31, 0, 5, 0),
                    new ColumnInfo("minint", 15, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x33, 0, 5, 0),
                    new ColumnInfo("rsguid", 0x10, (int)PlSystemTypeCode.VARBINARY, 0, 0x10, -1, 0, 0, 0),
                    new ColumnInfo("lockres", 0x11, (int)PlSystemTypeCode.VARBINARY, 0, 8, -2, 0, 0, 0),
                    new ColumnInfo("dbfragid", 0x12, (int)PlSystemTypeCode.INT, 1, 4, 0x35, 0, 10, 0)
                    };
                }
                return m_sysrowsetsColumns;
            }
        }
        /// <summary>
        /// Layout of sysrscols, used when reading that table from m_root_sysrscols.
        /// </summary>
        internal static ColumnInfo[] SysrscolsColumns
        {
            get
            {
                if (m_sysrscolsColumns == null)
                {
                    m_sysrscolsColumns = new ColumnInfo[] {
                    new ColumnInfo("rsid", 1, (int)PlSystemTypeCode.BIGINT, 1, 8, 4, 0, 0x13, 0, 1, 1, 0),
                    new ColumnInfo("rscolid", 2, (int)PlSystemTypeCode.INT, 1, 4, 0x0c, 0, 10, 0),
                    new ColumnInfo("hbcolid", 3, (int)PlSystemTypeCode.INT, 1, 4, 0x10, 0, 10, 0, 2, 9, 0),
                    new ColumnInfo("rcmodified", 4, (int)PlSystemTypeCode.BIGINT, 1, 8, 20, 0, 0x13, 0),
                    new ColumnInfo("ti", 5, (int)PlSystemTypeCode.INT, 1, 4, 0x1c, 0, 10, 0),
                    new ColumnInfo("cid", 6, (int)PlSystemTypeCode.INT, 1, 4, 0x20, 0, 10, 0),
                    new ColumnInfo("ordkey", 7, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x24, 0, 5, 0),
                    new ColumnInfo("maxinrowlen", 8, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x26, 0, 5, 0),
                    new ColumnInfo("status", 9, (int)PlSystemTypeCode.INT, 1, 4, 40, 0, 10, 0),
                    new ColumnInfo("offset", 10, (int)PlSystemTypeCode.INT, 1, 4, 0x2c, 0, 10, 0),
                    new ColumnInfo("nullbit", 11, (int)PlSystemTypeCode.INT, 1, 4, 0x30, 0, 10, 0),
                    new ColumnInfo("bitpos", 12, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x34, 0, 5, 0),
                    new ColumnInfo("colguid", 13, (int)PlSystemTypeCode.VARBINARY, 0, 0x10, -1, 0, 0, 0),
                    new ColumnInfo("dbfragid", 14, (int)PlSystemTypeCode.INT, 1, 4, 0x36, 0, 10, 0)
                    };
                }
                return m_sysrscolsColumns;
            }
        }
        /// <summary>
        /// Layout of sysallocunits. The constructor reads column 0 as a long auid and looks up
        /// "pgroot" by name, so this order and these names must be kept.
        /// </summary>
        internal static ColumnInfo[] SysallocunitsColumns
        {
            get
            {
                // Built on first access; later calls return the cached array.
                if (m_sysallocunitsColumns == null)
                {
                    m_sysallocunitsColumns = new ColumnInfo[] {
                    new ColumnInfo("auid", 1, (int)PlSystemTypeCode.BIGINT, 1, 8, 4, 0, 0x13, 0, 1, 1, 0),
                    new ColumnInfo("type", 2, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x0c, 0, 3, 0),
                    new ColumnInfo("ownerid", 3, (int)PlSystemTypeCode.BIGINT, 1, 8, 13, 0, 0x13, 0),
                    new ColumnInfo("status", 4, (int)PlSystemTypeCode.INT, 1, 4, 0x15, 0, 10, 0),
                    new ColumnInfo("fgid", 5, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x19, 0, 5, 0),
                    new ColumnInfo("pgfirst", 6, (int)PlSystemTypeCode.PID, 1, 6, 0x1b, 0, 0, 0),
                    new ColumnInfo("pgroot", 7, (int)PlSystemTypeCode.PID, 1, 6, 0x21, 0, 0, 0),
                    new ColumnInfo("pgfirstiam", 8, (int)PlSystemTypeCode.PID, 1, 6, 0x27, 0, 0, 0),
                    new ColumnInfo("pcused", 9, (int)PlSystemTypeCode.BIGINT, 1, 8, 0x2d, 0, 0x13, 0),
                    new ColumnInfo("pcdata", 10, (int)PlSystemTypeCode.BIGINT, 1, 8, 0x35, 0, 0x13, 0),
                    new ColumnInfo("pcreserved", 11, (int)PlSystemTypeCode.BIGINT, 1, 8, 0x3d, 0, 0x13, 0),
                    new ColumnInfo("dbfragid", 12, (int)PlSystemTypeCode.INT, 1, 4, 0x45, 0, 10, 0)
                    };
                }
                return m_sysallocunitsColumns;
            }
        }
        /// <summary>
        /// Layout of syscolpars. Like the other layouts, the array is created only when the field
        /// is still null.
        /// </summary>
        internal static ColumnInfo[] SyscolparsColumns
        {
            get
            {
                if (m_syscolparsColumns == null)
                {
                    m_syscolparsColumns = new ColumnInfo[] {
                    new ColumnInfo("id", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("number", 2, (int)PlSystemTypeCode.SMALLINT, 1, 2, 8, 0, 5, 0, 2, 5, 0),
                    new ColumnInfo("colid", 3, (int)PlSystemTypeCode.INT, 1, 4, 10, 0, 10, 0, 3, 7, 0),
                    new ColumnInfo("name", 4, (int)PlSystemTypeCode.SYSNAME, 0, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("xtype", 5, (int)PlSystemTypeCode.TINYINT, 1, 1, 14, 0, 3, 0),
                    new ColumnInfo("utype", 6, (int)PlSystemTypeCode.INT, 1, 4, 15, 0, 10, 0),
                    new ColumnInfo("length", 7, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x13, 0, 5, 0),
                    new ColumnInfo("prec", 8, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x15, 0, 3, 0),
                    new ColumnInfo("scale", 9, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x16, 0, 3, 0),
                    new ColumnInfo("collationid", 10, (int)PlSystemTypeCode.INT, 1, 4, 0x17, 0, 10, 0),
                    new ColumnInfo("status", 11, (int)PlSystemTypeCode.INT, 1, 4, 0x1b, 0, 10, 0),
                    new ColumnInfo("maxinrow", 12, (int)PlSystemTypeCode.SMALLINT, 1, 2, 0x1f, 0, 5, 0),
                    new ColumnInfo("xmlns", 13, (int)PlSystemTypeCode.INT, 1, 4, 0x21, 0, 10, 0),
                    new ColumnInfo("dflt", 14, (int)PlSystemTypeCode.INT, 1, 4, 0x25, 0, 10, 0),
                    new ColumnInfo("chk", 15, (int)PlSystemTypeCode.INT, 1, 4, 0x29, 0, 10, 0),
                    new ColumnInfo("idtval", 0x10, (int)PlSystemTypeCode.VARBINARY, 0, 0x40, -2, 0, 0, 0)
                    };
                }
                return m_syscolparsColumns;
            }
        }

        /// <summary>
        /// Layout of sysschobjs. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysschobjsColumns
        {
            get
            {
                if (m_sysschobjsColumns == null)
                {
                    m_sysschobjsColumns = new ColumnInfo[] {
                    new ColumnInfo("id", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("name", 2, (int)PlSystemTypeCode.SYSNAME, 1, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("nsid", 3, (int)PlSystemTypeCode.INT, 1, 4, 8, 0, 10, 0),
                    new ColumnInfo("nsclass", 4, (int)PlSystemTypeCode.TINYINT, 1, 1, 12, 0, 3, 0),
                    new ColumnInfo("status", 5, (int)PlSystemTypeCode.INT, 1, 4, 13, 0, 10, 0),
                    new ColumnInfo("type", 6, (int)PlSystemTypeCode.CHAR, 1, 2, 0x11, 0, 0, 0),
                    new ColumnInfo("pid", 7, (int)PlSystemTypeCode.INT, 1, 4, 0x13, 0, 10, 0),
                    new ColumnInfo("pclass", 8, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x17, 0, 3, 0),
                    new ColumnInfo("intprop", 9, (int)PlSystemTypeCode.INT, 1, 4, 0x18, 0, 10, 0),
                    new ColumnInfo("created", 10, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x1c, 0, 0x17, 3),
                    new ColumnInfo("modified", 11, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x24, 0, 0x17, 3)
                    };
                }
                return m_sysschobjsColumns;
            }
        }
        /// <summary>
        /// Layout of sysclsobjs. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysclsobjsColumns
        {
            get
            {
                if (m_sysclsobjsColumns == null)
                {
                    m_sysclsobjsColumns = new ColumnInfo[] {
                    new ColumnInfo("class", 1, (int)PlSystemTypeCode.TINYINT, 1, 1, 4, 0, 3, 0, 1, 1, 0),
                    new ColumnInfo("id", 2, (int)PlSystemTypeCode.INT, 1, 4, 5, 0, 10, 0, 2, 2, 0),
                    new ColumnInfo("name", 3, (int)PlSystemTypeCode.SYSNAME, 1, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("status", 4, (int)PlSystemTypeCode.INT, 1, 4, 9, 0, 10, 0),
                    new ColumnInfo("type", 5, (int)PlSystemTypeCode.CHAR, 1, 2, 13, 0, 0, 0),
                    new ColumnInfo("intprop", 6, (int)PlSystemTypeCode.INT, 1, 4, 15, 0, 10, 0),
                    new ColumnInfo("created", 7, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x13, 0, 0x17, 3),
                    new ColumnInfo("modified", 8, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x1b, 0, 0x17, 3)
                    };
                }
                return m_sysclsobjsColumns;
            }
        }
        /// <summary>
        /// Layout of sysowners. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysownersColumns
        {
            get
            {
                if (m_sysownersColumns == null)
                {
                    m_sysownersColumns = new ColumnInfo[] {
                    new ColumnInfo("id", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("name", 2, (int)PlSystemTypeCode.SYSNAME, 1, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("type", 3, (int)PlSystemTypeCode.CHAR, 1, 1, 8, 0, 0, 0),
                    new ColumnInfo("sid", 4, (int)PlSystemTypeCode.VARBINARY, 0, 0x55, -2, 0, 0, 0),
                    new ColumnInfo("password", 5, (int)PlSystemTypeCode.VARBINARY, 0, 0x100, -3, 0, 0, 0),
                    new ColumnInfo("dfltsch", 6, (int)PlSystemTypeCode.SYSNAME, 0, 0x200, -4, 0, 0, 0),
                    new ColumnInfo("status", 7, (int)PlSystemTypeCode.INT, 1, 4, 9, 0, 10, 0),
                    new ColumnInfo("created", 8, (int)PlSystemTypeCode.DATETIME, 1, 8, 13, 0, 0x17, 3),
                    new ColumnInfo("modified", 9, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x15, 0, 0x17, 3)
                    };
                }
                return m_sysownersColumns;
            }
        }
        /// <summary>
        /// Layout of sysobjvalues. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysobjvaluesColumns
        {
            get
            {
                if (m_sysobjvaluesColumns == null)
                {
                    m_sysobjvaluesColumns = new ColumnInfo[] {
                    new ColumnInfo("valclass", 1, (int)PlSystemTypeCode.TINYINT, 1, 1, 4, 0, 3, 0, 1, 1, 0),
                    new ColumnInfo("objid", 2, (int)PlSystemTypeCode.INT, 1, 4, 5, 0, 10, 0, 2, 2, 0),
                    new ColumnInfo("subobjid", 3, (int)PlSystemTypeCode.INT, 1, 4, 9, 0, 10, 0, 3, 6, 0),
                    new ColumnInfo("valnum", 4, (int)PlSystemTypeCode.INT, 1, 4, 13, 0, 10, 0, 4, 10, 0),
                    new ColumnInfo("value", 5, (int)PlSystemTypeCode.SQL_VARIANT, 0, 0x1f50, -1, 0, 0, 0),
                    new ColumnInfo("imageval", 6, (int)PlSystemTypeCode.VARBINARY, 0, -1, -2, 0, 0, 0)
                    };
                }
                return m_sysobjvaluesColumns;
            }
        }
        /// <summary>
        /// Layout of sysidxstats. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysidxstatsColumns
        {
            get
            {
                if (m_sysidxstatsColumns == null)
                {
                    m_sysidxstatsColumns = new ColumnInfo[] {
                    new ColumnInfo("id", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("indid", 2, (int)PlSystemTypeCode.INT, 1, 4, 8, 0, 10, 0, 2, 5, 0),
                    new ColumnInfo("name", 3, (int)PlSystemTypeCode.SYSNAME, 0, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("status", 4, (int)PlSystemTypeCode.INT, 1, 4, 12, 0, 10, 0),
                    new ColumnInfo("intprop", 5, (int)PlSystemTypeCode.INT, 1, 4, 0x10, 0, 10, 0),
                    new ColumnInfo("fillfact", 6, (int)PlSystemTypeCode.TINYINT, 1, 1, 20, 0, 3, 0),
                    new ColumnInfo("type", 7, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x15, 0, 3, 0),
                    new ColumnInfo("tinyprop", 8, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x16, 0, 3, 0),
                    new ColumnInfo("dataspace", 9, (int)PlSystemTypeCode.INT, 1, 4, 0x17, 0, 10, 0),
                    new ColumnInfo("lobds", 10, (int)PlSystemTypeCode.INT, 1, 4, 0x1b, 0, 10, 0),
                    new ColumnInfo("rowset", 11, (int)PlSystemTypeCode.BIGINT, 1, 8, 0x1f, 0, 0x13, 0)
                    };
                }
                return m_sysidxstatsColumns;
            }
        }
        /// <summary>
        /// Layout of sysiscols. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysiscolsColumns
        {
            get
            {
                if (m_sysiscolsColumns == null)
                {
                    m_sysiscolsColumns = new ColumnInfo[] {
                    new ColumnInfo("idmajor", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("idminor", 2, (int)PlSystemTypeCode.INT, 1, 4, 8, 0, 10, 0, 2, 5, 0),
                    new ColumnInfo("subid", 3, (int)PlSystemTypeCode.INT, 1, 4, 12, 0, 10, 0, 3, 9, 0),
                    new ColumnInfo("status", 4, (int)PlSystemTypeCode.INT, 1, 4, 0x10, 0, 10, 0),
                    new ColumnInfo("intprop", 5, (int)PlSystemTypeCode.INT, 1, 4, 20, 0, 10, 0),
                    new ColumnInfo("tinyprop1", 6, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x18, 0, 3, 0),
                    new ColumnInfo("tinyprop2", 7, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x19, 0, 3, 0)
                    };
                }
                return m_sysiscolsColumns;
            }
        }
        /// <summary>
        /// Layout of sysscalartypes. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SysscalartypesColumns
        {
            get
            {
                if (m_sysscalartypesColumns == null)
                {
                    m_sysscalartypesColumns = new ColumnInfo[] {
                    new ColumnInfo("id", 1, (int)PlSystemTypeCode.INT, 1, 4, 4, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("schid", 2, (int)PlSystemTypeCode.INT, 1, 4, 8, 0, 10, 0),
                    new ColumnInfo("name", 3, (int)PlSystemTypeCode.SYSNAME, 1, 0x200, -1, 0, 0, 0),
                    new ColumnInfo("xtype", 4, (int)PlSystemTypeCode.TINYINT, 1, 1, 12, 0, 3, 0),
                    new ColumnInfo("length", 5, (int)PlSystemTypeCode.SMALLINT, 1, 2, 13, 0, 5, 0),
                    new ColumnInfo("prec", 6, (int)PlSystemTypeCode.TINYINT, 1, 1, 15, 0, 3, 0),
                    new ColumnInfo("scale", 7, (int)PlSystemTypeCode.TINYINT, 1, 1, 0x10, 0, 3, 0),
                    new ColumnInfo("collationid", 8, (int)PlSystemTypeCode.INT, 1, 4, 0x11, 0, 10, 0),
                    new ColumnInfo("status", 9, (int)PlSystemTypeCode.INT, 1, 4, 0x15, 0, 10, 0),
                    new ColumnInfo("created", 10, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x19, 0, 0x17, 3),
                    new ColumnInfo("modified", 11, (int)PlSystemTypeCode.DATETIME, 1, 8, 0x21, 0, 0x17, 3),
                    new ColumnInfo("dflt", 12, (int)PlSystemTypeCode.INT, 1, 4, 0x29, 0, 10, 0),
                    new ColumnInfo("chk", 13, (int)PlSystemTypeCode.INT, 1, 4, 0x2d, 0, 10, 0)
                    };
                }
                return m_sysscalartypesColumns;
            }
        }
        /// <summary>
        /// Layout of syssingleobjrefs. It is built once and shared by every instance.
        /// </summary>
        internal static ColumnInfo[] SyssingleobjrefsColumns
        {
            get
            {
                if (m_syssingleobjrefsColumns == null)
                {
                    m_syssingleobjrefsColumns = new ColumnInfo[] {
                    new ColumnInfo("class", 1, (int)PlSystemTypeCode.TINYINT, 1, 1, 4, 0, 3, 0, 2, 5, 0),
                    new ColumnInfo("depid", 2, (int)PlSystemTypeCode.INT, 1, 4, 5, 0, 10, 0, 1, 1, 0),
                    new ColumnInfo("depsubid", 3, (int)PlSystemTypeCode.INT, 1, 4, 9, 0, 10, 0, 3, 6, 0),
                    new ColumnInfo("indepid", 4, (int)PlSystemTypeCode.INT, 1, 4, 13, 0, 10, 0),
                    new ColumnInfo("indepsubid", 5, (int)PlSystemTypeCode.INT, 1, 4, 0x11, 0, 10, 0),
                    new ColumnInfo("status", 6, (int)PlSystemTypeCode.INT, 1, 4, 0x15, 0, 10, 0)
                    };
                }
                return m_syssingleobjrefsColumns;
            }
        }

        /// <summary>
        /// Bootstraps the catalog from a single known page. The sysallocunits root is stored first
        /// and sysallocunits is read from it. The scan that follows then finds the roots of
        /// sysrowsets and sysrscols. GetInternalTable is virtual and resolves to this class's
        /// override, which reaches Sysallocunits.
        /// </summary>
        internal SystemTables2008(IPageReader reader, PAGE_ID firstSysallocunits)
            : base(reader)
        {
            // SQL2005 and SQL2008 share the same architecture, except:
            // SQL2008 changed the data type of a couple of columns.

            m_root_sysallocunits = firstSysallocunits;
            // Go through sysallocunits and find the root pages of sysrowsets and sysrscols
            Table sysAllocUnits = GetInternalTable((int)SystemTableID_2008.sysallocunits);
            // Allocation-unit ids are built by DataReader.CreateAuid from a table's object id and
            // 0. They are compared with the auid column of each sysallocunits row.
            long sysrowsetsAu = DataReader.CreateAuid((int)SystemTableID_2008.sysrowsets, 0);
            long sysrscolsAu = DataReader.CreateAuid((int)SystemTableID_2008.sysrscols, 0);

            // Each row of sysallocunits is scanned in order until both wanted rows are found.
            foreach (TableRow row in sysAllocUnits.Rows)
            {
                // Reads the first column of the layout, auid, and casts it to long. This relies on
                // that column being first and declared BIGINT.
                long id = (long)row[SysallocunitsColumns[0]];
                if (id == sysrowsetsAu)
                {
                    // The pgroot column holds raw bytes. DataReader.ReadStruct decodes a PAGE_ID
                    // from offset 0, and that value becomes the root that Sysrowsets reads from.
                    m_root_sysrowsets = (PAGE_ID)DataReader.ReadStruct((byte[])row["pgroot"], 0, typeof(PAGE_ID));
                }
                else if (id == sysrscolsAu)
                {
                    // Same decoding for the sysrscols root, which Sysrscols reads from.
                    m_root_sysrscols = (PAGE_ID)DataReader.ReadStruct((byte[])row["pgroot"], 0, typeof(PAGE_ID));
                }
                // Checked after each row, so the scan stops as soon as both roots are non-empty.
                // If either row is missing, the loop runs to the end and leaves that root at its
                // default.
                if (m_root_sysrowsets.IsEmpty == false && m_root_sysrscols.IsEmpty == false)
                {
                    break; // found both, don't need to look any further
                }
            }
        }

        /// <summary>
        /// Version reported for this layout set.
        /// </summary>
        public override int Version
        {
            get
            {
                return 10;
            }
        }

        /// <summary>
        /// One of the three bootstrap tables. It is read with ReadClusteredIndex from a stored root
        /// page, so it needs no other catalog table. The caching logic is the same as in Sysfiles1.
        /// </summary>
        protected Table Sysallocunits
        {
            get
            {
                if (m_sysallocunits == null || m_sysallocunits.IsAlive == false)
                {
                    // The table is rebuilt when it has never been read or has been collected. It
                    // is returned through the strong local tb.
                    Table tb = new Table(
                        (int)SystemTableID_2008.sysallocunits,
                        "sysallocunits",
                        SysallocunitsColumns);
                    TableReader.ReadClusteredIndex(Reader, tb,
                        SysallocunitsColumns, m_root_sysallocunits);
                    m_sysallocunits = new WeakReference(tb);
                    return tb;
                }
                // A null target here means it was collected after the IsAlive check. The recursive
                // call then rebuilds the table.
                return ((Table)m_sysallocunits.Target) ?? Sysallocunits;
            }
        }

        /// <summary>
        /// Read from m_root_sysrowsets, so it is only usable after the constructor scan has found
        /// that root.
        /// </summary>
        protected Table Sysrowsets
        {
            get
            {
                if (m_sysrowsets == null || m_sysrowsets.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.sysrowsets,
                        "sysrowsets", SysrowsetsColumns);
                    TableReader.ReadClusteredIndex(Reader, tb,
                        SysrowsetsColumns, m_root_sysrowsets);
                    m_sysrowsets = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysrowsets.Target) ?? Sysrowsets;
            }
        }

        /// <summary>
        /// Read from m_root_sysrscols, which the constructor scan must have filled in.
        /// </summary>
        protected Table Sysrscols
        {
            get
            {
                if (m_sysrscols == null || m_sysrscols.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.sysrscols,
                        "sysrscols", SysrscolsColumns);
                    TableReader.ReadClusteredIndex(Reader, tb,
                        SysrscolsColumns, m_root_sysrscols);
                    m_sysrscols = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysrscols.Target) ?? Sysrscols;
            }
        }

        /// <summary>
        /// Unlike the three bootstrap tables, this table and the ones after it are read by
        /// TableReader.ReadTable. That method receives this instance along with the empty Table,
        /// not a root page.
        /// </summary>
        protected Table Sysschobjs
        {
            get
            {
                if (m_sysschobjs == null || m_sysschobjs.IsAlive == false)
                {
                    Table tb = new Table(
                        (int)SystemTableID_2008.sysschobjs,
                        "sysschobjs", SysschobjsColumns);
                    // Passes this SystemTables object to the reader; the bootstrap tables are not
                    // read this way.
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysschobjs = new WeakReference(tb);
                    return tb;
                }
                // Same collected-target fallback as the other cached getters.
                return ((Table)m_sysschobjs.Target) ?? Sysschobjs;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysclsobjs
        {
            get
            {
                if (m_sysclsobjs == null || m_sysclsobjs.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.sysclsobjs,
                        "sysclsobjs", SysclsobjsColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysclsobjs = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysclsobjs.Target) ?? Sysclsobjs;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Syscolpars
        {
            get
            {
                if (m_syscolpars == null || m_syscolpars.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.syscolpars,
                        "syscolpars", SyscolparsColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_syscolpars = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_syscolpars.Target) ?? Syscolpars;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysidxstats
        {
            get
            {
                if (m_sysidxstats == null || m_sysidxstats.IsAlive == false)
                {
                    Table tb = new Table(
                        (int)SystemTableID_2008.sysidxstats,
                        "sysidxstats", SysidxstatsColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysidxstats = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysidxstats.Target) ?? Sysidxstats;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysiscols
        {
            get
            {
                if (m_sysiscols == null || m_sysiscols.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.sysiscols,
                        "sysiscols", SysiscolsColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysiscols = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysiscols.Target) ?? Sysiscols;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysobjvalues
        {
            get
            {
                if (m_sysobjvalues == null || m_sysobjvalues.IsAlive == false)
                {
                    Table tb = new Table(
                        (int)SystemTableID_2008.sysobjvalues,
                        "sysobjvalues", SysobjvaluesColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysobjvalues = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysobjvalues.Target) ?? Sysobjvalues;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysscalartypes
        {
            get
            {
                if (m_sysscalartypes == null ||
                    m_sysscalartypes.IsAlive == false)
                {
                    Table tb = new Table(
                        (int)SystemTableID_2008.sysscalartypes,
                        "sysscalartypes", SysscalartypesColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysscalartypes = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysscalartypes.Target) ?? Sysscalartypes;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Syssingleobjrefs
        {
            get
            {
                if (m_syssingleobjrefs == null ||
                    m_syssingleobjrefs.IsAlive == false)
                {
                    Table tb = new Table(
                        (int)SystemTableID_2008.syssingleobjrefs,
                        "syssingleobjrefs", SyssingleobjrefsColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_syssingleobjrefs = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_syssingleobjrefs.Target) ?? Syssingleobjrefs;
            }
        }

        /// <summary>
        /// Read through ReadTable with this instance, then cached weakly.
        /// </summary>
        protected Table Sysowners
        {
            get
            {
                if (m_sysowners == null || m_sysowners.IsAlive == false)
                {
                    Table tb = new Table((int)SystemTableID_2008.sysowners,
                        "sysowners", SysownersColumns);
                    TableReader.ReadTable(Reader, this, tb);
                    m_sysowners = new WeakReference(tb);
                    return tb;
                }
                // Recursion rebuilds the table if the target vanished after the alive check.
                return ((Table)m_sysowners.Target) ?? Sysowners;
            }
        }

        /// <summary>
        /// Maps an object id to its cached, fully read table. Each case goes through the lazy
        /// getter, so repeated calls reuse the table while it is alive.
        /// </summary>
        public override Table GetInternalTable(int objectId)
        {
            // Casting an int to an enum in C# never checks the value, so an unknown id simply
            // reaches the default branch.
            SystemTableID_2008 sysTableId = (SystemTableID_2008)objectId;
            switch (sysTableId)
            {
                case SystemTableID_2008.sysrscols:
                    return Sysrscols;

                case SystemTableID_2008.sysrowsets:
                    return Sysrowsets;

                case SystemTableID_2008.sysallocunits:
                    return Sysallocunits;

                case SystemTableID_2008.sysowners:
                    return Sysowners;

                case SystemTableID_2008.sysschobjs:
                    return Sysschobjs;

                case SystemTableID_2008.syscolpars:
                    return Syscolpars;

                case SystemTableID_2008.sysidxstats:
                    return Sysidxstats;

                case SystemTableID_2008.sysiscols:
                    return Sysiscols;

                case SystemTableID_2008.sysscalartypes:
                    return Sysscalartypes;

                case SystemTableID_2008.sysclsobjs:
                    return Sysclsobjs;

                case SystemTableID_2008.sysobjvalues:
                    return Sysobjvalues;

                case SystemTableID_2008.syssingleobjrefs:
                    return Syssingleobjrefs;

                // Ids not listed here, sysfiles1 among them, are passed to the base. The base
                // returns sysfiles1 or throws for anything else.
                default:
                    return base.GetInternalTable(objectId);
            }
        }

        /// <summary>
        /// Returns a new, empty Table with the right name and layout for each known id, without
        /// reading pages. A fresh Table is built on every call, but all of them share the static
        /// column arrays.
        /// </summary>
        public override Table GetInternalTableSchema(int objectId)
        {
            SystemTableID_2008 sysTableId = (SystemTableID_2008)objectId;
            switch (sysTableId)
            {

                case SystemTableID_2008.sysrscols:
                    return new Table(objectId, "sysrscols", SysrscolsColumns);
                case SystemTableID_2008.sysrowsets:
                    return new Table(objectId, "sysrowsets", SysrowsetsColumns);
                case SystemTableID_2008.sysallocunits:
                    return new Table(objectId, "sysallocunits", SysallocunitsColumns);
                case SystemTableID_2008.sysowners:
                    return new Table(objectId, "sysowners", SysownersColumns);
                case SystemTableID_2008.sysschobjs:
                    return new Table(objectId, "sysschobjs", SysschobjsColumns);
                case SystemTableID_2008.syscolpars:
                    return new Table(objectId, "syscolpars", SyscolparsColumns);
                case SystemTableID_2008.sysidxstats:
                    return new Table(objectId, "sysidxstats", SysidxstatsColumns);
                case SystemTableID_2008.sysiscols:
                    return new Table(objectId, "sysiscols", SysiscolsColumns);
                case SystemTableID_2008.sysscalartypes:
                    return new Table(objectId, "sysscalartypes", SysscalartypesColumns);
                case SystemTableID_2008.sysclsobjs:
                    return new Table(objectId, "sysclsobjs", SysclsobjsColumns);
                case SystemTableID_2008.sysobjvalues:
                    return new Table(objectId, "sysobjvalues", SysobjvaluesColumns);
                case SystemTableID_2008.syssingleobjrefs:
                    return new Table(objectId, "syssingleobjrefs", SyssingleobjrefsColumns);

                // Unknown ids go to the base, which handles sysfiles1 and returns null for the
                // rest.
                default:
                    return base.GetInternalTableSchema(objectId);
            }
        }
        /// <summary>
        /// Supplies the id that the base compares against in GetInternalTable,
        /// GetInternalTableSchema and Sysfiles1.
        /// </summary>
        public override int Sysfiles1ObjectId
        {
            get { return (int)SystemTableID_2008.sysfiles1; }
        }
        /// <summary>
        /// Returns the shared static sysfiles1 layout, so the base and this class decode rows the
        /// same way.
        /// </summary>
        internal override ColumnInfo[] Sysfiles1Columns
        {
            get { return Sysfiles1ColumnsStatic; }
        }
    }
}
