using System;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Torlero.CSharp.Common.Helper;
using LibUsbDotNet.DeviceNotify;

namespace Torlero.CSharp.Common.Communication.Usb
{
    public partial class UsbTransportLayer
    {
        #region private 
        /// <summary>
        /// the reader to handle the read IO
        /// </summary>
        private UsbEndpointReader _reader;

        /// <summary>
        /// the writer to handle the write IO
        /// </summary>
        private UsbEndpointWriter _writer;

        /// <summary>
        /// the usb device
        /// </summary>
        private UsbDevice _myUsbDevice;

        /// <summary>
        /// the usb event RX handler
        /// </summary>
        private readonly Action<byte[], UsbEndpointBase> _RX;

        /// <summary>
        /// the read-retry times
        /// </summary>
        private const int TRY_TIMES = 10;
        /// <summary>
        /// the transfer to and fro timeout value
        /// </summary>
        private const int TIMEOUT = 1000;
        #endregion

        #region public 
        /// <summary>
        /// the VID
        /// </summary>
        private readonly int _vid;

        /// <summary>
        /// the PID
        /// </summary>
        private readonly int _pid;

        /// <summary>
        /// mark if the transport layer is stopped
        /// </summary>
        private bool _isStopped = true;

        public bool IsStopped
        {
            get { return _isStopped; }
            set { _isStopped = value; }
        }

        /// <summary>
        /// the read buffer size to receive
        /// </summary>
        private readonly int _readBufferSize = 0x400000;
        #endregion

        #region ctor
        /// <summary>
        /// Each instance subscribes to device notifications so an unplugged device stops the layer.
        /// readBufferSize (default 0x400000 = 4,194,304 bytes) is allocated anew on every Write
        /// that reads a reply.
        /// </summary>
        public UsbTransportLayer(Action<byte[], UsbEndpointBase> RX, int vid, int pid, int readBufferSize = 0x400000)
        {
            _RX = RX;
            _vid = vid;
            _pid = pid;
            _readBufferSize = readBufferSize;
            var notifier = DeviceNotifier.OpenDeviceNotifier();
            notifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        /// <summary>
        /// Adds another notifier subscription to the same handler. Repeated Stop calls from several
        /// subscriptions do no harm, because Stop checks _myUsbDevice first.
        /// </summary>
        public void CreateObj(object o)
        {
            var notifier = DeviceNotifier.OpenDeviceNotifier();
            notifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        #endregion
        /// <summary>
        /// Events arriving before Start or after Stop are ignored because _myUsbDevice is null.
        /// Only a device with matching VID and PID that reports not alive triggers Stop.
        /// </summary>
        private void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            if (_myUsbDevice == null)
            {
                return;
            }
            if (e.DeviceType == DeviceType.DeviceInterface)
            {
                if (e.Device != null)
                {
                    if (e.Device.IdVendor == _vid && e.Device.IdProduct == _pid)
                    {
                        if (_myUsbDevice != null && _myUsbDevice.UsbRegistryInfo != null)
                        {
                            if (!_myUsbDevice.UsbRegistryInfo.IsAlive)
                            {
                                Stop();
                            }
                        }
                    }
                }
            }
        }

        #region public methods
        /// <summary>
        /// Start the TransportLayer
        /// set the write endpoint、 read endpoint
        /// can call this method on error !!!!!!!
        /// </summary>
        public void Start(string devFlag)
        {
            if (_myUsbDevice == null)
            {
                //find the device through "LocationInformation" property value!
                UsbRegistry myUsbRegistry = UsbDevice.AllDevices.Find(reg =>
                {
                    if (reg == null || reg.Device == null)
                        return false;

                    if (reg.DeviceProperties["LocationInformation"].ToString().Equals(devFlag.Split('@')[1]))
                    {
                        return true;
                    }
                    return false;
                });
                // When no device matches, the call returns with IsStopped still true; callers
                // should check it.
                if (myUsbRegistry == null || myUsbRegistry.Device == null) return;
                _myUsbDevice = myUsbRegistry.Device;
                // If this is a "whole" usb device (libusb-win32, linux libusb)
                // it exposes an IUsbDevice interface. If not (WinUSB)  the 
                // 'wholeUsbDevice' variable will be null indicating this is 
                // an interface of a device; it does not require or support 
                // configuration and interface selection.
                if (_myUsbDevice == null) return;
                IUsbDevice wholeUsbDevice = _myUsbDevice as IUsbDevice;
                if (wholeUsbDevice != null)
                {
                    // This is a "whole" USB device. Before it can be used, 
                    // the desired configuration and interface must be selected.

                    // Select config #1
                    wholeUsbDevice.SetConfiguration(1);

                    // Claim interface #0.
                    wholeUsbDevice.ClaimInterface(0);
                }
            }

            // open read and write endpoints
            if (!_myUsbDevice.IsOpen && !_myUsbDevice.Open())
            {
                // Clearing the device makes the next Start search the registry again.
                _myUsbDevice = null;
                return;
            }

            // Open usb device read and write endpoints!
            if (_writer == null)
            {
                // Endpoints are opened once and reused across Start calls while _writer is set.
                WriteEndpointID wrID;
                ReadEndpointID rdID;
                if (FindOurIntfNum(_myUsbDevice, out wrID, out rdID))
                {
                    _writer = _myUsbDevice.OpenEndpointWriter(wrID);
                    _reader = _myUsbDevice.OpenEndpointReader(rdID);
                }
                else
                {
                    // If the lookup fails, endpoint 1 is used in both directions.
                    _writer = _myUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
                    _reader = _myUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01);
                }
            }

            // This is reached only after the device is open and endpoints exist; every early
            // return above leaves the layer stopped.
            _isStopped = false;

        }

