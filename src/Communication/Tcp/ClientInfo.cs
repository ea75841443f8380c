using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// One connection's args objects and its send queue. SendEvent is signalled while no send is
    /// running.
    /// </summary>
    internal class ClientInfo
    {
        private readonly ConcurrentQueue<byte[]> m_sendQueue = new ConcurrentQueue<byte[]>();

        public string Description { get; set; }

        public SocketAsyncEventArgs RecvAsyncEvent { get; set; }

        public SocketAsyncEventArgs SendAsyncEvent { get; set; }

        public ManualResetEvent SendEvent { get; } = new ManualResetEvent(true);

        public void Enqueque(byte[] data)
        {
            m_sendQueue.Enqueue(data);
        }

        /// <summary>
        /// Gives null when the queue is empty.
        /// </summary>
        public byte[] Dequeque()
        {
            byte[] data;
            return m_sendQueue.TryDequeue(out data) ? data : null;
        }

        public int SendCount()
        {
            return m_sendQueue.Count;
        }
    }
}
