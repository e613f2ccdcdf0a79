/*
 * Exposes the rows of one table as an IDataReader with a single result set. The constructor opens
 * the table's rowsets through TableReader, and Read walks them in order, moving to the next rowset
 * when one runs out of records. When a callback is given, progress is reported as the percentage
 * of pages processed across all rowsets. GetValue turns BLOB pointers into their data and asks the
 * callback whether to go on when one cannot be restored.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public class TableDataReaderEx : ITableDataReader
    {
        private Table m_table;
        private ICallbackHandler m_callback;
        private IPageReader m_dataReader;
        private IRowReader m_blobReader;
        private List<TableReader> m_rowsets;
        private int m_rowsetIndex;
        private TableRow m_row;
        private int m_recordsAffected;
        /// <summary>
        /// Last percentage passed to ProgressStep, so the callback hears only about changes.
        /// </summary>
        private int m_percent;
        private int m_totalPages;
        /// <summary>
        /// Pages of rowsets already exhausted, counted the same way as m_totalPages.
        /// </summary>
        private int m_prevPages;

        public TableDataReaderEx(SystemTables systemTables, Table table, IPageReader dataReader, IRowReader blobReader, ICallbackHandler callback)
        {
            this.m_table = table;
            this.m_dataReader = dataReader;
            this.m_blobReader = blobReader;
            this.m_callback = callback;
            this.m_rowsets = TableReader.OpenRowsets(dataReader, systemTables, table, callback);
            this.m_rowsetIndex = 0;
            this.m_row = null;

            // Page totals matter only for progress, so they are counted only when there is a
            // callback.
            if (m_callback != null)
            {
                foreach (TableReader rowset in m_rowsets)
                {
                    int pages = rowset.GetAllPages().Count;
                    // An empty rowset counts as one page, so each rowset adds at least one and
                    // m_totalPages is positive whenever Read has a row to report, which keeps its
                    // division valid.
                    if (pages == 0)
                    {
                        m_totalPages++;
                    }
                    else
                    {
                        m_totalPages += pages;
                    }
                }
            }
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

        /// <summary>
        /// Afterwards IsClosed reports true and the reader cannot be read again.
        /// </summary>
        public void Close()
        {
            m_callback = null;
            m_table = null;
            m_dataReader = null;
            m_blobReader = null;
            m_rowsets = null;
            m_rowsetIndex = -1;
            m_row = null;
        }

        public int Depth
        {
            get { return 0; }
        }
        public DataTable GetSchemaTable()
        {
            throw new Exception(Resources.GetString("Error_NotImplemented"));
        }

        public bool IsClosed
        {
            get { return m_rowsets == null; }
        }

        public bool NextResult()
        {
            return false;
        }

        public bool Read()
        {
            // Exhausted and empty rowsets are passed over in this loop, so false comes only after
            // the last one, and m_row keeps the last row returned.
            while (m_rowsetIndex < m_rowsets.Count)
            {
                TableReader rowset = m_rowsets[m_rowsetIndex];
                if (rowset.NextRecord())
                {
                    m_row = rowset.CurrentRow;

                    if (m_callback != null)
                    {
                        // Example: 200 pages in total, 50 in finished rowsets and 30 processed in
                        // the current one give (50 + 30) * 100 / 200 = 40 percent.
                        int per = (m_prevPages + rowset.ProcessedPages) * 100 / m_totalPages;
                        if (m_percent != per)
                        {
                            m_percent = per;
                            m_callback.ProgressStep(m_percent);
                        }
                    }

                    m_recordsAffected++;
                    return true;
                }

                if (m_callback != null)
                {
                    // Adds the finished rowset's pages with the same one-page rule as the
                    // constructor, so m_prevPages reaches m_totalPages at the end.
                    int pages = m_rowsets[m_rowsetIndex].GetAllPages().Count;
                    if (pages == 0)
                    {
                        m_prevPages++;
                    }
                    else
                    {
                        m_prevPages += pages;
                    }
                }
                
                
                m_rowsetIndex++;                           
            }
            return false;
        }

        public int RecordsAffected
        {
            get { return m_recordsAffected; }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Close();
        }

        #endregion

        #region IDataRecord Members

        /// <summary>
        /// Names, ordinals, type names and the field count come from the table's columns, while the
        /// value getters index the current row's columns.
        /// </summary>
        public int FieldCount
        {
            get { return m_table.Columns.Length; }
        }

        public bool GetBoolean(int i)
        {
            // The typed getters unbox the stored value directly, so the column must hold exactly
            // that type (an int cannot be read by GetInt64), and BLOB pointers are not resolved
            // here; only GetValue resolves them.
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

        public IDataReader GetData(int i)
        {
            return null;
        }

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
            return (short)m_row[m_row.Columns[i]];
        }

        public int GetInt32(int i)
        {
            return (int)m_row[m_row.Columns[i]];
        }

        public long GetInt64(int i)
        {
            return (long)m_row[m_row.Columns[i]];
        }

        public string GetName(int i)
        {
            return m_table.Columns[i].Name;
        }

        public int GetOrdinal(string name)
        {
            // Names are matched case-sensitively, and -1 is returned when no column matches.
            for (int i = 0; i < m_table.Columns.Length; i++)
            {
                if (m_table.Columns[i].Name == name)
                {
                    return i;
                }
            }

            return -1;
        }

        public string GetString(int i)
        {
            return (string)m_row[m_row.Columns[i]];
        }

        public object GetValue(int i)
        {
            ColumnInfo column = m_row.Columns[i];
            object obj = m_row[column];
            if (obj is BlobPointer)
            {
                // Without a blob reader, the BlobPointer object itself is returned.
                if (m_blobReader != null)
                {
                    obj = (obj as BlobPointer).ReadByType(m_blobReader);
                    if (obj == null)
                    {
                        // With a callback the user may choose to go on, in which case the value
                        // becomes DBNull; declining, or having no callback, raises an error.
                        if (m_callback != null)
                        {
                            if (!m_callback.QueryContinue("BLOB_NO_RESTORE", false, Resources.GetString("Error_CannotRestoreBlob")))
                            {
                                throw new Exception(Resources.GetString("Error_CannotRestoreBlob"));
                            }

                            return DBNull.Value;
                        }
                        else
                        {
                            throw new Exception(Resources.GetString("Error_CannotRestoreBlob"));
                        }
                    }

                }
                return obj;
            }
            
            return obj;
        }

        public int GetValues(object[] values)
        {
            // Fills only as many slots as both the array and the row have, and returns that count.
            int count = Math.Min(values.Length, m_row.Columns.Length);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }

            return count;
        }

        public bool IsDBNull(int i)
        {
            ColumnInfo column = m_row.Columns[i];
            return m_row.IsDBNull(column);
        }

        public object this[string name]
        {
            get { return GetValue(GetOrdinal(name));}
        }

        public object this[int i]
        {
            get { return GetValue(i); }
        }

        #endregion
    }
}
