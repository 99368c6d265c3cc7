/*
 * Opens one serial port, watches it and runs line-based scripts over it. Connect builds the port
 * from text settings, after which port_DataReceived gathers each burst of incoming text into
 * _lastResponse and raises the OK, NACK, ERROR and response flags; DetectPorts keeps the
 * known-port list current. Execute has ParseScript collect ":label" lines and check each "$" line,
 * then hands every line to ExecuteCommand, which writes plain lines to the port and passes "$"
 * lines to HandleSpecialCommand. Flags are cleared before each write and polled by $WAIT, and
 * $MATCH reads _lastResponse. Output and errors reach the caller through the OnInfo, OnData and
 * OnError events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Text.RegularExpressions;
using System.Media;
using System.IO;

namespace DorbeDex
{
    class CommsHelper
    {
        /// <summary>
        /// The three text events share the ErrorEventHandler signature. OnError receives text that
        /// ReportError has wrapped in line breaks, OnData receives raw device text plus the XModem
        /// packet markers, and OnInfo receives status lines and script output.
        /// </summary>
        public event ErrorEventHandler OnError;
        public event ErrorEventHandler OnData;
        public event ErrorEventHandler OnInfo;
        /// <summary>
        /// Port events carry the port name. DetectPorts raises PortAdded and PortRemoved, Connect
        /// raises PortConnected once the port is open, and Disconnect raises PortDisconnected.
        /// </summary>
        public event PortAddedHandler PortAdded;
        public event PortAddedHandler PortRemoved;
        public event PortAddedHandler PortDisconnected;
        public event PortAddedHandler PortConnected;
        /// <summary>
        /// Raised by ReportBaudRateChange with the rate the open port now uses.
        /// </summary>
        public event ValueChangedHandler PortBaudRateChanged;

        public delegate void ErrorEventHandler(string Text);
        public delegate void GenericHandler();
        public delegate void PortAddedHandler(string portName);
        public delegate void ValueChangedHandler(int value);

        /// <summary>
        /// Null while nothing is connected. Connect sets it, and Disconnect or a failed open in
        /// Connect clears it; the internal Execute refuses to run a script while it is null.
        /// </summary>
        public SerialPort currentPort;
        /// <summary>
        /// Port names that DetectPorts has announced through PortAdded and not yet removed; only
        /// DetectPorts changes this list.
        /// </summary>
        List<String> ports;
        /// <summary>
        /// True while the public Execute runs, and set back to false whether the script ends
        /// normally or an exception reaches that method.
        /// </summary>
        public bool ScriptRunning;
        /// <summary>
        /// Labels found by the most recent ParseScript call, each holding the zero-based line index
        /// where the label was written; Execute jumps by moving its line index to these values.
        /// </summary>
        List<Label> _scriptLabels = null;
        /// <summary>
        /// Script variables created once in the constructor, so values set by $SET, $PROMPT, $DEC
        /// or $MATCH carry over from one script run to the next.
        /// </summary>
        VariableList Vars;
        /// <summary>
        /// Device text received since Execute last cleared it. The receive handler appends to it on
        /// the port's event thread, which is why writers take _lastResponse_Lock.
        /// </summary>
        string _lastResponse;
        readonly object _lastResponse_Lock = new object();
        /// <summary>
        /// When true, $PROMPT always shows the dialog. When false, the dialog appears only for a
        /// variable that is not yet defined, and a known value is just printed.
        /// </summary>
        public bool PromptForVars = true;

        /// <summary>
        /// Each flag has its own lock because the receive handler sets it on the port's event
        /// thread while the script loop reads and clears it. The lock objects are static, so all
        /// instances share them.
        /// </summary>
        static readonly object _GotOK_Lock = new object();
        bool _GotOK = false;
        /// <summary>
        /// Set when a received burst contains "OK". ExecuteCommand clears it before every write,
        /// and $SET BAUD=AUTO clears it before probing.
        /// </summary>
        public bool GotOK
        {
            get
            {
                lock (_GotOK_Lock)
                {
                    return _GotOK;
                }
            }
            set
            {
                lock (_GotOK_Lock)
                {
                    _GotOK = value;
                }
            }
        }

        /// <summary>
        /// Guards the response flag in the same way as the OK flag.
        /// </summary>
        static readonly object _GotResponse_Lock = new object();
        bool _GotResponse = false;
        /// <summary>
        /// Set at the start of every DataReceived event, even one where no text ends up being read.
        /// </summary>
        public bool GotResponse
        {
            get
            {
                lock (_GotResponse_Lock)
                {
                    return _GotResponse;
                }
            }
            set
            {
                lock (_GotResponse_Lock)
                {
                    _GotResponse = value;
                }
            }
        }

        /// <summary>
        /// Guards the NACK flag in the same way as the OK flag.
        /// </summary>
        static readonly object _GotNack_Lock = new object();
        bool _GotNack = false;
        /// <summary>
        /// Set when a received burst contains the ASCII NAK control character.
        /// </summary>
        public bool GotNack
        {
            get
            {
                lock (_GotNack_Lock)
                {
                    return _GotNack;
                }
            }
            set
            {
                lock (_GotNack_Lock)
                {
                    _GotNack = value;
                }
            }
        }

        /// <summary>
        /// Guards the error flag in the same way as the OK flag.
        /// </summary>
        static readonly object _GotError_Lock = new object();
        bool _GotError = false;
        /// <summary>
        /// Set when a received burst contains "ERROR". $WAIT ERROR polls it, and UnsetVars clears
        /// it.
        /// </summary>
        public bool GotError
        {
            get
            {
                lock (_GotError_Lock)
                {
                    return _GotError;
                }
            }
            set
            {
                lock (_GotError_Lock)
                {
                    _GotError = value;
                }
            }
        }

        /// <summary>
        /// Equality ignores case under the current culture, so "com3" equals "COM3". Ordering uses
        /// the string's own CompareTo.
        /// </summary>
        private class ExactComparer : StringComparer
        {
            public static ExactComparer comparer;

            public override int Compare(string x, string y)
            {
                return x.CompareTo(y);
            }

            public override bool Equals(string x, string y)
            {
                return x.Equals(y, StringComparison.CurrentCultureIgnoreCase);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            public override int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// Equality here tests containment, not identity: Equals(x, y) is true when y contains x.
        /// For example, ("COM1", "USB Serial (COM1)") counts as equal, but the reverse pair does
        /// not.
        /// </summary>
        private class SubstringComparer : StringComparer
        {
            public static SubstringComparer comparer;

            public override int Compare(string x, string y)
            {
                return x.CompareTo(y);
            }

            public override bool Equals(string x, string y)
            {
                return y.Contains(x);
            }

            public override int GetHashCode(string obj)
            {
                return obj.GetHashCode();
            }
        }

        /// <summary>
        /// One script label: its name without the leading ':' and the zero-based index of the line
        /// that defined it.
        /// </summary>
        private class Label
        {
            public string label;

            public int line;

            public Label(string _label, int _line)
            {
                label = _label;
                line = _line;
            }
        }

        /// <summary>
        /// Outcome of one script line. Plain device lines always yield the default Success, and
        /// only "$" commands produce the other kinds.
        /// </summary>
        public class CommandResult
        {
            public enum CommandType
            {    
                Success,
                Fail,
                /// <summary>
                /// Jump moves at once. JumpError and JumpSuccess arm a jump that Execute applies
                /// only after the next special command reports Fail or Success.
                /// </summary>
                Jump,
                JumpError,
                JumpSuccess,
                Halt
            }
            public CommandType cmdType;

            public CommandResult()
            {
                cmdType = CommandType.Success;
            }
        }

        public class SpecialCommandResult : CommandResult
        {
            /// <summary>
            /// Label name for the jump kinds. For Halt and Fail it carries the message Execute
            /// shows instead.
            /// </summary>
            public string jumpTarget;

            public SpecialCommandResult()
                : base()
            {
                jumpTarget = "";
            }
        }

        public CommsHelper()
        {
            ports = new List<String>();
            Vars = new VariableList();
            _lastResponse = "init"; //avoid initial NRE
        }

        /// <summary>
        /// Sleeps in ten slices and pumps the Windows Forms message queue after each one. For
        /// example, 1000 ms becomes ten 100 ms sleeps. Values under 11 are raised to 11, giving ten
        /// 1 ms sleeps, and integer division drops any remainder, so 1005 sleeps 1000 ms.
        /// </summary>
        private void SleepWithEvents(int ms)
        {
            if (ms < 11)
                ms = 11;

            for (int i=0; i<10; i++)
            {
                Thread.Sleep(ms/10);
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Tells listeners the new rate, then flushes the output stream and discards both buffers.
        /// This way bytes queued at the previous rate are neither sent late nor read as replies at
        /// the new rate.
        /// </summary>
        protected void ReportBaudRateChange()
        {
            int baudRate = currentPort.BaudRate;

            if (PortBaudRateChanged != null)
                PortBaudRateChanged(baudRate);

            if (currentPort != null)
            {
                currentPort.BaseStream.Flush();
                currentPort.DiscardOutBuffer();
                currentPort.DiscardInBuffer();
            }
        }

        protected void ReportInfo(string Data)
        {
            if (OnInfo != null)
                OnInfo(Data);
        }

        protected void ReportData(string Data)
        {
            if (OnData != null)
                OnData(Data);
        }

        /// <summary>
        /// Builds the message only when a handler is attached, and makes it both start and end with
        /// CR LF. For example, "Bits wrong" becomes "\r\nBits wrong\r\n", while a bare "\r\n"
        /// passes through unchanged because it already starts and ends that way.
        /// </summary>
        protected void ReportError(string Error)
        {
            string addForFormatting = "";

            if (OnError != null)
            {
                if (!Error.StartsWith("\r\n"))
                    addForFormatting = "\r\n";

                addForFormatting += Error;

                if (!Error.EndsWith("\r\n"))
                    addForFormatting += "\r\n";

                OnError(addForFormatting);
            }
        }

        /// <summary>
        /// Closes the port on a separate thread while this thread waits about a second and keeps
        /// processing window messages. It then raises PortDisconnected and drops the reference,
        /// whether or not the close has finished.
        /// </summary>
        public void Disconnect()
        {
            if (currentPort != null)
            {
                #region Try to close current port
                if (currentPort.IsOpen)
                {
                    try
                    {
                        //Close happens in a thread, because it can block.
                        Thread thr = new Thread(new ThreadStart(ClosePortThread));
                        thr.Start();

                        // The closing thread is not joined. This wait only gives it time to
                        // finish, and its own errors arrive through ClosePortThread.
                        SleepWithEvents(1000);
                    }
                    catch (Exception ex)
                    {
                        ReportError("Non-critical Problem closing port: " + ex.Message);
                    }

                }
                #endregion

                #region Propogate event
                // Raised even when the port was already closed, so listeners always hear about a
                // released port.
                if (PortDisconnected != null)
                {
                    PortDisconnected(currentPort.PortName);
                }
                #endregion

                currentPort = null;
            }
        }

        /// <summary>
        /// Runs on the worker thread that Disconnect starts, so it reports its own errors through
        /// OnError.
        /// </summary>
        private void ClosePortThread()
        {
            try
            {
                currentPort.Close();
            }
            catch (Exception ex)
            {
                ReportError("Error while closing port: " + ex.Message);
            }
        }

        /// <summary>
        /// Modem-line changes are shown through the error channel, with the line name when event
        /// data is present.
        /// </summary>
        void currentPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (e != null)
                ReportError("Pin changed on port: " + e.EventType.ToString() + "\r\n");
            else
                ReportError("Pin changed on port.\r\n");
        }

        void currentPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            if (e != null)
            {
                ReportError("Error on Port:" + e.EventType.ToString());

                if (e.EventType == SerialError.Frame)
                { //this will happen often, because of baudrate warmup. Treat it gracefully.
                    ReportError("(Baud Rate?)");
                }

                // Each ReportError call is wrapped separately, so this bare line break ends the
                // block and passes through unchanged.
                ReportError("\r\n");
            }
            else
                ReportError("Error on Port\r\n");
        }

        /// <summary>
        /// Runs on the port's event thread. It drains the port repeatedly, pausing 10 ms around
        /// each ReadExisting, until a read returns nothing. A reply that arrives in several chunks
        /// is therefore handled as one piece: it is scanned for NAK, "OK" and "ERROR", appended to
        /// _lastResponse and reported once through OnData.
        /// </summary>
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string data = "";
            bool gotData = true;
            string collated = "";

            // Set before reading, so $WAIT RESPONSE is satisfied by any receive event, even an
            // empty one.
            GotResponse = true;

            while (gotData)
            {
                try
                {
                    // The pauses let further bytes arrive, so the next ReadExisting finds them
                    // instead of the loop ending early.
                    Thread.Sleep(10);

                    data = currentPort.ReadExisting();

                    if (string.IsNullOrEmpty(data))
                    {
                        gotData = false;
                    }
                    else
                    {
                        Thread.Sleep(10);

                        collated += data;
                    }
                }
                catch (Exception)
                {
                    // Any read failure, such as the port closing mid-read, ends the loop. The text
                    // gathered so far is still scanned and reported.
                    gotData = false;
                }
            }

            char NACK = (char)0x15;
            if (collated.Contains(NACK))
                GotNack = true;

            if (collated.Contains("OK"))
                GotOK = true;

            if (collated.Contains("ERROR"))
                GotError = true;

            // Appends rather than replaces, so several bursts answering one command build up until
            // Execute clears the text before the next plain line.
            lock (_lastResponse_Lock)
                _lastResponse += collated;

            ReportData(collated);
        }

        /// <summary>
        /// Always disconnects any current port first. Each text setting is then validated; a bad
        /// value is reported and false is returned. A failure while creating or opening the port is
        /// rethrown after currentPort is reset to null, and true is returned once the port is open
        /// with handlers attached.
        /// </summary>
        public bool Connect(string portname, string baudrate_s, string bits_s, string stopbits_s, string parity_s)
        {
            Disconnect();

            int baudRate, bits;
            StopBits StopBits = StopBits.One;

            Parity Parity =  Parity.None;
            
            if (!Int32.TryParse(baudrate_s, out baudRate))
            {
                ReportError("Baud Rate wrong");
                return false;
            }
            if (!Int32.TryParse(bits_s, out bits))
            {
                ReportError("Bits wrong");
                return false;
            }

            // Matching is exact and case-sensitive. Stop bits must be "1", "2", "0" or "1.5", and
            // parity must be spelled "None", "Even", "Odd", "Mark" or "Space".
            if (stopbits_s.Equals("1"))
                StopBits = StopBits.One;
            else if (stopbits_s.Equals("2"))
                StopBits = StopBits.Two;
            else if (stopbits_s.Equals("0"))
                StopBits = StopBits.None;
            else if (stopbits_s.Equals("1.5"))
                StopBits = StopBits.OnePointFive;
            else
            {
                ReportError("Stop Bits Wrong");
                return false;
            }

            if (parity_s.Equals("None"))
                Parity = Parity.None;
            else if (parity_s.Equals("Even"))
                Parity = Parity.Even;
            else if (parity_s.Equals("Odd"))
                Parity = Parity.Odd;
            else if (parity_s.Equals("Mark"))
                Parity = Parity.Mark;
            else if (parity_s.Equals("Space"))
                Parity = Parity.Space;
            else
            {
                ReportError("Parity wrong");
                return false;
            }

            try
            {
                currentPort = new SerialPort(portname, baudRate, Parity, bits, StopBits);
                currentPort.ReadTimeout = 5000; //Must be over 2 secs.
                currentPort.ReadBufferSize = 8192;
                // A threshold of 1 raises DataReceived as soon as a single byte is waiting.
                currentPort.ReceivedBytesThreshold = 1;
                currentPort.Open();

                // Handlers are attached only after Open succeeds, so a port that failed to open
                // never has them.
                currentPort.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                currentPort.ErrorReceived += new SerialErrorReceivedEventHandler(currentPort_ErrorReceived);
                currentPort.PinChanged += new SerialPinChangedEventHandler(currentPort_PinChanged);
                currentPort.Disposed += new EventHandler(currentPort_Disposed);

                if (PortConnected != null)
                    PortConnected(portname);
            }
            catch
            {
                // The failed port is dropped so the rest of the class treats the connection as
                // absent, and the bare throw keeps the original exception and stack.
                currentPort = null;
                throw;
            }

            return true;
        }

        void currentPort_Disposed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Gets the friendly names of devices whose name contains '(COM'.
        /// </summary>
        /// <returns>The found ports, as a string list.</returns>
        private List<String> getFriendlyNameList()
        {
            List<String> names = new List<string>();
            // Asks WMI for the Name of every Plug and Play device. Each returned object is
            // disposed by the inner using, and devices without a Name are skipped.
            using (var searcher = new ManagementObjectSearcher("Select Name from Win32_PnpEntity"))
            using (var ports = searcher.Get())
            foreach (ManagementObject port in ports)
            using (port)
            {
                if (port == null)
                    continue;

                if (port.GetPropertyValue("Name") == null)
                    continue;

                string result = port.GetPropertyValue("Name").ToString();

                if (result.Contains("(COM"))
                {
                    names.Add(result);
                }
            }

            return names;
        }

        /// <summary>
        /// A port counts as present only when SerialPort.GetPortNames lists it and some device name
        /// also contains it. New present ports are announced and stored. Stored ports that are no
        /// longer present are announced as removed, and the live port is disconnected first.
        /// Matching is by substring, so a device named "...(COM10)" also satisfies "COM1".
        /// </summary>
        public void DetectPorts()
        {
            string[] detectedPorts = null;

            String[] friendlyPortNames = null;
            
            bool exists;

            try
            {
                // If either lookup throws, the error is reported and the stored list is left as it
                // was.
                detectedPorts = SerialPort.GetPortNames();
                friendlyPortNames = getFriendlyNameList().ToArray();
            }
            catch (Exception ex)
            {
                ReportError("Problem finding ports : " + ex.Message);
                return;
            }
            exists = false;

            foreach (string portname in detectedPorts)
            {
                exists = false;
                if (ports.Contains(portname, ExactComparer.comparer))
                    exists = true;

                // A new port is added to the list and announced only if a device name also
                // contains the port name.
                if (!exists && friendlyPortNames.Where(s => s.Contains(portname)).Count() > 0)
                {
                    if (PortAdded != null)
                        PortAdded(portname);
                    ports.Add(portname);
                }
            }
            // Removal walks the stored list by index and steps back after RemoveAt, so the element
            // shifted into slot i is checked next and not skipped.
            for (int i = 0; i < ports.Count(); i++)
            {
                exists = detectedPorts.Contains(ports[i]) && friendlyPortNames.Where(s => s.Contains(ports[i])).Count() > 0;
                
                if (!exists)
                {
                    // If the vanished port is the open one, it is closed before PortRemoved fires,
                    // and currentPort is null by the time listeners run.
                    if (currentPort != null && currentPort.PortName.Equals(ports[i], StringComparison.CurrentCultureIgnoreCase))
                    {
                        ReportError("The port has been removed from the system.");
                        Disconnect();
                    }

                    if (PortRemoved != null)
                        PortRemoved(ports[i]);

                    ports.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Public entry point that marks the script as running, delegates to the internal overload
        /// and plays the exclamation sound after a run when showCommand is set. Any exception that
        /// escapes is turned into a beep and a "Script Execution Halted" error.
        /// </summary>
        public void Execute(List<String> Commands, bool showCommand)
        {
            ScriptRunning = true;

            try
            {
                Execute(Commands, showCommand, true);

                if (showCommand)
                    System.Media.SystemSounds.Exclamation.Play();
            }
            catch (Exception ex)
            {
                System.Media.SystemSounds.Beep.Play();                
                ReportError("Script Execution Halted : " + ex.Message);
            }

            ScriptRunning = false;
        }

        /// <summary>
        /// Runs one "$" line. The trimmed line is split on spaces, and the first word selects the
        /// command; most names are compared ignoring case, while $PROMPT, $WAIT and $SEND use a
        /// case-sensitive StartsWith. The result is Success unless a branch changes it, and an
        /// unknown command throws. Argument counts are mostly left to ParseScript, which runs
        /// before any line executes.
        /// </summary>
        private SpecialCommandResult HandleSpecialCommand(string inputline)
        {
            SpecialCommandResult sRetVal = new SpecialCommandResult();

            //strip leading/trailing spaces
            inputline = inputline.Trim();

            //explode all spacey things:
            string[] srcarry1 = inputline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            //get location of first equals character
            int equalpos = inputline.IndexOf('=', 0);

            //get the word as string, trimmed
            string var = srcarry1[0].Trim();

            #region $HALT or $HCF

            if (var.Equals("$HALT", StringComparison.CurrentCultureIgnoreCase) || var.Equals("$HCF", StringComparison.CurrentCultureIgnoreCase))
            {
                sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Halt;

                // Blanking the first word and rejoining keeps its separator, so "$HALT all done"
                // yields the message " all done" with a leading space.
                if (srcarry1.Length > 1)
                {
                    srcarry1[0] = "";
                    sRetVal.jumpTarget = Vars.Interpolate(string.Join(" ", srcarry1));
                }
                else
                    sRetVal.jumpTarget = "";

                // $HCF replaces any message with an ASCII picture that embeds the reason, or the
                // default reason when no text follows the command.
                if (var.Equals("$HCF", StringComparison.CurrentCultureIgnoreCase))
                {
                    string reason = "BooOOoM!!!";
                    if (srcarry1.Length > 1)
                    {
                        srcarry1[0] = "";
                        reason = Vars.Interpolate(string.Join(" ", srcarry1));
                    }

                    //Create Flashback!
                    sRetVal.jumpTarget = 
@"

              _.-^^---....,,--
           _--                  --_
          <                        >)
          |                         |
           \._                  _./
              ```--. . , ; .--'''
                    | |   |
                .-=||  | |=-.
           `-=#$%&%$#=-'           -> " + reason + @" <-
                   | ;  :|
 _____.,-#%&$@%#&#~,._____ ";
                }
            }

            #endregion $HALT or $HCF

            #region $MATCH

            else if (var.Equals("$MATCH", StringComparison.CurrentCultureIgnoreCase))
            {
                // The pattern is everything after the first space, with extra leading spaces
                // removed, so it may itself contain spaces.
                int thispos = inputline.IndexOf(' ');
                string matchllowedUnparsedRegex = inputline.Substring(thispos).TrimStart(' ');

                //Unset all variables named @n
                {
                    int num = 1;

                    // Removes @1, @2 and so on in order until one is missing. FirstOrDefault
                    // yields null for a missing name, and Remove(null) returns false, so with @1,
                    // @2 and @4 defined, @4 survives.
                    while (Vars.list.Remove(Vars.list.Where(a => a.name.Equals("@" + num.ToString())).FirstOrDefault()))
                        num++;
                }

                // Multiline lets ^ and $ anchor at each line of a multi-line device reply.
                Regex r = new Regex(matchllowedUnparsedRegex, RegexOptions.Multiline);
                Match m = r.Match(_lastResponse);
                int data = 0;

                // @0 receives the whole match and @1 onward receive the capture groups. For
                // example, the pattern "CSQ: (\d+)" on "+CSQ: 17" gives @0 = "CSQ: 17" and @1 =
                // "17".
                foreach (Group g in m.Groups)
                {
                    Vars.Set("@" + data.ToString(), g.Value);

                    data++;
                }
                // Success requires more than one group entry, meaning the pattern has at least one
                // capture group. Otherwise the result is Fail.
                if (data > 1)
                    sRetVal.cmdType = CommandResult.CommandType.Success;
                else
                    sRetVal.cmdType = CommandResult.CommandType.Fail;

            }
            #endregion $MATCH

            #region $JEQ

            else if (var.Equals("$JEQ", StringComparison.CurrentCultureIgnoreCase))
            {
                // Syntax is "$JEQ @var value label". The variable's value is compared, ignoring
                // case, with the interpolated value; only on a match does the result become a Jump
                // to the interpolated label. Otherwise it stays Success.
                var v = Vars.Get(srcarry1[1]);

                if (v.value.Equals(Vars.Interpolate(srcarry1[2].Trim()), StringComparison.CurrentCultureIgnoreCase))
                {
                    sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Jump;
                    sRetVal.jumpTarget = Vars.Interpolate(srcarry1[3].Trim());
                }
            }

            #endregion

            #region $JNE

            else if (var.Equals("$JNE", StringComparison.CurrentCultureIgnoreCase))
            {
                // Mirror of $JEQ: jumps only when the variable's value differs from the
                // interpolated value, ignoring case.
                var v = Vars.Get(srcarry1[1]);

                if (!v.value.Equals(Vars.Interpolate(srcarry1[2].Trim()), StringComparison.CurrentCultureIgnoreCase))
                {
                    sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Jump;
                    sRetVal.jumpTarget = Vars.Interpolate(srcarry1[3].Trim());
                }
            }

            #endregion

            #region $JMP
            else if (var.Equals("$JMP", StringComparison.CurrentCultureIgnoreCase))
            {
                // Unconditional jump to the interpolated label in the second word.
                sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Jump;
                sRetVal.jumpTarget = Vars.Interpolate(srcarry1[1].Trim());
            }
            #endregion

            #region $JEZ

            else if (var.Equals("$JEZ", StringComparison.CurrentCultureIgnoreCase))
            {
                // Compares the stored text against "0", so "00" or " 0" do not jump. This pairs
                // with $DEC to count down a loop.
                var v = Vars.Get(srcarry1[1]);

                if (v.value.Equals("0", StringComparison.CurrentCultureIgnoreCase))
                {
                    sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Jump;
                    sRetVal.jumpTarget = Vars.Interpolate(srcarry1[2].Trim());
                }
            }
            #endregion

            #region $JMPONERROR
            else if (var.Equals("$JMPONERROR", StringComparison.CurrentCultureIgnoreCase))
            {
                // Does not jump now. Execute stores this result and jumps only if the next special
                // command reports Fail.
                sRetVal.cmdType = CommsHelper.CommandResult.CommandType.JumpError;
                sRetVal.jumpTarget = Vars.Interpolate(srcarry1[1].Trim());
            }
            #endregion

            #region $JMPONSUCCESS
            else if (var.Equals("$JMPONSUCCESS", StringComparison.CurrentCultureIgnoreCase))
            {
                // Like $JMPONERROR, but the stored jump fires only if the next special command
                // reports Success.
                sRetVal.cmdType = CommsHelper.CommandResult.CommandType.JumpSuccess;
                sRetVal.jumpTarget = Vars.Interpolate(srcarry1[1].Trim());
            }
            #endregion

            #region $LIST
            else if (var.Equals("$LIST", StringComparison.CurrentCultureIgnoreCase))
            {
                // An empty list is reported through the error channel, and the result stays
                // Success.
                if (Vars.list.Count == 0)
                    ReportError("No Variables Defined.");

                foreach (Variable v in Vars.list)
                {
                    ReportInfo(v.name + "=" + v.value);
                }
            }
            #endregion

            #region $PRINT
            else if (srcarry1[0].Equals("$PRINT", StringComparison.CurrentCultureIgnoreCase))
            {
                if (srcarry1.Length > 1)
                {
                    // Substring(7) drops "$PRINT" plus one separator from the trimmed line; Trim
                    // removes any further spaces. The length check guarantees text follows.
                    ReportInfo("\r\n" + Vars.Interpolate(inputline.Substring(7).Trim()) + "\r\n");
                }
                else
                {
                    ReportError("Syntax: $PRINT string");
                }
            }
            #endregion

            #region $DEC
            else if (srcarry1[0].Equals("$DEC", StringComparison.CurrentCultureIgnoreCase))
            {
                // Decrements an integer variable in place, for example "7" becomes "6". A value
                // that does not parse is reported, but the result stays Success.
                var v = Vars.Get(srcarry1[1]);
                int i;
                if (!int.TryParse(v.value, out i))
                {
                    ReportError("Unable to parse variable '" + v.name + "' as an integer. Value=" + v.value);
                }
                else
                {
                    i--;
                    Vars.Set(v.name, i.ToString());
                }

            }
            #endregion

            #region $SET
            else if (srcarry1[0].Equals("$SET", StringComparison.CurrentCultureIgnoreCase))
            {
               
                // Three forms are accepted: a bare "$SET", which is reported as a syntax error;
                // "$SET @name=value"; and "$SET BAUD=rate" or "$SET BAUD=AUTO".
                if (srcarry1.Length < 2)
                {
                    ReportError("Syntax: $SET @varname=value");
                }
                else if (srcarry1[1].StartsWith("@"))
                {
                    //Find where the actual value starts after the equals sign with any spaces.
                    equalpos = inputline.IndexOf('=', 0);
                    if (equalpos < 0 || equalpos > inputline.Length)
                    {
                        ReportError("Syntax is $SET @Varname=value");
                    }
                    else
                    {
                        // The name is the second word up to its '=', and the value is everything
                        // after the first '=' in the whole line, interpolated. So "$SET @msg=hello
                        // world" stores "hello world" under "@msg".
                        Vars.Set(srcarry1[1].Substring(0, srcarry1[1].IndexOf('=', 0)), Vars.Interpolate(inputline.Substring(equalpos + 1)));
                    }
                }
                else if (srcarry1[1].StartsWith("BAUD", StringComparison.CurrentCultureIgnoreCase))
                {
                    int newbaud = 0;

                    if (equalpos < 0)
                    {
                        ReportError("Syntax: $SET BAUD=baudrate");
                    }
                    else
                    {
                        if (inputline.Substring(equalpos + 1).Trim().Equals("AUTO", StringComparison.CurrentCultureIgnoreCase))
                        {
                            ReportInfo("Auto-detecting Baud rate...\r\n");

                            if (currentPort == null)
                            {
                                ReportError("Port not open for Auto-baud-detection.");
                            }
                            else
                            {
                                int oldBaud = currentPort.BaudRate;
                                // The port's present rate is listed first so it is tried before
                                // the common rates, which means it may be tried twice.
                                int[] knownBauds = new int[] { currentPort.BaudRate, 9600, 115200, 57600, 38400, 230400, 19200, 2400, 4800, 300 };

                                // Cleared once before probing, so an "OK" caught at any candidate
                                // rate ends the search.
                                GotOK = false;
                                foreach (int i in knownBauds)
                                {
                                    try
                                    {
                                        if (!currentPort.IsOpen)
                                            currentPort.Open();
                                    }
                                    catch (Exception ex)
                                    {
                                        ReportError(ex.Message);
                                    }

                                    // For each candidate, the rate is set, the buffers are
                                    // flushed, the line settles for about a second, AT is sent
                                    // twice and the code waits another second for an "OK". With
                                    // ten candidates, a full failed search takes about twenty
                                    // seconds.
                                    currentPort.BaudRate = i;
                                    ReportBaudRateChange();

                                    SleepWithEvents(1000);

                                    // WriteLine adds the port's NewLine, which is "\n" unless
                                    // changed, after the embedded CR LF pairs.
                                    currentPort.WriteLine("\r\n\r\nAT\r\nAT\r\n");

                                    SleepWithEvents(1000);

                                    if (GotOK)
                                    {
                                        ReportInfo("Baud Rate Detected: " + i.ToString() + "\r\n");
                                        ReportBaudRateChange();
                                        break;
                                    }
                                }

                                // When no rate answers, the starting rate is restored and the
                                // result is Fail with a message. An armed $JMPONERROR can catch
                                // that Fail; otherwise Execute treats it as an unhandled failure.
                                if (!GotOK)
                                {
                                    ReportError("Unable to automatically detect Baud Rate.");
                                    currentPort.BaudRate = oldBaud;
                                    
                                    ReportBaudRateChange();

                                    sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Fail;
                                    sRetVal.jumpTarget = "Baud Rate Detection Failure!";
                                }
                            }
                        }
                        else
                        {
                            // A fixed rate is interpolated before parsing. A non-number reports
                            // the error and fails without touching the port.
                            if (!int.TryParse(Vars.Interpolate(inputline.Substring(equalpos + 1)), out newbaud))
                            {
                                ReportError("Baud rate not valid :" + inputline.Substring(equalpos + 1).Trim());
                                sRetVal.cmdType = CommandResult.CommandType.Fail;
                            }
                            else
                            {
                                // Waits about half a second before switching the rate, then
                                // reports the change and flushes the buffers through
                                // ReportBaudRateChange.
                                SleepWithEvents(500);
                                currentPort.BaudRate = newbaud;                                

                                ReportBaudRateChange();
                                ReportInfo("PC baud changed to " + newbaud.ToString() + "\r\n");
                            }
                        }
                    }
                }
            }
            #endregion

            #region $PROMPT

            else if (inputline.StartsWith("$PROMPT"))
            {
                // The second word must begin with '@' and be at least two characters long, so a
                // bare "@" is rejected.
                if (!(srcarry1.Length >= 2 && srcarry1[1].Length >= 2) || !srcarry1[1].StartsWith("@"))
                    ReportError("Syntax: $PROMPT @variablename");
                else
                {
                    Variable var2 = Vars.Get(srcarry1[1]); 

                    // The dialog is shown modally. Abort halts the script with a message, and any
                    // other close stores the variable the form returns.
                    if (PromptForVars || var2 == null)
                    {
                        VariablePromptForm f = new VariablePromptForm(srcarry1[1]);
                        f.ShowDialog();

                        if (f.DialogResult == System.Windows.Forms.DialogResult.Abort)
                        {
                            sRetVal.cmdType = CommsHelper.CommandResult.CommandType.Halt;
                            sRetVal.jumpTarget = "User Cancelled Execution";
                        }
                        else
                        {
                            var2 = f.getVariable();
                            Vars.Set(var2.name, var2.value);
                        }
                        f.Dispose();
                    }
                    else
                        ReportInfo(var2.name + "=" + var2.value + "\r\n");
                }
            }

            #endregion

            #region $WAIT

            else if (inputline.StartsWith("$WAIT"))
            {
                // Two forms are accepted. Reply words (OK, NACK, RESPONSE, ERROR) wait for the
                // matching flags. A plain number just sleeps that many milliseconds, and anything
                // else does nothing.
                int waitTimer = 0;
                int timeOut = 10000;

                if (srcarry1.Length < 2)
                {
                    throw new Exception("Syntax: $WAIT [OK|NACK|RESPONSE|OKERROR] timeout");
                }

                string lookingForResponse = Vars.Interpolate(srcarry1[1]).ToUpper();

                // Words are found by substring in the upper-cased argument, so "OKERROR" waits for
                // either OK or ERROR.
                if (lookingForResponse.Contains("OK") || lookingForResponse.Contains("NACK") || lookingForResponse.Contains("RESPONSE") || lookingForResponse.Contains("ERROR"))
                {
                    bool done = false, w_OK = false, w_NACK = false, w_RESPONSE = false, w_ERROR = false;

                    if (lookingForResponse.Contains("OK")) w_OK = true;
                    if (lookingForResponse.Contains("NACK")) w_NACK = true;
                    if (lookingForResponse.Contains("RESPONSE")) w_RESPONSE = true;
                    if (lookingForResponse.Contains("ERROR")) w_ERROR = true;

                    // With no timeout the default of 10000 ms applies. An unparsable timeout
                    // becomes 5000, values under 50 become 100, and values over 60000 become
                    // 60000.
                    if (srcarry1.Length > 2)
                    {
                        if (!int.TryParse(Vars.Interpolate(srcarry1[2]), out timeOut))
                            timeOut = 5000;

                        if (timeOut < 50)
                            timeOut = 100;

                        if (timeOut > 60000)
                            timeOut = 60000;
                    }

                    ReportInfo("Waiting " + timeOut.ToString() + "ms for " + lookingForResponse + "...\r\n");
                    waitTimer = 0;
                    // Polls about every 100 ms and counts elapsed time in steps of 100. A 250 ms
                    // timeout therefore polls three times, at roughly 100, 200 and 300 ms.
                    while (!done && (waitTimer < timeOut))
                    {
                        waitTimer += 100;
                        SleepWithEvents(100);

                        // The flags may already have been set by replies that arrived after the
                        // last write but before this $WAIT began.
                        if ((w_OK && GotOK) || (w_NACK && GotNack) || (w_RESPONSE && GotResponse) || (w_ERROR && GotError))
                        {
                            done = true;
                        }
                    }
                    // On timeout the result is Fail, which an armed $JMPONERROR can turn into a
                    // jump.
                    if (!done)
                    {
                        sRetVal.cmdType = CommandResult.CommandType.Fail;
                        sRetVal.jumpTarget = "Invalid response or timeout.";
                    }

                    // Clears the flags after waiting, so a later $WAIT needs a new reply.
                    UnsetVars();
                }
                else
                {
                    // For example, "$WAIT 500" pauses about 500 ms while still processing window
                    // messages.
                    int sleepTime = 0;
                    if (Int32.TryParse(lookingForResponse, out sleepTime))
                    {
                        SleepWithEvents(sleepTime);
                    }
                }
            }
            #endregion

            #region $SEND
            else if (inputline.StartsWith("$SEND"))
            {
                // The file name is the rest of the line after "$SEND ", interpolated and trimmed.
                // The whole file is read into memory first, and a read failure is rethrown with
                // the file name.
                byte[] fileToSend;
                string fileName;

                if (srcarry1.Length < 2)
                {
                    throw new Exception("Syntax: $SEND filename");
                }

                fileName = Vars.Interpolate(inputline.Substring(6)).Trim();
                
                fileToSend = null;

                try
                {
                    fileToSend = File.ReadAllBytes(fileName);
                }
                catch (Exception ex)
                {
                    throw new Exception("Problem reading '" + fileName + "': " + ex.Message);
                }

                // Detaches the receive handler so its ReadExisting calls do not take bytes from
                // the port during the transfer. Removal works because delegates with the same
                // target and method compare equal.
                currentPort.DataReceived -= new SerialDataReceivedEventHandler(port_DataReceived);
                
                try
                {
                    XModem xm = new XModem(currentPort);
                    // Each packet sent or received appears as ">" or "<" on the data channel.
                    xm.PacketSent += xm_PacketSent;
                    xm.PacketReceived += xm_PacketReceived;
                    xm.XmodemTransmit(fileToSend, fileToSend.Length, true);
                    ReportInfo("File Transmitted\r\n");
                }
                catch (Exception ex)
                {
                    ReportError(ex.Message);

                    ReportInfo("Transmit failed.\r\n");

                    sRetVal.cmdType = CommandResult.CommandType.Fail;
                    sRetVal.jumpTarget = "Transmit failed.";
                }
                finally
                {
                    // Reattached in finally, so normal data handling resumes even after a failed
                    // transfer.
                    currentPort.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                }
            }
            #endregion

            else
            {
                // Execute's catch counts this as a script error and goes through its retry path.
                throw new Exception("Unknown command.  Please read documentation.");
            }

            return sRetVal;
        }

        void xm_PacketReceived(object sender, EventArgs e)
        {
            ReportData("<");
        }

        void xm_PacketSent(object sender, EventArgs e)
        {
            ReportData(">");
        }

        /// <summary>
        /// Checks a script in two passes and reports every problem instead of stopping at the first
        /// one. Pass one records labels. Pass two checks each line's syntax against a scratch copy
        /// of the variables, which $SET lines update as they are met, so commands that name a
        /// variable pass only if it already exists or an earlier line set it. Returns false if any
        /// error was found.
        /// </summary>
        private bool ParseScript(List<String> script)
        {
            if (_scriptLabels == null)
                _scriptLabels = new List<Label>();
            else
                _scriptLabels.Clear();

            int scriptline = 0;
            string[] parts;

            bool isValid = true;

            #region Parse labels
            while (scriptline < script.Count())
            {
                string line = script[scriptline].Trim();

                #region Label
                // Comment lines beginning with '#' are skipped. A label is a line whose only word
                // starts with ':'.
                if (!line.StartsWith("#"))
                {
                    parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 0)
                    {
                        string var = parts[0].Trim();
                        //Label
                        if (parts.Length == 1 && var.StartsWith(":"))
                        {
                            // A lone ":" has no name and is rejected.
                            if (parts[0].Length == 1)
                            {
                                ReportError("Error at line " + (scriptline + 1).ToString() + ": LABEL command with no label name");
                                isValid = false;
                            }
                            else
                            {
                                var labelname = parts[0].TrimStart(new char[] { ':' });

                                // A duplicate name, compared ignoring case, is reported but still
                                // added. The check below finds the first entry, and so does
                                // Execute's jump lookup.
                                if (_scriptLabels.Where(a => a.label.Equals(labelname, StringComparison.CurrentCultureIgnoreCase)).Count() > 0)
                                {
                                    ReportError("Error at line " + (scriptline + 1).ToString() + ": Redefinition of label " + labelname);
                                    isValid = false;
                                }

                                _scriptLabels.Add(new Label(labelname, scriptline));
                            }
                        }
                    }
                }
                #endregion

                scriptline++;
            }
            #endregion

            // The scratch list starts from the variables that already exist, including those left
            // over from earlier runs.
            VariableList tmpVars = new VariableList();
            tmpVars.list.AddRange(Vars.list);

            scriptline = 0;
            while (scriptline < script.Count())
            {
                string inputline = script[scriptline];
                inputline = inputline.Trim();
                string err = "";

                parts = inputline.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                string var = parts.Length == 0 ? "" : parts[0].Trim();

                if (parts.Length == 0)
                {
                    //NOP
                }
                else if (var.Equals("$HALT", StringComparison.CurrentCultureIgnoreCase) || var.Equals("$HCF", StringComparison.CurrentCultureIgnoreCase))
                {
                    //NOP
                }
                #region $MATCH $JMP Commands

                else if (var.Equals("$MATCH", StringComparison.CurrentCultureIgnoreCase) ||
                    var.Equals("$JEQ", StringComparison.CurrentCultureIgnoreCase) ||
                    var.Equals("$JNE", StringComparison.CurrentCultureIgnoreCase))
                {
                    //NOP
                }
                else if (var.Equals("$JMP", StringComparison.CurrentCultureIgnoreCase)
                    || var.Equals("$JMPONERROR", StringComparison.CurrentCultureIgnoreCase)
                    || var.Equals("$JMPONSUCCESS", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (parts.Length < 2)
                    {
                        err = "Syntax is " + var.ToUpper() + " label";
                    }
                    else
                    {
                        // Targets are interpolated with the scratch variables before lookup, so a
                        // target held in a variable passes only when an earlier $SET, or an
                        // earlier run, defined it.
                        var labels = _scriptLabels.Where(a => a.label.Equals(tmpVars.Interpolate(parts[1].Trim()), StringComparison.CurrentCultureIgnoreCase));
                        if (labels.Count() < 1)
                            err = "Label not found: " + parts[1].Trim();
                    }
                }
                #endregion

                #region $JEZ

                else if (var.Equals("$JEZ", StringComparison.CurrentCultureIgnoreCase))
                {
                    // $JEZ needs a variable and a target, and the variable must be known at this
                    // point in the script.
                    if (parts.Length < 3)
                    {
                        err = "Syntax: $JEZ  @variable jumptarget   e.g.  $JEZ @n loopdone";
                    }
                    else if (tmpVars.Get(parts[1]) == null)
                    {
                        err = "Invalid Variable name";
                    }
                    else
                    {
                        var labels = _scriptLabels.Where(a => a.label.Equals(tmpVars.Interpolate(parts[2].Trim()), StringComparison.CurrentCultureIgnoreCase));
                        if (labels.Count() < 1)
                            err = "Label not found: " + parts[2].Trim();                    
                    }
                }
                #endregion

                #region $LIST
                else if (var.Equals("$LIST", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Unlike at run time, an empty variable list is a parse error here, which
                    // stops the whole script.
                    if( tmpVars.list.Count == 0)
                        err = "No Variables defined in the script by this point.";
                }
                #endregion

                #region $PRINT
                else if (parts[0].Equals("$PRINT", StringComparison.CurrentCultureIgnoreCase))
                {
                    // A bare $PRINT is rejected before the script starts.
                    if( parts.Length == 1)
                        err = "$PRINT command without anything to print.";
                }
                #endregion

                #region $DEC
                else if (parts[0].Equals("$DEC", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Only '@' names are looked up, so "$DEC n" is not reported here.
                    if (parts.Length < 2)
                        err = "Syntax is $DEC @varname";

                    else if (parts[1].StartsWith("@"))
                    {
                        if (tmpVars.Get(parts[1].Trim()) == null)
                        {
                            err = "Unknown variable " + parts[1].Trim();
                        }
                    }
                }
                #endregion
          
                #region $SET
                else if (parts[0].Equals("$SET", StringComparison.CurrentCultureIgnoreCase))
                {
                    // The second word is split on spaces and '='. "@n=5" gives ["@n", "5"], while
                    // "@n=" gives only ["@n"] and is a syntax error. The scratch variable receives
                    // the raw, uninterpolated value.
                    var parts2 = parts.Length < 2 ? new string[0] : parts[1].Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);

                    if (parts.Length < 2 || parts2.Length < 2)
                        err = "Syntax is $SET @varname=value";
                    else
                        if (parts2[0].StartsWith("@"))
                        {
                            tmpVars.Set(parts2[0], parts2[1]);
                        }
                        else
                        if (parts[1].StartsWith("BAUD", StringComparison.CurrentCultureIgnoreCase))
                        {
                            int newbaud = 0;
                            // "BAUD=AUTO" splits into exactly two parts and passes, while any
                            // other value must parse as an integer after interpolation.
                            if (!(parts2.Length == 2))
                                err = "Syntax is $SET BAUD=baudrate";
                            else
                                if (parts2[1].Equals("AUTO", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // NOP
                                }
                                else
                                    if (!Int32.TryParse(tmpVars.Interpolate(parts2[1]), out newbaud))
                                        err = "Baud rate not a valid number or AUTO:" + parts2[1];
                        }
                }
                #endregion

                #region $PROMPT

                else if (inputline.StartsWith("$PROMPT"))
                {
                    if (!(parts.Length >= 2 && parts[1].Length >= 2) || !parts[1].StartsWith("@"))
                        err = "Syntax is $PROMPT @variablename";
                }

                #endregion

                #region $WAIT

                else if (inputline.StartsWith("$WAIT"))
                {
                    // Stricter than run time: an unparsable or out-of-range timeout is an error
                    // here instead of being clamped, and the 50 to 60000 range also applies to the
                    // plain sleep form, so "$WAIT 20" is rejected.
                    bool syntaxError = false;
                    int timeOut = 10000;

                    if (parts.Length < 2)
                        syntaxError = true;

                    string x = parts.Length < 2 ? "" : tmpVars.Interpolate(parts[1]).ToUpper();
                    if (x.Contains("OK") || x.Contains("NACK") || x.Contains("RESPONSE") || x.Contains("ERROR"))
                    {
                        if (parts.Length > 2)
                        {
                            if (!Int32.TryParse(tmpVars.Interpolate(parts[2]), out timeOut))
                                syntaxError = true;
                        }
                    }
                    else
                    {
                        if (!Int32.TryParse(x, out timeOut))
                            syntaxError = true;
                    }

                    if (!syntaxError)
                    {
                        if (timeOut < 50 || timeOut > 60000)
                            err = "$WAIT command timeout must be between 50 and 60000.";
                    }
                   
                    else
                        err = "Syntax is $WAIT [OK|NACK|RESPONSE|OK ERROR] timeout";
                }

                #endregion

                #region $SEND
                else if (inputline.StartsWith("$SEND"))
                {
                    // Only the presence of a file name is checked; the file itself is read when
                    // the line runs.
                    if (parts.Length < 2)
                        err = "Syntax is $SEND filename";
                }
                #endregion

                else
                    if (inputline.StartsWith("$"))
                        err = "Unknown $ command";

                // Each error is reported with its one-based line number followed by the quoted
                // line.
                if (!string.IsNullOrEmpty(err))
                {
                    ReportError("Error at line " + (scriptline + 1).ToString() + " :" + err);
                    ReportError("\"" + inputline + "\"\r\n");
                    isValid = false;
                }

                scriptline++;
            }

            return isValid;
        }

        /// <summary>
        /// "$" lines go to HandleSpecialCommand. Label lines, blank lines and lines that begin with
        /// '#' once interpolated send nothing. Every other line is interpolated and written with CR
        /// LF after the flags are cleared. Each non-special line returns a plain Success result.
        /// </summary>
        public CommandResult ExecuteCommand(string Command)
        {
            CommandResult retVal;
            

            string CommandTrim = Command;
            if (CommandTrim.StartsWith("$"))
            {
                retVal = HandleSpecialCommand(CommandTrim);
            }
            else
            {
                if (!CommandTrim.StartsWith(":"))
                {
                    if (!string.IsNullOrEmpty(CommandTrim.Trim()))
                    {
                        CommandTrim = Vars.Interpolate(Command);

                        if (!CommandTrim.StartsWith("#"))
                        {
                            // The flags are cleared just before the write, so a following $WAIT
                            // reacts only to replies that arrive after this line was sent.
                            UnsetVars();
                            currentPort.Write(CommandTrim.Trim() + "\r\n");
                        }
                    }
                }

                retVal = new CommandResult();
            }

            return retVal;
        }

        /// <summary>
        /// Resets all four reply flags. Both the script thread and the receive handler use the same
        /// locked properties.
        /// </summary>
        void UnsetVars()
        {
            this.GotError = false;
            this.GotResponse = false;
            this.GotNack = false;
            this.GotOK = false;
        }

        /// <summary>
        /// Runs a script by index. A jump sets the index to a label's line, and the increment at
        /// the bottom moves to the line after it. A thrown exception counts as an error: the first
        /// two cause a pause and a rewind to the nearest earlier device line, and the third aborts
        /// the run.
        /// </summary>
        void Execute(List<String> Commands, bool showCommand, bool isInternal)
        {
            ReportInfo("\r\n");

            int errorCount = 0;

            if (currentPort == null)
            {
                ReportError("No Port Connected");
                return;
            }

            // Nothing runs unless the whole script parses, so a bad line anywhere stops execution
            // before any data is sent.
            if (!ParseScript(Commands))
            {
                ReportError("Script Execution Aborted due to errors.");
                return;
            }

            SpecialCommandResult storedJumpCommand = null;

            int scriptline = 0;            
            while (scriptline < Commands.Count())
            {
                string inputline = Commands[scriptline].Trim();

                if (string.IsNullOrEmpty(inputline))
                    ;   // Nop
                else
                {
                    try
                    {
                        // _lastResponse is emptied before each line that is not a "$" command or
                        // "#" comment, so $MATCH sees only replies since the latest such line.
                        if (!inputline.StartsWith("$") && !inputline.StartsWith("#"))
                        {
                            lock (_lastResponse_Lock)
                                _lastResponse = "";

                            if (showCommand)
                                ReportInfo(Vars.Interpolate(inputline) + "\r\n");
                        }

                        CommandResult result = ExecuteCommand(inputline);

                        if (result != null && result is SpecialCommandResult)
                        {
                            // A halt ends the run at once, showing either its message or the
                            // current line index.
                            if (result.cmdType == CommsHelper.CommandResult.CommandType.Halt)
                            {
                                if (string.IsNullOrEmpty((result as SpecialCommandResult).jumpTarget))
                                    ReportInfo("Halted at line " + scriptline.ToString());
                                else
                                    ReportInfo((result as SpecialCommandResult).jumpTarget + "\r\n");

                                return;
                            }
                            else if (result.cmdType == CommsHelper.CommandResult.CommandType.Jump)
                            {
                                // Label lookup ignores case, as the check in ParseScript does.
                                var script = _scriptLabels.Where(a => a.label.Equals((result as SpecialCommandResult).jumpTarget, StringComparison.CurrentCultureIgnoreCase));
                                var script2 = script.FirstOrDefault();

                                // An unknown target leaves the index unchanged, so execution
                                // continues with the next line.
                                if (script2 != null)
                                {
                                    scriptline = script2.line;
                                }
                            }
                            else if (result.cmdType == CommsHelper.CommandResult.CommandType.JumpError ||
                                result.cmdType == CommsHelper.CommandResult.CommandType.JumpSuccess)
                            {
                                // We'll use this later on.
                                storedJumpCommand = (result as SpecialCommandResult);
                            }
                            else
                            {
                                // The stored jump is used once and then cleared, whether or not it
                                // fired. For example, "$JMPONERROR retry" followed by "$WAIT OK
                                // 2000" jumps to "retry" only if the wait times out; a success
                                // simply continues.
                                if (storedJumpCommand != null)
                                {
                                    if ((result.cmdType == CommandResult.CommandType.Fail && storedJumpCommand.cmdType == CommandResult.CommandType.JumpError) ||
                                        (result.cmdType == CommandResult.CommandType.Success && storedJumpCommand.cmdType == CommandResult.CommandType.JumpSuccess))
                                    {
                                        var script = _scriptLabels.Where(a => a.label.Equals((storedJumpCommand.jumpTarget), StringComparison.CurrentCultureIgnoreCase));
                                        var script2 = script.FirstOrDefault();

                                        if (script2 != null)
                                        {
                                            scriptline = script2.line;
                                        }
                                    }

                                    storedJumpCommand = null;
                                }
                                else if (result.cmdType == CommsHelper.CommandResult.CommandType.Fail)
                                {
                                    // A Fail with no jump armed becomes an exception, so the catch
                                    // below retries or aborts.
                                    throw new Exception("Unhandled script failure.");
                                }
                            }
                        }
                        else
                            if (result.cmdType == CommsHelper.CommandResult.CommandType.Fail)
                            {
                                throw new Exception("Unhandled script failure.");
                            }

                        // Pauses 125 ms after every non-empty line before moving on.
                        Thread.Sleep(125);
                    }
                    catch (Exception x)
                    {
                        // The count covers the whole run and is never reset, so three failures
                        // anywhere abort the script.
                        errorCount++;

                        string resp = " Error at line " + (scriptline + 1).ToString() + ": " + inputline + "\r\n" + x.Message + "\r\n";
                        if (x.InnerException != null) resp += " > " + x.InnerException.Message + "\r\n";
                        if (errorCount < 3)
                        {   
                            resp += " Pausing for 2 seconds, then retrying...";
                            ReportError(resp);
                            Thread.Sleep(2000);

                            while (scriptline > 0 && ((Commands[scriptline].Length<2 || Commands[scriptline].Trim().StartsWith("$")) || Commands[scriptline].Trim().StartsWith("#")))
                                scriptline--;

                            ReportInfo("Rewinding to " + scriptline.ToString() + ":" + Commands[scriptline]);
                            // Stepping back one more cancels the increment below, so the rewound
                            // line itself runs again.
                            scriptline--;
                        }
                        else
                        {
                            resp += " Failed too many times... aborting.";
                            ReportError(resp);
                            return;
                        }
                    }
                }

                scriptline++;
            }
        }
    }
}
