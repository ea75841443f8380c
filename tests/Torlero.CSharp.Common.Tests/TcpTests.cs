/*
 * Tests the TCP transport layers and the socket-async client and server over loopback, each on
 * ports picked fresh by FreePort. Received bytes flow into handler callbacks, which push them into
 * blocking collections or a Recorder. The tests wait on those with timeouts, because connects,
 * sends and closes finish on other threads. The transport server caches its clients keyed by each
 * client's endpoint text, which lets a test pick the server-side socket of a given client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Torlero.CSharp.Common.Communication.Tcp;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    public class TcpTests
    {
        /// <summary>
        /// Binds port 0 so the OS picks a free port, then releases it for the caller; UdpTests uses
        /// it too.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to 5 seconds for the next message and fails the test if none arrives.
        /// </summary>
        private static string Take(BlockingCollection<string> received)
        {
            string text;
            Assert.True(received.TryTake(out text, 5000));
            return text;
        }

        private static TcpClientTransportLayer Client(BlockingCollection<string> received)
        {
            return new TcpClientTransportLayer((data, from, id) => received.Add(Encoding.UTF8.GetString(data)));
        }

        [Fact]
        public void TransportLayers_ExchangeMessagesAndFloodEveryClient()
        {
            int port = FreePort();
            var serverRx = new BlockingCollection<string>();
            // The callback prefixes the id of the receiving server, so hello sent to srv arrives
            // as srv:hello.
            var server = new TcpServerTransportLayer((data, from, id) => serverRx.Add(id + ":" + Encoding.UTF8.GetString(data)));
            server.Start(port, "srv");
            // A server that cannot listen is not kept, so its id can be started again.
            server.Start(port, "again");
            Assert.False(server.TcpServers.ContainsKey("again"));
            server.Start(FreePort(), "again");
            Assert.True(server.TcpServers.ContainsKey("again"));
            var rx1 = new BlockingCollection<string>();
            var rx2 = new BlockingCollection<string>();
            var client1 = Client(rx1);
            var client2 = Client(rx2);
            client1.Start("127.0.0.1", port, "c1");
            client2.Start("127.0.0.1", port, "c2");
            try
            {
                var clients = server.TcpServers["srv"].ClientsCache;
                // Connections complete asynchronously, so the test spins until both clients report
                // connected and srv has cached both.
                Assert.True(SpinWait.SpinUntil(() => client1.Connected && client2.Connected && clients.Count == 2, 5000));
                // The layer-level listen socket must be the very object srv uses, even though the
                // server again also runs.
                Assert.Same(server.GetListenSocket(), server.TcpServers["srv"].SocketServer.GetListenSocket());

                client1.SendAsync(Encoding.UTF8.GetBytes("hello"));
                Assert.Equal("srv:hello", Take(serverRx));

                server.Send("srv", clients[client1.GetConnectSocket().LocalEndPoint.ToString()], Encoding.UTF8.GetBytes("reply"));
                Assert.Equal("reply", Take(rx1));

                // Flood writes to every cached client of srv, so both clients receive all.
                server.Flood("srv", Encoding.UTF8.GetBytes("all"));
                Assert.Equal("all", Take(rx1));
                Assert.Equal("all", Take(rx2));

                // A client that closes is dropped from the server's cache.
                client2.Stop();
                Assert.True(SpinWait.SpinUntil(() => clients.Count == 1, 5000));
            }
            finally
            {
                server.Stop();
                client1.Stop();
            }
        }

        [Fact]
        public void Client_StartedBeforeItsServer_ConnectsAndLosesTheConnectionWhenTheServerStops()
        {
            int port = FreePort();
            int localPort = FreePort();
            var client = Client(new BlockingCollection<string>());
            // The client binds the given local port and aims at a port where nothing listens yet.
            client.Start("127.0.0.1", port, "127.0.0.1", localPort, "c");
            var server = new TcpServerTransportLayer((data, from, id) => { });
            try
            {
                Thread.Sleep(300);
                Assert.False(client.Connected);
                server.Start(port, "srv");
                Assert.True(SpinWait.SpinUntil(() => client.Connected, 15000));
                // The retries kept the local endpoint that Start was given.
                Assert.True(SpinWait.SpinUntil(() => server.TcpServers["srv"].ClientsCache.Count == 1, 5000));
                Assert.Equal("127.0.0.1:" + localPort, server.TcpServers["srv"].ClientsCache.Keys.Single());

                server.Stop();
                // The client must notice the server stopping, and Connected turns false.
                Assert.True(SpinWait.SpinUntil(() => !client.Connected, 5000));
            }
            finally
            {
                client.Stop();
                // On the normal path the server is stopped a second time here, so a repeated Stop
                // must not throw.
                server.Stop();
            }
        }

        /// <summary>
        /// Records the sockets and bytes reported by the SocketAsync handlers. The lock guards them
        /// because callbacks and the test thread read and write them at the same time.
        /// </summary>
        private class Recorder : IDataHandler
        {
            private readonly MemoryStream m_received = new MemoryStream();
            public readonly List<Socket> Sockets = new List<Socket>();
            public bool ThrowOnReceive;

            public void OnConnected(Socket from, string id)
            {
                lock (this) Sockets.Add(from);
            }

            public void OnConnectClosed(Socket socket, string id)
            {
            }

            public void OnReceived(byte[] buffer, int offset, int count, Socket from, string id)
            {
                if (ThrowOnReceive) throw new InvalidOperationException();
                lock (this) m_received.Write(buffer, offset, count);
            }

            public void OnSendCompleted(Socket from, string id)
            {
            }

            public void OnStatusReport(string status, string id)
            {
            }

            public byte[] Received()
            {
                lock (this) return m_received.ToArray();
            }
        }

        [Fact]
        public void SocketAsync_QueuesSendsInOrderAndRefusesWhatItCannotSend()
        {
            int port = FreePort();
            var serverHandler = new Recorder();
            var clientHandler = new Recorder();
            using (var client = new SocketAsyncClient(1024))
            using (var server = new SocketAsyncServer(4, 1024))
            {
                Assert.True(server.Start("srv", port, serverHandler));
                Assert.True(client.Start("cli", "127.0.0.1", port, clientHandler));
                Assert.True(SpinWait.SpinUntil(() => serverHandler.Sockets.Count == 1 && clientHandler.Sockets.Count == 1, 5000));
                Socket accepted = serverHandler.Sockets[0];

                // Holds 300 chunks of 1024 bytes valued i % 251. Since 251 does not divide 1024,
                // each chunk starts differently (chunk 0 with 0, chunk 1 with 20), so a reordered
                // or repeated chunk fails the compare.
                byte[] expected = Enumerable.Range(0, 300 * 1024).Select(i => (byte)(i % 251)).ToArray();
                for (int i = 0; i < 300; i++)
                {
                    // All 300 sends go out in both directions without waiting, so each side must
                    // queue them and deliver them in order.
                    Assert.True(client.SendAsync(expected, i * 1024, 1024));
                    Assert.True(server.SendAsync(accepted, expected, i * 1024, 1024));
                }
                Assert.True(SpinWait.SpinUntil(() => serverHandler.Received().Length == expected.Length && clientHandler.Received().Length == expected.Length, 10000));
                Assert.Equal(expected, serverHandler.Received());
                Assert.Equal(expected, clientHandler.Received());

                // 1025 bytes exceed the 1024-byte buffer both sides were built with, so SendAsync
                // returns false.
                Assert.False(client.SendAsync(new byte[1025], 0, 1025));
                Assert.False(server.SendAsync(accepted, new byte[1025], 0, 1025));
                // The blocking Send accepts 4096 bytes, more than the buffer size, so that limit
                // does not bind it.
                Assert.True(server.Send(accepted, expected, 0, 4096));
                using (var stranger = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // A socket that never connected to this server is refused.
                    Assert.False(server.Send(stranger, expected, 0, 1));
                }

                // A handler that throws closes that client, which then connects again.
                serverHandler.ThrowOnReceive = true;
                Assert.True(client.SendAsync(expected, 0, 1));
                // Sockets reaching 2 means the server accepted the client's new connection.
                Assert.True(SpinWait.SpinUntil(() => serverHandler.Sockets.Count == 2, 10000));
            }
            new SocketAsyncServer(1, 1024).Dispose();
        }

        [Fact]
        public void SocketAsyncServer_HandsAClosedClientsSlotToTheNextClient()
        {
            int port = FreePort();
            var handler = new Recorder();
            using (var server = new SocketAsyncServer(1, 1024))
            using (var first = new TcpClient())
            using (var reset = new TcpClient())
            using (var second = new TcpClient())
            {
                Assert.True(server.Start("srv", port, handler));
                first.Connect(IPAddress.Loopback, port);
                Assert.True(SpinWait.SpinUntil(() => handler.Sockets.Count == 1, 5000));
                // The next clients wait for the only slot, which closing the first frees. One of
                // them resets while it waits, and must leave the slot and args to the other.
                reset.Connect(IPAddress.Loopback, port);
                // Linger on with a zero timeout makes Close send a reset instead of a normal
                // close.
                reset.Client.LingerState = new LingerOption(true, 0);
                reset.Close();
                second.Connect(IPAddress.Loopback, port);
                server.CloseClientSocket(handler.Sockets[0]);

                second.GetStream().Write(new byte[] { 7 }, 0, 1);
                Assert.True(SpinWait.SpinUntil(() => handler.Received().Length == 1, 5000));
                // Sockets.Last is the socket accepted for second, so a byte sent on it must reach
                // second.
                Assert.True(server.SendAsync(handler.Sockets.Last(), new byte[] { 8 }, 0, 1));
                second.ReceiveTimeout = 5000;
                Assert.Equal(8, second.GetStream().ReadByte());
            }
        }

        [Fact]
        public void SocketAsyncClient_RefusesABusyLocalPortAndConnectsAgainAfterAReset()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                using (var client = new SocketAsyncClient(1024))
                {
                    // The local port is the listener's own, which is already bound, so Start
                    // returns false.
                    Assert.False(client.Start("cli", "127.0.0.1", port, "127.0.0.1", port, new Recorder()));
                    Assert.True(client.Start("cli", "127.0.0.1", port, "127.0.0.1", FreePort(), new Recorder()));
                    var accepted = listener.AcceptSocketAsync();
                    Assert.True(accepted.Wait(5000));
                    // Resetting the accepted socket drops the client's connection, and the second
                    // accept shows the client connected again within 10 seconds.
                    accepted.Result.LingerState = new LingerOption(true, 0);
                    accepted.Result.Close();
                    Assert.True(listener.AcceptSocketAsync().Wait(10000));
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
