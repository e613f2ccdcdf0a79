namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// A record of a non-leaf page of a clustered index.
    /// </summary>
    public class ClusterIndexRow : PageRow
    {
        public ClusterIndexRow(PageRow pageRow)
            : base(pageRow)
        {
        }

        /// <summary>
        /// Gets the child page: it ends the fixed-length part of the record.
        /// </summary>
        public PAGE_ID DownPageID
        {
            get
            {
                // These are the last 6 bytes before MinLength; with MinLength 15 the page id
                // starts 9 bytes into the record.
                return (PAGE_ID)DataReader.ReadStruct(this.Data, this.Offset + this.Page.Header.MinLength - 6, typeof(PAGE_ID));
            }
        }
    }
}
