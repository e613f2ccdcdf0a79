/*
 * Gives a forward-only, data-reader style cursor over rows already loaded into a Table. Read moves
 * an index through Table.Rows, and the getters take values from the current row. GetValue turns
 * BlobPointer values into data through the IRowReader. If a blob cannot be restored, the optional
 * callback decides between returning DBNull and throwing. Close drops the table, which is what
 * IsClosed reports.
 */
using System;
using System.Text;
using System.Data;
using Quest.DatabaseReader.SqlServer.PL.Exceptions;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public class TableDataReader : ITableDataReader
    {
        /// <summary>
        /// The index starts at -1 so that the first Read moves to row 0.
        /// </summary>
        public TableDataReader(Table table, IRowReader blobReader, ICallbackHandler callback)
        {
            m_table = table;
            m_reader = blobReader;
            m_callback = callback;
            m_index = -1;
            m_row = null;
        }

        public Table Table
        {
            get { return m_table; }
        }
        public TableRow CurrentRow
        {
            get { return m_row; }
        }

        #region IDataReader Members
        public void Close()
        {
            m_table = null;
            m_reader = null;
            m_row = null;
            m_index = -1;
        }

        public int Depth
        {
            get { return 0; }
        }

        /// <summary>
        /// Schema tables, GetBytes and GetChars are not supported and throw.
        /// </summary>
        public DataTable GetSchemaTable()
        {
            throw new Exception(Resources.GetString("Error_NotImplemented"));
        }

        public bool IsClosed
        {
            get { return m_table == null; }
        }

        public bool NextResult()
        {
            return false;
        }

        /// <summary>
        /// Example with two rows: the first two calls return true, for rows 0 and 1, and the third
        /// returns false. The index keeps increasing on each call.
        /// </summary>
        public bool Read()
        {
            m_index++;
            if (m_table.Rows.Count <= m_index)
                return false;
            m_row = m_table.Rows[m_index];
            return true;
        }

        /// <summary>
        /// Reports the number of loaded rows, not a count of changes.
        /// </summary>
        public int RecordsAffected
        {
            get { return m_table.Rows.Count; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region IDataRecord Members

        public int FieldCount
        {
            get { return m_table.Columns.Length; }
        }

        /// <summary>
        /// Each typed getter casts the current row's stored value directly instead of converting
        /// it; only GetChar uses Convert.
        /// </summary>
        public bool GetBoolean(int i)
        {
            return (bool)m_row[m_row.Columns[i]];
        }

        public byte GetByte(int i)
        {
            return (byte)m_row[m_row.Columns[i]];
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            throw new Exception(Resources.GetString("Error_NotImplemented"));
        }

        public char GetChar(int i)
        {
            return Convert.ToChar(m_row[m_row.Columns[i]]);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new Exception(Resources.GetString("Error_NotImplemented"));
        }

        /// <summary>
        /// Nested readers are not supported; returns null.
        /// </summary>
        public IDataReader GetData(int i)
        {
            return null;
        }

        /// <summary>
        /// Reads the type name from the table's columns, while the value getters index the current
        /// row's columns.
        /// </summary>
        public string GetDataTypeName(int i)
        {
            return m_table.Columns[i].TypeName;
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime)m_row[m_row.Columns[i]];
        }

        public decimal GetDecimal(int i)
        {
            return (decimal)m_row[m_row.Columns[i]];
        }

        public double GetDouble(int i)
        {
            return (double)m_row[m_row.Columns[i]];
        }

        public Type GetFieldType(int i)
        {
            return m_row.Columns[i].DataType;
        }

        public float GetFloat(int i)
        {
            return (float)m_row[m_row.Columns[i]];
        }

        public Guid GetGuid(int i)
        {
            return (Guid)m_row[m_row.Columns[i]];
        }

        public short GetInt16(int i)
        {
            return (Int16)m_row[m_row.Columns[i]];
        }

        public int GetInt32(int i)
        {
            return (int)m_row[m_row.Columns[i]];
        }

        public long GetInt64(int i)
        {
            return (Int64)m_row[m_row.Columns[i]];
        }

        public string GetName(int i)
        {
            return m_table.Columns[i].Name;
        }

        /// <summary>
        /// Compares names with case-sensitive ==. Returns -1 when no column matches.
        /// </summary>
        public int GetOrdinal(string name)
        {
            for (int i = 0; i < m_table.Columns.Length; i++)
                if (m_table.Columns[i].Name == name)
                    return i;
            return -1;
        }

        public string GetString(int i)
        {
            return (string)m_row[m_row.Columns[i]];
        }

        /// <summary>
        /// Only BlobPointer values are resolved; all other values are returned as stored.
        /// </summary>
        public object GetValue(int i)
        {
            ColumnInfo col = m_row.Columns[i];
            object val = m_row[col];
            if (val is BlobPointer)
            {
                val = (val as BlobPointer).ReadByType(m_reader);
                // A null result means the blob could not be restored. With a callback, the
                // "BLOB_NO_RESTORE" query defaults to false; if it answers yes, DBNull is
                // returned, otherwise an exception is thrown. Without a callback, it always
                // throws.
                if (val == null)
                {
                    if (m_callback != null)
                    {
                        if (!m_callback.QueryContinue("BLOB_NO_RESTORE", false, Resources.GetString("Error_CannotRestoreBlob")))
                            throw new Exception(Resources.GetString("Error_CannotRestoreBlob"));
                        return DBNull.Value;
                    }
                    throw new Exception(Resources.GetString("Error_CannotRestoreBlob"));
                }
                return val;
            }
            return val;
        }

        /// <summary>
        /// Fills at most as many values as both the array and the row allow: an array of 3 with 5
        /// columns gets 3 values, and the method returns 3.
        /// </summary>
        public int GetValues(object[] values)
        {
            int length = Math.Min(values.Length, m_row.Columns.Length);
            for (int i = 0; i < length; i++)
                values[i] = GetValue(i);
            return length;
        }

        /// <summary>
        /// Checks the stored value without resolving blobs, so a BlobPointer is never treated as
        /// null here.
        /// </summary>
        public bool IsDBNull(int i)
        {
            return m_row[m_row.Columns[i]] is DBNull;
        }

        public object this[string name]
        {
            get
            {
                return GetValue(GetOrdinal(name));
            }
        }

        public object this[int i]
        {
            get
            {
                return GetValue(i);
            }
        }
        #endregion

        private Table m_table;
        private ICallbackHandler m_callback;
        private int m_index;
        /// <summary>
        /// Used only to resolve blob values; it is cleared by Close.
        /// </summary>
        private IRowReader m_reader;
        private TableRow m_row;
    }
}
