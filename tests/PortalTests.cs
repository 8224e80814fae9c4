/*
 * Tests the main window by clicking its buttons against the libusb in stubs/portal, which presents
 * the portal kind named by the PORTAL variable and appends each report it receives, as hex bytes,
 * to the file named by PORTAL_LOG. xUnit makes a new instance for each test, so each test gets its
 * own shown form and empty log, both released in Dispose. One test runs the whole program in a
 * separate AppDomain to check that closing its window ends it, and one calls setChecksum directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UIProject.Tests
{
    /// <summary>
    /// Drives the main window against the stand-in portal in stubs/portal, which appends each
    /// report it is sent to the file named by PORTAL_LOG.
    /// </summary>
    public class PortalTests : IDisposable
    {
        private readonly string log = Path.GetTempFileName();
        private readonly MyForm form = new MyForm();

        public PortalTests()
        {
            Environment.SetEnvironmentVariable("PORTAL_LOG", log);
            // Showing the form makes its buttons visible, which PerformClick needs before it
            // raises Click.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            File.Delete(log);
        }

        /// <summary>
        /// Connects to the given portal kind, clicks the button, checks the success text and
        /// returns the log with trailing newlines cut; since the log starts empty, that is every
        /// report sent in the test.
        /// </summary>
        private string Send(string kind, Button button)
        {
            Environment.SetEnvironmentVariable("PORTAL", kind);
            form.connect.PerformClick();
            button.PerformClick();
            Assert.Equal(button.Text + " sent.", form.status.Text);
            return File.ReadAllText(log).TrimEnd('\n');
        }

        /// <summary>
        /// Each entry carries a leading space so it follows the last explicit byte, e.g. Zeros(2)
        /// is " 00 00".
        /// </summary>
        private static string Zeros(int count)
        {
            return string.Concat(Enumerable.Repeat(" 00", count));
        }

        [Fact]
        public void ConnectShowsTheInfinityPortalAndEnablesItsButtons()
        {
            Environment.SetEnvironmentVariable("PORTAL", "infinity");
            form.connect.PerformClick();
            Assert.Equal("Connected: Stand-in Infinity portal", form.status.Text);
            Assert.False(form.wake.Enabled);
            Assert.True(form.activate.Enabled && form.query.Enabled && form.setColor.Enabled && form.flash.Enabled);
        }

        [Fact]
        public void ConnectWithNoPortalSaysSoAndLeavesThePortalButtonsDisabled()
        {
            // Clearing PORTAL leaves no portal to list, so the buttons keep their initial disabled
            // state.
            Environment.SetEnvironmentVariable("PORTAL", null);
            form.connect.PerformClick();
            Assert.Equal("No portal found.", form.status.Text);
            Assert.False(form.wake.Enabled || form.activate.Enabled || form.query.Enabled || form.setColor.Enabled || form.flash.Enabled);
        }

        [Fact]
        public void WakeSendsTheWakeupReport()
        {
            Assert.Equal("55 0f b0 01 28 63 29 20 4c 45 47 4f 20 32 30 31 34 f7" + Zeros(14), Send("dimensions", form.wake));
        }

        [Fact]
        public void ActivateSendsTheActivateReport()
        {
            Assert.Equal("ff 11 80 00 28 63 29 20 44 69 73 6e 65 79 20 32 30 31 33 b6 30 6f cb 40 30 6a 44 20 30 5c 6f 00", Send("infinity", form.activate));
        }

        [Fact]
        public void QuerySendsTheQueryReport()
        {
            Assert.Equal("ff 03 b4 26 00 dc" + Zeros(26), Send("infinity", form.query));
        }

        [Fact]
        public void SetColourSendsTheFieldsValues()
        {
            // The other fields stay at 0; red 255 reaches the report as ff through Value's
            // byte-then-sbyte cast.
            form.platform.Value = 1;
            form.red.Value = 255;
            Assert.Equal("ff 06 90 41 01 ff 00 00 d6 00 00 00 36 f1 2c 70 00 00 00 00 36 e7 3c 90" + Zeros(8), Send("infinity", form.setColor));
        }

        [Fact]
        public void FlashSendsTheFieldsValues()
        {
            form.platform.Value = 2;
            form.onLen.Value = 10;
            form.offLen.Value = 20;
            form.pulseCnt.Value = 3;
            form.green.Value = 128;
            form.blue.Value = 255;
            Assert.Equal("ff 09 93 07 02 0a 14 03 00 80 ff 44 36 f1 2c 70 00 00 00 00 36 e7 3c 90 28 00 00 44" + Zeros(4), Send("infinity", form.flash));
        }

        [Fact]
        public void SetColourAndFlashShowAFailedSend()
        {
            Environment.SetEnvironmentVariable("PORTAL", "infinity");
            form.connect.PerformClick();
            // The stand-in fails a transfer when it cannot open its log, as a portal pulled out would.
            Environment.SetEnvironmentVariable("PORTAL_LOG", Path.GetTempPath());
            // Both buttons must fail the same way, shown through ErrorText's name-then-message
            // format.
            foreach (Button button in new[] { form.setColor, form.flash })
            {
                button.PerformClick();
                Assert.Equal("LIBUSB_ERROR_IO: Input/Output Error", form.status.Text);
            }
        }

        [Fact]
        public void ClosingTheWindowEndsTheProgram()
        {
            // A domain of its own gives the program its own WinForms state, as a process would.
            AppDomain domain = AppDomain.CreateDomain("program", null, AppDomain.CurrentDomain.SetupInformation);
            // A background thread can't keep the test process alive if the program never returns.
            var program = new Thread(() => domain.ExecuteAssembly(typeof(MyForm).Assembly.Location)) { IsBackground = true };
            program.Start();
            // Runs CloseWindow in the program's domain so Application.OpenForms sees that domain's
            // forms.
            domain.DoCallBack(CloseWindow);
            // Join returns true only if the entry point returned within ten seconds of the close.
            Assert.True(program.Join(TimeSpan.FromSeconds(10)));
        }

        private static void CloseWindow()
        {
            Form window = null;
            // Polls every 100 ms, up to 100 times, for the window to open.
            for (int i = 0; i < 100 && window == null; i++)
            {
                Thread.Sleep(100);
                window = Application.OpenForms.OfType<MyForm>().FirstOrDefault();
            }
            // Invoke runs Close on the window's own UI thread rather than the calling one.
            window.Invoke((Action)window.Close);
        }

        [Fact]
        public unsafe void SetChecksumKeepsARightChecksumAndMendsAWrongOne()
        {
            DimensionsPortalInput input;
            byte* packet = Module1.GetDimensionsWakeupPacket(&input);
            // A packet whose checksum is already right keeps it: byte 17 stays 0xF7, the same 18th
            // byte the wake test expects.
            Module1.setChecksum(packet);
            Assert.Equal(0xF7, packet[17]);
            // Zeroing the byte and recomputing gives 0xF7 again, so the value comes from the other
            // bytes, not the old one.
            packet[17] = 0;
            Module1.setChecksum(packet);
            Assert.Equal(0xF7, packet[17]);
        }
    }
}
