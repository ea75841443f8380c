using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace Torlero.CSharp.Common.Communication.Usb
{
    public partial class UsbTransportLayer
    {
        /// <summary>
        /// Finds the first bulk OUT and bulk IN endpoints of the device's first configuration.
        /// False when it has no configuration or lacks either endpoint.
        /// </summary>
        private static bool FindOurIntfNum(UsbDevice device, out WriteEndpointID writeEndpointID, out ReadEndpointID readEndpointID)
        {
            writeEndpointID = WriteEndpointID.Ep01;
            readEndpointID = ReadEndpointID.Ep01;
            bool foundWrite = false;
            bool foundRead = false;
            if (device.Configs.Count == 0)
            {
                return false;
            }
            foreach (UsbInterfaceInfo interfaceInfo in device.Configs[0].InterfaceInfoList)
            {
                foreach (UsbEndpointInfo endpointInfo in interfaceInfo.EndpointInfoList)
                {
                    // The low two bits of bmAttributes give the transfer type; 2 is bulk.
                    if ((endpointInfo.Descriptor.Attributes & 0x03) != 0x02)
                    {
                        continue;
                    }
                    byte endpointID = endpointInfo.Descriptor.EndpointID;
                    // Bit 7 of the address marks an IN endpoint.
                    if ((endpointID & 0x80) != 0 && !foundRead)
                    {
                        readEndpointID = (ReadEndpointID)endpointID;
                        foundRead = true;
                    }
                    else if ((endpointID & 0x80) == 0 && !foundWrite)
                    {
                        writeEndpointID = (WriteEndpointID)endpointID;
                        foundWrite = true;
                    }
                }
            }
            return foundWrite && foundRead;
        }
    }
}
