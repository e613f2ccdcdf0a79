/*
 * Presents several source streams as one striped sequence of fixed-size blocks. Each media is an
 * ordered list of segments, added by Write(int, Stream, long, long) after Open. Logical blocks are
 * dealt round-robin across the medias, so block n lives on media n % MediaCount at media block n /
 * MediaCount. Read maps the current position this way, loads one block at a time into a single
 * cached buffer and copies bytes out of it. Open, Close, Write, Read and Seek lock the instance,
 * and each segment also locks its source stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// RaidStream
    /// </summary>
    public class RaidStream : Stream, IRaidStream
    {
        private class MediaBlockInfo
        {
            readonly Stream m_stream;
            readonly long   m_offset;
            readonly long   m_size;

            public MediaBlockInfo(Stream stream, long offset, long size)
            {
                m_stream = stream;
                m_offset = offset;
                m_size   = size;
            }

            public Stream Stream
            {
                get { return m_stream; }
            }

            public long Offset
            {
                get { return m_offset; }
            }

            public long Size
            {
                get { return m_size; }
            }

            /// <summary>
            /// Reads within one segment: the request must end inside the segment's size. The source
            /// position is set on every call, since other segments on the same stream may have
            /// moved it, and ReadExactly throws if the source ends early.
            /// </summary>
            public void Read(long blockOffset, byte[] data, int offset, int size)
            {
                lock(m_stream)
                {
                    if (blockOffset + size > m_size)
                    {
                        throw new Exception(Resources.GetString("Error_InvalidBlockSize"));
                    }
                    m_stream.Position = m_offset + blockOffset;
                    m_stream.ReadExactly(data, offset, size);
                }
            }
        }

        private class MediaBlockData
        {
            readonly byte[] m_data;

            int  m_mediaIndex      = -1;
            long m_mediaBlockIndex = -1;

            public MediaBlockData(int size)
            {
                m_data = new byte[size];
            }

            public byte[] Data
            {
                get { return m_data; }
            }

            public int MediaIndex
            {
                get { return m_mediaIndex; }
            }

            public long MediaBlockIndex
            {
                get { return m_mediaBlockIndex; }
            }

            public void Load(int mediaIndex, long mediaBlockIndex, MediaBlockInfo blockInfo, long blockOffset)
            {
                // Cleared before reading, so a read that throws leaves no buffer that looks like a
                // valid cached block.
                m_mediaIndex      = -1;
                blockInfo.Read(blockOffset, m_data, 0, m_data.Length);
                m_mediaIndex      = mediaIndex;
                m_mediaBlockIndex = mediaBlockIndex;
            }
        }
        
        private long            m_position = 0;
        private long            m_length = 0;
        /// <summary>
        /// The outer index is the media and the inner list holds that media's segments in the order
        /// written; null until Open.
        /// </summary>
        private List<List<MediaBlockInfo>>   m_medias = null;

        private int m_blockSize = 512;

        private int m_activeMedia = 0;
        private int m_recordsetId = 0;

        /// <summary>
        /// A single cached block shared by all reads; Flush and Close discard it.
        /// </summary>
        private MediaBlockData m_currentData = null;

        public RaidStream(int blockSize, int recordsetId)
        {
            m_blockSize = blockSize;
            m_recordsetId = recordsetId;
        }

        #region Stream members
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override long Length
        {
            get { return m_length; }
        }

        public override long Position
        {
            get 
            {
                return m_position;
            }
            set
            {
                Seek(value, SeekOrigin.Begin);
            }
        }

        public int BlockSize
        {
            get { return m_blockSize; }
        }

        public int MediaCount
        {
            // Zero before Open and after Close.
            get { return m_medias == null ? 0 : m_medias.Count; }
        }

        public int ActiveMedia
        {
            get { return m_activeMedia; }
        }

        public int RecordsetID
        {
            get { return m_recordsetId; }
        }

        public override void Flush()
        {
            // Dropping the cached block makes the next Read load again from the sources.
            m_currentData = null;
            foreach(List<MediaBlockInfo> media in m_medias)
            {
                foreach(MediaBlockInfo blockInfo in media)
                {
                    if (blockInfo.Stream != null)
                    {
                        blockInfo.Stream.Flush();
                    }
                }
            }
        }

        public override void SetLength(long value)
        {
            throw new Exception(Resources.GetString("Error_NotImplemented"));
        }
        #endregion

        #region Methods
        /// <summary>
        /// Open stream.
        /// </summary>
        public void Open()
        {
            lock(this)
            {
                // Must run before Write, which appends to this list.
                m_medias = new List<List<MediaBlockInfo>>();
                m_position = 0;
                m_length = 0;

                m_activeMedia = 0;
            }
        }

        /// <summary>
        /// Close stream
        /// </summary>
        public override void Close()
        {
            lock(this)
            {
                // The source streams are only dropped, not closed.
                m_medias = null;
                m_position = 0;
                m_length = 0;
                m_activeMedia = 0;
                m_currentData = null;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {

        }

        public void Write(int activeMedia, Stream stream, long offset, long count)
        {
            lock(this)
            {
                m_activeMedia = activeMedia;
                // Adds empty media lists as needed, so writing to media 3 first creates medias 0
                // through 3.
                while (m_activeMedia >= m_medias.Count)
                {
                    m_medias.Add(new List<MediaBlockInfo>());
                }
                // Segment sizes must be whole blocks, so block boundaries line up within each
                // media.
                if (count % m_blockSize != 0)
                {
                    throw new Exception(Resources.GetString("Error_InvalidBlockSize"));
                }
                MediaBlockInfo bi = new MediaBlockInfo(stream, offset, count);
                m_medias[m_activeMedia].Add(bi);
                m_length += count;
                // Leaves the position at the end; set Seek or Position before reading.
                m_position = m_length;
            }
        }

        /// <summary>
        /// Read one block.
        /// </summary>
        /// <param name="buffer">Data buffer</param>
        /// <param name="offset">Data offset</param>
        /// <param name="count">Data count (must be equal to block size)</param>
        /// <returns>Number of bytes read.</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock(this)
            {
                int result = 0;
                // Stops at the stream length, so a read near the end returns fewer bytes than
                // asked and returns 0 at the end. With no segments, Length is 0 and nothing is
                // read.
                while (result < count && m_position < m_length)
                {
                    // For example, with block size 512, two medias and position 1300, this gives
                    // block 2 at offset 276, media 0 and media block 1. At most 236 bytes come
                    // from this block before the next pass moves on.
                    long readBlock = m_position / m_blockSize;
                    int readOffset = (int)(m_position % m_blockSize);
                    int readMedia = (int)(readBlock % m_medias.Count);
                    long readMediaBlock = readBlock / m_medias.Count;
                    byte[] block = getDataBlock(readMedia, readMediaBlock);
                    int readCount = count - result;
                    if (readOffset + readCount > m_blockSize)
                    {
                        readCount = m_blockSize - readOffset;
                    }
                    Array.Copy(block, readOffset, buffer, offset + result, readCount);
                    result += readCount;
                    m_position += readCount;
                }
                return result;
            }
        }

        private byte[] getDataBlock(int mediaIndex, long mediaBlockIndex)
        {
            if (m_currentData == null)
            {
                m_currentData = new MediaBlockData(m_blockSize);
            }
            // Reloads only when a different block is needed, so small reads one after another
            // within a block use the cached copy.
            if (m_currentData.MediaIndex != mediaIndex ||
                m_currentData.MediaBlockIndex != mediaBlockIndex)
            {
                long blockOffset = mediaBlockIndex * m_blockSize;
                long totalOffset = 0;
                foreach (MediaBlockInfo blockInfo in m_medias[mediaIndex])
                {
                    // Walks the media's segments, adding up their sizes, until it reaches the one
                    // that holds the wanted offset. For example, with segments of 1024 and 2048
                    // bytes and a block offset of 1536, the second segment is chosen at offset
                    // 512.
                    if (totalOffset + blockInfo.Size > blockOffset)
                    {
                        long endOffset = blockOffset - totalOffset;
                        m_currentData.Load(
                            mediaIndex, mediaBlockIndex,
                            blockInfo, endOffset);
                        break;
                    }
                    totalOffset += blockInfo.Size;
                }
                // No segment reached that offset, so the media holds fewer blocks than the stripe
                // layout asks for.
                if (m_currentData.MediaIndex != mediaIndex ||
                    m_currentData.MediaBlockIndex != mediaBlockIndex)
                {
                    throw new Exception(Resources.GetString("Error_InvalidBlockSize"));
                }
            }
            return m_currentData.Data;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            lock(this)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        m_position = offset;
                        break;
                    case SeekOrigin.Current:
                        m_position += offset;
                        break;
                    case SeekOrigin.End:
                        m_position = m_length + offset;
                        break;
                }
                // Out-of-range positions are clamped to the range 0 to Length rather than
                // rejected.
                if (m_position < 0) m_position = 0;
                else if (m_position > m_length) m_position = m_length;
                return m_position;
            }
        }
        #endregion
    }
}
