/*
 * Write-only stream that cuts its bytes into fixed-size blocks and hands each one to an
 * IPublisher, keyed by publish time, region, table name and the block's starting offset. Write
 * sends each block as it fills and keeps a trailing partial block in m_BlockBuffer. Flush, a
 * Position change or Dispose sends that partial block. Seeking to a point inside a block first
 * fetches the stored block back from the publisher, so a partial rewrite keeps that block's
 * existing bytes.
 */
using System;
using System.IO;

namespace SelreLix
{
    public class PublisherStream : System.IO.Stream
    {
        protected IPublisher m_Publisher;
        protected DateTime m_PublishTime;
        protected string m_RegionGUID;
        protected string m_TableName;
        /// <summary>
        /// Offset of the first byte of the buffered block. It stays a multiple of the block size,
        /// since the Position setter rounds down and Write advances it by whole blocks.
        /// </summary>
        protected long m_Position = 0;        
        protected byte[]  m_BlockBuffer = null;
        /// <summary>
        /// Write position within the buffered block; Position is m_Position plus this.
        /// </summary>
        protected int m_BufferPos =0;
        /// <summary>Bytes of the block in m_BlockBuffer that are stored already; a flush keeps them.</summary>
        protected int m_BufferLength = 0;
        /// <summary>
        /// True when the buffer holds nothing that the publisher has not yet received.
        /// </summary>
        protected bool m_bFlushed = true;

        public PublisherStream(IPublisher publisher, DateTime publishTime, string regionGUID, string tableName)
        {
            m_Publisher = publisher;
            m_PublishTime = publishTime;
            m_RegionGUID = regionGUID;
            m_TableName = tableName;
            m_BlockBuffer = new byte[publisher.GetBlockSize()];
        }


        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanTimeout
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override long Length
        {
            get { throw new NotImplementedException(); }
        }

        public override long Position
        {
            get { return m_Position + m_BufferPos; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException("Position");
                }
                Flush();
                // With a block size of 4096, seeking to 5000 gives an in-block offset of 904 and a
                // block start of 4096.
                m_BufferPos =(int)(value % m_BlockBuffer.Length);
                m_Position = value - m_BufferPos;
                m_BufferLength = 0;
                if (m_BufferPos > 0)
                {
                    // Seeking into the middle of a stored block reloads it, so the next partial
                    // flush rewrites that block with its stored bytes rather than with stale buffer
                    // contents. Bytes past its stored end read as zeros.
                    Array.Clear(m_BlockBuffer, 0, m_BlockBuffer.Length);
                    byte[] block = m_Publisher.GetDataBlock(m_PublishTime, m_RegionGUID, m_TableName, m_Position);
                    if (block != null)
                    {
                        m_BufferLength = Math.Min(block.Length, m_BlockBuffer.Length);
                        Buffer.BlockCopy(block, 0, m_BlockBuffer, 0, m_BufferLength);
                        m_bFlushed = true;
                    }
                }
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    Position = offset;
                    break;
                case SeekOrigin.Current:
                    Position = Position + offset;
                    break;
                case SeekOrigin.End:
                    throw new NotImplementedException();
                default:
                    throw new ArgumentOutOfRangeException("origin");
            }
            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Flush();
            }
            base.Dispose(disposing);
        }

        public override void Flush()
        {
            // Only a partly filled block is sent here; whole blocks were already sent by Write. It
            // is sent with its stored bytes past the write position.
            if (!m_bFlushed && m_BufferPos > 0)
            {
                // For example, a reloaded block holding 100 stored bytes and rewritten up to
                // offset 50 is sent as all 100 bytes.
                m_Publisher.SetDataBlock(m_PublishTime, m_RegionGUID, m_TableName, m_Position, m_BlockBuffer, 0, Math.Max(m_BufferPos, m_BufferLength));
                m_bFlushed = true;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new InvalidOperationException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while(count > 0)
            {
                int thisCount = m_BlockBuffer.Length - m_BufferPos;
                if (count >= thisCount)
                {
                    // When the buffer is empty and the input covers a full block, the block is
                    // sent straight from the caller's array without being copied.
                    if (m_BufferPos == 0)
                    {
                        m_Publisher.SetDataBlock(m_PublishTime, m_RegionGUID, m_TableName, m_Position, buffer, offset, m_BlockBuffer.Length);
                    }
                    else
                    {
                        // Fills the rest of the buffer. With a block size of 10, a buffer position
                        // of 7 and 5 bytes to write, 3 bytes complete this block and the loop
                        // leaves 2 for the next one.
                        Buffer.BlockCopy(buffer, offset, m_BlockBuffer, m_BufferPos, thisCount);
                        m_Publisher.SetDataBlock(m_PublishTime, m_RegionGUID, m_TableName, m_Position, m_BlockBuffer, 0, m_BlockBuffer.Length);
                        m_BufferPos = 0;
                        m_BufferLength = 0;
                    }
                    m_Position += m_BlockBuffer.Length;
                    offset += thisCount;
                    count -= thisCount;
                    m_bFlushed = true;
                }
                else
                {
                    // The rest fits without completing a block, so it stays buffered until a later
                    // Write fills the block or Flush sends it.
                    Buffer.BlockCopy(buffer, offset, m_BlockBuffer, m_BufferPos, count);
                    m_BufferPos += count;
                    m_bFlushed = false;
                    return;
                }
            }
        }
    }
}
