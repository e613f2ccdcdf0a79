/*
 * Decodes a sql_variant value held in a slice of a byte buffer: m_length bytes starting at
 * m_offset. The first byte of the slice is the base type, and a type-dependent header follows
 * before the value bytes. The properties read precision and scale, maximum length or collation id
 * from fixed header positions when the base type carries them, and return 0 otherwise. GetData and
 * Value skip the same header to reach the value; Value passes those bytes with the type
 * information to DataReader.ReadSqlValue, and ToString formats the result.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public class SqlVariant
    {
        private byte[] m_data;
        private int m_offset;
        private int m_length;

        public SqlVariant(byte[] data, int offset, int length)
        {
            m_data = data;
            m_offset = offset;
            m_length = length;
        }

        /// <summary>
        /// The first byte of the slice is cast directly to ColumnType; an empty buffer gives
        /// Unknown.
        /// </summary>
        public ColumnType XType
        {
            get
            {
                if (m_data.Length == 0) return ColumnType.Unknown;
                return (ColumnType)m_data[m_offset];
            }
        }
        /// <summary>
        /// Precision is header byte 2 and scale (below) is header byte 3, both only for the
        /// decimal/numeric/float/real group.
        /// </summary>
        public int Precision
        {
            get
            {
                switch (XType)
                {
                    case ColumnType.Decimal:
                    case ColumnType.Numeric:
                    case ColumnType.Float:
                    case ColumnType.Real:
                        return m_data[m_offset + 2];
                    default:
                        return 0;
                }
            }
        }
        public int Scale
        {
            get
            {
                switch (XType)
                {
                    case ColumnType.Decimal:
                    case ColumnType.Numeric:
                    case ColumnType.Float:
                    case ColumnType.Real:
                        return m_data[m_offset + 3];
                    default:
                        return 0;
                }
            }
        }
        /// <summary>
        /// For character and binary types, the maximum length is a 16-bit value at header bytes 2
        /// and 3.
        /// </summary>
        public int MaxLength
        {
            get
            {
                ColumnType xtype = XType;
                switch (xtype)
                {
                    case ColumnType.NChar:
                    case ColumnType.NVarChar:
                    case ColumnType.Binary:
                    case ColumnType.Char:
                    case ColumnType.VarBinary:
                    case ColumnType.VarChar:
                        return DataReader.ReadInt16(m_data, m_offset + 2);
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// For character types only, the collation id is a 32-bit value at header bytes 4 to 7.
        /// </summary>
        public int CollationId
        {
            get
            {
                switch (XType)
                {
                    case ColumnType.Char:
                    case ColumnType.VarChar:
                    case ColumnType.NChar:
                    case ColumnType.NVarChar:
                        return (int)DataReader.ReadInt32(m_data, m_offset + 4);
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// The header is 2 bytes, plus 2 more for the numeric group, 6 more for character types, 2
        /// more for binary types and none for other types. Value repeats this table, so the two
        /// must be changed together.
        /// </summary>
        public byte[] GetData()
        {
            if (m_data.Length == 0) return new byte[0];

            int offset = m_offset + 2;

            switch (XType)
            {
                case ColumnType.Decimal:
                case ColumnType.Numeric:
                case ColumnType.Float:
                case ColumnType.Real:
                    offset += 2;
                    break;
                case ColumnType.Char:
                case ColumnType.VarChar:
                case ColumnType.NChar:
                case ColumnType.NVarChar:
                    offset += 6;
                    break;
                case ColumnType.Binary:
                case ColumnType.VarBinary:
                    offset += 2;
                    break;
            }

            // The value length is the slice length minus the header; for example, a 12-byte
            // VarChar slice has an 8-byte header and 4 value bytes. A slice shorter than its
            // header gives null.
            int length = m_length - (offset - m_offset);
            if (length < 0) return null;

            return DataReader.ExtractBytes(m_data, offset, length);
        }

        public object Value
        {
            get
            {
                // An empty buffer is a database null (DBNull), while a slice shorter than its
                // header gives a plain null.
                if (m_data.Length == 0) return DBNull.Value;

                int offset = m_offset + 2;

                switch (XType)
                {
                    case ColumnType.Decimal:
                    case ColumnType.Numeric:
                    case ColumnType.Float:
                    case ColumnType.Real:
                        offset += 2;
                        break;
                    case ColumnType.Char:
                    case ColumnType.VarChar:
                    case ColumnType.NChar:
                    case ColumnType.NVarChar:
                        offset += 6;
                        break;
                    case ColumnType.Binary:
                    case ColumnType.VarBinary:
                        offset += 2;
                        break;
                }

                int length = m_length - (offset - m_offset);
                if (length < 0) return null;

                // Precision, Scale and CollationId each read the header again, so each is 0 for
                // types that do not carry it.
                return DataReader.ReadSqlValue(m_data, offset, 0, length, XType, Precision, Scale, CollationId);
            }
        }

        /// <summary>
        /// A null Value becomes an empty string.
        /// </summary>
        public override string ToString()
        {
            object value = Value;
            if (value == null) return String.Empty;
            return value.ToString();
        }
    }
}
