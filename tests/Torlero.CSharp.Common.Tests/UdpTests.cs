/*
 * Checks UdpTransportLayer: two layers on loopback ports trade a ping and a pong, then both stop
 * and the private receive thread is confirmed to end.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Torlero.CSharp.Common.Communication.Udp;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    public class UdpTests
    {
        [Fact]
        public void TwoLayers_ExchangeDatagramsBothWaysAndStopEndsTheReceiveThread()
        {
            int portA = TcpTests.FreePort();
            int portB = TcpTests.FreePort();
            var rxA = new BlockingCollection<string>();
            var rxB = new BlockingCollection<EndPoint>();
            var a = new UdpTransportLayer((data, from) => rxA.Add(Encoding.UTF8.GetString(data)));
            var b = new UdpTransportLayer((data, from) => { if (Encoding.UTF8.GetString(data) == "ping") rxB.Add(from); });
            // a binds portA with portB as its default target, so Send without an endpoint goes to
            // b.
            a.Start("127.0.0.1", portA, "127.0.0.1", portB);
            b.Start("127.0.0.1", portB);

            a.Send(Encoding.UTF8.GetBytes("ping"));
            EndPoint from;
            Assert.True(rxB.TryTake(out from, 5000));
            // b sees the ping come from portA, the port a bound, and the reply goes back there.
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, portA), from);

            b.Send(from, Encoding.UTF8.GetBytes("pong"));
            string reply;
            Assert.True(rxA.TryTake(out reply, 5000));
            Assert.Equal("pong", reply);

            // The receive thread is private, so reflection fetches it from the inner Udp object
            // while a still runs.
            var udp = typeof(UdpTransportLayer).GetField("_udp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a);
            var thread = (Thread)typeof(Udp).GetField("m_workThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(udp);
            // A host name is no address, so Start throws, and Stop after it is safe.
            var c = new UdpTransportLayer((data, source) => { });
            Assert.Throws<FormatException>(() => c.Start("localhost", portB));
            Assert.True(c._isStopped);
            c.Stop();
            a.Stop();
            b.Stop();
            Assert.True(a._isStopped);
            // Join returning within 5 seconds shows Stop ended the thread.
            Assert.True(thread.Join(5000));
        }
    }
}
