using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// The system tables of SQL Server 7/2000. (To be completed.)
    /// </summary>
    internal class SystemTables2000 : SystemTables
    {
        private static ColumnInfo[] m_sysfiles1Columns;

        internal static ColumnInfo[] Sysfiles1ColumnsStatic
        {
            get
            {
                if (m_sysfiles1Columns == null)
                {
                    m_sysfiles1Columns = new ColumnInfo[] {
                        new ColumnInfo ("status",1,(int) PlSystemTypeCode.INT,1,4,4,0,10,0),
                        new ColumnInfo ("fileid",2,(int) PlSystemTypeCode.SMALLINT,1,2,8,0,5,0),
                        new ColumnInfo ("name",3,(int) PlSystemTypeCode.NAME,1,256,10,0,128,0),
                        new ColumnInfo ("filename",4,(int) PlSystemTypeCode.NAME,1,520,266,0,260,0) };
                }
                return m_sysfiles1Columns;
            }
        }

        internal SystemTables2000(IPageReader reader)
            : base(reader)
        {
        }

        public override int Version
        {
            get { return 8; }
        }

        public override int Sysfiles1ObjectId
        {
            get { return 8; }
        }

        internal override ColumnInfo[] Sysfiles1Columns
        {
            get { return Sysfiles1ColumnsStatic; }
        }
    }
}
