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
    /// Several listening servers can run at once, keyed by id. Each tracks its connected clients
    /// keyed by remote endpoint text ("address:port").
    /// </summary>
    public class TcpServerTransportLayer : IDataHandler
    {
        #region private fields
        private Dictionary<string, TCPServerInfo> m_tcpServers;
        private System.Action<byte[], Socket, string> _RX;
        /// <summary>
        /// tcp server info class
        /// </summary>
        public class TCPServerInfo
        {
            /// <summary>
            /// tcp server sockets
            /// </summary>
            public SocketAsyncServer SocketServer;
            /// <summary>
            /// tcp client socket list
            /// </summary>
            public Dictionary<string, Socket> ClientsCache;
        }
        /// <summary>
        /// the tcp server
        /// </summary>
        public Dictionary<string, TCPServerInfo> TcpServers
        {
            get { return m_tcpServers; }
            set { m_tcpServers = value; }
        }
        /// <summary>
        /// the max transfer buffer size
        /// </summary>
        private int _maxTransferBufferSize = Constants.C_MaxTansferDataSize;
        /// <summary>
        /// the max connect counts
        /// </summary>
        private int _maxConnectCounts = Constants.C_MaxConnectCounts;
        #endregion
        #region ctor
        /// <summary>
        /// ctor 
        /// initilaize the tcp server collection
        /// </summary>
        public TcpServerTransportLayer(System.Action<byte[], Socket, string> RX, int maxConnectCounts = Constants.C_MaxConnectCounts,
            int maxTransferBufferSize = Constants.C_MaxTansferDataSize)
        {
            _RX = RX;
            _maxConnectCounts = maxConnectCounts;
            _maxTransferBufferSize = maxTransferBufferSize;
            TcpServers = new Dictionary<string, TCPServerInfo>();
        }
        #endregion
        //获取监听连接
        public Socket GetListenSocket()
        {
            // This returns the first entry in dictionary order, not necessarily the first one
            // started. With no server it throws ArgumentOutOfRangeException.
            return TcpServers.ElementAt(0).Value.SocketServer.GetListenSocket();
        } 
        /// <summary>
        /// Start the tcp server
        /// new the socket async server
        /// save the server into tcp server collection
        /// </summary>
        /// <param name="port"></param>
        /// <param name="id"></param>
        public void Start(int port, string id)
        {
            var tcpServer = new SocketAsyncServer(_maxConnectCounts, _maxTransferBufferSize);
            // The entry is registered before the server starts, so OnConnected finds it. A
            // repeated id throws here, before any server is created.
            TcpServers.Add(id, new TCPServerInfo
            {
                SocketServer = tcpServer,
                ClientsCache = new Dictionary<string, Socket>()
            });

            // A server that cannot listen, for example on a port in use, is taken out again, so the
            // id can be started later.
            if (!tcpServer.Start(id,port, this))
            {
                TcpServers.Remove(id);
                tcpServer.Dispose();
            }
        }

        /// <summary>
        /// stop all the running tcp servers
        /// clear the client connected buffer cache
        /// clear the tcp server collection
        /// </summary>
        public void Stop()
        {
            // Locks the same dictionary that the connect and close callbacks lock.
            lock (TcpServers)
            {
                foreach (var server in TcpServers)
                {
                    // The server is disposed before its client cache is cleared.
                    server.Value.SocketServer.Dispose();
                    //clear the ClientsCache
                    server.Value.ClientsCache.Clear();
                }
                TcpServers.Clear();
            }
        }

        /// <summary>
        /// public Flood method
        /// enumerate all the client sockets and send data
        /// specified server id exist first.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="buffer"></param>
        public void Flood(string id, byte[] buffer)
        {
            if (!TcpServers.ContainsKey(id))
                return;
            // A client that fails is closed and logged; the remaining clients still get the data.
            // The loop runs over a copy, because closing a client removes it from the cache.
            List<Socket> sockets;
            lock (TcpServers)
                sockets = TcpServers[id].ClientsCache.Values.ToList();
            foreach (var socket in sockets)
            {
                try
                {
                    TcpServers[id].SocketServer.Send(socket, buffer, 0, buffer.Length);
                }
                catch (Exception ex)
                {
                    Log.Log.LogException(ex);
                    TcpServers[id].SocketServer.CloseClientSocket(socket);
                }
            }
        }

        /// <summary>
        /// public SEND method
        /// send data to the specified socket
        /// </summary>
        /// <param name="id"></param>
        /// <param name="to"></param>
        /// <param name="data"></param>
        public void Send(string id, Socket to, byte[] data)
        {
            // An unknown id sends nothing.
            if (!TcpServers.ContainsKey(id))
                return;
            try
            {
                TcpServers[id].SocketServer.Send(to, data, 0, data.Length);
            }
            catch (Exception ex)
            {
                Log.Log.LogException(ex);
                // A failed send closes that client socket.
                TcpServers[id].SocketServer.CloseClientSocket(to);
            }
        }
        /// <summary>
        /// On Connected method
        /// called when peer client connected!
        /// save the accepted socket connection-->tcp server's client collection
        /// </summary>
        /// <param name="from"></param>
        /// <param name="id"></param>
        public void OnConnected(Socket from, string id)
        {
            // Connections for an id that is not registered are not recorded, so their data is
            // later ignored in OnReceived. The test is under the lock that Stop takes to clear.
            lock (TcpServers)
            {
                if (!TcpServers.ContainsKey(id))
                    return;
                TcpServers[id].ClientsCache.Add(from.RemoteEndPoint.ToString(), from);
            }

            Log.Log.LogInfo(string.Format("accept {0} connection from {1}.", id, from.RemoteEndPoint.ToString()));

        }

        /// <summary>
        /// On CONNECTED CLOSED 
        /// called when peer client socket closed
        /// just remove it from collection and release local socket resources
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="id"></param>
        public void OnConnectClosed(Socket socket, string id)
        {
            lock (TcpServers)
            {
                if (!TcpServers.ContainsKey(id))
                    return;
                TcpServers[id].ClientsCache.Remove(socket.RemoteEndPoint.ToString());
            }
            Log.Log.LogInfo(string.Format("{0} connection from {1} exit.", id, socket.RemoteEndPoint.ToString()));

        }

        /// <summary>
        /// OnReceived handling function
        /// params checking 
        /// subbytes
        /// call the RX method to pass the data to business app centre!
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <param name="from"></param>
        /// <param name="id"></param>
        public void OnReceived(byte[] buffer, int offset, int count, Socket from, string id)
        {
            // Chunks larger than the transfer size are dropped.
            if (buffer == null || offset < 0 || count > _maxTransferBufferSize)
            {
                return;
            }
            if (offset + count > buffer.Length)
            {
                return;
            }

            // find the socket
            Socket socket;
            // Data is delivered only from sockets that OnConnected recorded. The cache is read
            // under the lock that its writers take.
            lock (TcpServers)
            {
                if (!TcpServers.ContainsKey(id))
                    return;
                if (!TcpServers[id].ClientsCache.TryGetValue(from.RemoteEndPoint.ToString(), out socket))
                {
                    return;
                }
            }
            //call the rx handle function
            _RX(Helper.Helper.SubBytes(buffer, offset, count), from, id);

        }

        /// <summary>
        /// Required by IDataHandler; nothing needs doing after a send completes.
        /// </summary>
        public void OnSendCompleted(Socket from, string serverId)
        {

        }

        /// <summary>
        /// Required by IDataHandler; status reports are ignored.
        /// </summary>
        public void OnStatusReport(string status, string id)
        {

        }

    }
}
