/*
 * Drives UsbTransportLayer against a device that UsbDevice.PlugIn registers by vendor id, product
 * id and location, and that Unplug removes. The layer opens it with USB@ followed by the location.
 * The tests check that writes echo back through the callback or Read, and that Reset clears
 * pending data. They also check that Stop, a restart, unplugging and an unknown location each
 * leave IsStopped as expected.
 */
using System.Collections.Concurrent;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Torlero.CSharp.Common.Communication.Usb;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    /// <summary>
    /// UsbTransportLayer on the loopback device of the LibUsbDotNet stand-in in stubs/.
    /// </summary>
    public class UsbTests
    {
        [Fact]
        public void Layer_WritesReadsAndStopsOnALoopbackDevice()
        {
            var registry = UsbDevice.PlugIn(0x1234, 0x0001, "Port_#0001.Hub_#0001");
            var rx = new BlockingCollection<byte[]>();
            var layer = new UsbTransportLayer((data, endpoint) => rx.Add(data), 0x1234, 0x0001, 64);
            int written;
            ErrorCode error;
            byte[] reply;
            try
            {
                layer.Start("USB@Port_#0001.Hub_#0001");
                Assert.False(layer.IsStopped);

                // The predicate accepts the reply whose first byte is 1, and TryTake with no wait
                // shows the callback ran before Write returned.
                layer.Write(new byte[] { 1, 2 }, out written, out error, data => data[0] == 1);
                Assert.Equal(ErrorCode.None, error);
                Assert.Equal(2, written);
                Assert.True(rx.TryTake(out reply, 0));
                Assert.Equal(new byte[] { 1, 2 }, reply);

                // Passing true hands the reply to the callback as well.
                layer.Write(new byte[] { 3 }, out written, out error, true);
                Assert.True(rx.TryTake(out reply, 0));
                Assert.Equal(new byte[] { 3 }, reply);

                var buffer = new byte[8];
                int read;
                // With neither a predicate nor a flag, Read returns the echo, filling the first
                // three bytes of the buffer and reporting 3.
                layer.Write(new byte[] { 4, 5, 6 }, out written, out error);
                layer.Read(buffer, out read, out error);
                Assert.Equal(ErrorCode.None, error);
                Assert.Equal(new byte[] { 4, 5, 6 }, new[] { buffer[0], buffer[1], buffer[2] });
                Assert.Equal(3, read);

                // Reset drops what waits in the endpoints, so the next read times out.
                layer.Write(new byte[] { 7 }, out written, out error);
                layer.Reset();
                layer.Read(buffer, out read, out error);
                Assert.Equal(ErrorCode.IoTimedOut, error);

                layer.Stop();
                Assert.True(layer.IsStopped);
                layer.Start("USB@Port_#0001.Hub_#0001");
                Assert.False(layer.IsStopped);

                registry.Unplug();
                // Unplugging stops the layer without any Stop call.
                Assert.True(layer.IsStopped);
            }
            finally
            {
                // On the normal path Unplug and Stop run again here, after the device is already
                // gone.
                registry.Unplug();
                layer.Stop();
            }
        }

        [Fact]
        public void Start_WithAnUnknownLocation_LeavesTheLayerStopped()
        {
            var registry = UsbDevice.PlugIn(0x1234, 0x0002, "Port_#0002.Hub_#0001");
            var layer = new UsbTransportLayer((data, endpoint) => { }, 0x1234, 0x0002, 64);
            try
            {
                // Port_#0009 has no registered device, so Start leaves the layer stopped without
                // throwing.
                layer.Start("USB@Port_#0009.Hub_#0001");
                Assert.True(layer.IsStopped);
            }
            finally
            {
                registry.Unplug();
            }
        }
    }
}
