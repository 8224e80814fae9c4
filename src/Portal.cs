namespace UIProject
{
    internal unsafe struct PortalConnection
    {
        internal libusb_device_handle* handle;
    }

    internal struct InfinityPortal
    {
        internal PortalConnection connection;
    }

    /// <summary>
    /// The 32-byte report buffer of an Infinity portal.
    /// </summary>
    internal unsafe struct InfinityBaseInput
    {
        internal fixed byte data[32];
    }

    /// <summary>
    /// 4 bytes and then the 32-byte report of a Dimensions portal.
    /// </summary>
    internal unsafe struct DimensionsPortalInput
    {
        internal fixed byte data[36];
    }

    static unsafe partial class Module1
    {
        internal static libusb_error OpenDevice(PortalConnection* connection, libusb_device* device)
        {
            return (libusb_error)libusb_open(device, &connection->handle);
        }

        /// <summary>
        /// Detaches the kernel driver first when one is bound to the interface.
        /// </summary>
        internal static libusb_error ClaimInterface(PortalConnection* connection, int interfaceNum)
        {
            if (libusb_kernel_driver_active(connection->handle, interfaceNum) == 1)
            {
                libusb_detach_kernel_driver(connection->handle, interfaceNum);
            }
            return (libusb_error)libusb_claim_interface(connection->handle, interfaceNum);
        }

        /// <summary>
        /// Writes the 32-byte report to OUT endpoint 0x01. Both portal kinds take their reports
        /// there.
        /// </summary>
        internal static libusb_error SendPacket(InfinityPortal* portal, byte* packet)
        {
            int transferred;
            return (libusb_error)libusb_bulk_transfer(portal->connection.handle, 0x01, packet, 32, &transferred, 1000);
        }
    }
}
