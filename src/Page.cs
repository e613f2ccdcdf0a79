/*
 * Maps the raw bytes of an 8192-byte database page onto typed structures. PAGE_ID, RECORD_ID,
 * SQL_LSN and PAGE_HEADER are sequential and packed with no padding, so their field order and
 * sizes (6, 8, 10 and 96 bytes) must match the disk layout that DataReader.ReadStruct copies from.
 * Page reads the header from offset 0 and restores torn-page bits in its buffer. GetRow then uses
 * the slot array at the page's end to find a record and bound its length.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Page types.
	/// </summary>
	public enum PageType : byte
	{
		DATA_PAGE = 1,
		INDEX_PAGE = 2,
		TEXT_MIX_PAGE = 3,
		TEXT_TREE_PAGE = 4,
		SORT_PAGE = 7,
		GAM_PAGE = 8,
		SGAM_PAGE = 9,
		IAM_PAGE = 10,
		PFS_PAGE = 11,
		BOOT_PAGE = 13,
		FILEHEADER_PAGE = 15,
		DIFF_MAP_PAGE = 16,
		ML_MAP_PAGE = 17,
	}

	/// <summary>
	/// Record types (bits 1-3 of the first status byte).
	/// </summary>
	public enum RecordType
	{
		PRIMARY_RECORD = 0,
		FORWARDED_RECORD = 1,
		FORWARDING_STUB = 2,
		INDEX_RECORD = 3,
		BLOB_FRAGMENT = 4,
		GHOST_INDEX_RECORD = 5,
		GHOST_DATA_RECORD = 6,
		GHOST_VERSION_RECORD = 7,
	}

	/// <summary>
	/// Page address: page number and file id, 6 bytes as stored on disk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PAGE_ID
	{
		/// <summary>
		/// Field order and widths are the on-disk layout: a 4-byte page number, then a 2-byte file
		/// id.
		/// </summary>
		private Int32 m_pageNo;
		private Int16 m_fileId;

		public PAGE_ID(Int32 pageNo, Int16 fileId)
		{
			m_pageNo = pageNo;
			m_fileId = fileId;
		}

		/// <summary>
		/// The cast drops bits above 16 in an unchecked context, so a file id of 65537 becomes 1.
		/// </summary>
		public PAGE_ID(Int32 pageNo, Int32 fileId) : this(pageNo, (Int16)fileId)
		{
		}

		public Int32 PageNo
		{
			get { return m_pageNo; }
			set { m_pageNo = value; }
		}

		public Int16 FileID
		{
			get { return m_fileId; }
			set { m_fileId = value; }
		}

		public bool IsEmpty
		{
			// Page 0 of file 0 counts as no page; RECORD_ID.IsEmpty relies on this and ignores the
			// slot.
			get { return m_pageNo == 0 && m_fileId == 0; }
		}

		public static bool operator ==(PAGE_ID a, PAGE_ID b)
		{
			return a.m_pageNo == b.m_pageNo && a.m_fileId == b.m_fileId;
		}

		public static bool operator !=(PAGE_ID a, PAGE_ID b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is PAGE_ID && this == (PAGE_ID)obj;
		}

		public override int GetHashCode()
		{
			// Without the shift, 1:100 would hash to 100 ^ 1 = 101, the same as 0:101; with the
			// shift it hashes to 0x01000064.
			return m_pageNo ^ (m_fileId << 24);
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", m_fileId, m_pageNo);
		}
	}

	/// <summary>
	/// Record address: page and slot, 8 bytes as stored on disk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct RECORD_ID
	{
		private PAGE_ID m_pageId;
		private Int16 m_slotId;

		public RECORD_ID(PAGE_ID pageId, Int16 slotId)
		{
			m_pageId = pageId;
			m_slotId = slotId;
		}

		public PAGE_ID PageID
		{
			get { return m_pageId; }
		}

		public Int16 SlotID
		{
			get { return m_slotId; }
		}

		public bool IsEmpty
		{
			get { return m_pageId.IsEmpty; }
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}", m_pageId, m_slotId);
		}
	}

	/// <summary>
	/// Log sequence number, 10 bytes as stored on disk.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SQL_LSN : IComparable
	{
		private Int32 m_fileNo;
		private Int32 m_blockNo;
		private Int16 m_slotNo;

		public SQL_LSN(Int32 fileNo, Int32 blockNo, Int16 slotNo)
		{
			m_fileNo = fileNo;
			m_blockNo = blockNo;
			m_slotNo = slotNo;
		}

		public Int32 FileNo { get { return m_fileNo; } }
		public Int32 BlockNo { get { return m_blockNo; } }
		public Int16 SlotNo { get { return m_slotNo; } }

		public int CompareTo(object obj)
		{
			// Unboxing throws for any argument that is not a SQL_LSN, null included.
			SQL_LSN other = (SQL_LSN)obj;
			if (m_fileNo != other.m_fileNo)
				return ((UInt32)m_fileNo).CompareTo((UInt32)other.m_fileNo);
			if (m_blockNo != other.m_blockNo)
				return ((UInt32)m_blockNo).CompareTo((UInt32)other.m_blockNo);
			return ((UInt16)m_slotNo).CompareTo((UInt16)other.m_slotNo);
		}

		public static bool operator <(SQL_LSN a, SQL_LSN b) { return a.CompareTo(b) < 0; }
		public static bool operator >(SQL_LSN a, SQL_LSN b) { return a.CompareTo(b) > 0; }
		public static bool operator ==(SQL_LSN a, SQL_LSN b) { return a.CompareTo(b) == 0; }
		public static bool operator !=(SQL_LSN a, SQL_LSN b) { return a.CompareTo(b) != 0; }

		public override bool Equals(object obj)
		{
			return obj is SQL_LSN && this == (SQL_LSN)obj;
		}

		public override int GetHashCode()
		{
			return m_fileNo ^ m_blockNo ^ m_slotNo;
		}

		public override string ToString()
		{
			return string.Format("{0}:{1}:{2}", m_fileNo, m_blockNo, m_slotNo);
		}
	}

	/// <summary>
	/// The 96-byte page header.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct PAGE_HEADER
	{
		public byte HeaderVersion;
		public PageType Type;
		public byte TypeFlagBits;
		public byte Level;
		public UInt16 FlagBits;
		public UInt16 IndexID;
		public PAGE_ID PrevPageID;
		public UInt16 MinLength;
		public PAGE_ID NextPageID;
		public UInt16 SlotCount;
		public Int32 ObjectID;
		public UInt16 FreeCount;
		public UInt16 FreeData;
		public PAGE_ID PageID;
		public UInt16 ReservedCount;
		public SQL_LSN Lsn;
		public UInt16 XactReserved;
		public Int32 XdesIdPart2;
		public Int16 XdesIdPart1;
		public UInt16 GhostRecordCount;
		public Int32 TornBits;
		/// <summary>
		/// SizeConst is needed for the array to marshal inline, and its 32 bytes bring the struct
		/// to 96, matching HeaderSize.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
		public byte[] Reserved;
	}

	/// <summary>
	/// A database page of 8192 bytes.
	/// </summary>
	public class Page
	{
		public const int Size = 8192;
		private const int HeaderSize = 96;
		private const UInt16 TornPageFlag = 0x100;

		private byte[] m_data;
		private PAGE_HEADER m_header;

		public Page(byte[] data)
		{
			m_data = data;
			// data must be a whole page, because the torn-page loop and GetRow index up to byte
			// 8191.
			m_header = (PAGE_HEADER)DataReader.ReadStruct(data, 0, typeof(PAGE_HEADER));

			// torn-page detection: the last 2 bits of each sector were replaced, the originals are kept in the header
			if ((m_header.FlagBits & TornPageFlag) != 0)
			{
				// Sectors 1 to 15 are restored: sector s puts bits 2s and 2s+1 of TornBits into
				// the low 2 bits of its last byte, so sector 3 puts bits 6-7 into byte 2047. The
				// array passed in is changed in place.
				for (int sector = 1; sector < Size / 512; sector++)
				{
					int offset = sector * 512 + 511;
					m_data[offset] = (byte)((m_data[offset] & 0xfc) | ((m_header.TornBits >> (2 * sector)) & 3));
				}
			}
		}

		public byte[] Data
		{
			get { return m_data; }
		}

		public PAGE_HEADER Header
		{
			get { return m_header; }
		}

		/// <summary>
		/// Returns the record of a slot, or null for an empty slot.
		/// </summary>
		public PageRow GetRow(int slot)
		{
			if (slot < 0 || slot >= m_header.SlotCount)
				return null;

			// Slot offsets grow backwards from the page end, with slot 0 at byte 8190 and slot 1
			// at 8188; an offset inside the header or past the page gives null.
			int offset = DataReader.ReadInt16(m_data, Size - 2 * (slot + 1));
			if (offset < HeaderSize || offset >= Size)
				return null;

			// a record ends where the next one begins, or at the free space
			int end = m_header.FreeData > offset ? m_header.FreeData : Size - 2 * m_header.SlotCount;
			for (int i = 0; i < m_header.SlotCount; i++)
			{
				int next = DataReader.ReadInt16(m_data, Size - 2 * (i + 1));
				if (next > offset && next < end)
					end = next;
			}

			return new PageRow(this, offset, end - offset);
		}

		/// <summary>
		/// Returns the page header as text.
		/// </summary>
		public string GetHeaderInfo()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("PageID: {0}, Type: {1}, Level: {2}, Flags: 0x{3:x4}\r\n", m_header.PageID, m_header.Type, m_header.Level, m_header.FlagBits);
			sb.AppendFormat("ObjectID: {0}, IndexID: {1}, Prev: {2}, Next: {3}\r\n", m_header.ObjectID, m_header.IndexID, m_header.PrevPageID, m_header.NextPageID);
			sb.AppendFormat("SlotCount: {0}, FreeData: {1}, LSN: {2}", m_header.SlotCount, m_header.FreeData, m_header.Lsn);
			return sb.ToString();
		}
	}
}
