/*
 * Maps the first record of the boot page onto a fixed-layout struct and exposes its name, version,
 * collation and first sysindexes page through DatabaseInfo; the reserved arrays only skip the
 * bytes between these fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// The first record of the boot page (DBINFO).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
	public struct DBINFO
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		private byte[] m_reserved1;
		public Int16 Version;
		public Int16 CreateVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 44)]
		private byte[] m_reserved2;
		/// <summary>
		/// Under the Unicode CharSet, the name takes 128 UTF-16 characters, or 256 bytes.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
		public string Name;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 84)]
		private byte[] m_reserved3;
		public Int32 Collation;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
		private byte[] m_reserved4;
		public PAGE_ID FirstSysIndexes;
	}

	/// <summary>
	/// Information of a database read from its boot page.
	/// </summary>
	public class DatabaseInfo
	{
		private DBINFO m_info;

		public DatabaseInfo(DBINFO info)
		{
			m_info = info;
		}

		public static PAGE_ID BootPage
		{
			get { return new PAGE_ID(9, 1); }
		}

		public string DatabaseName
		{
			// Padding is trimmed from the fixed-width name; U+2020 is what two 0x20 bytes become
			// when read as one UTF-16 unit.
			get { return (m_info.Name ?? string.Empty).TrimEnd('\u2020', ' ', '\0'); }
		}

		public int DbVersion
		{
			get { return m_info.Version; }
		}

		public PAGE_ID FirstSysIndexes
		{
			get { return m_info.FirstSysIndexes; }
		}

		public int CollationID
		{
			get { return m_info.Collation; }
		}

		public int DatabaseId { get; set; }
	}
}
