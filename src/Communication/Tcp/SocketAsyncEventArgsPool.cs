/*
 * Keeps SocketAsyncEventArgs objects for reuse in a stack that is locked on itself, so Push and
 * Pop can be called from several threads at once.
 */
using System.Collections.Generic;
using System.Net.Sockets;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// A thread-safe stack of reusable SocketAsyncEventArgs.
    /// </summary>
    internal class SocketAsyncEventArgsPool
    {
        private readonly Stack<SocketAsyncEventArgs> m_pool;
        private readonly int m_capacity;

        /// <summary>
        /// Capacity only presizes the stack and is reported back. Push never checks it, so more
        /// items than the capacity can be stored.
        /// </summary>
        public SocketAsyncEventArgsPool(int capacity)
        {
            m_capacity = capacity;
            m_pool = new Stack<SocketAsyncEventArgs>(capacity);
        }

        public int Capacity
        {
            get { return m_capacity; }
        }

        public void Push(SocketAsyncEventArgs item)
        {
            lock (m_pool)
            {
                m_pool.Push(item);
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the pool is empty.
        /// </summary>
        public SocketAsyncEventArgs Pop()
        {
            lock (m_pool)
            {
                return m_pool.Pop();
            }
        }
    }
}
