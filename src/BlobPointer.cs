/*
 * Wraps the raw bytes of an in-row large-value column and follows them to the stored value. The
 * first two bytes of the link select the layout: root entries every 12 bytes (BlobRoot, MaxRoot)
 * or a single record id at offset 8 (TextPointer). Read and ReadSize work out the length first;
 * Read then allocates a buffer of exactly that size and writes into it through the same walk that
 * Write uses. ReadByType turns the bytes into a string or XML text based on the pointer type,
 * using the collation only for Text.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SqlTypes;

namespace Quest.DatabaseReader.SqlServer.PL
{
	public class BlobPointer
	{
		/// <summary>
		/// Chooses how ReadByType turns the bytes into a value and which label ToString gives.
		/// </summary>
		private BlobPointerType m_type;
		/// <summary>
		/// Raw link bytes copied from the row; every property and reader below parses them again on
		/// each call.
		/// </summary>
		private byte[] m_link;
		/// <summary>
		/// Only consulted for Text pointers; zero skips the code-page lookup and ASCII is used.
		/// </summary>
		private int m_collationId;


		public BlobPointer(BlobPointerType type, int collationId, byte[] link)
		{
			m_type = type;
			m_collationId = collationId;
			m_link = link;
		}


		public BlobPointerType Type
		{
			get { return m_type; }
		}


		/// <summary>
		/// Links shorter than two bytes report Empty, so every switch on this value falls to its
		/// default branch.
		/// </summary>
		private DBComplexColumnType ComplexColumnType
		{
			get
			{
				if (m_link.Length >= 2)
					return (DBComplexColumnType)DataReader.ReadInt16(m_link, 0);
				else
					return DBComplexColumnType.Empty;
			}
		}


		/// <summary>
		/// TextPointer reads a 4-byte and a 2-byte value at offset 8 (needs 14 bytes); BackPointer
		/// reads the same pair at offset 2 (needs 8). A link that is too short, or any other kind,
		/// gives PAGE_ID(0, 0).
		/// </summary>
		private PAGE_ID PageID
		{
			get
			{
				switch (ComplexColumnType)
				{
					case DBComplexColumnType.TextPointer:
						if (m_link.Length >= 14) return new PAGE_ID((Int32)DataReader.ReadInt32(m_link, 8), (Int16)DataReader.ReadInt16(m_link, 12));
						else return new PAGE_ID(0, 0);

					case DBComplexColumnType.BackPointer:
						if (m_link.Length >= 8) return new PAGE_ID((Int32)DataReader.ReadInt32(m_link, 2), (Int16)DataReader.ReadInt16(m_link, 6));
						else return new PAGE_ID(0, 0);

					default:
						return new PAGE_ID(0, 0);
				}
			}
		}


		/// <summary>
		/// The slot follows the page id directly: offset 14 for TextPointer, offset 8 for
		/// BackPointer, or 0 when the link is too short.
		/// </summary>
		private int SlotID
		{
			get
			{
				switch (ComplexColumnType)
				{
					case DBComplexColumnType.TextPointer:
						if (m_link.Length >= 16) return DataReader.ReadInt16(m_link, 14);
						else return 0;

					case DBComplexColumnType.BackPointer:
						if (m_link.Length >= 10) return DataReader.ReadInt16(m_link, 8);
						else return 0;

					default:
						return 0;
				}
			}
		}


		/// <summary>
		/// Any type other than Text, NText or Xml, including Image, gives "&lt;Image&gt;".
		/// </summary>
		public override string ToString()
		{
			switch (m_type)
			{
				case BlobPointerType.Text: return "<Text>";
				case BlobPointerType.NText: return "<NText>";
				case BlobPointerType.Xml: return "<Xml>";
				default: return "<Image>";
			}
		}


		/// <summary>
		/// Diagnostic text only; BlobRoot and MaxRoot print the same label, and any other kind
		/// gives an empty string.
		/// </summary>
		public string PointerInfo
		{
			get
			{
				DBComplexColumnType type = ComplexColumnType;

				switch (type)
				{
					case DBComplexColumnType.TextPointer:
						return "<Text Pointer: PageID=" + PageID + ", SlotID=" + SlotID + ">";

					case DBComplexColumnType.BackPointer:
						return "<Back Pointer: PageID=" + PageID + ", SlotID=" + SlotID + ">";

					case DBComplexColumnType.BlobRoot:
						return "<Blob Root>";

					case DBComplexColumnType.MaxRoot:
						return "<Blob Root>";


					default:
						return string.Empty;
				}
			}
		}

		//
		// Returns the value of the blob pointer
		//
		public byte[] Read(IRowReader reader)
		{
			DBComplexColumnType type = ComplexColumnType;
			switch (type)
			{
				case DBComplexColumnType.BlobRoot:
				case DBComplexColumnType.MaxRoot:
				{
					long length = readBlobRootSize(reader);
					if (length < 0)
						return null;

					if (length == 0)
						return new byte[0];

					// The size must match what the node rows write, because a MemoryStream over a
					// fixed array cannot grow past its length.
					byte[] buffer = new byte[length];
					MemoryStream stream = new MemoryStream(buffer);
					if (!writeBlobRoot(reader, stream))
						return null;

					return buffer;
				}

				case DBComplexColumnType.TextPointer:
				{
					long length = readTextPointerSize(reader);
					if (length < 0)
						return null;

					if (length == 0)
						return new byte[0];

					byte[] buffer = new byte[length];
					MemoryStream stream = new MemoryStream(buffer);
					if (!writeTextPointer(reader, stream))
						return null;

					return buffer;
				}

				default:
					return null;
			}
		}

		/// <summary>
		/// Returns -1 for kinds that cannot be read or when a referenced row is missing, and 0 for
		/// an empty text pointer.
		/// </summary>
		public long ReadSize(IRowReader reader)
		{
			DBComplexColumnType type = ComplexColumnType;
			switch (type)
			{
				case DBComplexColumnType.BlobRoot:
				case DBComplexColumnType.MaxRoot:
					{
						return readBlobRootSize(reader);
                    }

				case DBComplexColumnType.TextPointer:
					{
						return readTextPointerSize(reader);
					}

				default:
					return -1;
			}
		}
		
		//
		// Writes the binary contents of the blob pointer into the output stream
		//
		public bool Write(IRowReader reader, Stream stream)
		{
			DBComplexColumnType type = ComplexColumnType;
			switch (type)
			{
				case DBComplexColumnType.BlobRoot:
				case DBComplexColumnType.MaxRoot:
				{
					return writeBlobRoot(reader, stream);
				}

				case DBComplexColumnType.TextPointer:
				{
					return writeTextPointer(reader, stream);
				}

				default:
					return false;
			}
		}

		//
		// Returns the contents of the blob pointer according to its type
		//
		public object ReadByType(IRowReader reader)
		{
			// Null means the kind cannot be read or a row is missing; it is passed on as null
			// rather than decoded.
			byte[] buffer = Read(reader);
			if (buffer == null)
				return null;

			switch (m_type)
			{
				case BlobPointerType.NText:
					return Encoding.Unicode.GetString(buffer);

				case BlobPointerType.Text:
					Encoding encoding;
					Int32 codePage = 0;

					if (m_collationId != 0)
					{
						codePage = Collations.CodePageFromID(m_collationId);
					}

					if (codePage == 0)
					{
						encoding = Encoding.ASCII;
					}
					else
					{
						try
						{
							encoding = Encoding.GetEncoding(codePage);
						}
						catch (Exception)
						{
							encoding = Encoding.ASCII;
						}
					}

					return encoding.GetString(buffer);

				case BlobPointerType.Xml:
					return DataReader.ReadXmlValue(buffer, 0, buffer.Length);

				default:
					return buffer;
			}
		}


		/// <summary>
		/// Entries start at offset 12 and repeat every 12 bytes, each beginning with a 4-byte
		/// value; the loop keeps overwriting, so the last entry's value is returned. For a 36-byte
		/// link, entries sit at 12 and 24, and the value at 24 is the result; a link of 12 bytes or
		/// fewer gives 0.
		/// </summary>
		private long readBlobRootSize(IRowReader reader)
		{
			Int64 length = 0;
			for (int i = 12; i < m_link.Length; i += 12)
				length = DataReader.ReadInt32(m_link, i);

			return length;
		}


		/// <summary>
		/// Each entry's record id starts 4 bytes into the entry; entries are written in link order
		/// and empty ids are skipped. The first missing row stops the walk, but bytes already
		/// written stay in the stream.
		/// </summary>
		private bool writeBlobRoot(IRowReader reader, Stream stream)
		{
			for (int i = 12; i < m_link.Length; i += 12)
			{
				RECORD_ID reference = (RECORD_ID)DataReader.ReadStruct(m_link, i + 4, typeof(RECORD_ID));
				if (!reference.IsEmpty)
				{
					PageRow pageRow = reader.GetRow(reference);
					if (pageRow == null)
						return false;

					BlobNodeRow blobNode = new BlobNodeRow(pageRow);
					if (!blobNode.Write(reader, stream))
						return false;
				}
			}

			return true;
		}


		/// <summary>
		/// An empty record id means no data (0); a record id whose row cannot be fetched gives -1
		/// so callers can tell the two apart.
		/// </summary>
		private long readTextPointerSize(IRowReader reader)
		{
			RECORD_ID record = (RECORD_ID)DataReader.ReadStruct(m_link, 8, typeof(RECORD_ID));
			if (!record.IsEmpty)
			{
				PageRow blobRow = reader.GetRow(record);
				if (blobRow == null)
					return -1;

				BlobNodeRow blobNode = new BlobNodeRow(blobRow);
				return blobNode.DataSize;
			}

			return 0;
		}

		/// <summary>
		/// Shares readTextPointerSize's layout (record id at offset 8); an empty id writes nothing
		/// and still counts as success.
		/// </summary>
		private bool writeTextPointer(IRowReader reader, Stream stream)
		{
			RECORD_ID record = (RECORD_ID)DataReader.ReadStruct(m_link, 8, typeof(RECORD_ID));
			if (!record.IsEmpty)
			{
				PageRow blobRow = reader.GetRow(record);
				if (blobRow == null)
					return false;

				BlobNodeRow blobNode = new BlobNodeRow(blobRow);
				if (!blobNode.Write(reader, stream))
					return false;
			}

			return true;
		}


	}
}
