using System;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
	/// <summary>
	/// Information about a column in a table.
	/// </summary>
	public class ColumnInfo : System.IComparable
	{
		/// <summary>
		/// datacol from syscolpars, id from syscolumns
		/// </summary>
		int m_id;
		/// <summary>
		/// xtype from syscolpars, type from syscolumns
		/// </summary>
		ColumnType m_xtype;
		int m_utype;
		/// <summary>
		/// This is in characters for nchar, nvarchar and ntext (half of m_lengthx), and equal to
		/// m_lengthx otherwise.
		/// </summary>
		int m_length;
		/// <summary>
		/// xlength from syscolpars, length from syscolumns
		/// </summary>
		int m_lengthx;
		int m_offset;
		int m_bitpos;
		/// <summary>
		/// 0 means unset, and Nullbit then falls back to m_id. m_keyNullbit falls back to m_keyId
		/// the same way.
		/// </summary>
		int m_nullbit;
		int m_precision;
		int m_scale;
		int m_keyId;
		int m_keyOffset;
		int m_keyBitpos;
		int m_keyNullbit;
		KeyStatus m_keyStatus;

		ColumnStatus m_status;
		int m_defaultId;
		int m_checkId;
		int m_collationId;
		int m_identitySeed;
		int m_identityIncr;

		string m_name = string.Empty;

		/// <summary>
		/// Copy constructor
		/// </summary>
		/// <param name="source">The column to copy.</param>
		public ColumnInfo(ColumnInfo source)
		{
			// m_nullbit and m_keyNullbit are not copied. CreateColumn_2005_Hobt and
			// CreateColumn_2008_Rscol set them right after copying.
			this.m_name = source.m_name;
			this.m_id = source.m_id;
			this.m_xtype = source.m_xtype;
			this.m_utype = source.m_utype;
			this.m_length = source.m_length;
			this.m_lengthx = source.m_lengthx;
			this.m_offset = source.m_offset;
			this.m_bitpos = source.m_bitpos;
			this.m_precision = source.m_precision;
			this.m_scale = source.m_scale;
			this.m_status = source.m_status;
			this.m_defaultId = source.m_defaultId;
			this.m_checkId = source.m_checkId;
			this.m_collationId = source.m_collationId;
			this.m_keyId = source.m_keyId;
			this.m_keyOffset	= source.m_keyOffset;
			this.m_keyBitpos	= source.m_keyBitpos;
			this.m_keyStatus = source.m_keyStatus;
			this.m_identitySeed = source.m_identitySeed;
			this.m_identityIncr = source.m_identityIncr;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the column.</param>
		/// <param name="id">The ID number of the column.</param>
		/// <param name="xtype">The type of the column.</param>
		/// <param name="typestat">Type status of the column.</param>
		/// <param name="lengthx">The length of the column in bytes.</param>
		/// <param name="offset">The byte offset in the record of the column value.</param>
		public ColumnInfo(string name, int id, int xtype, int typestat, int lengthx, int offset)
		{
			Init_Schema(name, id, xtype, typestat, lengthx, offset, 0, 0, 0);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the column.</param>
		/// <param name="id">The ID number of the column.</param>
		/// <param name="xtype">The type of the column.</param>
		/// <param name="typestat">Type status of the column.</param>
		/// <param name="lengthx">The length of the column in bytes.</param>
		/// <param name="offset">The byte offset in the record of the column value.</param>
		/// <param name="bitpos">The bit position within the offset byte.</param>
		/// <param name="precision">The precision of the column in bits</param>
		/// <param name="scale">The number of digits to the right of the decimal point.</param>
		public ColumnInfo(string name, int id, int xtype, int typestat, int lengthx, int offset, int bitpos, int precision, int scale)
		{
			Init_Schema(name, id, xtype, typestat, lengthx, offset, bitpos, precision, scale);
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="name">The name of the column.</param>
		/// <param name="id">The ID number of the column.</param>
		/// <param name="xtype">The type of the column.</param>
		/// <param name="typestat">Type status of the column.</param>
		/// <param name="lengthx">The length of the column in bytes.</param>
		/// <param name="offset">The byte offset in the record of the column value.</param>
		/// <param name="bitpos">The bit position within the offset byte.</param>
		/// <param name="precision">The precision of the column in bits</param>
		/// <param name="scale">The number of digits to the right of the decimal point.</param>
		/// <param name="keyId">The order the column appears in a key.</param>
		/// <param name="keyOffset">The byte offset in the recod of a key value.</param>
		/// <param name="keyBitpos">The bit offset in the record of a key value.</param>
		public ColumnInfo(string name, int id, int xtype, int typestat, int lengthx, int offset, int bitpos, int precision, int scale
			, int keyId, int keyOffset, int keyBitpos)
		{
			Init_Schema(name, id, xtype, typestat, lengthx, offset, bitpos, precision, scale);
			Init_Key(keyId, keyOffset, keyBitpos);
		}

		/// <summary>
		/// Protected constructor
		/// </summary>
		protected ColumnInfo()
		{
		}

		/// <summary>
		/// Initialize the schema properties.
		/// </summary>
		protected void Init_Schema(string name, int id, int xtype, int typestat, int lengthx, int offset, int bitpos, int precision, int scale)
		{
			m_name = name;
			m_id = id;
			// Only the low byte of xtype is kept; for example, 0x1A7 becomes 0xA7.
			m_xtype = (ColumnType)(byte)xtype;
			// CPM_NOTNULL and CPM_NOTRIM are replaced by whatever typestat brings, and every other
			// status bit is kept.
			m_status &= ~(ColumnStatus.CPM_NOTNULL | ColumnStatus.CPM_NOTRIM);
			m_status |= (ColumnStatus)typestat;
			m_lengthx = lengthx;
			// m_lengthx is in bytes, and the N types store two per character, so nvarchar(50)
			// arrives as 100 and gives 50. A MAX length of -1 is not positive and stays -1.
			if ( m_lengthx > 0 &&
				(m_xtype == ColumnType.NText
				|| m_xtype == ColumnType.NVarChar
				|| m_xtype == ColumnType.NChar) )
			{
				m_length = m_lengthx/2;
			}
			else
			{
				m_length = m_lengthx;
			}
			m_offset = offset;
			m_bitpos = bitpos;
			m_precision = precision;
			m_scale = scale;
		}

		/// <summary>
		/// Initialize the key properties.
		/// </summary>
		protected void Init_Key(int keyId, int keyOffset, int keyBitpos)
		{
			m_keyId = keyId;
			m_keyOffset = keyOffset;
			m_keyBitpos = keyBitpos;
		}

		/// <summary>
		/// This fills the schema and leaf position from one row. The key fields come later from
		/// Init_2000_Key.
		/// </summary>
		protected internal virtual void Init_2000_Schema(TableRow row)
		{
			string colname = row["name"].ToString();
			int colid = Convert.ToInt32(row["colid"]);
			int coltype = Convert.ToInt32(row["xtype"]);
			int typestat = Convert.ToInt32(row["typestat"]);
			int collen = Convert.ToInt32(row["length"]);
			int coloffset = Convert.ToInt32(row["xoffset"]);
			int colbitpos = Convert.ToInt32(row["bitpos"]);
			int colprec = 0;

			if (row["xprec"] != System.DBNull.Value)
				colprec = Convert.ToInt32(row["xprec"]);

			int colscale = 0;
			if (row["xscale"] != System.DBNull.Value) 
				colscale = Convert.ToInt32(row["xscale"]);

			Init_Schema(colname, colid, coltype, typestat, collen, coloffset, colbitpos, colprec, colscale);

			int colstat = Convert.ToInt32(row["colstat"]);
			// Each colstat bit both sets and clears its flag, so running this again on a reused
			// column leaves no stale flag.
			if ((colstat & 1) != 0)
				m_status |= ColumnStatus.CPM_IDENTCOL;
			else
				m_status &= ~ColumnStatus.CPM_IDENTCOL;

			if ((colstat & 2) != 0)
				m_status |= ColumnStatus.CPM_ROWGUIDCOL;
			else
				m_status &= ~ColumnStatus.CPM_ROWGUIDCOL;

			if ((colstat & 4) != 0)
				m_status |= ColumnStatus.CPM_COMPUTED;
			else
				m_status &= ~ColumnStatus.CPM_COMPUTED;

			if ((colstat & 8) != 0)
				m_status |= ColumnStatus.CPM_ID_REPL;
			else
				m_status &= ~ColumnStatus.CPM_ID_REPL;

			if ((colstat & 0x1000) != 0)
				m_status |= ColumnStatus.CPM_REPLICAT;
			else
				m_status &= ~ColumnStatus.CPM_REPLICAT;

			if ((colstat & 0x2000) != 0)
				m_status |= ColumnStatus.CPM_NONSQSSUB;
			else
				m_status &= ~ColumnStatus.CPM_NONSQSSUB;

			if ((colstat & 0x4000) != 0)
				m_status |= ColumnStatus.CPM_MERGEREPL;
			else
				m_status &= ~ColumnStatus.CPM_MERGEREPL;

			if ((colstat & 0x8000) != 0)
				m_status |= ColumnStatus.CPM_REPLDTS;
			else
				m_status &= ~ColumnStatus.CPM_REPLDTS;

			m_utype = Convert.ToInt32(row["xusertype"]);
			m_defaultId = row["cdefault"] is System.DBNull ? 0 : Convert.ToInt32(row["cdefault"]);
			m_checkId = row["domain"] is System.DBNull ? 0 : Convert.ToInt32(row["domain"]);
			m_collationId = row["collationid"] is System.DBNull ? 0 : Convert.ToInt32(row["collationid"]);

			// Seed and increment are read only when autoval holds bytes. A DBNull leaves them as
			// they were.
			if (row["autoval"] is byte[] )
			{
				byte[] autoval = (byte[])row["autoval"];
				readAutoval(autoval);
			}
		}

		/// <summary>
		/// This also takes KeyStatus from the KEYINFO, which plain Init_Key leaves unset.
		/// </summary>
		protected internal virtual void Init_2000_Key(int keyId, KEYINFO key)
		{
			Init_Key(keyId, key.Offset, key.BitPos);
			m_keyStatus = (KeyStatus)key.KeyStatus;
		}

		protected internal virtual void Init_2005_Schema(TableRow row)
		{
			string colname = row["name"].ToString();
			int colid = Convert.ToInt32(row["colid"]);
			int coltype = Convert.ToInt32(row["xtype"]);
			int colstat = Convert.ToInt32(row["status"]);
			int collen = Convert.ToInt32(row["length"]);
			int coloffset = 0;
			int colbitpos = 0;
			int colprec = 0;

			if (row["prec"] != System.DBNull.Value)
				colprec = Convert.ToInt32(row["prec"]);

			int colscale = 0;
			if (row["scale"] != System.DBNull.Value) 
				colscale = Convert.ToInt32(row["scale"]);

			// Offset and bit position are 0 here. The Hobt or rscol row supplies them later, on a
			// copy of this column.
			Init_Schema(colname, colid, coltype, colstat & 0x03, collen, coloffset, colbitpos, colprec, colscale);

			// The full status overwrites what Init_Schema built from the low two bits, so every
			// flag comes from this row.
			m_status = (ColumnStatus)colstat;
			m_utype = Convert.ToInt32(row["utype"]);
			m_defaultId = row["dflt"] is System.DBNull ? 0 : Convert.ToInt32(row["dflt"]);
			m_checkId = row["chk"] is System.DBNull ? 0 : Convert.ToInt32(row["chk"]);
			m_collationId = row["collationid"] is System.DBNull ? 0 : Convert.ToInt32(row["collationid"]);

			if (row["idtval"] is byte[] )
			{
				byte[] autoval = (byte[])row["idtval"];
				readAutoval(autoval);
			}
		}

		protected internal virtual void Init_2005_Hobt(TableRow row)
		{
			int coltype = Convert.ToInt32(row["xtype"]);
			// This reuses the low two status bits taken from the schema row, the same bits
			// Init_2005_Schema passed in.
			int typestat = (int)m_status&3;
			int collen = Convert.ToInt32(row["length"]);
			int coloffsetleaf = Convert.ToInt32(row["offsetleaf"]);
			int colbitposleaf = Convert.ToInt32(row["bitposleaf"]);
			int colkey = Convert.ToInt32(row["ordkey"]);
			int colkeyoffset = Convert.ToInt32(row["offsetint"]);
			int colkeybitpos = Convert.ToInt32(row["bitposint"]);

			int colprec = 0;
			if (row["prec"] != System.DBNull.Value)
				colprec = Convert.ToInt32(row["prec"]);

			int colscale = 0;
			if (row["scale"] != System.DBNull.Value) 
				colscale = Convert.ToInt32(row["scale"]);

			// Name and Id come from the copied schema column, so this must run on a column already
			// set by Init_2005_Schema.
			Init_Schema(this.Name, this.Id, coltype, typestat, collen, coloffsetleaf, colbitposleaf, colprec, colscale);
			Init_Key(colkey, colkeyoffset, colkeybitpos);
			m_nullbit = Convert.ToInt32(row["nullbitleaf"]);
			m_keyNullbit = Convert.ToInt32(row["nullbitint"]);
		}
		/// <summary>
		/// This sets only the key order and status. Key offset and bit position stay as
		/// Init_2005_Hobt left them.
		/// </summary>
		protected internal virtual void Init_2005_Key(int keyId, TableRow row)
		{
			m_keyId = keyId;

			m_keyStatus = (KeyStatus)Convert.ToInt32(row["status"]);
		}

		protected internal virtual void Init_2008_Rscol(TableRow row)
		{
			// Offset packs the leaf offset in the low 16 bits and the key offset in the high 16,
			// each sign-extended through short. For example, 0xFFFC0004 gives leaf 4 and key -4.
			this.m_offset = (short)((Convert.ToInt32(row["offset"]) >> 0) & 0x0000ffff);
			// Bitpos holds the leaf bit position in its low byte and the key bit position in its
			// high byte.
			this.m_bitpos = (Convert.ToInt16(row["bitpos"]) >> 0) & 0xff;

			int colkey = Convert.ToInt32(row["ordkey"]);
			int colkeyoffset = (short)((Convert.ToInt32(row["offset"]) >> 16) & 0x0000ffff);
			int colkeybitpos = (Convert.ToInt16(row["bitpos"]) >> 8) & 0xff;

			Init_Key(colkey, colkeyoffset, colkeybitpos);

			// The null bits split the same way but are not sign-extended, so each lies in
			// 0..65535.
			this.m_nullbit = (Convert.ToInt32(row["nullbit"]) >> 0) & 0x0000ffff;
			this.m_keyNullbit = (Convert.ToInt32(row["nullbit"]) >> 16) & 0x0000ffff;
		}

		/// <summary>
		/// Create a column from a SQL Server 2000 schema row.
		/// </summary>
		/// <param name="row">The schema row.</param>
		/// <returns>The new column.</returns>
		public static ColumnInfo CreateColumn_2000(TableRow row)
		{
			ColumnInfo column = new ColumnInfo();
			column.Init_2000_Schema(row);
			return column;
		}

		public static ColumnInfo CreateColumn_2005(TableRow row)
		{
			ColumnInfo column = new ColumnInfo();
			column.Init_2005_Schema(row);
			return column;
		}
		public static ColumnInfo CreateColumn_2005_Hobt(TableRow row, ColumnInfo schColumn)
		{
			ColumnInfo column = new ColumnInfo(schColumn);
			column.Init_2005_Hobt(row);
			return column;
		}
		public static ColumnInfo CreateColumn_2008(TableRow row)
		{
			ColumnInfo column = new ColumnInfo();
			column.Init_2005_Schema(row);		// 2008 version is same as 2005 version
			return column;
		}
		public static ColumnInfo CreateColumn_2008_Rscol(TableRow row, ColumnInfo schColumn)
		{
			ColumnInfo column = new ColumnInfo(schColumn);
			column.Init_2008_Rscol(row);
			return column;
		}

		/// <summary>
		/// The name of the column.
		/// </summary>
		public string Name 
		{
			get 
			{
				return this.m_name;
			}
		}
		
		/// <summary>
		/// The id of the column.
		/// </summary>
		public int Id
		{
			get
			{
				return this.m_id;
			}
		}

		/// <summary>
		/// The data type of the column.
		/// </summary>
		public ColumnType Xtype
		{
			get
			{
				return this.m_xtype;
			}
		}

		public int Utype
		{
			get
			{
				return m_utype;
			}
		}

		/// <summary>
		/// Whether null values are allowed in the column.
		/// </summary>
		public bool Nullable
		{
			get 
			{
				return ((m_status & ColumnStatus.CPM_NOTNULL) == 0);
			}
		}

		/// <summary>
		/// The length of the column in bytes.
		/// </summary>
		public int Length
		{
			get 
			{
				return this.m_length;
			}
		}

		public int LengthX
		{
			get
			{
				return this.m_lengthx;
			}
		}

		/// <summary>
		/// The byte offset in the record of the column value.
		/// </summary>
		public int Offset
		{
			get 
			{
				return this.m_offset;
			}
		}

		/// <summary>
		/// The bit position within the offset byte.
		/// </summary>
		public int Bitpos
		{
			get 
			{
				return this.m_bitpos;
			}
		}

		public int Nullbit
		{
			get 
			{
				return this.m_nullbit == 0 ? this.m_id : this.m_nullbit;
			}
		}

		/// <summary>
		/// The precision of the column in bits.
		/// </summary>
		public int Precision
		{
			get 
			{
				return this.m_precision;
			}
		}

		/// <summary>
		/// The number of digits to the right of the decimal point.
		/// </summary>
		public int Scale
		{
			get 
			{
				return this.m_scale;
			}
		}

		public ColumnStatus Status
		{
			get
			{
				return this.m_status;
			}
		}

		public int KeyId
		{
			get
			{
				return this.m_keyId;
			}
			set
			{
				this.m_keyId = value;
			}
		}

		public int KeyOffset
		{
			get
			{
				return this.m_keyOffset;
			}
		}

		public int KeyBitpos
		{
			get
			{
				return this.m_keyBitpos;
			}
		}

		public int KeyNullbit
		{
			get 
			{
				return this.m_keyNullbit == 0 ? this.m_keyId : this.m_keyNullbit;
			}
		}

		public KeyStatus KeyStatus
		{
			get
			{
				return this.m_keyStatus;
			}
		}

		public bool IsIdentity
		{
			get 
			{
				return ((this.m_status & ColumnStatus.CPM_IDENTCOL) != 0);
			}
		}

		public bool IsComputed
		{
			get 
			{
				return ((this.m_status & ColumnStatus.CPM_COMPUTED) != 0);
			}
		}

		public bool IsPersisted
		{
			get 
			{
				// Only computed columns count, so CPM_PERSISTEDCC on any other column is ignored.
				return this.IsComputed && ((this.m_status & ColumnStatus.CPM_PERSISTEDCC) != 0);
			}
		}

		public int DefaultId
		{
			get 
			{
				return m_defaultId;
			}
		}

		public int CheckId
		{
			get 
			{
				return m_checkId;
			}
		}

		public int CollationId
		{
			get
			{
				return m_collationId;
			}
		}

		public int IdentitySeed
		{
			get 
			{
				return m_identitySeed;
			}
		}

		public int IdentityIncr
		{
			get 
			{
				return m_identityIncr;
			}
		}

		public string TypeName
		{
			get
			{
				return GetTypeName(Xtype, LengthX, Precision, Scale);
			}
		}

		public string CLRTypeName
		{
			get 
			{
				string name = null;
				// This stays null for non-CLR columns and for utype values not listed here.
				if ( m_xtype == ColumnType.CLR )
				{
					switch((ColumnCLRType)m_utype)
					{
						case ColumnCLRType.HierarchyId:
							name = "hierarchyid";
							break;
						case ColumnCLRType.Geometry:
							name = "geometry";
							break;
						case ColumnCLRType.Geography:
							name = "geography";
							break;
						default:
							name = null;
							break;
					};
				}
				return name;
			}
		}

		public Type DataType 
		{
			get
			{
				switch ( this.Xtype )
				{
					case ColumnType.TimeStamp:
						return typeof(byte[]);
					case ColumnType.Image:
						return typeof(object);
					case ColumnType.Text:
						return typeof(object);
					case ColumnType.NText:
						return typeof(object);
					case ColumnType.UniqueIdentifier:
						return typeof(Guid);
					case ColumnType.TinyInt:
						return typeof(byte);
					case ColumnType.SmallInt:
						return typeof(Int16);
					case ColumnType.Int:
						return typeof(Int32);
					case ColumnType.SmallDateTime:
						return typeof(DateTime);
					case ColumnType.Real:
						return typeof(float);
					case ColumnType.Money:
						return typeof(Double);
					case ColumnType.DateTime:
						return typeof(DateTime);
					case ColumnType.SqlVariant:
						return typeof(object);
					case ColumnType.Date:
						return typeof(DBDate);
					case ColumnType.Time:
						return typeof(DBTime);
					case ColumnType.DateTime2:
						return typeof(DateTime2);
					case ColumnType.DateTimeOffset:
						return typeof(DBDateTimeOffset);
					case ColumnType.Float:
						// Length 4 maps to float, and anything else maps to double.
						return Length==4 ? typeof(float) : typeof(double);
					case ColumnType.Bit:
						return typeof(bool);
					case ColumnType.Decimal:
					case ColumnType.Numeric:
						return typeof(decimal);
					case ColumnType.SmallMoney:
						return typeof(Double);
					case ColumnType.BigInt:
						return typeof(Int64);
					case ColumnType.VarBinary:
						// LengthX -1 marks a MAX column, which is typed object like text and
						// image.
						return LengthX==-1 ? typeof(object) : typeof(byte[]);
					case ColumnType.VarChar:
						return LengthX==-1 ? typeof(object) : typeof(string);
					case ColumnType.Binary:
						return typeof(byte[]);
					case ColumnType.Char:
						return typeof(string); 
					case ColumnType.Xml:
						return typeof(object);
					case ColumnType.NVarChar:
						return LengthX==-1 ? typeof(object) : typeof(string);
					case ColumnType.NChar:
						return typeof(string); 
					case ColumnType.CLR:
						return typeof(byte[]);
					default:
						return typeof(byte[]);
				}
			}
		}

		public override string ToString()
		{
			return string.Format("{0} {1}", this.Name, GetTypeName(this.Xtype, this.LengthX, this.Precision, this.Scale));
		}

		public static string GetTypeName(ColumnType xtype, int length, int precision, int scale)
		{
			System.Text.StringBuilder buf = new System.Text.StringBuilder();
			switch ( xtype )
			{
				case ColumnType.TimeStamp:
					buf.Append("timestamp");
					break;

					// EXACT NUMERICS

				case ColumnType.BigInt:
					buf.Append("bigint");
					break;
				case ColumnType.Int:
					buf.Append("int");
					break;
				case ColumnType.SmallInt:
					buf.Append("smallint");
					break;
				case ColumnType.TinyInt:
					buf.Append("tinyint");
					break;
				case ColumnType.Bit:
					buf.Append("bit");
					break;
				case ColumnType.Decimal:
					buf.AppendFormat("decimal({0},{1})", precision, scale);
					break;
				case ColumnType.Numeric:
					buf.AppendFormat("numeric({0},{1})", precision, scale);
					break;
				case ColumnType.Money:
					buf.Append("money");
					break;
				case ColumnType.SmallMoney:
					buf.Append("smallmoney");
					break;

					// NUMERICS WITH FRACTIONAL PARTS

				case ColumnType.Float:
					// float shows the precision, while time, datetime2 and datetimeoffset show the
					// scale.
					buf.AppendFormat("float({0})", precision);
					break;
				case ColumnType.Real:
					buf.Append("real");
					break;

					// DATE AND TIME

				case ColumnType.Date:
					buf.Append("date");
					break;
				case ColumnType.Time:
					buf.AppendFormat("time({0})", scale);
					break;
				case ColumnType.DateTime:
					buf.Append("datetime");
					break;
				case ColumnType.DateTime2:
					buf.AppendFormat("datetime2({0})", scale);
					break;
				case ColumnType.DateTimeOffset:
					buf.AppendFormat("datetimeoffset({0})", scale);
					break;
				case ColumnType.SmallDateTime:
					buf.Append("smalldatetime");
					break;
					// CHARACTER STRINGS

				case ColumnType.Char:
					// length is in bytes and a negative value means MAX. The N types halve it, so
					// 100 prints as nvarchar(50).
					if ( length < 0 )
						buf.Append("char(MAX)");
					else
						buf.AppendFormat("char({0})", length);
					break;
				case ColumnType.NChar:
					if ( length < 0 )
						buf.Append("nchar(MAX)");
					else
						buf.AppendFormat("nchar({0})", length/2);
					break;
				case ColumnType.VarChar:
					if ( length < 0 )
						buf.Append("varchar(MAX)");
					else
						buf.AppendFormat("varchar({0})", length);
					break;
				case ColumnType.NVarChar:
					if ( length < 0 )
						buf.Append("nvarchar(MAX)");
					else
						buf.AppendFormat("nvarchar({0})", length/2);
					break;
				case ColumnType.Binary:
					if ( length < 0 )
						buf.Append("binary(MAX)");
					else
						buf.AppendFormat("binary({0})", length);
					break;
				case ColumnType.VarBinary:
					if ( length < 0 )
						buf.Append("varbinary(MAX)");
					else
						buf.AppendFormat("varbinary({0})", length);
					break;
				case ColumnType.Image:
					buf.Append("image");
					break;
				case ColumnType.Text:
					buf.Append("text");
					break;
				case ColumnType.NText:
					buf.Append("ntext");
					break;
				case ColumnType.UniqueIdentifier:
					buf.Append("uniqueidentifier");
					break;
				case ColumnType.SqlVariant:
					buf.Append("sql_variant");
					break;
				case ColumnType.Xml:
					buf.Append("xml");
					break;
				default:
					// Unlisted types fall back to the enum name, or to the number if the value has
					// no name.
					buf.Append(xtype.ToString());
					break;

			}
			return buf.ToString();
		}

		private void readAutoval(byte[] autoval)
		{
			// Only 4, 7 and 13 byte values are read, giving a 1, 2 or 4 byte seed and increment.
			// Any other length leaves both at their earlier values, which are 0 for a new column.
			if (autoval.Length == 4)
			{
				m_identityIncr = autoval[1];
				m_identitySeed = autoval[2];
			}
			else if (autoval.Length == 7)
			{
				m_identityIncr = DataReader.ReadInt16(autoval, 2);
				m_identitySeed = DataReader.ReadInt16(autoval, 4);
			}
			else if (autoval.Length == 13)
			{
				m_identityIncr = (int)DataReader.ReadInt32(autoval, 4);
				m_identitySeed = (int)DataReader.ReadInt32(autoval, 8);
			}
		}

		#region IComparable Members

		/// <summary>
		/// Compare two columns based on id
		/// </summary>
		/// <param name="obj">The object to compare with.</param>
		/// <returns>-1, 0 or 1.</returns>
		public int CompareTo(object obj)
		{
			// This orders by Id ascending. Anything that is not a ColumnInfo, null included,
			// compares as -1.
			if (obj is ColumnInfo)
			{
				ColumnInfo other = (ColumnInfo)obj;
				if ( this.Id < other.Id )
					return -1;
				else if ( this.Id > other.Id )
					return 1;
				else
					return 0;
			}
			else
			{
				return -1;
			}
		}

		#endregion

		/// <summary>
		/// Write the column description.
		/// </summary>
		/// <param name="writer">The target writer.</param>
		public virtual void Serialize(BinaryWriter writer)
		{
			// The field order and widths here must match Deserialize exactly, since nothing else
			// marks where a field ends.
			writer.Write(m_name);
			writer.Write(m_id);
			writer.Write((int)m_status);
			// Every field written as short keeps only 16 bits. A MAX length of -1 survives, but
			// 40000 reads back as -25536.
			writer.Write((short)m_xtype);
			writer.Write((short)m_utype);
			writer.Write((short)m_length);
			writer.Write((short)m_lengthx);
			writer.Write((short)m_offset);
			writer.Write((short)m_bitpos);
			writer.Write((short)m_nullbit);
			writer.Write((short)m_precision);
			writer.Write((short)m_scale);
			writer.Write((short)m_keyId);
			writer.Write((short)m_keyOffset);
			writer.Write((short)m_keyBitpos);
			writer.Write((short)m_keyNullbit);
			writer.Write((int)m_keyStatus);
			writer.Write(m_defaultId);
			writer.Write(m_checkId);
			writer.Write(m_collationId);
			writer.Write(m_identitySeed);
			writer.Write(m_identityIncr);
		}

		/// <summary>
		/// Read the column description.
		/// </summary>
		/// <param name="reader">The source reader.</param>
		public virtual void Deserialize(BinaryReader reader)
		{
			// This reads in the order Serialize writes. m_nullbit and m_keyNullbit come back raw,
			// so a 0 still falls back through Nullbit and KeyNullbit.
			m_name = reader.ReadString();
			m_id = reader.ReadInt32();
			m_status = (ColumnStatus)reader.ReadInt32();
			m_xtype = (ColumnType)reader.ReadInt16();
			m_utype = reader.ReadInt16();
			m_length = reader.ReadInt16();
			m_lengthx = reader.ReadInt16();
			m_offset = reader.ReadInt16();
			m_bitpos = reader.ReadInt16();
			m_nullbit = reader.ReadInt16();
			m_precision = reader.ReadInt16();
			m_scale = reader.ReadInt16();
			m_keyId = reader.ReadInt16();
			m_keyOffset = reader.ReadInt16();
			m_keyBitpos = reader.ReadInt16();
			m_keyNullbit = reader.ReadInt16();
			m_keyStatus = (KeyStatus)reader.ReadInt32();
			m_defaultId = reader.ReadInt32();
			m_checkId = reader.ReadInt32();
			m_collationId = reader.ReadInt32();
			m_identitySeed = reader.ReadInt32();
			m_identityIncr = reader.ReadInt32();
		}
	}
}
