namespace UIProject
{
    // libusb's opaque types: the program only holds pointers to them.
    internal struct libusb_context
    {
    }

    internal struct libusb_device
    {
    }

    internal struct libusb_device_handle
    {
    }

    internal struct libusb_config_descriptor
    {
    }

    /// <summary>
    /// The 18-byte USB device descriptor that libusb_get_device_descriptor fills, in libusb's
    /// field order.
    /// </summary>
    internal struct libusb_device_descriptor
    {
        internal byte bLength;
        internal byte bDescriptorType;
        internal ushort bcdUSB;
        internal byte bDeviceClass;
        internal byte bDeviceSubClass;
        internal byte bDeviceProtocol;
        internal byte bMaxPacketSize0;
        internal ushort idVendor;
        internal ushort idProduct;
        internal ushort bcdDevice;
        internal byte iManufacturer;
        internal byte iProduct;
        internal byte iSerialNumber;
        internal byte bNumConfigurations;
    }

    internal enum libusb_error
    {
        LIBUSB_SUCCESS = 0
    }
}
