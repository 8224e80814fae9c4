/*
 * Builds a WinForms window of labelled number fields and command buttons for a USB portal. Connect
 * creates one libusb context on first use, finds the first matching device, opens it into
 * unmanaged InfinityPortal memory and enables only the buttons that kind of portal takes. The
 * command buttons pass that shared portal pointer to the Module1 helpers and show the returned
 * libusb result in the status label. Closing the window releases the connection, then the context,
 * then ends the message loop.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static UIProject.Module1;

namespace UIProject
{
    /// <summary>
    /// The main window: connects to the first portal attached and sends it its commands.
    /// Closing it ends the program.
    /// </summary>
    internal unsafe class MyForm : Form
    {
        private readonly FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        internal readonly Label status = new Label { AutoSize = true, Text = "Not connected." };
        internal readonly Button connect = new Button { Text = "Connect" };
        internal readonly Button wake = new Button { Text = "Wake", Enabled = false };
        internal readonly Button activate = new Button { Text = "Activate", Enabled = false };
        internal readonly Button query = new Button { Text = "Query", Enabled = false };
        internal readonly Button setColor = new Button { Text = "Set colour", Enabled = false };
        internal readonly Button flash = new Button { Text = "Flash", Enabled = false };
        /// <summary>
        /// Assigned in the constructor through AddNumber, so each holds a value from 0 to 255.
        /// </summary>
        internal readonly NumericUpDown platform, red, green, blue, onLen, offLen, pulseCnt;
        /// <summary>
        /// Both stay null until Connect sets them; FormClosed releases only the ones that are set.
        /// </summary>
        private libusb_context* context;
        private InfinityPortal* portal;

        internal MyForm()
        {
            Text = "Portal";
            ClientSize = new System.Drawing.Size(560, 160);
            Controls.Add(panel);
            // Each call appends a label and its field to the flow panel, so the fields appear in
            // this order, ahead of the buttons and status added next.
            platform = AddNumber("Platform");
            red = AddNumber("Red");
            green = AddNumber("Green");
            blue = AddNumber("Blue");
            onLen = AddNumber("On length");
            offLen = AddNumber("Off length");
            pulseCnt = AddNumber("Pulse count");
            panel.Controls.AddRange(new Control[] { connect, wake, activate, query, setColor, flash, status });
            connect.Click += (sender, e) => Connect();
            // The input struct lives on the handler's stack, so the report is built and sent
            // within the one click; Activate and Query follow the same pattern.
            wake.Click += (sender, e) =>
            {
                DimensionsPortalInput input;
                ShowSent(sender, SendPacket(portal, GetDimensionsWakeupPacket(&input)));
            };
            activate.Click += (sender, e) =>
            {
                InfinityBaseInput input;
                ShowSent(sender, SendPacket(portal, GetInfinityActivatePacket(&input)));
            };
            query.Click += (sender, e) =>
            {
                InfinityBaseInput input;
                ShowSent(sender, SendPacket(portal, GetInfinityQueryPacket(&input)));
            };
            setColor.Click += (sender, e) =>
            {
                // Platform and colours go through Value, so a field set to 255 is passed as sbyte
                // -1 with the same 0xFF bits.
                ShowSent(sender, SetInfinityColor(portal, Value(platform), Value(red), Value(green), Value(blue)));
            };
            flash.Click += (sender, e) =>
            {
                // The three timing fields are cast straight to byte, which always fits because
                // every field's range is 0 to 255.
                ShowSent(sender, FlashInfinityColor(portal, Value(platform), (byte)onLen.Value, (byte)offLen.Value, (byte)pulseCnt.Value, Value(red), Value(green), Value(blue)));
            };
            // The device handle is closed before libusb_exit, as libusb requires of open handles,
            // and Application.Exit then stops the message loop so the program ends.
            FormClosed += (sender, e) =>
            {
                if (portal != null)
                {
                    ClosePortalConnection(&portal->connection);
                }
                if (context != null)
                {
                    libusb_exit(context);
                }
                Application.Exit();
            };
        }

        private NumericUpDown AddNumber(string name)
        {
            // Minimum stays at the default 0.
            var number = new NumericUpDown { Maximum = 255, Width = 50 };
            panel.Controls.Add(new Label { Text = name, AutoSize = true });
            panel.Controls.Add(number);
            return number;
        }

        /// <summary>
        /// Goes through a byte, since a decimal above 127 cast straight to sbyte throws.
        /// </summary>
        private static sbyte Value(NumericUpDown number)
        {
            return (sbyte)(byte)number.Value;
        }

        /// <summary>
        /// Joins libusb's error name and message, giving for example "LIBUSB_ERROR_IO: Input/Output
        /// Error".
        /// </summary>
        private static string ErrorText(int code)
        {
            return new string(libusb_error_name(code)) + ": " + new string(libusb_strerror((libusb_error)code));
        }

        /// <summary>
        /// The sender is the clicked button, so success reads like "Wake sent."; any other result
        /// shows ErrorText instead.
        /// </summary>
        private void ShowSent(object button, libusb_error result)
        {
            status.Text = result == libusb_error.LIBUSB_SUCCESS ? ((Button)button).Text + " sent." : ErrorText((int)result);
        }

        /// <summary>
        /// Opens the first Dimensions (0x0241) or Infinity (0x0129) portal of vendor 0x0E6F and
        /// enables the buttons of its kind.
        /// </summary>
        private void Connect()
        {
            // Init writes into a local, so a failed init leaves context null and the next click
            // tries again; once set, the context is reused.
            if (context == null)
            {
                libusb_context* created;
                int initResult = libusb_init(&created);
                if (initResult < 0)
                {
                    status.Text = ErrorText(initResult);
                    return;
                }
                context = created;
            }
            libusb_device** list;
            // A negative count is a libusb error code rather than a length.
            int count = libusb_get_device_list(context, &list);
            if (count < 0)
            {
                status.Text = ErrorText(count);
                return;
            }
            status.Text = "No portal found.";
            libusb_device_descriptor descriptor;
            for (int i = 0; i < count; i++)
            {
                libusb_get_device_descriptor(list[i], &descriptor);
                // Any device that isn't vendor 0x0E6F with one of the two product IDs is skipped,
                // leaving "No portal found." if none match.
                if (descriptor.idVendor != 0x0E6F || (descriptor.idProduct != 0x0241 && descriptor.idProduct != 0x0129))
                {
                    continue;
                }
                // Unmanaged memory keeps this pointer fixed for the click handlers that use it
                // later.
                portal = (InfinityPortal*)Marshal.AllocHGlobal(sizeof(InfinityPortal));
                libusb_error result = OpenPortalConnection(InitPortalConnection(&portal->connection), list[i], 0);
                if (result != libusb_error.LIBUSB_SUCCESS)
                {
                    status.Text = ErrorText((int)result);
                    // The loop stops at the first matching device whether or not it opens, so a
                    // later portal is never tried.
                    break;
                }
                byte* name = stackalloc byte[256];
                // A negative result is an error code; clamping it to 0 shows an empty name rather
                // than failing.
                int length = libusb_get_string_descriptor_ascii(portal->connection.handle, descriptor.iProduct, name, 256);
                status.Text = "Connected: " + new string((sbyte*)name, 0, Math.Max(length, 0));
                connect.Enabled = false;
                // Product 0x0241 enables only Wake and 0x0129 the other four commands; Connect
                // stays disabled once a portal opens.
                wake.Enabled = descriptor.idProduct == 0x0241;
                activate.Enabled = query.Enabled = setColor.Enabled = flash.Enabled = !wake.Enabled;
                break;
            }
            // Passing 1 drops the list's reference to each device; the opened handle holds its
            // own.
            libusb_free_device_list(list, 1);
        }
    }
}
