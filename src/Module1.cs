/*
 * Builds and checksums fixed-size byte packets for two kinds of portal, using raw pointers into
 * caller-owned input structs or into unmanaged buffers. It declares the native libusb and kernel32
 * entry points it calls. Packets whose byte 1 is a length use the same checksum rule: the low byte
 * of the sum of bytes 0 through length+1 is stored at index length+2. Connections are opened by
 * opening the device and then claiming an interface, and closed through libusb_close. Main starts
 * the Windows Forms UI on an STA thread.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UIProject
{
    static unsafe partial class Module1
    {
        /// <summary>
        /// Copied by GetDimensionsWakeupPacket to offset 4 of a DimensionsPortalInput, so this
        /// table must stay within the 32 bytes that ClearDimensionsPortalInput zeroes there.
        /// </summary>
        private static readonly byte[] DimensionsWakeupPacket =
        {
            0x55, 0x0F, 0xB0, 0x01,
            0x28, 0x63, 0x29, 0x20, 0x4C, 0x45, 0x47, 0x4F, 0x20, 0x32, 0x30, 0x31, 0x34,
            0xF7
        };

        /// <summary>
        /// This table is exactly 32 bytes and fills the whole buffer zeroed by
        /// ClearInfinityBaseInput. GetInfinityActivatePacket copies it without recomputing any
        /// checksum, so the stored bytes are used as they are.
        /// </summary>
        private static readonly byte[] InfinityActivatePacket =
        {
            0xFF, 0x11, 0x80, 0x00,
            0x28, 0x63, 0x29, 0x20, 0x44, 0x69, 0x73, 0x6E, 0x65, 0x79, 0x20, 0x32, 0x30, 0x31, 0x33,
            0xB6, 0x30, 0x6F, 0xCB, 0x40, 0x30, 0x6A, 0x44, 0x20, 0x30, 0x5C, 0x6F, 0x00
        };

        /// <summary>
        /// Twelve bytes that both color commands copy to indices 12 through 23 of their 32-byte
        /// packet.
        /// </summary>
        private static readonly byte[] InfinityCommandTrailer =
        {
            0x36, 0xF1, 0x2C, 0x70, 0x00, 0x00, 0x00, 0x00, 0x36, 0xE7, 0x3C, 0x90
        };

        /// <summary>
        /// The pointer-typed signatures need the unsafe class context. The int-returning libusb
        /// calls report failure as negative error codes.
        /// </summary>
        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void libusb_close(libusb_device_handle* handle);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_detach_kernel_driver(libusb_device_handle* handle, int interfaceNumber);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern sbyte* libusb_error_name(int errorCode);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_open(libusb_device* device, libusb_device_handle** handle);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_bulk_transfer(libusb_device_handle* handle, byte endpoint, byte* data, int length, int* transferred, uint timeout);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_kernel_driver_active(libusb_device_handle* handle, int interfaceNumber);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_get_device_descriptor(libusb_device* device, libusb_device_descriptor* descriptor);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_claim_interface(libusb_device_handle* handle, int interfaceNumber);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_init(libusb_context** context);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_get_device_list(libusb_context* context, libusb_device*** list);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern sbyte* libusb_strerror(libusb_error errorCode);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void libusb_free_device_list(libusb_device** list, int unrefDevices);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_get_string_descriptor_ascii(libusb_device_handle* handle, byte descriptorIndex, byte* data, int length);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern int libusb_get_config_descriptor(libusb_device* device, byte configIndex, libusb_config_descriptor** config);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void libusb_exit(libusb_context* context);

        [DllImport("libusb-1.0.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void libusb_free_config_descriptor(libusb_config_descriptor* config);

        /// <summary>
        /// Blocks the calling thread for the given number of milliseconds.
        /// </summary>
        [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        internal static extern void Sleep(uint milliseconds);

        internal static void setChecksum(byte* packet)
        {
            int checksum = 0;
            // Byte 1 is read as the payload length. For example, a length of 0x06 sums bytes 0
            // through 7 and writes the result to index 8, so the buffer must reach index
            // packet[1]+2.
            for (int i = 0; i < packet[1] + 2; i++)
            {
                checksum += packet[i];
            }
            checksum &= 0xFF;
            packet[packet[1] + 2] = (byte)checksum;
        }

        internal static void ClearDimensionsPortalInput(DimensionsPortalInput* input)
        {
            // The first 4 bytes of the struct are skipped. Only the 32 bytes after them are
            // treated as packet data, so the struct must be at least 36 bytes.
            byte* data = (byte*)input + 4;
            for (byte i = 0; i < 32; i++)
            {
                data[i] = 0;
            }
        }

        internal static byte* GetDimensionsWakeupPacket(DimensionsPortalInput* input)
        {
            // Clearing first keeps bytes past the 18-byte table at zero. The returned pointer is
            // offset 4 into the struct, not the struct itself.
            ClearDimensionsPortalInput(input);
            byte* data = (byte*)input + 4;
            for (int i = 0; i < DimensionsWakeupPacket.Length; i++)
            {
                data[i] = DimensionsWakeupPacket[i];
            }
            return data;
        }

        internal static libusb_error SetInfinityColor(InfinityPortal* portal, sbyte platform, sbyte r, sbyte g, sbyte b)
        {
            // The 32-byte buffer is unmanaged and is zeroed by hand, so that bytes 9 through 11
            // and 24 through 31 end up zero.
            byte* packet = (byte*)Marshal.AllocHGlobal(32);
            for (int i = 0; i < 32; i++)
            {
                packet[i] = 0;
            }
            packet[0] = 0xFF;
            packet[1] = 0x06;
            packet[2] = 0x90;
            packet[3] = 0x41;
            // Casting sbyte to byte keeps the bit pattern, so -1 is sent as 0xFF.
            packet[4] = (byte)platform;
            packet[5] = (byte)r;
            packet[6] = (byte)g;
            packet[7] = (byte)b;

            // Same rule as setChecksum with a length of 6. With platform and colors all zero:
            // 0xFF+0x06+0x90+0x41 = 470, and 470 & 0xFF = 0xD6 at index 8.
            int checksum = 0;
            for (int i = 0; i < 8; i++)
            {
                checksum += packet[i];
            }
            checksum &= 0xFF;
            packet[8] = (byte)checksum;

            for (int i = 0; i < InfinityCommandTrailer.Length; i++)
            {
                packet[12 + i] = InfinityCommandTrailer[i];
            }

            return SendPacket(portal, packet);
        }

        /// <summary>
        /// Builds a packet with a length byte of 9 that carries the timing bytes onLen, offLen and
        /// pulseCnt plus the color. The checksum covers indices 0 through 10 and is stored at 11,
        /// right before the shared trailer.
        /// </summary>
        internal static libusb_error FlashInfinityColor(InfinityPortal* portal, sbyte platform, byte onLen, byte offLen, byte pulseCnt, sbyte r, sbyte g, sbyte b)
        {
            byte* packet = (byte*)Marshal.AllocHGlobal(32);
            for (int i = 0; i < 32; i++)
            {
                packet[i] = 0;
            }
            packet[0] = 0xFF;
            packet[1] = 0x09;
            packet[2] = 0x93;
            packet[3] = 0x07;
            packet[4] = (byte)platform;
            packet[5] = onLen;
            packet[6] = offLen;
            packet[7] = pulseCnt;
            packet[8] = (byte)r;
            packet[9] = (byte)g;
            packet[10] = (byte)b;

            int checksum = 0;
            for (int i = 0; i < 11; i++)
            {
                checksum += packet[i];
            }
            packet[11] = (byte)(checksum & 0xFF);

            for (int i = 0; i < InfinityCommandTrailer.Length; i++)
            {
                packet[12 + i] = InfinityCommandTrailer[i];
            }
            // These two bytes lie just past the trailer. Bytes 25, 26 and 28 through 31 stay zero.
            packet[24] = 0x28;
            packet[27] = 0x44;

            return SendPacket(portal, packet);
        }

        internal static void ClearInfinityBaseInput(InfinityBaseInput* input)
        {
            // Unlike the Dimensions input, the data here starts at offset 0 of the struct.
            byte* data = (byte*)input;
            for (byte i = 0; i < 32; i++)
            {
                data[i] = 0;
            }
        }

        internal static byte* GetInfinityActivatePacket(InfinityBaseInput* input)
        {
            ClearInfinityBaseInput(input);
            byte* data = (byte*)input;
            for (int i = 0; i < InfinityActivatePacket.Length; i++)
            {
                data[i] = InfinityActivatePacket[i];
            }
            return data;
        }

        internal static byte* GetInfinityQueryPacket(InfinityBaseInput* input)
        {
            // Clearing first matters because SetInfinityInputChecksum reads the length from byte
            // 1.
            ClearInfinityBaseInput(input);
            byte* data = (byte*)input;
            data[0] = 0xFF;
            data[1] = 0x03;
            data[2] = 0xB4;
            data[3] = 0x26;
            data[4] = 0x00;
            // The checksum call overwrites this byte. With a length of 3 it sums bytes 0 through
            // 4: 255+3+180+38+0 = 476, and 476 & 0xFF = 0xDC, which is the same value.
            data[5] = 0xDC;
            SetInfinityInputChecksum(input);
            return data;
        }

        internal static void SetInfinityInputChecksum(InfinityBaseInput* input)
        {
            byte* data = (byte*)input;
            int checksum = 0;
            // The length byte must keep index data[1]+2 inside the 32-byte buffer. Any value up to
            // 29 works.
            for (int i = 0; i < data[1] + 2; i++)
            {
                checksum += data[i];
            }
            checksum &= 0xFF;
            data[data[1] + 2] = (byte)checksum;
        }

        /// <summary>
        /// Setting the device handle to null marks the connection as not open.
        /// </summary>
        internal static PortalConnection* InitPortalConnection(PortalConnection* connection)
        {
            connection->handle = null;
            return connection;
        }

        /// <summary>
        /// The interface is claimed only after OpenDevice succeeds. The first failing error is
        /// returned, and LIBUSB_SUCCESS is returned only when both steps succeed.
        /// </summary>
        internal static libusb_error OpenPortalConnection(PortalConnection* connection, libusb_device* device, int interfaceNum)
        {
            libusb_error result = OpenDevice(connection, device);
            if (result == libusb_error.LIBUSB_SUCCESS)
            {
                result = ClaimInterface(connection, interfaceNum);
            }
            return result;
        }

        /// <summary>
        /// Passes the connection's device handle to libusb_close.
        /// </summary>
        internal static void ClosePortalConnection(PortalConnection* connection)
        {
            libusb_close(connection->handle);
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThreadAttribute]
        internal static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var form = new MyForm())
            {
                // Application.Run is called with no form, so closing this form does not end the
                // message loop. The loop runs until Application.Exit is called, and then the using
                // block disposes the form.
                form.Show();
                Application.Run();
            }

            return 0;
        }
    }
}
