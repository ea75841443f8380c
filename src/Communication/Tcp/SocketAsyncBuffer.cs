using System.Collections.Generic;
using System.Net.Sockets;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// Cuts one large array into equal slices for SocketAsyncEventArgs. Freed slices are reused
    /// last-in first-out before new ones are cut.
    /// </summary>
    internal class SocketAsyncBuffer
    {
        private byte[] m_buffer;
        private readonly int m_perBufferSize = 1024;
        private int m_offset;
        private Stack<int> m_freeIndexPool;

        public SocketAsyncBuffer(int totalBufferSize, int perBufferSize)
        {
            this.m_buffer = new byte[totalBufferSize];
            this.m_offset = 0;
            this.m_perBufferSize = perBufferSize;
            m_freeIndexPool = new Stack<int>();
        }

        public bool SetBuffer(SocketAsyncEventArgs args)
        {
            // Clients are set up and closed on different threads, so the free slots are locked.
            lock (m_freeIndexPool)
            if (m_freeIndexPool.Count > 0)
            {
                args.SetBuffer(m_buffer, m_freeIndexPool.Pop(), m_perBufferSize);
            }
            else
            {
                // With a total of 4096 and slices of 1024, the slices start at 0, 1024, 2048 and
                // 3072. A fifth request returns false until one is freed.
                if ((m_buffer.Length - m_offset) < m_perBufferSize)
                {
                    return false;
                }
                args.SetBuffer(m_buffer, m_offset, m_perBufferSize);
                m_offset += m_perBufferSize;
            }
            return true;
        }

        public void FreeBuffer(SocketAsyncEventArgs args)
        {
            // Only slice-aligned offsets inside this array are pooled. Any other args, such as one
            // already freed or one whose SetBuffer failed, keep their buffer unchanged.
            lock (m_freeIndexPool)
            if (args.Buffer == m_buffer && args.Offset >= 0 && args.Offset % m_perBufferSize == 0 &&
                args.Offset <= (m_buffer.Length - m_perBufferSize))
            {
                m_freeIndexPool.Push(args.Offset);
                args.SetBuffer(null, 0, 0);
            }
        }

        public int PerBufferSize
        {
            get { return m_perBufferSize; }
        }
    }
}
