using System;
using System.Data.SqlTypes;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// A row from a data page.
	/// </summary>
	public class PageRow
	{
		private Page		m_page;
		private byte[]		m_data;
		private int			m_offset;
		private int			m_length;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="page">The Page object that this PageRow object comes from.</param>
		/// <param name="offset">The offset in data where this row started.</param>
		/// <param name="length">The length of the row in data.</param>
		public PageRow(Page page, int offset, int length)
		{
			m_page = page;
			m_data = page.Data;
			m_offset = offset;
			m_length = length;
		}

		public PageRow(PageRow pageRow)
		{
			// Shares the same buffer reference, so both rows see the same bytes.
			m_page = pageRow.m_page;
			m_data = pageRow.m_data;
			m_offset = pageRow.m_offset;
			m_length = pageRow.m_length;
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="data">The raw data.</param>
		/// <param name="offset">The offset in the raw data where this row begins.</param>
		/// <param name="length">The length of the row.</param>
		public PageRow(byte[] data, int offset, int length)
		{
			m_page = null;
			m_data = data;
			m_offset = offset;
			m_length = length;
		}

		protected Page Page
		{
			get 
			{
				return this.m_page;
			}
		}

		/// <summary>
		/// Return the raw bytes from the file.
		/// </summary>
		public virtual byte[] Data
		{
			get 
			{
				return this.m_data;
			}
		}

		/// <summary>
		/// The offset in data where the row begins.
		/// </summary>
		public virtual int Offset
		{
			get 
			{
				return this.m_offset;
			}
		}

		/// <summary>
		/// The length of the row in data.
		/// </summary>
		public virtual int Length
		{
			get 
			{
				return this.m_length;
			}
		}

		public byte TagA
		{
			get 
			{
				return this.Data[this.Offset];
			}
		}

		public byte TagB
		{
			get 
			{
				return this.Data[this.Offset+1];
			}
		}

		public RecordType RowType
		{
			get
			{
				// Bits 1 to 3 of the first status byte hold the record type.
				return (RecordType)((this.Data[this.Offset]>>1) & 0x07);
			}
		}

		public bool HasNullInd
		{
			get
			{
				// Bit 4 of the first status byte.
				return ((this.Data[this.Offset]>>4) & 0x01) != 0;
			}
		}

		public bool HasVarBlock
		{
			get
			{
				// Bit 5 of the first status byte. When it is clear, no variable-length section is
				// present.
				return ((this.Data[this.Offset]>>5) & 0x01) != 0;
			}
		}

		public short NullOffset
		{
			get 
			{
				// Two bytes after the status bytes, relative to the row start. It points at the
				// stored column count, which the null bitmap follows.
				return (short)DataReader.ReadInt16(this.Data, Offset+2);
			}
		}

		/// <summary>
		/// Get the data for this row.
		/// </summary>
		/// <returns>The row data in a byte array.</returns>
		public virtual byte[] GetRecordData()
		{
			int length = this.Length;

			// A separate copy, so callers can change it without touching the page buffer.
			byte[] data = new byte[length];
			for ( int i = 0; i < length; i++ )
				data[i] = Data[Offset+i];

			return data;
		}

		public virtual bool IsDBNull(ColumnInfo column)
		{
			int nullOffset = this.NullOffset;
			ushort nullableCount = DataReader.ReadInt16(this.Data, this.Offset+nullOffset);

			if (column.Nullable)
			{
				// A nullable column whose Nullbit exceeds the column count stored in the row is
				// not covered by this row's bitmap, so it reads as null.
				if (column.Nullbit > nullableCount)
					return true;

				// determine if the value is NULL from the null bitmap
				int nullByte = nullOffset+2+(column.Nullbit-1)/8;
				// Nullbit is 1-based: Nullbit 10 gives byte nullOffset+2+1 and mask 1<<1 = 0x02.
				byte nullmask = (byte)(1<<((column.Nullbit-1)%8));
				if ((nullmask & Data[Offset+nullByte]) != 0)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Get the data for a column in this row.
		/// </summary>
		/// <param name="column">The ColumnInfo object for the column.</param>
		/// <returns>The value of the column.</returns>
		public virtual object GetColumnData(ColumnInfo column)
		{
			int nullOffset = this.NullOffset;
			ushort nullableCount = DataReader.ReadInt16(this.Data, this.Offset+nullOffset);

			if (column.Nullable)
			{
				if (column.Nullbit > nullableCount)
					return System.DBNull.Value;

				// determine if the value is NULL from the null bitmap
				int nullByte = nullOffset+2+(column.Nullbit-1)/8;
				byte nullmask = (byte)(1<<((column.Nullbit-1)%8));
                if ((nullmask & Data[Offset + nullByte]) != 0)
					return System.DBNull.Value;
			}

			if (column.Offset > 0) 
				// the column value is stored as a fixed offset
				return DataReader.ReadSqlValue(Data, Offset+column.Offset
											, column.Bitpos
											, column.LengthX, column.Xtype
											, column.Precision, column.Scale
											, column.CollationId);
			else if (column.Offset < 0 ) 
			{
				// the column value is stored in the variable portion of the record
				if ( !this.HasVarBlock )
					return DataReader.ReadSqlValue(new byte[0], 0, 0, 0
											, column.Xtype
											, column.Precision, column.Scale
											, column.CollationId);
				// The null bitmap takes one bit per stored column, rounded up to whole bytes: 9
				// columns give 2 bytes.
				int bitmapsize = (nullableCount+7)/8;
				int colOffsetArray = nullOffset+2+bitmapsize;
				int varcount = DataReader.ReadInt16(Data, Offset+colOffsetArray);
				int index = -column.Offset;
				
				// Index is 1-based into the offset array. When a row stores fewer variable entries
				// than the index, null is returned, not DBNull.
				if (index <= varcount)
				{
					int cursor = colOffsetArray;
					// The first variable value starts right after the offset array. Each two-byte
					// entry holds the end offset of one value, measured from the row start.
					int start = 0, stop=colOffsetArray+2+varcount*2;
					int blobPtrStart = stop;
					bool isBlob = false;
					for ( int i = 0; i < index; i++ ) 
					{
						cursor += 2;
						// Taken before start moves, so it matches the start of the current value.
						blobPtrStart = stop;

						start = stop;
						stop = DataReader.ReadInt16(Data, Offset+cursor);
						// The high bit of an entry flags an out-of-row or complex value, so it is
						// masked off before the entry is used as an offset.
						stop = stop&0x7fff;

						if ( i == index-1 )
						{
							isBlob = (DataReader.ReadInt16(Data, Offset+cursor)&0x8000) != 0;
						}
					}

					if ( isBlob )
					{
						return DataReader.ReadSqlBlob(Data, Offset+blobPtrStart
												, stop-blobPtrStart
												, column.Xtype, column.CollationId);
					}
					else
					{
						return DataReader.ReadSqlValue(Data, Offset+start, 0, stop-start
													, column.Xtype
													, column.Precision, column.Scale
													, column.CollationId);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Get the offset and length of a column in this row.
		/// </summary>
		/// <param name="column">The ColumnInfo object for the column.</param>
		/// <param name="offset">Ouput the byte offset of the column.</param>
		/// <param name="length">Output the byte length of the column.</param>
		/// <returns>The value of the column.</returns>
		public virtual bool GetColumnArea(ColumnInfo column, out int offset, out int length)
		{
			// Both outputs stay zero whenever false is returned.
			offset = 0;
			length = 0;
			int nullOffset = this.NullOffset;
			ushort nullableCount = DataReader.ReadInt16(this.Data, this.Offset+nullOffset);

			if (column.Nullable)
			{
				if (column.Nullbit > nullableCount)
					return false;	//null

				// determine if the value is NULL from the null bitmap
				int nullByte = nullOffset+2+(column.Nullbit-1)/8;
				byte nullmask = (byte)(1<<((column.Nullbit-1)%8));
				if ((nullmask & Data[Offset+nullByte]) != 0)
					return false;	//null
			}

			if (column.Offset > 0) 
			{
				// the column value is stored as a fixed offset
				
				offset = Offset+column.Offset;
				length = column.LengthX;
				return true;
			}
			else if (column.Offset < 0 ) 
			{
				// the column value is stored in the variable portion of the record
				if ( !this.HasVarBlock )
					return false;	//null
				int bitmapsize = (nullableCount+7)/8;
				int colOffsetArray = nullOffset+2+bitmapsize;
				int varcount = DataReader.ReadInt16(Data, Offset+colOffsetArray);
				int index = -column.Offset;
				
				if (index <= varcount)
				{
					int cursor = colOffsetArray;
					int start = 0, stop=colOffsetArray+2+varcount*2;
					for ( int i = 0; i < index; i++ ) 
					{
						cursor += 2;
						
						start = stop;
						stop = DataReader.ReadInt16(Data, Offset+cursor);
						stop = stop&0x7fff;

						if ( i == index-1 )
						{
							// isBlob
							DataReader.ReadInt16(Data, Offset+cursor);
						}
					}

					offset = Offset+start;
					length = stop-start;
					return true;
				}
			}
			return false;	//null
		}
	}
}
