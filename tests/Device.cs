/*
 * Device starts a bash stub script from the nearest stubs folder, gives it a port link unique to
 * this process and instance, and waits until that link exists. Terminal wraps a CommsHelper,
 * gathers everything it reports into one locked buffer, and can connect to a Device at 9600, 8
 * bits, 1 stop bit, no parity. Wait pumps Forms messages, so BeginInvoke work and Forms timer
 * ticks still run while a test polls. The assembly attribute makes xUnit run the tests one at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeDex.Tests
{
    /// <summary>
    /// A device stand-in from stubs/ at a link of this test's own, stopped by its process id.
    /// </summary>
    sealed class Device : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment gives every Device in the process its own suffix: in process 4321
        /// the first link is /dev/ttyUSBtest4321_1 and the next is _2.
        /// </summary>
        static int _count;

        public readonly string Link = "/dev/ttyUSBtest" + Process.GetCurrentProcess().Id + "_" + Interlocked.Increment(ref _count);
        readonly Process _process;

        public Device(string script, params string[] args)
        {
            // This climbs from the test binary folder until a folder containing stubs/ is found;
            // TrimEnd('/') makes GetDirectoryName drop a whole folder and not just the trailing
            // slash.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));

            // The single quotes keep spaces in the script path intact. UseShellExecute false
            // starts bash directly, so _process holds the id that Stop kills.
            _process = Process.Start(new ProcessStartInfo("bash", "'" + Path.Combine(stubs, "stubs", script) + "' " + Link + " " + string.Join(" ", args)) { UseShellExecute = false });
            // The constructor fails the test if no link appears within 5 s.
            Assert.True(Wait(() => File.Exists(Link), 5000), "the stand-in made no link at " + Link);
        }

        public void Stop()
        {
            // Stop sends kill by process id, then waits for exit in every case, so it returns only
            // once the stub is gone; a second call, as from Dispose after Stop, finds HasExited
            // true.
            if (!_process.HasExited)
                Process.Start("kill", _process.Id.ToString()).WaitForExit();
            _process.WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Pumps Windows Forms events until the condition holds or ms have passed.
        /// </summary>
        public static bool Wait(Func<bool> condition, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!condition() && DateTime.Now < end)
            {
                // Without DoEvents, the calls the helper posts with BeginInvoke would never run
                // while the test blocks here.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // The condition is checked once more after the deadline, so it still counts when it
            // became true during the last sleep.
            return condition();
        }
    }

    /// <summary>
    /// A CommsHelper with everything it reports collected, as the main window shows it.
    /// </summary>
    sealed class Terminal : IDisposable
    {
        public readonly CommsHelper Comms = new CommsHelper();
        readonly StringBuilder _output = new StringBuilder();

        public Terminal()
        {
            Comms.OnInfo += Append;
            Comms.OnError += Append;
            Comms.OnData += Append;
        }

        public Terminal(Device device) : this()
        {
            Assert.True(Comms.Connect(device.Link, "9600", "8", "1", "None"));
        }

        void Append(string text)
        {
            // The helper also reports from the serial port's thread, so appends and reads share
            // this lock.
            lock (_output)
                _output.Append(text);
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        public string Run(params string[] script)
        {
            // Output is read as soon as Execute returns, so this expects the script to have
            // finished by then; the result also holds text from earlier runs.
            Comms.Execute(new System.Collections.Generic.List<string>(script), true);
            return Output;
        }

        public void Dispose()
        {
            // In the tests' using blocks the Terminal is disposed before its Device, so the port
            // closes before the stub is killed.
            Comms.Disconnect();
        }
    }
}
