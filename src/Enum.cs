using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Defines CLR types.
	/// </summary>
	public enum ColumnCLRType
	{
		/// <summary>
		/// Hierarchy id.
		/// </summary>
		HierarchyId = 128,

		/// <summary>
		/// Geometry type.
		/// </summary>
		Geometry = 129,

		/// <summary>
		/// Geography type.
		/// </summary>
		Geography = 130,
	}

    /// <summary>
    /// Uses the default int underlying type. Image is 0, so a field of this type that was never
    /// assigned reads as Image.
    /// </summary>
    public enum BlobPointerType
    {
        Image = 0,
        Text = 1,
        NText = 2,
        Xml = 3
    }

    /// <summary>
    /// Stores backup types.
    /// </summary>
    public enum BackupType
    {
        /// <summary>
        /// Unknown type of backup.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Native SQL Server uncompressed backup.
        /// </summary>
        Native = 1,

        /// <summary>
        /// LiteSpeed backup.
        /// </summary>
        LiteSpeed = 2,

        /// <summary>
        /// Native SQL Server 2005 compressed backup.
        /// </summary>
        NativeCompressed = 3,
    }

	/// <summary>
	/// Columns properties.
	/// </summary>
	[Flags]
	public enum ColumnStatus
	{
		/// <summary>
		/// <c>NOT NULL</c> column.
		/// </summary>
		CPM_NOTNULL = 0x0001, 

		/// <summary>
		/// Leading/Trailing blanks not trimmed on insert.
		/// </summary>
		CPM_NOTRIM = 0x0002, 

		/// <summary>
		/// An <c>IDENTITY</c> column.
		/// </summary>
		CPM_IDENTCOL = 0x0004, 

		/// <summary>
		/// <c>ROWGUID</c> column.
		/// </summary>
		CPM_ROWGUIDCOL = 0x0008, 

		/// <summary>
		/// A computed column.
		/// </summary>
		CPM_COMPUTED = 0x0010, 

		/// <summary>
		///  Column is <c>FILESTREAM</c>. 
		/// </summary>
		/// <remarks>First defined in SQL Server 2008.</remarks>
		CPM_FILESTREAM = 0x0020, 

		/// <summary>
		/// Computed column is stored.
		/// </summary>
		CPM_PERSISTEDCC = 0x0040, 

		/// <summary>
		/// Interpret the data according to the database's collation.
		/// </summary>
		CPM_USESDBCOLL = 0x0080, 

		/// <summary>
		/// Unknown.
		/// </summary>
		CPM_ID_REPL = 0x10000, 

		/// <summary>
		/// Unknown.
		/// </summary>
		CPM_REPLICAT = 0x20000, 
		
		/// <summary>
		/// Unknown.
		/// </summary>
		CPM_NONSQSSUB = 0x40000, 

		/// <summary>
		/// Unknown.
		/// </summary>
		CPM_MERGEREPL = 0x80000, 

		/// <summary>
		/// Column is <c>TIMESTAMP</c> type.
		/// </summary>
		CPM_REPLDTS = 0x100000,

		/// <summary>
		/// The column has an associated XML schema collection to validate the XML data.
		/// </summary>
		/// <remarks>First defined in SQL Server 2005.</remarks>
		CPM_XML_DOC = 0x0800, 
	}
}
