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

		/// <summary>
		/// Password starts as an empty, non-null string, so a handler that leaves it alone never
		/// hands back null.
		/// </summary>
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

		/// <summary>
		/// Copies all three properties. A null source throws NullReferenceException before any of
		/// them is assigned.
		/// </summary>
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
		/// <summary>
		/// These are static, so one value is shared by the whole process rather than kept per
		/// backup file.
		/// </summary>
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
	/// Server version as stored in the SCIN record: build, minor, major.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_VERSION
	{
		public UInt16 Build;
		public byte Minor;
		public byte Major;
	}

	/// <summary>
	/// A GUID as stored on disk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct GUID
	{
		/// <summary>
		/// Marshalling fills exactly 16 bytes here, which is the length new Guid(byte[]) requires.
		/// Any other length makes it throw.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Data;

		public Guid Value
		{
			// A default GUID has no array, yet it reads as Guid.Empty instead of throwing.
			get { return Data == null ? Guid.Empty : new Guid(Data); }
		}

		/// <summary>
		/// Equality goes by the 16 bytes, not by array reference, so two copies holding separate
		/// arrays still compare equal. GetHashCode uses the same Value to stay consistent with
		/// this.
		/// </summary>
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
		/// <summary>
		/// Pack = 1 keeps this at 4 bytes, and the layouts that embed it rely on that size.
		/// </summary>
		public UInt16 Size;
		public UInt16 Offset;
	}

	/// <summary>
	/// MTF common block header, after the 4-byte block type.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_DB_HDR
	{
		/// <summary>
		/// With Pack = 1 these fields take 48 bytes. A block read with its 4-byte type in front
		/// therefore puts the first block-specific field at byte 52.
		/// </summary>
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
		/// <summary>
		/// This is 18 bytes with Pack = 1. With the 4-byte id in front, a stream header spans 22
		/// bytes.
		/// </summary>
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
		/// <summary>
		/// This is 8 bytes. The offsets in the SQL_CONFIG_INFO and SQL_FILE_INFO summaries count
		/// these bytes too.
		/// </summary>
		public Int32 Type;
		public UInt32 Size;
	}

	/// <summary>
	/// MTF date: 5 bytes, most significant first: year 14 bits, month 4, day 5, hour 5, minute 6, second 6.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct MTF_DATE_TIME
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
		public byte[] Data;

		public DateTime Value
		{
			get
			{
				// The 5 bytes are folded big-endian into 40 bits. The year is the top 14 bits, so
				// value >> 26 needs no mask. Data must hold 5 bytes, and a null array throws here.
				long value = 0;
				for (int i = 0; i < 5; i++)
					value = (value << 8) | Data[i];
				// All-zero bytes mean no date and map to DateTime.MinValue. Any other value with
				// month or day 0 makes the DateTime constructor throw.
				if (value == 0)
					return DateTime.MinValue;
				return new DateTime((int)(value >> 26), (int)(value >> 22) & 0xF, (int)(value >> 17) & 0x1F,
					(int)(value >> 12) & 0x1F, (int)(value >> 6) & 0x3F, (int)value & 0x3F);
			}
		}
	}

	/// <summary>
	/// The SCIN record after its SQL_HEADER: the backup set's configuration.
	/// String addresses are offsets from the record's start (its SQL_HEADER). From that start: backup type 0x09,
	/// server version 0x18, LSNs 0x20, dates 0x48, compatibility level 0x5B, database id 0x5C, database version 0x5E,
	/// names 0x68, last full backup 0xC8, family 0xE0 (the same in 2008 R2, 2012 and 2016 backups).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_CONFIG_INFO
	{
		/// <summary>
		/// The Reserved arrays only pad the fields onto the offsets in the summary; for example, 8
		/// header bytes + 1 + 14 puts ServerVersion at 0x18. Resizing any field shifts every later
		/// one.
		/// </summary>
		public byte Reserved1;
		public SQL_BACKUP_TYPE BackupType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
		public byte[] Reserved2;
		public SQL_VERSION ServerVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] Reserved3;
		/// <summary>
		/// The four LSNs together must span 0x28 bytes for the dates to land at 0x48.
		/// </summary>
		public SQL_LSN FirstLsn;
		public SQL_LSN LastLsn;
		public SQL_LSN CheckpointLsn;
		public SQL_LSN DatabaseBackupLsn;
		public MTF_DATE_TIME DatabaseCreationDate;
		public MTF_DATE_TIME BackupStartDate;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
		public byte[] Reserved4;
		public byte CompatibilityLevel;
		public Int16 DatabaseID;
		public Int16 DatabaseVersion;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] Reserved5;
		public MTF_TAPE_ADDRESS DatabaseName;
		public MTF_TAPE_ADDRESS ServerName;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 88)]
		public byte[] Reserved6;
		public GUID LastFullDatabaseBackup;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
		public byte[] Reserved7;
		public GUID DatabaseFamilyID;
	}

	/// <summary>
	/// The SFIN record after its SQL_HEADER: a file of the database.
	/// String addresses are offsets from the record's start (its SQL_HEADER). From that start: file number 0x14,
	/// file type 0x1C (1 data, 2 log), logical and physical names 0x30.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_FILE_INFO
	{
		/// <summary>
		/// 8 header bytes + 12 puts FileNumber at 0x14, and 4 more reserved bytes after it put
		/// FileType at 0x1C.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
		public byte[] Reserved1;
		public UInt32 FileNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
		public byte[] Reserved2;
		public UInt32 FileType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public byte[] Reserved3;
		public MTF_TAPE_ADDRESS LogicalName;
		public MTF_TAPE_ADDRESS PhysicalName;
	}
}
