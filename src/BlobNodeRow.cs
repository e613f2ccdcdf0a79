/*
 * Copies the bytes of a large value out of its storage records: a node is a small root holding its
 * bytes inline, a data fragment, or a root or internal node listing links to child records. Write
 * walks the links depth-first, fetching each child through the IRowReader and recursing into it,
 * while DataSize reads the total size from the same layout. Each link holds the cumulative end
 * offset of the data it covers, followed by the child's RECORD_ID.
 */
using System;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// A record of a text/image or max-type LOB tree: a root, an internal node or a data fragment.
    /// </summary>
    public class BlobNodeRow : PageRow
    {
        private const int c_typeOffset = 12;
        private const int c_dataOffset = 14;
        private const int c_rootLinksOffset = 24;
        private const int c_rootLinkSize = 12;
        private const int c_internalLinksOffset = 20;
        private const int c_internalLinkSize = 16;

        public BlobNodeRow(PageRow pageRow)
            : base(pageRow)
        {
        }

        public BlobNodeType NodeType
        {
            get { return (BlobNodeType)DataReader.ReadInt16(this.Data, this.Offset + c_typeOffset); }
        }

        private int LinkCount
        {
            get { return DataReader.ReadInt16(this.Data, this.Offset + 16); }
        }

        /// <summary>
        /// Gets the size of the data under this node.
        /// </summary>
        public long DataSize
        {
            get
            {
                switch (NodeType)
                {
                    case BlobNodeType.SMALL_ROOT:
                        // A small root keeps its length in the int16 at +14 and its bytes from
                        // +20.
                        return DataReader.ReadInt16(this.Data, this.Offset + 14);

                    case BlobNodeType.BLB_LARGE_DATA:
                        // The int16 at +2 less the 14-byte header gives the fragment's payload, so
                        // a value of 100 yields 86 bytes.
                        return DataReader.ReadInt16(this.Data, this.Offset + 2) - c_dataOffset;

                    case BlobNodeType.BLB_LARGE_INTERNAL:
                    case BlobNodeType.LARGE_ROOT_2:
                    case BlobNodeType.LARGE_ROOT_5:
                        // Link ends are cumulative, so the last link's end is the size of the
                        // whole value, and a node with no links has size 0.
                        return LinkCount == 0 ? 0 : getLinkEnd(LinkCount - 1);

                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Writes the data under this node into the stream.
        /// </summary>
        public bool Write(IRowReader reader, Stream stream)
        {
            switch (NodeType)
            {
                case BlobNodeType.SMALL_ROOT:
                    stream.Write(this.Data, this.Offset + 20, (int)DataSize);
                    return true;

                case BlobNodeType.BLB_LARGE_DATA:
                    stream.Write(this.Data, this.Offset + c_dataOffset, (int)DataSize);
                    return true;

                case BlobNodeType.BLB_LARGE_INTERNAL:
                case BlobNodeType.LARGE_ROOT_2:
                case BlobNodeType.LARGE_ROOT_5:
                {
                    // written is the end of the data already emitted, so each link adds at most
                    // end - written bytes; with ends 8000 and 12000, the second child adds at most
                    // 4000.
                    long written = 0;
                    for (int i = 0; i < LinkCount; i++)
                    {
                        long end = getLinkEnd(i);
                        RECORD_ID child = getLink(i);
                        PageRow childRow = reader.GetRow(child);
                        if (childRow == null)
                            return false;

                        // the child may hold more than the part this link covers
                        MemoryStream part = new MemoryStream();
                        // A missing or failing child aborts the whole write with false, after the
                        // earlier parts have already gone to the stream.
                        if (!new BlobNodeRow(childRow).Write(reader, part))
                            return false;
                        stream.Write(part.GetBuffer(), 0, (int)Math.Min(part.Length, end - written));
                        written = end;
                    }
                    return true;
                }

                case BlobNodeType.BLB_NULL_ROOT:
                    return true;

                default:
                    return false;
            }
        }

        private bool IsInternal
        {
            get { return NodeType == BlobNodeType.BLB_LARGE_INTERNAL; }
        }

        // the end offset of the data under link i: int32 in a root, int64 in an internal node
        private long getLinkEnd(int i)
        {
            if (IsInternal)
                return (long)DataReader.ReadInt64(this.Data, this.Offset + c_internalLinksOffset + i * c_internalLinkSize);
            return DataReader.ReadInt32(this.Data, this.Offset + c_rootLinksOffset + i * c_rootLinkSize);
        }

        private RECORD_ID getLink(int i)
        {
            // Root link i starts at 24 + 12i, so link 2's record id is read at 52; internal link i
            // starts at 20 + 16i, with its id 8 bytes further on.
            int offset = IsInternal ? c_internalLinksOffset + i * c_internalLinkSize + 8 : c_rootLinksOffset + i * c_rootLinkSize + 4;
            return (RECORD_ID)DataReader.ReadStruct(this.Data, this.Offset + offset, typeof(RECORD_ID));
        }
    }
}
