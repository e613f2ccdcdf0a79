using System;
using System.Runtime.InteropServices;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Reads a page of a backup stream at an offset.
	/// </summary>
	internal delegate Page ReadPageDelegate(Int16 streamId, Int64 streamOffset);

	/// <summary>
	/// Asks for the password of an encrypted backup.
	/// </summary>
	public delegate void PasswordQueryEventHandler(object sender, PasswordQueryEventArgs e);

	/// <summary>
	/// The backup file and media whose password is asked for.
	/// </summary>
	public class PasswordQueryEventArgs : EventArgs
	{
		private string m_fileName;
		private int m_mediaNo;

		public PasswordQueryEventArgs(string fileName, int mediaNo)
		{
			m_fileName = fileName;
			m_mediaNo = mediaNo;
			Password = string.Empty;
		}

		public string FileName { get { return m_fileName; } }
		public int MediaNo { get { return m_mediaNo; } }
		public string Password { get; set; }
		public bool Cancel { get; set; }
	}

	/// <summary>
	/// A data file of the database in the backup.
	/// </summary>
	public class FileInfo
	{
		public int Id { get; set; }
		public string LogicalName { get; set; }
		public string PhysicalName { get; set; }

		public void Copy(FileInfo source)
		{
			Id = source.Id;
			LogicalName = source.LogicalName;
			PhysicalName = source.PhysicalName;
		}
	}

	/// <summary>
	/// Block sizes of the media being read.
	/// </summary>
	internal static class MediaInfo
	{
		public static long SFMB_Size;
		public static long Format_Size;
	}

	/// <summary>
	/// Backup types (backupset.type).
	/// </summary>
	public enum SQL_BACKUP_TYPE : byte
	{
		DATABASE = 2,
		LOG = 3,
		FILE = 4,
		DIFFERENTIAL = 10,
		FILE_DIFFERENTIAL = 12,
	}

	/// <summary>
	/// Server version.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_VERSION
	{
		public byte Major;
		public byte Minor;
		public UInt16 Build;
	}

	/// <summary>
	/// A GUID as stored on disk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GUID
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Data;

		public Guid Value
		{
			get { return Data == null ? Guid.Empty : new Guid(Data); }
		}

		public static bool operator ==(GUID a, GUID b) { return a.Value == b.Value; }
		public static bool operator !=(GUID a, GUID b) { return a.Value != b.Value; }
		public override bool Equals(object obj) { return obj is GUID && this == (GUID)obj; }
		public override int GetHashCode() { return Value.GetHashCode(); }
	}

	/// <summary>
	/// MTF address of a variable part of a block: size and offset from the block's start.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_TAPE_ADDRESS
	{
		public UInt16 Size;
		public UInt16 Offset;
	}

	/// <summary>
	/// MTF common block header, after the 4-byte block type.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_DB_HDR
	{
		public UInt32 Attributes;
		public UInt16 OffsetToFirstEvent;
		public byte OSID;
		public byte OSVersion;
		public UInt64 DisplayableSize;
		public UInt64 FormatLogicalAddress;
		public UInt16 ReservedForMBC;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
		public byte[] Reserved1;
		public UInt32 ControlBlockID;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] Reserved2;
		public MTF_TAPE_ADDRESS OSSpecificData;
		public byte StringType;
		public byte Reserved3;
		public UInt16 HeaderChecksum;
	}

	/// <summary>
	/// MTF tape header block (TAPE).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_TAPE_DBLK
	{
		public MTF_DB_HDR Header;
		public UInt32 MediaFamilyID;
		public UInt32 Attributes;
		public UInt16 MediaSequenceNumber;
		public UInt16 PasswordEncryptionAlgorithm;
		public UInt16 SoftFilemarkBlockSize;
		public UInt16 MediaBasedCatalogType;
		public MTF_TAPE_ADDRESS MediaName;
		public MTF_TAPE_ADDRESS MediaDescription;
		public MTF_TAPE_ADDRESS MediaPassword;
		public MTF_TAPE_ADDRESS SoftwareName;
		public UInt16 FormatLogicalBlockSize;
		public UInt16 SoftwareVendorID;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public byte[] MediaDate;
		public byte MTFMajorVersion;
	}

	/// <summary>
	/// MTF stream header, after the 4-byte stream id.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_STREAM_HDR
	{
		public UInt16 SystemAttributes;
		public UInt16 MediaFormatAttributes;
		public UInt64 Length;
		public UInt16 DataEncryptionAlgorithm;
		public UInt16 DataCompressionAlgorithm;
		public UInt16 Checksum;
	}

	/// <summary>
	/// SQL Server configuration block (MSCI).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_MSCI_DBLK
	{
		public MTF_DB_HDR Header;
	}

	/// <summary>
	/// SQL Server data block (MSDA).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_MSDA_DBLK
	{
		public MTF_DB_HDR Header;
	}

	/// <summary>
	/// Header of a record of the MQCI stream.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_HEADER
	{
		public Int32 Type;
		public UInt32 Size;
	}

	/// <summary>
	/// A date as stored in the SCIN record.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_DATETIME
	{
		public Int32 Days;
		public Int32 Ticks;

		public DateTime Value
		{
			get { return new System.Data.SqlTypes.SqlDateTime(Days, Ticks).Value; }
		}
	}

	/// <summary>
	/// The SCIN record: the backup set's configuration.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_CONFIG_INFO
	{
		public SQL_BACKUP_TYPE BackupType;
		public SQL_DATETIME BackupStartDate;
		public SQL_LSN CheckpointLsn;
		public Int32 CompatibilityLevel;
		public SQL_LSN DatabaseBackupLsn;
		public SQL_DATETIME DatabaseCreationDate;
		public Int32 DatabaseID;
		public MTF_TAPE_ADDRESS DatabaseName;
		public Int32 DatabaseVersion;
		public SQL_LSN FirstLsn;
		public SQL_LSN LastLsn;
		public MTF_TAPE_ADDRESS ServerName;
		public SQL_VERSION ServerVersion;
		public GUID LastFullDatabaseBackup;
		public GUID DatabaseFamilyID;
	}

	/// <summary>
	/// The SFIN record: a file of the database.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_FILE_INFO
	{
		public UInt32 FileType;
		public UInt32 FileNumber;
		public MTF_TAPE_ADDRESS LogicalName;
		public MTF_TAPE_ADDRESS PhysicalName;
	}
}
