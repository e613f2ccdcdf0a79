/*
 * Static helpers that decode page bytes into CLR values. Integers are read little-endian by
 * shifting bytes, and fixed structs are read or written by pinning the array and marshalling. Most
 * SQL date, time and scaled types are rebuilt from these integer reads. ReadSqlValue dispatches on
 * the column type to the matching decoder, and ReadSqlBlob wraps large-value columns in a
 * BlobPointer instead of decoding them.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SqlTypes;

using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace Quest.DatabaseReader.SqlServer.PL
{
	public class DataReader
	{
		/// <summary>
		/// Rounds up to the next multiple of 4: 5 becomes 8, and 8 stays 8.
		/// </summary>
		public static int ShiftToWord(int offset)
		{
			return (((offset + 3) / 4) * 4);
		}

		public static long ShiftToWord(long offset)
		{
			return (((offset + 3) / 4) * 4);
		}

		/// <summary>
		/// Same rounding for any positive size: size 8 with offset 9 gives 16.
		/// </summary>
		public static long ShiftToSize(int size, long offset)
		{
			return (((offset + (size - 1)) / size) * size);
		}


		/// <summary>
		/// Parses the integer before the first space, so "123 KB" gives 123; blank input gives 0.
		/// Text that is not numeric throws from Int64.Parse.
		/// </summary>
		public static long GetIntPart(string value)
		{
			if (value.Trim() == String.Empty)
				return 0;

			if (value.Trim().IndexOf(' ') > 0)
				return Int64.Parse(value.Trim().Substring(0, value.Trim().IndexOf(' ')));
			else
				return Int64.Parse(value);
		}


		/// <summary>
		/// An empty string counts as hex because the loop never rejects anything.
		/// </summary>
		public static bool IsHex(string hex)
		{
			foreach (char digit in hex)
			{
				switch (digit)
				{
					case '0':
					case '1':
					case '2':
					case '3':
					case '4':
					case '5':
					case '6':
					case '7':
					case '8':
					case '9':
					case 'A':
					case 'B':
					case 'C':
					case 'D':
					case 'E':
					case 'F':
					case 'a':
					case 'b':
					case 'c':
					case 'd':
					case 'e':
					case 'f':
						break;

					default:
						return false;
				}
			}

			return true;
		}


		/// <summary>
		/// Packs two characters per byte, high nibble first: "3F" sets value to 0x3, shifts it to
		/// 0x30, ORs in 0xF and stores 0x3F at data[offset]. Characters that are not hex count as
		/// 0. On odd-length input the final nibble is shifted but never stored.
		/// </summary>
		public static void WriteHex(byte[] data, int offset, string hex)
		{
			byte value = 0;

			for (int i = 0; i < hex.Length; i++)
			{
				switch (hex[i])
				{
					case '0':
						break;

					case '1':
						value |= 0x1;
						break;

					case '2':
						value |= 0x2;
						break;

					case '3':
						value |= 0x3;
						break;

					case '4':
						value |= 0x4;
						break;

					case '5':
						value |= 0x5;
						break;

					case '6':
						value |= 0x6;
						break;

					case '7':
						value |= 0x7;
						break;

					case '8':
						value |= 0x8;
						break;

					case '9':
						value |= 0x9;
						break;

					case 'A':
					case 'a':
						value |= 0xa;
						break;

					case 'B':
					case 'b':
						value |= 0xb;
						break;

					case 'C':
					case 'c':
						value |= 0xc;
						break;

					case 'D':
					case 'd':
						value |= 0xd;
						break;

					case 'E':
					case 'e':
						value |= 0xe;
						break;

					case 'F':
					case 'f':
						value |= 0xf;
						break;

					default:
						break;
				}

				if (i % 2 != 0)
				{
					data[offset + (i / 2)] = value;
					value = 0;
				}
				else
				{
					value <<= 4;
				}
			}
		}



		/// <summary>
		/// Written as offset &gt; Length - size rather than offset + size &gt; Length, so a large
		/// offset cannot overflow the sum.
		/// </summary>
		private static void checkRange(byte[] data, int offset, int size)
		{
			if (offset < 0 || size < 0 || offset > data.Length - size)
				throw new ArgumentOutOfRangeException("offset");
		}


		/// <summary>
		/// Pinning keeps the GC from moving the array while PtrToStructure reads from its raw
		/// address.
		/// </summary>
		public static object ReadStruct(byte[] data, int offset, Type type)
		{
			checkRange(data, offset, Marshal.SizeOf(type));

			GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);

			Object value = Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), type);

			gch.Free();

			return value;
		}


		public static object ReadStruct(Stream stream, Type type)
		{
			byte[] data = new byte[Marshal.SizeOf(type)];

			// With throwOnEndOfStream false, a short stream leaves the trailing bytes zero instead
			// of throwing.
			stream.ReadAtLeast(data, data.Length, false);

			GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);

			Object value = Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, 0), type);

			gch.Free();

			return value;
		}


		public static void WriteStruct(byte[] data, int offset, Object structure)
		{
			checkRange(data, offset, Marshal.SizeOf(structure));

			GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);

			Marshal.StructureToPtr(structure, Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), false);

			gch.Free();
		}


		public static byte[] ExtractBytes(byte[] data, int offset, int length)
		{
			byte[] value = new byte[length];

			for (int i = 0; i < length; i++)
				value[i] = data[offset + i];

			return value;
		}


		public static bool ReadBit(byte data, int bitpos)
		{
			return ((data & (1 << bitpos)) != 0);
		}


		/// <summary>
		/// Little-endian: bytes 0x34 0x12 give 0x1234.
		/// </summary>
		public static UInt16 ReadInt16(byte[] data, int offset)
		{
			return (UInt16)(data[offset] | (data[offset + 1] << 8));
		}

		public static void WriteInt16(byte[] data, int offset, UInt16 value)
		{
			data[offset] = (byte)(value & 0xff);
			data[offset + 1] = (byte)((value >> 8) & 0xff);
		}

		public static UInt32 ReadInt32(byte[] data, int offset)
		{
			return (UInt32)data[offset] | (UInt32)(data[offset + 1] << 8) | (UInt32)(data[offset + 2] << 16) | (UInt32)(data[offset + 3] << 24);
		}

		public static void WriteInt32(byte[] data, int offset, UInt32 value)
		{
			data[offset] = (byte)(value & 0xff);
			data[offset + 1] = (byte)((value >> 8) & 0xff);
			data[offset + 2] = (byte)((value >> 16) & 0xff);
			data[offset + 3] = (byte)((value >> 24) & 0xff);
		}

		public static UInt64 ReadInt64(byte[] data, int offset)
		{
			return (UInt64)data[offset] |
				   (UInt64)data[offset + 1] << 8 |
				   (UInt64)data[offset + 2] << 16 |
				   (UInt64)data[offset + 3] << 24 |
				   (UInt64)data[offset + 4] << 32 |
				   (UInt64)data[offset + 5] << 40 |
				   (UInt64)data[offset + 6] << 48 |
				   (UInt64)data[offset + 7] << 56;
		}

		public static void WriteInt64(byte[] data, int offset, UInt64 value)
		{
			data[offset] = (byte)(value & 0xff);
			data[offset + 1] = (byte)((value >> 8) & 0xff);
			data[offset + 2] = (byte)((value >> 16) & 0xff);
			data[offset + 3] = (byte)((value >> 24) & 0xff);
			data[offset + 4] = (byte)((value >> 32) & 0xff);
			data[offset + 5] = (byte)((value >> 40) & 0xff);
			data[offset + 6] = (byte)((value >> 48) & 0xff);
			data[offset + 7] = (byte)((value >> 56) & 0xff);
		}

		/// <summary>
		/// Packs objId into bytes 2–5 and indId into bytes 6–7 and leaves bytes 0–1 zero. For objId
		/// 1 and indId 1 the result is 0x0001000000010000.
		/// </summary>
		public static Int64 CreateAuid(Int32 objId, Int16 indId)
		{
			byte[] temp = new byte[8];
			WriteInt32(temp, 2, (UInt32)objId);
			WriteInt16(temp, 6, (UInt16)indId);
			return (Int64)ReadInt64(temp, 0);
		}


		/// <summary>
		/// Odd widths join a little-endian low part with one extra high byte. For 3 bytes 0x01 0x00
		/// 0x02 the result is 0x020001. Widths other than 1, 2, 3, 4, 5 or 8 throw.
		/// </summary>
		public static Int64 ReadInt(byte[] data, int offset, int length)
		{
			switch (length)
			{
				case 1: // tinyint
					return data[offset];

				case 2: // sysname, nvarchar, smallint
					return ReadInt16(data, offset);

				case 3: // rid, auid
					{
						Int64 value1 = ReadInt16(data, offset);
						Int64 value2 = data[offset + 2];

						return (value2 << 16) | value1;
					}

				case 4: // int
					return ReadInt32(data, offset);

				case 5:
					{
						Int64 value1 = ReadInt32(data, offset);
						Int64 value2 = data[offset + 4];

						return (value2 << 32) | value1;
					}

				case 8: // bigint
					return (Int64)ReadInt64(data, offset);

				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}
		}


		public static float ReadFloat32(byte[] data, int offset)
		{
			checkRange(data, offset, sizeof(float));

			GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);

			try
			{
				return (float)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), typeof(float));
			}
			finally
			{
				gch.Free();
			}
		}


		public static double ReadFloat64(byte[] data, int offset)
		{
			checkRange(data, offset, sizeof(double));

			GCHandle gch = GCHandle.Alloc(data, GCHandleType.Pinned);

			try
			{
				return (double)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, offset), typeof(double));
			}
			finally
			{
				gch.Free();
			}
		}


		/// <summary>
		/// 4 bytes: minutes, then days since 1900-01-01. 8 bytes: time ticks, then days, passed to
		/// SqlDateTime, whose time ticks are 1/300 second. 16 bytes: year, month, day, hour,
		/// minute, second and millisecond as 16-bit fields; bytes 4–5 are not read.
		/// </summary>
		public static DateTime ReadSqlDateTime(byte[] data, int offset, int length)
		{
			if (length == 4)
			{
				int minutes = ReadInt16(data, offset);
				int days = ReadInt16(data, offset + 2);

				return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes);
			}


			if (length == 8)
			{
				int ticks = (int)ReadInt32(data, offset);
				int days = (int)ReadInt32(data, offset + 4);

				return new System.Data.SqlTypes.SqlDateTime(days, ticks).Value;
			}


			if (length == 16)
			{
				int year = ReadInt16(data, offset);
				int month = ReadInt16(data, offset + 2);
				int day = ReadInt16(data, offset + 6);
				int hours = ReadInt16(data, offset + 8);
				int minutes = ReadInt16(data, offset + 10);
				int seconds = ReadInt16(data, offset + 12);
				int milsecs = ReadInt16(data, offset + 14);

				return new System.Data.SqlTypes.SqlDateTime(year, month, day, hours, minutes, seconds, milsecs).Value;
			}


			throw new Exception(Resources.GetString("Error_InvalidDataLength"));
		}


		/// <summary>
		/// The 3-byte value counts days from 0001-01-01, the default DateTime.
		/// </summary>
		public static DBDate ReadDBDate(byte[] data, int offset, int length)
		{
			if (length == 3)
			{
				Int64 days = ReadInt(data, offset, 3);

				DateTime baseDate = default(DateTime);

				return new DBDate(baseDate.AddDays(days));
			}
			else
				throw new Exception(Resources.GetString("Error_InvalidDataLength"));
		}


		/// <summary>
		/// The factor turns units of 10^-scale seconds into 100-ns ticks. At scale 3 the factor is
		/// 10,000, so a stored 5000 gives 50,000,000 ticks, or 5 seconds.
		/// </summary>
		public static DBTime ReadDBTime(byte[] data, int offset, int scale)
		{
			int length = 0;
			long factor;
			switch (scale)
			{
				case 0:
					factor = TimeSpan.TicksPerSecond;
					break;
				case 1:
					factor = TimeSpan.TicksPerSecond / 10;
					break;
				case 2:
					factor = TimeSpan.TicksPerSecond / 100;
					break;
				case 3:
					factor = TimeSpan.TicksPerMillisecond;
					break;
				case 4:
					factor = TimeSpan.TicksPerMillisecond / 10;
					break;
				case 5:
					factor = TimeSpan.TicksPerMillisecond / 100;
					break;
				case 6:
					factor = 10;
					break;
				case 7:
					factor = 1;
					break;
				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}

			// Storage width grows with precision: scales 0–2 use 3 bytes, 3–4 use 4, and 5–7 use
			// 5.
			switch (scale)
			{
				case 0:
				case 1:
				case 2:
					length = 3;
					break;
				case 3:
				case 4:
					length = 4;
					break;
				default:
					length = 5;
					break;
			}

			long value = ReadInt(data, offset, length) * factor;

			TimeSpan ts = new TimeSpan(value);

			return new DBTime(ts, scale);
		}


		public static DateTime2 ReadSqlDateTime2(byte[] data, int offset, int length, int scale)
		{
			long factor;
			switch (scale)
			{
				case 0:
					factor = TimeSpan.TicksPerSecond;
					break;
				case 1:
					factor = TimeSpan.TicksPerSecond / 10;
					break;
				case 2:
					factor = TimeSpan.TicksPerSecond / 100;
					break;
				case 3:
					factor = TimeSpan.TicksPerMillisecond;
					break;
				case 4:
					factor = TimeSpan.TicksPerMillisecond / 10;
					break;
				case 5:
					factor = TimeSpan.TicksPerMillisecond / 100;
					break;
				case 6:
					factor = 10;
					break;
				case 7:
					factor = 1;
					break;
				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}

			int tlen;
			// The total length is the time width plus a 3-byte day count, so 6, 7 and 8 map to
			// time widths of 3, 4 and 5.
			switch (length)
			{
				case 6:
					tlen = 3;
					break;
				case 7:
					tlen = 4;
					break;
				case 8:
					tlen = 5;
					break;
				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}

			long tvalue = ReadInt(data, offset, tlen) * factor;
			long days = ReadInt(data, offset + tlen, 3);

			DateTime baseDate = default(DateTime);

			DateTime value = baseDate.AddDays(days).AddTicks(tvalue);

			return new DateTime2(value, scale);
		}


		public static DBDateTimeOffset ReadSqlDateTimeOffset(byte[] data, int offset, int length, int scale)
		{
			long factor;
			switch (scale)
			{
				case 0:
					factor = TimeSpan.TicksPerSecond;
					break;
				case 1:
					factor = TimeSpan.TicksPerSecond / 10;
					break;
				case 2:
					factor = TimeSpan.TicksPerSecond / 100;
					break;
				case 3:
					factor = TimeSpan.TicksPerMillisecond;
					break;
				case 4:
					factor = TimeSpan.TicksPerMillisecond / 10;
					break;
				case 5:
					factor = TimeSpan.TicksPerMillisecond / 100;
					break;
				case 6:
					factor = 10;
					break;
				case 7:
					factor = 1;
					break;
				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}

			int tlen;
			// Two more bytes than datetime2 for a signed offset in minutes, so 8, 9 and 10 map to
			// time widths of 3, 4 and 5.
			switch (length)
			{
				case 8:
					tlen = 3;
					break;
				case 9:
					tlen = 4;
					break;
				case 10:
					tlen = 5;
					break;
				default:
					throw new Exception(Resources.GetString("Error_InvalidDataLength"));
			}

			long tvalue = ReadInt(data, offset, tlen) * factor;
			long days = ReadInt(data, offset + tlen, 3);
			// Cast to short so negative offsets keep their sign, such as 0xFFC4 giving -60.
			long offsetMins = (short)ReadInt16(data, offset + tlen + 3);

			DateTime baseDate = default(DateTime);

			// The stored time is shifted by the offset before the offset is attached. A stored
			// 10:00 with +60 minutes becomes 11:00 at +01:00.
			DateTime dateTimeValue = baseDate.AddDays(days).AddTicks(tvalue) + TimeSpan.FromMinutes(offsetMins);
			DateTimeOffset value = new DateTimeOffset(dateTimeValue, TimeSpan.FromMinutes(offsetMins));

			return new DBDateTimeOffset(value, scale);
		}


		/// <summary>
		/// Copies the link bytes so the pointer keeps its own copy apart from the page buffer;
		/// column types that are not listed are treated as Image.
		/// </summary>
		public static BlobPointer ReadSqlBlob(byte[] data, int offset, int length, ColumnType xtype, int collationId)
		{
			switch (xtype)
			{
				case ColumnType.Image:
				case ColumnType.VarBinary:
					return new BlobPointer(BlobPointerType.Image, collationId, ExtractBytes(data, offset, length));

				case ColumnType.Text:
				case ColumnType.VarChar:
					return new BlobPointer(BlobPointerType.Text, collationId, ExtractBytes(data, offset, length));

				case ColumnType.NText:
				case ColumnType.NVarChar:
					return new BlobPointer(BlobPointerType.NText, collationId, ExtractBytes(data, offset, length));

				case ColumnType.Xml:
					return new BlobPointer(BlobPointerType.Xml, collationId, ExtractBytes(data, offset, length));

				default:
					return new BlobPointer(BlobPointerType.Image, collationId, ExtractBytes(data, offset, length));
			}
		}


		/// <summary>
		/// The stream covers only the given range; SqlXml parses it, and Value returns the XML as
		/// text.
		/// </summary>
		public static string ReadXmlValue(byte[] data, int offset, int length)
		{
			MemoryStream stream = new MemoryStream(data, offset, length);
			SqlXml xml = new SqlXml(stream);

			return xml.Value;
		}


		public static object ReadSqlValue(byte[] data, int offset, int bitpos, int length, ColumnType xtype, int precision, int scale, int collationId)
		{
			switch (xtype)
			{
				case ColumnType.Image:
					return ExtractBytes(data, offset, length);

				case ColumnType.Text:
					return readSqlString(data, offset, length, collationId);

				case ColumnType.NText:
					return Encoding.Unicode.GetString(data, offset, length);

				case ColumnType.UniqueIdentifier:
					return new SqlGuid(ExtractBytes(data, offset, length)).Value;

				case ColumnType.TinyInt: // Tinyint
					return data[offset];

				case ColumnType.SmallInt: // Smallint
					return (Int16)ReadInt16(data, offset);

				case ColumnType.Int: // Int
					return (Int32)ReadInt32(data, offset);

				case ColumnType.SmallDateTime: // Small Datetime field
					return ReadSqlDateTime(data, offset, 4);

				case ColumnType.Real: // Real
					return ReadFloat32(data, offset);

				case ColumnType.Money: //Money
					// Money is an 8-byte integer scaled by 10,000, so 12345 gives 1.2345.
					return (Int64)ReadInt64(data, offset) / (double)10000;

				case ColumnType.DateTime: // DateTime field
					return ReadSqlDateTime(data, offset, 8);

				case ColumnType.Date:
					return ReadDBDate(data, offset, 3);

				case ColumnType.Time:
					return ReadDBTime(data, offset, scale);

				// The scale alone sets the byte count, which is then checked again inside
				// ReadSqlDateTime2.
				case ColumnType.DateTime2:
				{
					int tlen = 0;
					switch (scale)
					{
						case 0:
						case 1:
						case 2:
							tlen = 6;
							break;
						case 3:
						case 4:
							tlen = 7;
							break;
						default:
							tlen = 8;
							break;
					}

					return ReadSqlDateTime2(data, offset, tlen, scale);
				}

				case ColumnType.DateTimeOffset:
				{
					int tlen = 0;
					switch (scale)
					{
						case 0:
						case 1:
						case 2:
							tlen = 8;
							break;
						case 3:
						case 4:
							tlen = 9;
							break;
						default:
							tlen = 10;
							break;
					}

					return ReadSqlDateTimeOffset(data, offset, tlen, scale);
				}

				// Four-byte floats are read as single precision; every other length is read as 8
				// bytes.
				case ColumnType.Float: // Float
					if (length == 4)
						return ReadFloat32(data, offset);
					else
						return ReadFloat64(data, offset);

				case ColumnType.SqlVariant:
					return new SqlVariant(data, offset, length).Value;

				case ColumnType.Bit: // Bit
				{
					// bitpos selects which bit of the shared byte holds this column.
					Int64 value = (data[offset] >> bitpos) & 1;
					return (value != 0);
				}

				case ColumnType.Decimal: // Decimal field
				case ColumnType.Numeric:
				{
					// Byte 0 is the sign (nonzero means positive), and the rest is the magnitude.
					// It is copied into a zeroed 16-byte buffer so shorter values are padded up to
					// the four 32-bit parts that SqlDecimal needs.
					byte[] data1 = new byte[16];

					for (int i = 0; i < length - 1; i++)
						data1[i] = data[offset + 1 + i];

					return new SqlDecimal(Convert.ToByte(precision), Convert.ToByte(scale),
										  Convert.ToBoolean(data[offset]),
										  (Int32)ReadInt32(data1, 0), (Int32)ReadInt32(data1, 4), (Int32)ReadInt32(data1, 8), (Int32)ReadInt32(data1, 12)).Value;
				}

				case ColumnType.SmallMoney: // Small Money field
					// SmallMoney is a 4-byte signed integer scaled by 10,000.
					return (Int32)ReadInt32(data, offset) / (double)10000;

				case ColumnType.BigInt: // Bigint
					return (Int64)ReadInt64(data, offset);

				case ColumnType.VarBinary:
					return ExtractBytes(data, offset, length);

				case ColumnType.VarChar:
					return readSqlString(data, offset, length, collationId);

				case ColumnType.Binary:
					return ExtractBytes(data, offset, length);

				case ColumnType.Char:
					return readSqlString(data, offset, length, collationId);

				case ColumnType.Xml:
					return ReadXmlValue(data, offset, length);

				case ColumnType.TimeStamp:
					return ExtractBytes(data, offset, length);

				case ColumnType.NVarChar:
					return Encoding.Unicode.GetString(data, offset, length);

				case ColumnType.NChar:
					return Encoding.Unicode.GetString(data, offset, length);

				case ColumnType.CLR:
					return ExtractBytes(data, offset, length);

				default:
					return ExtractBytes(data, offset, length);
			}
		}


		/// <summary>
		/// A code page of 0, or one the platform cannot resolve, falls back to ASCII, so characters
		/// outside it decode as '?'.
		/// </summary>
		private static string readSqlString(byte[] value, int offset, int length, int collationId)
		{
			Encoding encoding;
			int cp = Collations.CodePageFromID(collationId);

			if (cp == 0)
			{
				encoding = Encoding.ASCII;
			}
			else
			{
				try
				{
					encoding = Encoding.GetEncoding(cp);
				}
				catch (Exception)
				{
					encoding = Encoding.ASCII;
				}
			}

			return encoding.GetString(value, offset, length);
		}
	}
}
