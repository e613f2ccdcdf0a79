/*
 * Numeric node-type codes for blob storage records, stored as unsigned 16-bit values.
 */
namespace Quest.DatabaseReader.SqlServer.PL
{
    public enum BlobNodeType : ushort
    {
        SMALL_ROOT = 0,
        BLB_LARGE_INTERNAL = 2,
        LARGE_ROOT_2 = 4,
        LARGE_ROOT_5 = 5,
        BLB_LARGE_DATA = 3,
        BLB_NULL_ROOT = 8
    }
}
