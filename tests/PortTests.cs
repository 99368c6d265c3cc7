/*
 * Covers CommsHelper's port handling: text settings refused with a message, the port list
 * following the stub's link as it appears and disappears, a typed line's round trip, and baud
 * setting and auto-detection from a script.
 */
using System.Collections.Generic;
using Xunit;

namespace DorbeDex.Tests
{
    public class PortTests
    {
        [Fact]
        public void ConnectRefusesWrongSettings()
        {
            // No Device is needed, because the bad settings are refused and currentPort stays null
            // after both refusals.
            var terminal = new Terminal();

            Assert.False(terminal.Comms.Connect("/dev/ttyUSBnone", "abc", "8", "1", "None"));
            Assert.Contains("Baud Rate wrong", terminal.Output);
            Assert.False(terminal.Comms.Connect("/dev/ttyUSBnone", "9600", "8", "1", "Foo"));
            Assert.Contains("Parity wrong", terminal.Output);
            Assert.Null(terminal.Comms.currentPort);
        }

        [Fact]
        public void PortListFollowsDevices()
        {
            var added = new List<string>();
            var removed = new List<string>();
            var disconnected = new List<string>();

            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal())
            {
                // These handlers are attached before the first DetectPorts, so the stub's existing
                // link is reported as added.
                terminal.Comms.PortAdded += added.Add;
                terminal.Comms.PortRemoved += removed.Add;
                terminal.Comms.PortDisconnected += disconnected.Add;

                terminal.Comms.DetectPorts();
                Assert.Contains(device.Link, added);

                Assert.True(terminal.Comms.Connect(device.Link, "9600", "8", "1", "None"));
                // After the stub is stopped its link is gone, so the next DetectPorts must report
                // the removal, raise PortDisconnected for the open port, and clear currentPort.
                device.Stop();
                terminal.Comms.DetectPorts();

                Assert.Contains("The port has been removed from the system.", terminal.Output);
                Assert.Contains(device.Link, disconnected);
                Assert.Contains(device.Link, removed);
                Assert.Null(terminal.Comms.currentPort);
            }
        }

        [Fact]
        public void TypedLineReachesTheDeviceAndItsAnswerComesBack()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                // The reply arrives later through OnData, so the test polls for it.
                terminal.Comms.ExecuteCommand("AT");

                Assert.True(Device.Wait(() => terminal.Output.Contains("OK"), 3000), terminal.Output);
            }
        }

        [Fact]
        public void BaudRateIsSetAndDetected()
        {
            var rates = new List<int>();

            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                terminal.Comms.PortBaudRateChanged += rates.Add;

                // The first line sets the PC side to 19200 and raises PortBaudRateChanged with
                // that rate; AUTO must then find the device at 19200.
                string output = terminal.Run("$SET BAUD=19200", "$SET BAUD=AUTO");

                Assert.Equal(19200, rates[0]);
                Assert.Contains("PC baud changed to 19200", output);
                Assert.Contains("Baud Rate Detected: 19200", output);
            }
        }
    }
}
