using System;
using System.Collections.Generic;
using System.Data;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Represents a table: its columns and the rows read.
    /// </summary>
    public class Table
    {
        private int m_objectId;
        private string m_name;
        private ColumnInfo[] m_columns;
        private List<TableRow> m_rows = new List<TableRow>();

        /// <summary>
        /// Initializes new instance of <see cref="Table"/> class.
        /// </summary>
        public Table(int objectId, string name, ColumnInfo[] columns)
        {
            m_objectId = objectId;
            m_name = name;
            m_columns = columns;
        }

        public int ObjectID { get { return m_objectId; } }

        public string Name { get { return m_name; } }

        public ColumnInfo[] Columns { get { return m_columns; } }

        public List<TableRow> Rows { get { return m_rows; } }

        /// <summary>
        /// Returns the columns and the rows as a <see cref="DataTable"/>.
        /// </summary>
        public DataTable AsDataTable()
        {
            // Columns are added in m_columns order, and each row's values are built in that same
            // order below, because Rows.Add(object[]) assigns values by position.
            DataTable dt = new DataTable(m_name);
            foreach (ColumnInfo c in m_columns)
            {
                DataColumn dc = dt.Columns.Add(c.Name, c.DataType);
                // Every column accepts DBNull, since any value of a read row may be missing.
                dc.AllowDBNull = true;
            }

            foreach (TableRow row in m_rows)
            {
                object[] values = new object[m_columns.Length];
                for (int i = 0; i < m_columns.Length; i++)
                {
                    object value = row[m_columns[i].Name];
                    // A value is looked up by column name; a null becomes DBNull.Value, the
                    // DataTable form of a missing value.
                    values[i] = value ?? DBNull.Value;
                }
                dt.Rows.Add(values);
            }

            return dt;
        }
    }
}
