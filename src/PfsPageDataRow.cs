/*
 * Reads allocation flags from a row that holds one status byte per page, starting four bytes past
 * the row offset and indexed by PageNo modulo 8088.
 */
namespace Quest.DatabaseReader.SqlServer.PL
{
    internal class PfsPageDataRow : PageRow
    {
        public PfsPageDataRow(PageRow pageRow)
            : base(pageRow)
        {
        }

        public bool IsPageAllocated(PAGE_ID page)
        {
            return (this.getPageByte(page) & 0x40) != 0;
        }

        public bool IsPageMixed(PAGE_ID page)
        {
            return (this.getPageByte(page) & 0x20) != 0;
        }

        public bool IsPageIAM(PAGE_ID page)
        {
            return (this.getPageByte(page) & 0x10) != 0;
        }

        public bool IsHasGhost(PAGE_ID page)
        {
            return (this.getPageByte(page) & 8) != 0;
        }

        public int GetUsagePercent(PAGE_ID page)
        {
            // The low three bits are a fullness code: 0 to 4 map to 0, 25, 50, 75 and 100 percent,
            // and 5 to 7 give -1. For example, byte 0x62 reads as allocated, mixed and 50.
            switch (getPageByte(page) & 0x07)
            {
                case 0:
                    return 0;
                case 1:
                    return 25;
                case 2:
                    return 50;
                case 3:
                    return 75;
                case 4:
                    return 100;
                default:
                    return -1;
            }
        }

        private byte getPageByte(PAGE_ID page)
        {
            return this.Data[this.Offset + 4 + (page.PageNo % 8088)];
        }
    }
}
