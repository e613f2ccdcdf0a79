namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Represents one table's row.
    /// </summary>
    public class TableRow : PageRow
    {
        /// <summary>
        /// This is the caller's array, not a copy. Columns exposes this same instance, so a change
        /// made through either is seen by both.
        /// </summary>
        private ColumnInfo[] m_columns;

        /// <summary>
        /// Initializes new instance of <see cref="TableRow"/> class.
        /// </summary>
        /// <param name="pageRow"></param>
        /// <param name="columns"></param>
        public TableRow(PageRow pageRow, ColumnInfo[] columns)
            : base(pageRow)
        {
            m_columns = columns;
        }

        /// <summary>
        /// Initializes new instance of <see cref="TableRow"/> class.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="columns"></param>
        public TableRow(byte[] data, int offset, int length, ColumnInfo[] columns)
            : base(data, offset, length)
        {
            m_columns = columns;
        }

        /// <summary>
        /// Gets columns of table.
        /// </summary>
        public ColumnInfo[] Columns { get { return m_columns; } }

        /// <summary>
        /// Gets data in column of specified name.
        /// </summary>
        public object this[string columnName]
        {
            // Linear, case-sensitive ordinal search. With duplicate names the first match wins. A
            // null result means either that no column has this name or that the column's data is
            // null.
            get
            {
                foreach (var c in m_columns)
                {
                    if (c.Name == columnName)
                    {
                        return this[c];
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Gets data in specified column.
        /// </summary>
        public object this[ColumnInfo column]
        {
            get { return GetColumnData(column); }
        }

        /// <summary>
        /// Finds column by it's name.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public ColumnInfo FindColumn(string name)
        {
            // Uses the same matching rule as the name indexer: case-sensitive, first match wins,
            // and null when no column has this name.
            foreach (var c in m_columns)
            {
                if (c.Name == name)
                {
                    return c;
                }
            }

            return null;
        }
    }
}
