using Torlero.CSharp.Common.Log;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Torlero.CSharp.Common.Helper;
using Torlero.CSharp.Common.Other;
using System.Linq;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// This wraps one SocketAsyncClient and receives its callbacks through IDataHandler. The
    /// connection state comes only from OnConnected and OnConnectClosed.
    /// </summary>
    public class TcpClientTransportLayer : IDataHandler
    {
        #region private fields
        private TcpClient m_tcpClient;//tcpclient
        private bool m_bConnected;  //the connect flag
        private System.Action<byte[], Socket, string> _RX;
        //the master end point !
        public Socket GetConnectSocket()
        {
            // Valid only after Start has created SocketClient; before that it throws.
            return m_tcpClient.SocketClient.GetConnectSocket();
        }

        /// <summary>
        /// mark if the transport layer is stopped
        /// </summary>
        public bool _isStopped = true;
        /// <summary>
        /// the max transfer buffer size
        /// </summary>
        private int _maxTransferBufferSize = Constants.C_MaxTansferDataSize;
        #endregion
        #region ctor
        /// <summary>
        /// ctor 
        /// </summary>
        /// <param name="RX"></param>
        /// <param name="maxTransferBufferSize"></param>
        public TcpClientTransportLayer(System.Action<byte[], Socket, string> RX, int maxTransferBufferSize = Constants.C_MaxTansferDataSize)
        {
            m_tcpClient = new TcpClient();
            _RX = RX;
            _maxTransferBufferSize = maxTransferBufferSize;
        }
        #endregion
        #region start and stop 
        /// <summary>
        /// 使用 IP端口初始化Tcp源
        /// this is a non sync method , so you need a mechanism to make sure you got connected with peer
        /// a good method OnConnected event is good candidate
        /// </summary>
        /// <param name="ip"> Ip 地址</param>
        /// <param name="port">端口号</param>
        /// <param name="clientId">the client id</param>
        public void Start(string ip, int port, string clientId)
        {
            // Start does not wait for the connection. Connected becomes true only when OnConnected
            // is called.
            _isStopped = false;
            // A new SocketAsyncClient is created on every Start; the previous one is disposed
            // first, so its socket does not stay open.
            m_tcpClient.SocketClient?.Dispose();
            m_tcpClient.SocketClient = new SocketAsyncClient(_maxTransferBufferSize);
            if (!m_tcpClient.SocketClient.Start(clientId, ip, port, this))
            {
                Log.Log.LogInfo(string.Format("Start tcp client failed, IP: {0}, Port: {1}.", ip, port));
            }
        }
        /// <summary>
        /// 使用 IP端口初始化Tcp源
        /// this is a non sync method , so you need a mechanism to make sure you got connected with peer
        /// a good method OnConnected event is good candidate
        /// </summary>
        /// <param name="ip"> Ip 地址</param>
        /// <param name="port">端口号</param>
        /// <param name="clientId">the client id</param>
        /// <param name="localIp">the local ip</param>
        /// <param name="localPort">the local port</param>
        public void Start(string ip, int port, string localIp, int localPort, string clientId)
        {
            _isStopped = false;
            m_tcpClient.SocketClient?.Dispose();
            m_tcpClient.SocketClient = new SocketAsyncClient(_maxTransferBufferSize);
            if (!m_tcpClient.SocketClient.Start(clientId, ip, port, localIp, localPort, this))
            {
                Log.Log.LogInfo(string.Format("Start tcp client failed, IP: {0}, Port: {1}.", ip, port));
            }
            // The caller is blocked for 200 ms. The connection may still not be up afterwards, so
            // check Connected.
            System.Threading.Thread.Sleep(200);
        }


        /// <summary>
        /// stop the client
        /// cancel all the socket on the fly
        /// stop the listening thread
        /// </summary>
        public void Stop()
        {
            try
            {
                _isStopped = true;

                // SocketClient is null if Start was never called.
                if (m_tcpClient.SocketClient != null)
                {
                    m_tcpClient.SocketClient.Dispose();
                }
                // Clearing the cache does not stop OnReceived, which checks only for null.
                m_tcpClient.ClientsCache.Clear();
            }
            catch (Exception ex)
            {
                Log.Log.LogException(ex);
            }
        }
        #endregion
        #region public methods
        /// <summary>
        /// the connect flag
        /// </summary>
        public bool Connected { get { return m_bConnected; } }
        /// <summary>
        /// SendAsync(byte[] buffer)
        /// </summary>
        /// <param name="buffer"></param>
        public void SendAsync(byte[] buffer)
        {
            // A null buffer is dropped; an empty buffer is passed on.
            if (buffer == null || buffer.Length < 0)
            {
                return;
            }
            // Sends before OnConnected or after OnConnectClosed are dropped, not queued.
            if (!Connected)
            {
                return;
            }
            try
            {
                m_tcpClient.SocketClient.SendAsync(buffer, 0, buffer.Length);
            }
            catch (Exception ex)
            {
                Log.Log.LogException(ex);
            }
        }
        /// <summary>
        /// CONNECTED handling function for TCP client
        /// </summary>
        /// <param name="from"></param>
        public void OnConnected(Socket from, string id)
        {
            if (from == null || id == null)
            {
                return;
            }
            try
            {
                // The flag is set before logging, so an exception while reading RemoteEndPoint
                // does not leave it false.
                m_bConnected = true;
                Log.Log.LogInfo(string.Format("Connect to socket server successfully, Addr {0}.", from.RemoteEndPoint.ToString()));
            }
            catch (Exception ex)
            {
                Log.Log.LogException(ex);
            }
        }
        /// <summary>
        /// CONNECT CLOSED handling function for TCP client
        /// do some clean work like connect flag, socket resource and log info
        /// </summary>
        /// <param name="socket"></param>
        public void OnConnectClosed(Socket socket, string id)
        {
            if (socket == null || id == null)
            {
                return;
            }
            try
            {
                // The flag is cleared before logging, so a disposed socket throwing on
                // RemoteEndPoint still leaves the client marked disconnected.
                m_bConnected = false;
                Log.Log.LogInfo(string.Format("The connect to socket server closed, Addr {0}.", socket.RemoteEndPoint.ToString()));
            }
            catch (Exception ex)
            {
                Log.Log.LogException(ex);
            }
        }
        /// <summary>
        /// RECEIVED HANDLE FUNCTION subbytes and invoke the RX action 
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="from"></param>
        /// <param name="id">the id</param>
        public void OnReceived(byte[] buffer, int offset, int count, Socket from, string id)
        {
            // Chunks larger than the transfer size are dropped.
            if (buffer == null || offset < 0 || count > _maxTransferBufferSize)
            {
                return;
            }
            // With offset 100 and count 50 on a 128-byte buffer, 150 > 128, so the chunk is
            // rejected.
            if (offset + count > buffer.Length)
            {
                return;
            }
            if (m_tcpClient.ClientsCache == null)
            {
                return;
            }
            //call the rx handle function
            // The handler runs on whichever thread the socket layer calls OnReceived from.
            _RX(Helper.Helper.SubBytes(buffer, offset, count), from, id);
        }

        /// <summary>
        /// Required by IDataHandler; nothing needs doing after a send completes.
        /// </summary>
        public void OnSendCompleted(Socket socket, string id)
        {

        }
        /// <summary>
        /// the client inner status report handler function
        /// </summary>
        /// <param name="status"></param>
        /// <param name="id"></param>
        public void OnStatusReport(string status, string id)
        {
            Log.Log.LogInfo(status);
        }
        #endregion

        #region private class
        /// <summary>
        /// SocketClient stays null until Start assigns it.
        /// </summary>
        private class TcpClient
        {
            public SocketAsyncClient SocketClient;//tcpclient buffer socket
            public List<byte> ClientsCache = new List<byte>();//tcp socket buffer
        }
        #endregion

    }
}
