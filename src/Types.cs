using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// SQL Server type ids (xtype).
	/// </summary>
	public enum ColumnType : byte
	{
		Unknown = 0,
		Image = 34,
		Text = 35,
		UniqueIdentifier = 36,
		Date = 40,
		Time = 41,
		DateTime2 = 42,
		DateTimeOffset = 43,
		TinyInt = 48,
		SmallInt = 52,
		Int = 56,
		SmallDateTime = 58,
		Real = 59,
		Money = 60,
		DateTime = 61,
		Float = 62,
		SqlVariant = 98,
		NText = 99,
		Bit = 104,
		Decimal = 106,
		Numeric = 108,
		SmallMoney = 122,
		BigInt = 127,
		VarBinary = 165,
		VarChar = 167,
		Binary = 173,
		Char = 175,
		TimeStamp = 189,
		NVarChar = 231,
		NChar = 239,
		CLR = 240,
		Xml = 241,
	}

	/// <summary>
	/// The type ids under the names the system tables use.
	/// </summary>
	public enum PlSystemTypeCode : byte
	{
		TINYINT = ColumnType.TinyInt,
		SMALLINT = ColumnType.SmallInt,
		INT = ColumnType.Int,
		BIGINT = ColumnType.BigInt,
		DATETIME = ColumnType.DateTime,
		SQL_VARIANT = ColumnType.SqlVariant,
		VARBINARY = ColumnType.VarBinary,
		PID = ColumnType.Binary,
		CHAR = ColumnType.Char,
		SYSNAME = ColumnType.NVarChar,
		NAME = ColumnType.NChar,
	}

	/// <summary>
	/// Kinds of a complex column value (first 2 bytes of the value).
	/// </summary>
	public enum DBComplexColumnType : ushort
	{
		TextPointer = 0,
		Empty = 0xffff,
		BlobRoot = 2,
		MaxRoot = 4,
		BackPointer = 0x400,
	}

	/// <summary>
	/// Database file types.
	/// </summary>
	public enum DbFileType
	{
		Unknown = -1,
		PrimaryData = 0,
		SecondaryData = 1,
		TransactionLog = 2,
	}

	/// <summary>
	/// Database file status flags.
	/// </summary>
	[Flags]
	public enum DbFileStatus
	{
		NoFileFlags = 0,
	}

	/// <summary>
	/// Allocation unit types.
	/// </summary>
	public enum AllocationUnitType : ushort
	{
		InRowData = 1,
		LobData = 2,
		RowOverflowData = 3,
		BlobData = 7,
	}

	/// <summary>
	/// Object ids of the SQL Server 2005 system tables.
	/// </summary>
	public enum SystemTableID_2005
	{
		sysrowsetcolumns = 4,
		sysrowsets = 5,
		sysallocunits = 7,
		sysfiles1 = 8,
		syshobtcolumns = 13,
		syshobts = 15,
		sysowners = 27,
		sysschobjs = 34,
		syscolpars = 41,
		sysscalartypes = 50,
		sysidxstats = 54,
		sysiscols = 55,
		sysobjvalues = 60,
		sysclsobjs = 64,
		syssingleobjrefs = 74,
	}

	/// <summary>
	/// Object ids of the SQL Server 2008 system tables.
	/// </summary>
	public enum SystemTableID_2008
	{
		sysrscols = 3,
		sysrowsets = 5,
		sysallocunits = 7,
		sysfiles1 = 8,
		sysowners = 27,
		sysschobjs = 34,
		syscolpars = 41,
		sysscalartypes = 50,
		sysidxstats = 54,
		sysiscols = 55,
		sysobjvalues = 60,
		sysclsobjs = 64,
		syssingleobjrefs = 74,
	}

	/// <summary>
	/// A date value (date).
	/// </summary>
	public class DBDate
	{
		private DateTime m_value;

		public DBDate(DateTime value)
		{
			m_value = value;
		}

		public DateTime Value { get { return m_value; } }

		public override string ToString()
		{
			return m_value.ToString("yyyy-MM-dd");
		}
	}

	/// <summary>
	/// A time value with its scale (time(n)).
	/// </summary>
	public class DBTime
	{
		private TimeSpan m_value;
		private int m_scale;

		public DBTime(TimeSpan value, int scale)
		{
			m_value = value;
			m_scale = scale;
		}

		public TimeSpan Value { get { return m_value; } }
		public int Scale { get { return m_scale; } }

		public override string ToString()
		{
			return m_value.ToString(m_scale > 0 ? @"hh\:mm\:ss\." + new string('f', m_scale) : @"hh\:mm\:ss");
		}
	}

	/// <summary>
	/// A date and time value with its scale (datetime2(n)).
	/// </summary>
	public class DateTime2
	{
		private DateTime m_value;
		private int m_scale;

		public DateTime2(DateTime value, int scale)
		{
			m_value = value;
			m_scale = scale;
		}

		public DateTime Value { get { return m_value; } }
		public int Scale { get { return m_scale; } }

		public override string ToString()
		{
			return m_value.ToString("yyyy-MM-dd HH:mm:ss" + (m_scale > 0 ? "." + new string('f', m_scale) : ""));
		}
	}

	/// <summary>
	/// A date, time and offset value with its scale (datetimeoffset(n)).
	/// </summary>
	public class DBDateTimeOffset
	{
		private DateTimeOffset m_value;
		private int m_scale;

		public DBDateTimeOffset(DateTimeOffset value, int scale)
		{
			m_value = value;
			m_scale = scale;
		}

		public DateTimeOffset Value { get { return m_value; } }
		public int Scale { get { return m_scale; } }

		public override string ToString()
		{
			return m_value.ToString("yyyy-MM-dd HH:mm:ss" + (m_scale > 0 ? "." + new string('f', m_scale) : "") + " zzz");
		}
	}

	/// <summary>
	/// The library's logger.
	/// </summary>
	internal static class InternalLogger
	{
		private static readonly Quest.Windows.Utils.Logger.Logger s_logger = new Quest.Windows.Utils.Logger.Logger();

		public static Quest.Windows.Utils.Logger.Logger Logger
		{
			get { return s_logger; }
		}
	}

	/// <summary>
	/// Makes the code pages of char, varchar and text columns (1252, 1250, ...) available.
	/// </summary>
	internal static class CodePages
	{
		[ModuleInitializer]
		internal static void Register()
		{
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}
	}
}
