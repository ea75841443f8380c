using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// Keeps one TCP connection to a remote endpoint. Each connection takes a receive and a send
    /// args object from a pool of eight. Sends made while another send is running are queued.
    /// Failures lead to Disconnect and then Connect.
    /// </summary>
    public class SocketAsyncClient : IDisposable
    {
        #region Variables
        // Socket
        private Socket m_connectSocket;
        private IPEndPoint m_remoteEndPoint;
        private IPEndPoint m_localEndPoint;
        // Buffer manager
        private SocketAsyncBuffer m_bufferManager;
        private SocketAsyncEventArgsPool m_readWritePool;
        // Client info
        private ClientInfo m_clientInfo;

        // Data handler
        private IDataHandler m_dataHandler;

        // Locker
        private object m_lock;

        // Flag of dispose
        private bool m_disposed;
        #endregion

        /// <summary>
        /// Get connect socket
        /// </summary>
        /// <returns></returns>
        public Socket GetConnectSocket()
        {
            return m_connectSocket;
        }

        #region Properties
        // ID of client
        private string m_id = string.Empty;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="maxTransferBufferSize"></param>
        public SocketAsyncClient(int maxTransferBufferSize)
        {
            // Eight slots of maxTransferBufferSize each, for example 1024 gives 8192 bytes in
            // total and 1024 per slot. Only receive args take a slot; each send sets its own
            // array.
            m_bufferManager = new SocketAsyncBuffer(maxTransferBufferSize * 2 * 4, maxTransferBufferSize);
            // Each connection pops two args (receive and send), and Disconnect pushes both back.
            m_readWritePool = new SocketAsyncEventArgsPool(8);
            for (int i = 0; i < 2 * 4; ++i)
            {
                SocketAsyncEventArgs readWriteEventArg = new SocketAsyncEventArgs();
                // Receive and send completions on pooled args all arrive at OnIOCompleted.
                readWriteEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnIOCompleted);
                readWriteEventArg.UserToken = null;
                // Buffers are attached later: receive args from the buffer manager, send args per
                // message.
                readWriteEventArg.SetBuffer(null, 0, 0);
                m_readWritePool.Push(readWriteEventArg);
            }

            // Guards creating, closing and clearing m_connectSocket in Connect, Disconnect and
            // Dispose.
            m_lock = new object();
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
        /// Start client
        /// </summary>
        /// <param name="id">ID of client</param>
        /// <param name="ip">IP of remote</param>
        /// <param name="port">Port of remote</param>
        /// <param name="handle">Hanler to handle communication messages</param>
        /// <returns>True means success to start client, false means fail to start client</returns>
        public bool Start(String id, String ip, int port, IDataHandler handle)
        {
            // Invalid arguments return false instead of throwing.
            if (id == null || ip == null || ip.Trim() == string.Empty || port <= 0 || handle == null) return false;

            try
            {
                m_id = id;
                // IPAddress.Parse accepts only address literals; anything else throws and Start
                // returns false.
                m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                m_dataHandler = handle;

                // Connecting is asynchronous, so true only means an attempt was issued. The
                // handler's OnConnected reports the actual connection.
                Connect();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Start client
        /// </summary>
        /// <param name="id">ID of client</param>
        /// <param name="ip">IP of remote</param>
        /// <param name="port">Port of remote</param>
        /// <param name="localIp">Local IP for connect</param>
        /// <param name="localPort">Local Port for connect</param>
        /// <param name="handle">Hanler to handle communication messages</param>
        /// <returns>True means success to start client, false means fail to start client</returns>
        public bool Start(String id, string ip, int port, string localIp, int localPort, IDataHandler handle)
        {
            if (id == null || ip == null || ip.Trim() == string.Empty || port <= 0 || handle == null) return false;

            try
            {
                m_id = id;
                m_remoteEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                m_dataHandler = handle;

                Connect(localIp, localPort);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        #region Connect
        /// <summary>
        /// Starts an asynchronous request for a remote host connection.
        /// </summary>
        private void Connect()
        {
            Monitor.Enter(m_lock);

            // While a socket exists, calls do nothing. A reconnect must go through Disconnect
            // first so this field is cleared.
            if (m_connectSocket != null)
            {
                Monitor.Exit(m_lock);
                return;
            }

            try
            {
                m_connectSocket = new Socket(m_remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                // A null argument makes Connect build the connect args. Retries reuse those args.
                Connect(null);
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }
        
        private void Connect(string localIp, int localPort)
        {
            Monitor.Enter(m_lock);

            if (m_connectSocket != null)
            {
                Monitor.Exit(m_lock);
                return;
            }

            try
            {
                m_connectSocket = new Socket(m_remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // The local endpoint is bound before ConnectAsync, so the connection leaves from
                // that address and port.
                m_localEndPoint = new IPEndPoint(IPAddress.Parse(localIp), localPort);
                m_connectSocket.Bind(m_localEndPoint);

                Connect(null);
            }
            catch (Exception)
            {
                // A local endpoint that cannot be parsed or bound makes Start return false. The
                // socket is closed and cleared, so a later Start can connect.
                m_connectSocket?.Close();
                m_connectSocket = null;
                throw;
            }
            finally
            {
                Monitor.Exit(m_lock);
            }
        }
        #endregion

        #region Handle connect
        /// <summary>
        /// The socket used to send/receive messages.
        /// </summary>
        /// <param name="connectEventArg"></param>
        private void Connect(SocketAsyncEventArgs connectEventArg)
        {
            // After Dispose, the retry chains from OnConnectCompleted and ProcessConnect stop
            // here.
            if (m_disposed || m_remoteEndPoint == null) return;

            if (connectEventArg == null)
            {
                connectEventArg = new SocketAsyncEventArgs();
                connectEventArg.RemoteEndPoint = m_remoteEndPoint;
                connectEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(OnConnectCompleted);
            }

            try
            {
                if (connectEventArg.LastOperation == SocketAsyncOperation.Connect)
                {
                    // A socket whose connect failed cannot connect again, so a retry takes a new
                    // one, bound again to the local endpoint that the second Start gave.
                    lock (m_lock)
                    {
                        if (m_disposed) return;
                        m_connectSocket.Close();
                        m_connectSocket = new Socket(m_remoteEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        if (m_localEndPoint != null) m_connectSocket.Bind(m_localEndPoint);
                    }
                }
                //异步连接 如果该接口以同步方式操作，则返回值为TRUE,完成异步操作，处理负责当前请求的I/O完成端口上的I/O完成数据包，调用回调函数。
                if (!m_connectSocket.ConnectAsync(connectEventArg)) ProcessConnect(connectEventArg);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callback by when the async operation for "Connect" is completed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConnectCompleted(object sender, SocketAsyncEventArgs e)
        {
            // Retries after 3 s with a new socket and the same args. Thread.Sleep holds the thread
            // that raised the completion for that time.
            if (e.SocketError != SocketError.Success)
            {
                m_dataHandler.OnStatusReport(String.Format("[ error ] Connect to {0} failed, reconnect later...", e.RemoteEndPoint), ID);

                Thread.Sleep(3000);

                Connect(e);
                return;
            }

            ProcessConnect(e);
        }

        /// <summary>
        /// Process connect
        /// </summary>
        /// <param name="e"></param>
        private void ProcessConnect(SocketAsyncEventArgs e)
        {
            Socket theSocket = m_connectSocket;
            SocketAsyncEventArgs recvAsyncEvent = null, sendAsyncEvent = null;
            try
            {
                // A synchronous completion comes here without a SocketError check, so Connected
                // decides. A failure waits 5 s and retries.
                if (!m_connectSocket.Connected)
                {
                    m_dataHandler.OnStatusReport(String.Format("[ error ] Connect to {0} failed, reconnect later...", e.RemoteEndPoint), ID);
                    Thread.Sleep(5000);
                    Connect(e);

                    return;
                }

                recvAsyncEvent = m_readWritePool.Pop();
                // The socket in UserToken lets completions from a replaced socket be told apart
                // from the current one.
                recvAsyncEvent.UserToken = m_connectSocket;
                m_bufferManager.SetBuffer(recvAsyncEvent);

                sendAsyncEvent = m_readWritePool.Pop();
                sendAsyncEvent.UserToken = m_connectSocket;

                // SendAsync and Send return false until this is set.
                m_clientInfo = new ClientInfo { Description = m_connectSocket.RemoteEndPoint.ToString(), RecvAsyncEvent = recvAsyncEvent, SendAsyncEvent = sendAsyncEvent };

                m_dataHandler.OnConnected(m_connectSocket, ID);

                // The receive is posted after m_clientInfo is built, so a failed receive can
                // disconnect, and data reaches the handler only after OnConnected.
                if (!m_connectSocket.ReceiveAsync(recvAsyncEvent))
                {
                    ProcessReceive(recvAsyncEvent);
                }
            }
            catch (Exception)
            {
                // A failure before m_clientInfo is set, such as RemoteEndPoint throwing for a
                // connection the server has already reset, leaves Disconnect nothing to tear down.
                // The args go back to the pool and the socket is closed and cleared here, so
                // Connect makes a new one.
                lock (m_lock)
                {
                    if (!m_disposed && m_clientInfo == null && theSocket != null && theSocket == m_connectSocket)
                    {
                        if (recvAsyncEvent != null)
                        {
                            m_bufferManager.FreeBuffer(recvAsyncEvent);
                            m_readWritePool.Push(recvAsyncEvent);
                        }
                        if (sendAsyncEvent != null) m_readWritePool.Push(sendAsyncEvent);
                        m_connectSocket.Close();
                        m_connectSocket = null;
                    }
                }
                Disconnect();
                Connect();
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
                case SocketAsyncOperation.Connect:
                //连接重试
                case SocketAsyncOperation.Disconnect:
                    Disconnect();
                    Connect();
                    break;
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
                
                //使用BUG：主动使用已关闭的SOCKET，oldSocke 不等于 connectSocket
                if (theSocket == null || m_connectSocket == null || !theSocket.Equals(m_connectSocket))
                {
                    // A completion for a socket other than the current one is ignored, so it
                    // cannot disconnect the newer connection.
                    return;
                }

                // A receive of 0 bytes means the server has closed its end.
                if (e.SocketError != SocketError.Success || e.BytesTransferred == 0)
                {
                    //异常断开连接处理
                    Disconnect();
                    Connect();
                    return;
                }

                // The handler gets a region of the pooled buffer that the next ReceiveAsync
                // overwrites. It must copy whatever it keeps before returning.
                if (e.BytesTransferred > 0)
                {
                    m_dataHandler.OnReceived(e.Buffer, e.Offset, e.BytesTransferred, theSocket, ID);
                }

                // False means data was already available and Completed will not fire, so
                // processing continues here.
                if (!theSocket.ReceiveAsync(e))
                {
                    ProcessReceive(e);
                }
            }
            catch (Exception)
            {
                Disconnect();
                Connect();
            }
        }

        /// <summary>
        ///This method is invoked when an asynchronous send operation completes. 
        ///The method sends the next queued data, if any
        /// </summary>
        /// <param name="e"></param>
        private void ProcessSend(SocketAsyncEventArgs e)
        {
            try
            {
                Socket theSocket = e.UserToken as Socket;

                //使用BUG：主动使用已关闭的SOCKET，oldSocke 不等于 connectSocket
                if (theSocket == null || m_connectSocket == null || !theSocket.Equals(m_connectSocket)) return;

                // SendPacketsSendSize holds the length set for this send. Sending fewer bytes
                // counts as a failure and triggers a reconnect.
                if ((e.SocketError != SocketError.Success) || (e.BytesTransferred != e.SendPacketsSendSize))
                {
                    Disconnect();
                    Connect();
                    return;
                }

                m_dataHandler.OnSendCompleted(theSocket, ID);

                // Disconnect may have cleared this while the send was completing.
                if (m_clientInfo == null) return;

                // Empty queue: setting SendEvent marks "no send running", so the next SendAsync
                // sends directly. SendAsync's lock keeps a buffer from being queued between the
                // test and the Set, where no send would take it out before later ones.
                lock (m_clientInfo.SendEvent)
                {
                    if (m_clientInfo.SendCount() <= 0)
                    {
                        m_clientInfo.SendEvent.Set();
                        return;
                    }
                }

                // SendEvent stays reset while the queued buffer goes out.
                byte[] buff = m_clientInfo.Dequeque();
                m_clientInfo.SendAsyncEvent.SetBuffer(buff, 0, buff.Length);
                m_clientInfo.SendAsyncEvent.SendPacketsSendSize = buff.Length;

                if (!theSocket.SendAsync(m_clientInfo.SendAsyncEvent))
                {
                    ProcessSend(m_clientInfo.SendAsyncEvent);
                }
            }
            catch (Exception)
            {
                // SendEvent is set on failure so later SendAsync calls start a send instead of
                // queueing. Disconnect may have cleared m_clientInfo meanwhile.
                m_clientInfo?.SendEvent.Set();
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// 客户端异步发送数据
        /// </summary>
        /// <param name="buffer">要发送的数据区</param>
        /// <param name="offset">数据区偏移量</param>
        /// <param name="size">要发送的数据长度</param>
        /// <returns>请求异步发送是否成功</returns>
        public bool SendAsync(byte[] buffer, int offset, int size)
        {
            // size is capped at the buffer manager's slot size: with 1024, a 1025-byte call
            // returns false. Send has no such cap.
            if ((buffer == null) || (buffer.Length == 0) || (offset < 0) || (offset > buffer.Length) || (size <= 0) || (size > m_bufferManager.PerBufferSize) || (offset + size > buffer.Length))
            {
                return false;
            }

            if ((m_clientInfo == null) || (m_connectSocket == null) || (!m_connectSocket.Connected))
            {
                return false;
            }

            try
            {
                // The copy lets the caller reuse its buffer once this returns, including for data
                // that is only queued.
                var sendData = new byte[size];
                Buffer.BlockCopy(buffer, offset, sendData, 0, size);

                // Locking makes the test and the reset one step. Of two concurrent callers, only
                // one can find SendEvent set and start the send.
                lock (m_clientInfo.SendEvent)
                {
                    // Not signalled means a send is running. The data is queued for ProcessSend,
                    // and true means accepted, not sent.
                    if (!m_clientInfo.SendEvent.WaitOne(0))
                    {
                        m_clientInfo.Enqueque(sendData);
                        return true;
                    }

                    m_clientInfo.SendEvent.Reset();
                }

                m_clientInfo.SendAsyncEvent.SetBuffer(sendData, 0, sendData.Length);
                m_clientInfo.SendAsyncEvent.SendPacketsSendSize = sendData.Length;

                //异步发送数据 如果返回值为TRUE,完成异步操作，处理负责当前请求的I/O完成端口上的I/O完成数据包，回调函数;
                if (!m_connectSocket.SendAsync(m_clientInfo.SendAsyncEvent)) ProcessSend(m_clientInfo.SendAsyncEvent);

                return true;
            }
            catch (Exception)
            {
                Disconnect();
                Connect();

                return false;
            }
        }

        /// <summary>
        /// 客户端同步发送数据
        /// </summary>
        /// <param name="buffer">要发送的数据区</param>
        /// <param name="offset">数据区偏移量</param>
        /// <param name="size">要发送的数据长度</param>
        /// <returns>同步发送是否成功</returns>
        public bool Send(byte[] buffer, int offset, int size)
        {
            if ((buffer == null) || (buffer.Length == 0) || (offset < 0) || (offset > buffer.Length) || (size <= 0) || (offset + size > buffer.Length))
            {
                return false;
            }

            if ((m_clientInfo == null) || (m_connectSocket == null) || (!m_connectSocket.Connected))
            {
                return false;
            }

            try
            {
                // A timeout of 0 means Send blocks until the data is accepted.
                m_connectSocket.SendTimeout = 0;
                int totalSendSize = 0;
                // Socket.Send may take fewer bytes than asked, so the loop continues from the new
                // offset.
                while (totalSendSize < size)
                {
                    totalSendSize += m_connectSocket.Send(buffer, offset + totalSendSize, size - totalSendSize, SocketFlags.None);
                }

                return true;
            }
            catch (Exception)
            {
                Disconnect();
                Connect();
                return false;
            }
        }

        /// <summary>
        /// Disconnect
        /// </summary>
        public void Disconnect()
        {
            Monitor.Enter(m_lock);

            // Nothing to tear down returns at once, so repeated failure paths can call this
            // freely.
            if (m_disposed || m_clientInfo == null || m_connectSocket == null)
            {
                Monitor.Exit(m_lock);
                return;
            }

            try
            {
                // The handler is notified while the socket is still open.
                m_dataHandler.OnConnectClosed(m_connectSocket, ID);

                // The receive slot and both args go back to the pool for the next connection.
                m_bufferManager.FreeBuffer(m_clientInfo.RecvAsyncEvent);
                m_readWritePool.Push(m_clientInfo.RecvAsyncEvent);
                m_readWritePool.Push(m_clientInfo.SendAsyncEvent);

                // Shutdown throws on a connection already reset by the peer. Close and the clearing
                // below must still run, or Connect would keep the dead socket.
                try
                {
                    m_connectSocket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                m_connectSocket.Close();

                // Clearing the socket lets the next Connect create a new one. Completions for the
                // old socket then fail the UserToken comparison.
                m_connectSocket = null;
                m_clientInfo = null;
            }
            catch (Exception)
            {
            }
            finally
            {
                Monitor.Exit(m_lock);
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

            // Set before closing, so completions caused by Close find m_disposed. Disconnect and
            // the connect retry then return early.
            m_disposed = true;

            Monitor.Enter(m_lock);
            if (m_connectSocket != null)
            {
                m_connectSocket.Close();
            }
            Monitor.Exit(m_lock);

            // The finalizer path only closes the socket.
            if (disposing)
            {
                m_id = null;
                m_connectSocket = null;
                m_bufferManager = null;
                m_readWritePool = null;
                m_clientInfo = null;
            }
        }

        /// <summary>
        /// Finalizer
        /// </summary>
        ~SocketAsyncClient()
        {
            Dispose(false);
        }
        #endregion
    }
}
