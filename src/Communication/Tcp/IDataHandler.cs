using System.Net.Sockets;

namespace Torlero.CSharp.Common.Communication.Tcp
{
    /// <summary>
    /// Receives the connection, data and status callbacks of SocketAsyncServer and
    /// SocketAsyncClient. id is the server's or client's ID.
    /// </summary>
    public interface IDataHandler
    {
        void OnConnected(Socket from, string id);

        void OnConnectClosed(Socket socket, string id);

        /// <summary>
        /// buffer is the pooled receive buffer; only count bytes from offset are this chunk.
        /// </summary>
        void OnReceived(byte[] buffer, int offset, int count, Socket from, string id);

        void OnSendCompleted(Socket from, string id);

        void OnStatusReport(string status, string id);
    }
}
