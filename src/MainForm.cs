/*
 * Ties one CommsHelper to the window. Helper events (received data, info, errors, ports appearing
 * and vanishing, connect, disconnect and baud changes) are each queued with BeginInvoke, so
 * controls change on the UI thread whichever thread raised them. Clicks pass the typed settings,
 * the command line or the script lines back to the helper. Ports are detected once on load and
 * again on every timer tick. Exceptions from Connect and Send are printed in the output box and do
 * not escape the handler.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DorbeDex
{
    /// <summary>
    /// The main window: port and line settings, the terminal, and the script box, all handed on
    /// to one CommsHelper.
    /// </summary>
    partial class MainForm : Form
    {
        /// <summary>
        /// The one helper for the form's whole life, so its connection and script state carry over
        /// from click to click.
        /// </summary>
        CommsHelper comms = new CommsHelper();

        public MainForm()
        {
            InitializeComponent();

            comms.OnData += AppendOutput;
            comms.OnInfo += AppendOutput;
            comms.OnError += AppendOutput;
            comms.PortAdded += name => BeginInvoke(new Action(() => comboPort.Items.Add(name)));
            comms.PortRemoved += name => BeginInvoke(new Action(() => comboPort.Items.Remove(name)));
            // Connection state reaches the buttons only through these two events; the Disconnect
            // button starts disabled in the designer.
            comms.PortConnected += name => BeginInvoke(new Action(() => ShowConnected(true)));
            comms.PortDisconnected += name => BeginInvoke(new Action(() => ShowConnected(false)));
            // A script line such as $SET BAUD=19200 changes the rate inside the helper, and this
            // keeps the Baud box showing 19200 to match.
            comms.PortBaudRateChanged += rate => BeginInvoke(new Action(() => textBaud.Text = rate.ToString()));
        }

        /// <summary>
        /// The helper reports from the serial port's thread too, so the text is appended on the UI
        /// thread.
        /// </summary>
        void AppendOutput(string text)
        {
            BeginInvoke(new Action(() => textOutput.AppendText(text)));
        }

        void ShowConnected(bool connected)
        {
            buttonConnect.Enabled = !connected;
            buttonDisconnect.Enabled = connected;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Detecting at once fills the port list without waiting 1.5 s for the first tick.
            comms.DetectPorts();
            timerPorts.Start();
        }

        private void timerPorts_Tick(object sender, EventArgs e)
        {
            comms.DetectPorts();
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            try
            {
                // All settings go over as raw text for the helper to parse; its true or false
                // result is not used here.
                comms.Connect(comboPort.Text, textBaud.Text, textBits.Text, textStopBits.Text, textParity.Text);
            }
            catch (Exception ex)
            {
                // The CRLF on both sides puts the message on a line of its own, even in the middle
                // of device output.
                AppendOutput("\r\n" + ex.Message + "\r\n");
            }
        }

        private void buttonDisconnect_Click(object sender, EventArgs e)
        {
            comms.Disconnect();
        }

        private void buttonSend_Click(object sender, EventArgs e)
        {
            try
            {
                comms.ExecuteCommand(textCommand.Text);
                // Clear runs only when ExecuteCommand did not throw, so a rejected command stays
                // in the box for editing.
                textCommand.Clear();
            }
            catch (Exception ex)
            {
                AppendOutput("\r\n" + ex.Message + "\r\n");
            }
        }

        private void buttonRun_Click(object sender, EventArgs e)
        {
            // A click while a script is running is ignored rather than starting a second run; the
            // box's lines are copied into a new list.
            if (!comms.ScriptRunning)
                comms.Execute(new List<string>(textScript.Lines), true);
        }

        private void checkPrompt_CheckedChanged(object sender, EventArgs e)
        {
            // The designer starts the box checked, and the helper gets the value only when the box
            // changes.
            comms.PromptForVars = checkPrompt.Checked;
        }
    }
}