        private void Reader_DataReceived(object sender, EndpointDataEventArgs e)
        {
            // Only the first e.Count bytes are copied, so the handler gets an array of exact
            // length rather than the whole endpoint buffer.
            if (e.Buffer == null || e.Buffer.Length == 0 || e.Count <= 0) return;

            //call the rx handle function
            _RX(Helper.Helper.SubBytes(e.Buffer, 0, e.Count), _reader);
        }

        /// <summary>
        /// Stop the transport layer, just relase the writer and reader endpoints
        /// </summary>
        public void Stop()
        {
            // Endpoints are aborted and disposed before the interface is released and the device
            // closed. UsbDevice.Exit then frees library-wide resources.
            if (_myUsbDevice != null && _myUsbDevice.IsOpen)
            {
                //forcely abort the endpoint
                //forcely close endpoint as soon as posiable to prevent app crash
                if (_reader != null)
                {
                    _reader.Abort();
                    _reader.Dispose();
                    _reader = null;
                }

                if (_writer != null)
                {
                    _writer.Abort();
                    _writer.Dispose();
                    _writer = null;
                }
                IUsbDevice wholeUsbDevice = _myUsbDevice as IUsbDevice;
                if (wholeUsbDevice != null)
                {
                    // Release interface #0.
                    wholeUsbDevice.ReleaseInterface(0);
                }
                _myUsbDevice.Close();
                _myUsbDevice = null;

                // Free usb resources
                UsbDevice.Exit();
            }
            // The flag is set even when no device was open, so Stop can be called at any time.
            _isStopped = true;
        }

        //reset both write and read endpooints
        public void Reset()
        {
            // The null-conditional calls make Reset before Start a no-op.
            _writer?.Reset();
            _reader?.Reset();
        }

        #region private methods
        private void Reader_DataReceived(byte[] buffer, int offset, int count)
        {
            if (buffer == null || buffer.Length == 0 || count <= 0)
                return;

            //call the rx handle function
            _RX(Helper.Helper.SubBytes(buffer, offset, count), _reader);
        }

        #endregion


        /// <summary>
        /// Writer data and wait confirmation from reader
        /// </summary>
        /// <param name="buffer">the writing data buffer</param>
        /// <param name="realBytes">the really written bytes</param>
        /// <param name="errorCode">the IO's LubUsbErrorCode</param>
        /// <param name="isAckOk">the Func object indicates to receive the dvice's confirmation</param>
        public void Write(byte[] buffer, out int realBytes, out ErrorCode errorCode, Func<byte[], bool> isAckOk)
        {
            // Start must have opened the endpoints first, otherwise _writer is null and this
            // throws.
            errorCode = _writer.Write(buffer, TIMEOUT, out realBytes);
            if (isAckOk == null) return;
            var temp = new byte[_readBufferSize];
            // There are up to TRY_TIMES reads of TIMEOUT ms each, so 10 × 1000 ms gives about 10 s
            // at most. errorCode ends up holding the last read's result, while realBytes keeps the
            // write count.
            for (int i = 0; i < TRY_TIMES; i++)
            {
                int readBytes;
                errorCode = _reader.Read(temp, TIMEOUT, out readBytes);
                //if no error, ack ok and data received.
                if (errorCode == ErrorCode.None && isAckOk(temp) && readBytes != 0)
                {
                    // Only a reply accepted by isAckOk is forwarded to the RX handler. Earlier,
                    // rejected reads are discarded.
                    Reader_DataReceived(temp, 0, readBytes);
                    break;
                }
            }
        }

        public void Write(byte[] buffer, out int realBytes, out ErrorCode errorCode, bool isRead = false)
        {
            errorCode = _writer.Write(buffer, TIMEOUT, out realBytes);
            if (isRead)
            {
                var temp = new byte[_readBufferSize];
                int readBytes;
                // A single read is made. If it fails, nothing is delivered and errorCode still
                // reflects the write.
                if (_reader.Read(temp, TIMEOUT, out readBytes) == ErrorCode.None)
                    Reader_DataReceived(temp, 0, readBytes);
            }
        }

        public void Write(byte[] buffer, out int realBytes, out ErrorCode errorCode)
        {
            errorCode = _writer.Write(buffer, TIMEOUT, out realBytes);
        }

        /// <summary>
        /// Data read here goes only to the caller's buffer and is not passed to the RX handler.
        /// </summary>
        public void Read(byte[] buffer, out int realBytes, out ErrorCode errorCode)
        {
            errorCode = _reader.Read(buffer, TIMEOUT, out realBytes);
        }

        #endregion
    }

}
