/*
 * Treats a row as a forwarding stub, whose target record id is read from the row bytes starting
 * one byte after the row offset.
 */
namespace Quest.DatabaseReader.SqlServer.PL
{
    public class ForwardingStubRow : PageRow
    {
        public ForwardingStubRow(PageRow pageRow)
            : base(pageRow)
        {
        }

        /// <summary>
        /// Gets forward to the row.
        /// </summary>
        public RECORD_ID ForwardTo
        {
            get
            {
                return (RECORD_ID)DataReader.ReadStruct(this.Data, this.Offset + 1, typeof(RECORD_ID));
            }
        }
    }
}
