/*
 * Uploads 3000 random bytes with $SEND to the receiver stub, which writes what it receives to
 * received.bin. The seed of 1 makes the data the same on every run. The stub is stopped before the
 * file is read, so it has finished writing. The first 3000 bytes must match what was sent, and any
 * bytes after them must all be 0x1A padding.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DorbeDex.Tests
{
    public class XModemTests
    {
        [Fact]
        public void SendUploadsTheFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorbedex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            byte[] sent = new byte[3000];
            new Random(1).NextBytes(sent);
            File.WriteAllBytes(Path.Combine(folder, "sent.bin"), sent);
            string received = Path.Combine(folder, "received.bin");

            using (var device = new Device("xmodem-receiver.sh", received))
            using (var terminal = new Terminal(device))
            {
                string output = terminal.Run("$SEND " + Path.Combine(folder, "sent.bin"));

                Assert.Contains("File Transmitted", output);
                device.Stop();
                byte[] got = File.ReadAllBytes(received);
                Assert.Equal(sent, got.Take(sent.Length));
                Assert.All(got.Skip(sent.Length), b => Assert.Equal(0x1A, b));
            }
            // The temporary folder is deleted only after the using block has stopped the stub.
            Directory.Delete(folder, true);
        }
    }
}
