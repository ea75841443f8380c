using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// Accepts up to maxConnections clients at once. Each client gets a receive and a send args
    /// object from the pool and its own send queue, keyed by its socket in m_clientDic.
    /// </summary>
    public class SocketAsyncServer : IDisposable
    {
        #region Variables
        private Socket m_listenSocket;
        // 用来限制同时最大连接数(最大连接数)
        private Semaphore m_acceptedClientsSemaphore;
        // Buffer manager
        private SocketAsyncBuffer m_bufferManager;
        private SocketAsyncEventArgsPool m_readWritePool;
        // Client socket & info
        private Dictionary<Socket, ClientInfo> m_clientDic;
        // Data handler
        private IDataHandler m_dataHandler;

        // To detect redundant calls
        private bool m_disposed;
        #endregion

        /// <summary>
        /// Get listen socket
        /// </summary>
        /// <returns></returns>
        public Socket GetListenSocket()
        {
            return m_listenSocket;
        }

        #region Properties
        // ID of server
        private string m_id = string.Empty;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="maxConnections">限制最大连接数</param>
        /// <param name="maxRecvSendSize"></param>
        public SocketAsyncServer(int maxConnections, int maxRecvSendSize)
        {
            // allocate buffers such that the maximum number of sockets can have one outstanding read and 
            //write posted to the socket simultaneously  
            m_acceptedClientsSemaphore = new Semaphore(maxConnections, maxConnections);

            // For example, maxConnections 100 and maxRecvSendSize 4096 give 819200 bytes in 200
            // slots of 4096. Only receive args take a slot.
            m_bufferManager = new SocketAsyncBuffer(maxRecvSendSize * maxConnections * 2, maxRecvSendSize);
            // Two args per client, popped in ProcessAccept and pushed back in CloseClientSocket
            // (send) and ProcessReceive (receive).
            m_readWritePool = new SocketAsyncEventArgsPool(maxConnections * 2);

            for (int i = 0; i < maxConnections * 2; ++i)
            {
                SocketAsyncEventArgs readWriteEventArg = new SocketAsyncEventArgs();
                readWriteEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
                readWriteEventArg.UserToken = null;
                readWriteEventArg.SetBuffer(null, 0, 0);
                m_readWritePool.Push(readWriteEventArg);
            }

            m_clientDic = new Dictionary<Socket, ClientInfo>();
        }

        /// <summary>
        /// ID
        /// </summary>
        public String ID
        {
            get { return m_id; }
        }
        #endregion

        #region Start/Stop
        /// <summary>
        /// Start server
        /// </summary>
        /// <param name="id">ID of server</param>
        /// <param name="port">listening port</param>
        /// <param name="handle">Hanler to handle communication messages</param>
        public bool Start(String id, int port, IDataHandler handle)
        {
            // Invalid arguments, or a Bind or Listen failure such as a port already in use, return
            // false.
            if (id == null || port <= 0 || handle == null) return false;

            m_dataHandler = handle;
            m_id = id;

            try
            {
                IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, port);
                // create the socket which listens for incoming connections
                m_listenSocket = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                m_listenSocket.Bind(localEndPoint);
                // start the server with a listen backlog equal to the pool capacity
                m_listenSocket.Listen(m_readWritePool.Capacity);

                //异步连接 如果该接口以同步方式操作，则返回值为TRUE,完成异步操作，处理负责当前请求的I/O完成端口上的I/O完成数据包，调用回调函数。
                Accept(null);

                return true;
            }
            catch (Exception)
            {
                // A socket that could not bind or listen is closed, so it does not stay open.
                m_listenSocket?.Close();
                return false;
            }
        }
        #endregion

        #region Handle accept
        /// <summary>
        /// Start accept
        /// </summary>
        /// <param name="acceptEventArg"></param>
        private void Accept(SocketAsyncEventArgs acceptEventArg)
        {
            // After Dispose, the accept loop stops here. That includes the error completion caused
            // by closing the listen socket.
            if (m_disposed) return;

            // One accept args object serves the whole lifetime. AcceptAsync needs AcceptSocket
            // cleared before each reuse.
            if (acceptEventArg == null)
            {
                acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnAcceptCompleted);
            }
            else
            {
                //上次的客户端socket关闭，重置即可;
                acceptEventArg.AcceptSocket = null;
            }

            try
            {
                //异步连接 如果该接口以同步方式操作，则返回值为TRUE,完成异步操作，处理负责当前请求的I/O完成端口上的I/O完成数据包，调用回调函数。
                // A synchronous completion goes through the same SocketError check.
                if (!m_listenSocket.AcceptAsync(acceptEventArg))
                    OnAcceptCompleted(m_listenSocket, acceptEventArg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Accept completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnAcceptCompleted(object sender, SocketAsyncEventArgs e)
        {
            // A failed accept is posted again without raising any handler event.
            if (e.SocketError != SocketError.Success)
            {
                Accept(e);
                return;
            }

            ProcessAccept(e);
        }

        /// <summary>
        /// Process accept
        /// </summary>
        /// <param name="e"></param>
        private void ProcessAccept(SocketAsyncEventArgs e)
        {
            SocketAsyncEventArgs recvAsyncEvent = null, sendAsyncEvent = null;
            ClientInfo client = null;
            try
            {
                // With maxConnections clients connected, this thread waits here until a closed
                // client's receive ends and releases a slot. Until then no further accept is posted.
                m_acceptedClientsSemaphore.WaitOne();

                // Accept the next connection request
                recvAsyncEvent = m_readWritePool.Pop();
                // The client socket in UserToken is also the m_clientDic key used by ProcessSend
                // and CloseClientSocket.
                recvAsyncEvent.UserToken = e.AcceptSocket;
                m_bufferManager.SetBuffer(recvAsyncEvent);

                sendAsyncEvent = m_readWritePool.Pop();
                sendAsyncEvent.UserToken = e.AcceptSocket;

                client = new ClientInfo { Description = e.AcceptSocket.RemoteEndPoint.ToString(), RecvAsyncEvent = recvAsyncEvent, SendAsyncEvent = sendAsyncEvent };
                lock (m_clientDic)
                {
                    m_clientDic.Add(e.AcceptSocket, client);
                }

                m_dataHandler.OnConnected(e.AcceptSocket, ID);

                // The receive is posted once the client is registered and announced, so a failed
                // receive finds it to close and data never comes before OnConnected.
                if (!e.AcceptSocket.ReceiveAsync(recvAsyncEvent)) ProcessReceive(recvAsyncEvent);

                // Posting the next accept last keeps exactly one accept outstanding.
                Accept(e);
            }
            catch (Exception)
            {
                // A client that fails here, for example when OnConnected throws, is closed. Its
                // receive was never posted, so its receive args and slot are returned here. The
                // next accept is still posted. A client that fails before it is registered, such as
                // when RemoteEndPoint throws for a connection already reset, is not found by
                // CloseClientSocket, so its send args go back and its socket is closed here.
                CloseClientSocket(e.AcceptSocket);
                if (client == null)
                {
                    if (sendAsyncEvent != null) m_readWritePool?.Push(sendAsyncEvent);
                    e.AcceptSocket?.Close();
                }
                if (recvAsyncEvent != null)
                {
                    m_bufferManager?.FreeBuffer(recvAsyncEvent);
                    m_readWritePool?.Push(recvAsyncEvent);
                    m_acceptedClientsSemaphore?.Release();
                }
                Accept(e);
            }            
        }
        #endregion

        #region Handle IO
        /// <summary>
        /// This method is called whenever a receive or send operation is completed on a socket.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnIOCompleted(object sender, SocketAsyncEventArgs e)
        {
            // determine which type of operation just completed and call the associated handler
            switch (e.LastOperation)
            {
                case SocketAsyncOperation.Receive:
                    ProcessReceive(e);
                    break;
                case SocketAsyncOperation.Send:
                    ProcessSend(e);
                    break;

                // Accept completions go to OnAcceptCompleted, so pooled args only see receive and
                // send.
                default:
                    break;
            }
        }

        /// <summary>
        /// Process receive result
        /// </summary>
        /// <param name="e"></param>
        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            try
            {
                Socket theSocket = e.UserToken as Socket;
                
                // Closing returns the client's args and buffer slot and releases its connection
                // slot. A receive of 0 bytes means the client has closed its end.
                if(e.SocketError != SocketError.Success || e.BytesTransferred == 0)
                {
                    //异常断开处理;
                    CloseClientSocket(theSocket);
                    // Only now has the receive ended, so its args and buffer slot go back to the
                    // pool here, also when a send failure closed the client first. Releasing the
                    // connection slot last lets a ProcessAccept waiting in WaitOne continue.
                    m_bufferManager.FreeBuffer(e);
                    m_readWritePool.Push(e);
                    m_acceptedClientsSemaphore.Release();
                    return;
                }

                // The handler gets a region of the pooled buffer that the next ReceiveAsync
                // overwrites. It must copy whatever it keeps before returning.
                if (e.BytesTransferred > 0)
                {
                    m_dataHandler.OnReceived(e.Buffer, e.Offset, e.BytesTransferred, theSocket, ID);
                }

                if (!theSocket.ReceiveAsync(e))
                {
                    ProcessReceive(e);
                }
            }
            catch (Exception)
            {
                // A handler that throws, or a receive that cannot be posted again, ends the receive
                // loop, so the client is closed and its args and slot returned as after a failed
                // receive.
                CloseClientSocket(e.UserToken as Socket);
                m_bufferManager?.FreeBuffer(e);
                m_readWritePool?.Push(e);
                m_acceptedClientsSemaphore?.Release();
            }
        }

        /// <summary>
        ///This method is invoked when an asynchronous send operation completes. 
        ///The method sends the next queued data for the client, if any
        /// </summary>
        /// <param name="e"></param>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            Socket theSocket = e.UserToken as Socket;

            // A send that moved fewer bytes than set in SendPacketsSendSize closes the client.
            if ((e.SocketError != SocketError.Success) || (e.BytesTransferred != e.SendPacketsSendSize))
            {
                CloseClientSocket(theSocket);
                return;
            }

            m_dataHandler.OnSendCompleted(theSocket, ID);

            ClientInfo client = null;
            // A client already closed has no queue left to drain.
            if (!m_clientDic.TryGetValue(theSocket, out client)) return;

            try
            {
                // Empty queue: setting SendEvent lets the next SendAsync send directly. SendAsync's
                // lock keeps a buffer from being queued between the test and the Set, where no
                // send would take it out before later ones.
                lock (client.SendEvent)
                {
                    if (client.SendCount() <= 0)
                    {
                        client.SendEvent.Set();
                        return;
                    }
                }

                byte[] buff = client.Dequeque();
                client.SendAsyncEvent.SetBuffer(buff, 0, buff.Length);
                client.SendAsyncEvent.SendPacketsSendSize = buff.Length;

                if (!theSocket.SendAsync(client.SendAsyncEvent))
                {
                    ProcessSend(client.SendAsyncEvent);
                }
            }
            catch (Exception)
            {
                // SendEvent is set on failure so later SendAsync calls do not queue forever.
                client.SendEvent.Set();
            }
        }
        #endregion

        #region Public methods
        
        /// <summary>
        /// 服务器向客户端异步发送数据
        /// </summary>
        /// <param name="socket">客户端Socket对象</param>
        /// <param name="buffer">要发送的数据区</param>
        /// <param name="offset">数据区偏移量</param>
        /// <param name="size">要发送的数据长度</param>
        /// <returns>请求异步发送是否成功</returns>
        public bool SendAsync(Socket socket, byte[] buffer, int offset, int size)
        {
            // size is capped at the slot size, for example 4096, even though the send uses its own
            // array.
            if (buffer == null || buffer.Length == 0 || offset < 0 || offset > buffer.Length || size <= 0 || size > m_bufferManager.PerBufferSize || offset + size > buffer.Length)
            {
                return false;
            }

            ClientInfo client = null;
            // Only sockets registered by this server's accept can be sent to.
            if (m_clientDic == null || !m_clientDic.TryGetValue(socket, out client)) return false;

            try
            {
                // A socket that is no longer connected is closed here, which also frees its
                // connection slot.
                if (!socket.Connected)
                {
                    CloseClientSocket(socket);
                    return false;
                }

                // The copy lets the caller reuse its buffer even when the data is only queued.
                byte[] sendData = new byte[size];
                Buffer.BlockCopy(buffer, offset, sendData, 0, size);

                // Not signalled means a send is running for this client. The data is queued, and
                // true means accepted, not sent. Locking makes the test and the reset one step.
                lock (client.SendEvent)
                {
                    if (!client.SendEvent.WaitOne(0))
                    {
                        client.Enqueque(sendData);
                        return true;
                    }
                    else
                    {
                        client.SendEvent.Reset();
                    }
                }

                client.SendAsyncEvent.SetBuffer(sendData, 0, sendData.Length);
                client.SendAsyncEvent.SendPacketsSendSize = sendData.Length;

                //异步发送数据 如果返回值为TRUE,完成异步操作，处理负责当前请求的I/O完成端口上的I/O完成数据包，回调函数;
                if (!socket.SendAsync(client.SendAsyncEvent)) ProcessSend(client.SendAsyncEvent);

                return true;
            }
            catch (Exception)
            {
                client.SendEvent.Set();

                return false;
            }
        }

        /// <summary>
        /// 服务器向客户端同步发送数据
        /// </summary>
        /// <param name="socket">客户端Socket对象</param>
        /// <param name="buffer">要发送的数据区</param>
        /// <param name="offset">数据区偏移量</param>
        /// <param name="size">要发送的数据长度</param>
        /// <returns>同步发送是否成功</returns>
        public bool Send(Socket socket, byte[] buffer, int offset, int size)
        {
            if ((buffer == null) || (buffer.Length == 0) || (offset < 0) || (offset > buffer.Length) || (size <= 0) || (offset + size > buffer.Length) || (socket == null))
            {
                return false;
            }
            if ((m_clientDic == null) || (!m_clientDic.ContainsKey(socket)))
            {
                return false;
            }

            try
            {
                if (!socket.Connected)
                {
                    CloseClientSocket(socket);
                    return false;
                }

                // A timeout of 0 means Send blocks until the data is accepted.
                socket.SendTimeout = 0;

                int totalSendSize = 0;
                // Socket.Send may take fewer bytes than asked, so the loop continues from the new
                // offset.
                while (totalSendSize < size)
                {
                    totalSendSize += socket.Send(buffer, offset + totalSendSize, size - totalSendSize, SocketFlags.None);
                }

                return true;
            }
            catch (Exception)
            {
                CloseClientSocket(socket);

                return false;
            }
        }

        /// <summary>
        /// 当一个客户端需要退出的时候调用
        /// </summary>
        /// <param name="socket">每一个客户端连接过来的时候通过accept方法得到的socket对象</param>
        public void CloseClientSocket(Socket socket)
        {
            // Returns without action for null, after Dispose, or for a socket already removed. A
            // second call for the same socket stops at the lookup.
            if ((socket == null) || (m_clientDic == null) || m_disposed)
            {
                return;
            }

            ClientInfo client = null;

            try
            {
                // Looking up and removing under one lock lets only one of two concurrent calls for
                // the same socket go on.
                lock (m_clientDic)
                {
                    if (!m_clientDic.TryGetValue(socket, out client)) return;
                    m_clientDic.Remove(socket);
                }

                // The handler is notified while the socket is still open.
                m_dataHandler.OnConnectClosed(socket, ID);

                // The receive args and the connection slot are returned in ProcessReceive, once the
                // receive that closing the socket fails has ended.
                m_readWritePool.Push(client.SendAsyncEvent);

                // Comes after the pool return, so that still happens if Shutdown throws on an
                // already reset socket, and Close still runs then.
                try
                {
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                socket.Close();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region IDispose interface        
        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed) return;

            m_disposed = true;

            // Closing the listen socket fails the pending accept, and Accept then returns because
            // m_disposed is set. A server never started has none.
            m_listenSocket?.Close();

            // Clients are closed directly, without OnConnectClosed or a semaphore release. Their
            // failed completions reach CloseClientSocket, which returns because m_disposed is set.
            // A CloseClientSocket that began before Dispose removes its client under the same
            // lock, so it waits for the loop or finds the dictionary cleared.
            lock (m_clientDic)
            {
                foreach (KeyValuePair<Socket, ClientInfo> singleClient in m_clientDic)
                {
                    // As in CloseClientSocket, Shutdown can throw on a reset or finalized socket.
                    try
                    {
                        singleClient.Key.Shutdown(SocketShutdown.Both);
                        singleClient.Key.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                m_clientDic.Clear();
            }

            // The finalizer path closes sockets only.
            if (disposing)
            {
                m_id = null;
                m_listenSocket = null;
                m_acceptedClientsSemaphore = null;
                m_bufferManager = null;
                m_readWritePool = null;
                m_clientDic = null;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SocketAsyncServer()
        {
            Dispose(false);
        }
        #endregion
    }
}
