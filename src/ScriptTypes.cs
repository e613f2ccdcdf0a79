using System;
using System.Runtime.InteropServices;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Index status bits (sysidxstats.status). IND_CLUST and IND_CREATE_STATS are not
    /// stored there: IndexInfo sets them from the index id and from IND_INDEX.
    /// </summary>
    [Flags]
    public enum IndexStatus
    {
        IND_INDEX = 0x1,
        IND_DPKEYS = 0x4,
        IND_UNIQUE = 0x8,
        IND_PADINDEX = 0x10,
        IND_PRIMARY = 0x20,
        IND_UNIQUE_CO = 0x40,
        IND_HYPOTHETICAL = 0x100,
        IND_ROWLOCK = 0x200,
        IND_PAGELOCK = 0x400,
        IND_STAT_AUTO_CRT = 0x2000,
        IND_CREATE_STATS = 0x10000,
        IND_STAT_NORECOMP = 0x1000000,
        IND_CLUST = 0x10000000,
    }

    /// <summary>
    /// Index types (sysidxstats.type).
    /// </summary>
    public enum IndexType
    {
        HEAP = 0,
        CLUSTERED = 1,
        NONCLUSTERED = 2,
        XML = 3,
    }

    /// <summary>
    /// XML index types.
    /// </summary>
    public enum XmlIndexType
    {
        NONE = 0,
        PRIMARY = 1,
        PATH = 2,
        VALUE = 3,
        PROPERTY = 4,
    }

    /// <summary>
    /// Key column status bits.
    /// </summary>
    [Flags]
    public enum KeyStatus
    {
        DESC_KEY = 0x4,
        INCLUDED = 0x10,
    }

    /// <summary>
    /// An entry of sysindexes.keys (SQL Server 2000): 32 bytes per key column. KeyStatus is 0 for
    /// a key column, 1 for a column of the row locator that a nonclustered index adds, 3 for such a
    /// column that is a key column too.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct KEYINFO
    {
        /// <summary>
        /// Only the fields at offsets 16, 18, 20 and 30 are mapped. Size = 32 keeps consecutive
        /// entries 32 bytes apart when sysindexes.keys is read as an array, so the unmapped bytes
        /// must stay part of the struct.
        /// </summary>
        [FieldOffset(16)]
        public Int16 Colid;
        [FieldOffset(18)]
        public Int16 Offset;
        [FieldOffset(20)]
        public byte BitPos;
        /// <summary>
        /// Of the values listed above, the 1 bit is set on every row-locator column. A value of 3
        /// adds 2 to that to mark a locator column that is also a key column.
        /// </summary>
        [FieldOffset(30)]
        public Int16 KeyStatus;
    }

    /// <summary>
    /// Classes of syssingleobjrefs rows.
    /// </summary>
    public enum ClassType
    {
        FK = 27,
        FK_MULTI = 28,
        RK_MULTI = 29,
    }

    /// <summary>
    /// Object ids of the 2005/2008 system tables under their 2000 names.
    /// </summary>
    public static class SystemTableId
    {
        /// <summary>
        /// Each 2000 name resolves to the id of the 2005 table that holds the same data. Code
        /// written against the 2000 names therefore reads the newer catalog.
        /// </summary>
        public const int syscomments = (int)SystemTableID_2005.sysobjvalues;
        public const int sysobjects = (int)SystemTableID_2005.sysschobjs;
        public const int syscolumns = (int)SystemTableID_2005.syscolpars;
        public const int sysschemas = (int)SystemTableID_2005.sysclsobjs;
        public const int systypes = (int)SystemTableID_2005.sysscalartypes;
        public const int syscompdeps = (int)SystemTableID_2005.syssingleobjrefs;
        public const int sysidxstatcols = (int)SystemTableID_2005.sysiscols;
        public const int sysidxstats = (int)SystemTableID_2005.sysidxstats;
    }

    /// <summary>
    /// Object ids of the SQL Server 2000 system tables.
    /// </summary>
    public static class SystemObjectIndex
    {
        /// <summary>
        /// Object, Index2000, Column and Users follow InternalTables. UserType, Comment2000 and
        /// References are fixed literals and do not change with it.
        /// </summary>
        public const int Object = SystemTables.InternalTables.SysObjects;
        public const int Index2000 = SystemTables.InternalTables.SysIndexes;
        public const int Column = SystemTables.InternalTables.SysColumns;
        public const int UserType = 4;
        public const int Comment2000 = 6;
        public const int Users = SystemTables.InternalTables.SysUsers;
        public const int References = 14;
    }
}
