// Stand-in for the LibUsbDotNet package (its 2.x API), which the registries here do not serve,
// and for a USB device. It holds only the members that UsbTransportLayer calls, and one kind of
// device: a loopback with configuration 1, interface 0, bulk OUT endpoint 0x01 and bulk IN
// endpoint 0x81. What is written to OUT is read back from IN. A caller plugs such a device in with
// UsbDevice.PlugIn and takes it out with UsbRegistry.Unplug.
using System;
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceID);

        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        private static readonly List<UsbRegistry> s_registries = new List<UsbRegistry>();
        private readonly Queue<byte[]> m_loopback = new Queue<byte[]>();

        private UsbDevice(UsbRegistry registry)
        {
            UsbRegistryInfo = registry;
            var endpoints = new List<UsbEndpointInfo> { new UsbEndpointInfo(0x01, 2), new UsbEndpointInfo(0x81, 2) };
            Configs = new List<UsbConfigInfo> { new UsbConfigInfo(new List<UsbInterfaceInfo> { new UsbInterfaceInfo(endpoints) }) };
        }

        /// <summary>
        /// The plugged devices that are still alive.
        /// </summary>
        public static UsbRegDeviceList AllDevices
        {
            // Lists only devices plugged in through PlugIn that are not yet unplugged, unlike
            // LibUsbDotNet, which enumerates the real USB devices on the machine.
            get
            {
                lock (s_registries)
                {
                    var list = new UsbRegDeviceList();
                    list.AddRange(s_registries.FindAll(reg => reg.IsAlive));
                    return list;
                }
            }
        }

        /// <summary>
        /// Plugs in a loopback device with this VID, PID and LocationInformation.
        /// </summary>
        public static UsbRegistry PlugIn(int vid, int pid, string location)
        {
            var registry = new UsbRegistry(vid, pid, location);
            registry.Device = new UsbDevice(registry);
            lock (s_registries)
            {
                s_registries.Add(registry);
            }
            return registry;
        }

        internal static void Remove(UsbRegistry registry)
        {
            lock (s_registries)
            {
                s_registries.Remove(registry);
            }
            DeviceNotifier.Raise(new DeviceNotifyEventArgs(registry.Vid, registry.Pid));
        }

        /// <summary>
        /// Does nothing in this stub, whereas LibUsbDotNet releases the resources of its USB
        /// backends here.
        /// </summary>
        public static void Exit()
        {
        }

        public UsbRegistry UsbRegistryInfo { get; }

        public List<UsbConfigInfo> Configs { get; }

        public bool IsOpen { get; private set; }

        public bool Open()
        {
            IsOpen = UsbRegistryInfo.IsAlive;
            return IsOpen;
        }

        public bool Close()
        {
            IsOpen = false;
            return true;
        }

        public bool SetConfiguration(byte config)
        {
            return config == 1;
        }

        public bool ClaimInterface(int interfaceID)
        {
            return interfaceID == 0;
        }

        public bool ReleaseInterface(int interfaceID)
        {
            return interfaceID == 0;
        }

        /// <summary>
        /// The endpoint ID is ignored. Every writer and reader of a device shares the one loopback
        /// queue, whereas LibUsbDotNet opens the endpoint it is given.
        /// </summary>
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            return new UsbEndpointReader(this);
        }

        internal ErrorCode Transfer(byte[] buffer, int timeout, out int transferLength, bool write)
        {
            transferLength = 0;
            lock (m_loopback)
            {
                if (!UsbRegistryInfo.IsAlive)
                {
                    return ErrorCode.DeviceNotFound;
                }
                if (write)
                {
                    m_loopback.Enqueue((byte[])buffer.Clone());
                    Monitor.PulseAll(m_loopback);
                    transferLength = buffer.Length;
                    return ErrorCode.None;
                }
                DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
                while (m_loopback.Count == 0)
                {
                    TimeSpan left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(m_loopback, left))
                    {
                        return ErrorCode.IoTimedOut;
                    }
                }
                byte[] data = m_loopback.Dequeue();
                transferLength = Math.Min(data.Length, buffer.Length);
                Array.Copy(data, buffer, transferLength);
                return ErrorCode.None;
            }
        }

        internal void ClearLoopback()
        {
            lock (m_loopback)
            {
                m_loopback.Clear();
            }
        }
    }

    public abstract class UsbEndpointBase : IDisposable
    {
        protected readonly UsbDevice m_device;

        protected UsbEndpointBase(UsbDevice device)
        {
            m_device = device;
        }

        /// <summary>
        /// Reports success without cancelling anything, unlike LibUsbDotNet, which aborts the
        /// endpoint's pending transfers.
        /// </summary>
        public bool Abort()
        {
            return true;
        }

        /// <summary>
        /// Drops the data that waits in the loopback.
        /// </summary>
        public bool Reset()
        {
            m_device.ClearLoopback();
            return true;
        }

        /// <summary>
        /// Empty here, while LibUsbDotNet's endpoint releases its resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UsbEndpointWriter : UsbEndpointBase
    {
        internal UsbEndpointWriter(UsbDevice device)
            : base(device)
        {
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            return m_device.Transfer(buffer, timeout, out transferLength, true);
        }
    }

    public class UsbEndpointReader : UsbEndpointBase
    {
        internal UsbEndpointReader(UsbDevice device)
            : base(device)
        {
        }

        /// <summary>
        /// Waits up to timeout ms for written data, then gives ErrorCode.IoTimedOut.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            return m_device.Transfer(buffer, timeout, out transferLength, false);
        }
    }
}

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// Only three codes exist here, while the library's ErrorCode has many more failure values.
    /// </summary>
    public enum ErrorCode
    {
        None,
        IoTimedOut,
        DeviceNotFound
    }

    /// <summary>
    /// Only Ep01 is named, unlike the library's Ep01 to Ep15. A cast from any other byte still
    /// works, since a C# enum holds any value of its base type.
    /// </summary>
    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    /// <summary>
    /// Nothing sets these, so Buffer is always null and Count 0 in this stub, while LibUsbDotNet
    /// fills them with the received data.
    /// </summary>
    public class EndpointDataEventArgs : EventArgs
    {
        public byte[] Buffer { get; }

        public int Count { get; }
    }

    public class UsbRegistry
    {
        internal UsbRegistry(int vid, int pid, string location)
        {
            Vid = vid;
            Pid = pid;
            IsAlive = true;
            DeviceProperties = new Dictionary<string, object> { { "LocationInformation", location } };
        }

        public int Vid { get; }

        public int Pid { get; }

        public bool IsAlive { get; private set; }

        public Dictionary<string, object> DeviceProperties { get; }

        public UsbDevice Device { get; internal set; }

        /// <summary>
        /// Takes the device out: it is no longer alive, and every open notifier is told.
        /// </summary>
        public void Unplug()
        {
            IsAlive = false;
            UsbDevice.Remove(this);
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbConfigInfo
    {
        internal UsbConfigInfo(List<UsbInterfaceInfo> interfaces)
        {
            InterfaceInfoList = interfaces;
        }

        public List<UsbInterfaceInfo> InterfaceInfoList { get; }
    }

    public class UsbInterfaceInfo
    {
        internal UsbInterfaceInfo(List<UsbEndpointInfo> endpoints)
        {
            EndpointInfoList = endpoints;
        }

        public List<UsbEndpointInfo> EndpointInfoList { get; }
    }

    public class UsbEndpointInfo
    {
        internal UsbEndpointInfo(byte endpointID, byte attributes)
        {
            Descriptor = new UsbEndpointDescriptor { EndpointID = endpointID, Attributes = attributes };
        }

        public UsbEndpointDescriptor Descriptor { get; }
    }

    public class UsbEndpointDescriptor
    {
        /// <summary>
        /// bEndpointAddress: bit 7 set for IN.
        /// </summary>
        public byte EndpointID { get; internal set; }

        /// <summary>
        /// bmAttributes: the low two bits are the transfer type, 2 for bulk.
        /// </summary>
        public byte Attributes { get; internal set; }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum DeviceType
    {
        DeviceInterface
    }

    public class UsbDeviceNotifyInfo
    {
        public int IdVendor { get; internal set; }

        public int IdProduct { get; internal set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(int vid, int pid)
        {
            Device = new UsbDeviceNotifyInfo { IdVendor = vid, IdProduct = pid };
        }

        /// <summary>
        /// Fixed to DeviceInterface here, whereas the library reports the type of the device that
        /// changed.
        /// </summary>
        public DeviceType DeviceType
        {
            get { return DeviceType.DeviceInterface; }
        }

        public UsbDeviceNotifyInfo Device { get; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        private static readonly List<Notifier> s_notifiers = new List<Notifier>();

        public static IDeviceNotifier OpenDeviceNotifier()
        {
            var notifier = new Notifier();
            lock (s_notifiers)
            {
                s_notifiers.Add(notifier);
            }
            return notifier;
        }

        /// <summary>
        /// Called only from UsbDevice.Remove, so notifiers in this stub hear of removals but never
        /// of arrivals, unlike LibUsbDotNet.
        /// </summary>
        internal static void Raise(DeviceNotifyEventArgs e)
        {
            Notifier[] notifiers;
            lock (s_notifiers)
            {
                notifiers = s_notifiers.ToArray();
            }
            foreach (var notifier in notifiers)
            {
                notifier.Raise(e);
            }
        }

        private class Notifier : IDeviceNotifier
        {
            public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

            public void Raise(DeviceNotifyEventArgs e)
            {
                OnDeviceNotify?.Invoke(this, e);
            }
        }
    }
}
