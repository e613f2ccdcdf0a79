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
        private const int c_linksOffset = 24;
        private const int c_linkSize = 12;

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
                        return DataReader.ReadInt16(this.Data, this.Offset + 14);

                    case BlobNodeType.BLB_LARGE_DATA:
                        return this.Length - 14;

                    case BlobNodeType.BLB_LARGE_INTERNAL:
                    case BlobNodeType.LARGE_ROOT_2:
                    case BlobNodeType.LARGE_ROOT_5:
                    {
                        int count = LinkCount;
                        if (count == 0)
                            return 0;
                        return DataReader.ReadInt32(this.Data, this.Offset + c_linksOffset + (count - 1) * c_linkSize);
                    }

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
                    stream.Write(this.Data, this.Offset + 14, (int)DataSize);
                    return true;

                case BlobNodeType.BLB_LARGE_INTERNAL:
                case BlobNodeType.LARGE_ROOT_2:
                case BlobNodeType.LARGE_ROOT_5:
                {
                    long written = 0;
                    for (int i = 0; i < LinkCount; i++)
                    {
                        int link = this.Offset + c_linksOffset + i * c_linkSize;
                        long end = DataReader.ReadInt32(this.Data, link);
                        RECORD_ID child = (RECORD_ID)DataReader.ReadStruct(this.Data, link + 4, typeof(RECORD_ID));
                        PageRow childRow = reader.GetRow(child);
                        if (childRow == null)
                            return false;

                        // the child may hold more than the part this link covers
                        MemoryStream part = new MemoryStream();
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
    }
}
