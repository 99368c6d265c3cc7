/*
 * Drives the real windows. Answer polls for the variable dialog, fills in the value and clicks the
 * named button. The first test uses it to check that $PROMPT stores the typed value and that
 * Cancel stops the script. The second waits for the timer's port detection to list the stub's
 * link, then connects, sends AT and waits for OK through the form's own controls.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DorbeDex.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Answers the real $PROMPT dialog once it is open.
        /// </summary>
        static Timer Answer(string value, string button)
        {
            // A Forms timer ticks on the UI thread, so it still fires while the dialog's modal
            // loop runs inside Execute.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.OfType<VariablePromptForm>().FirstOrDefault();
                // The dialog is not open yet, so the timer keeps polling.
                if (dialog == null)
                    return;
                // Stopping first means each Answer handles exactly one dialog; a second prompt
                // needs another call.
                timer.Stop();
                // Controls are found by their designer Name, and passing true searches nested
                // controls too.
                dialog.Controls.Find("textValue", true)[0].Text = value;
                ((Button)dialog.Controls.Find(button, true)[0]).PerformClick();
            };
            timer.Start();
            return timer;
        }

        [Fact]
        public void PromptAsksForTheValueAndCancelHalts()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                Answer("typed42", "buttonOK");
                // The typed value is stored in @x and put into the $PRINT line.
                Assert.Contains("x=typed42", terminal.Run("$PROMPT @x", "$PRINT x=@x"));

                // The designer gives Cancel DialogResult.Abort, and the script must stop before
                // its second line.
                Answer("", "buttonCancel");
                string output = terminal.Run("$PROMPT @y", "$PRINT not reached");
                Assert.Contains("User Cancelled Execution", output);
                Assert.DoesNotContain("not reached", output);
            }
        }

        [Fact]
        public void MainWindowConnectsAndSends()
        {
            using (var device = new Device("modem.sh"))
            using (var form = new MainForm())
            {
                form.Show();
                var port = (ComboBox)form.Controls.Find("comboPort", true)[0];
                var output = form.Controls.Find("textOutput", true)[0];
                // The link is added through BeginInvoke after load detection or a 1.5 s tick, so
                // Wait must pump events; 3 s allows at least one tick.
                Assert.True(Device.Wait(() => port.Items.Contains(device.Link), 3000));

                // Selecting the item sets the combo text, which the Connect handler reads.
                port.SelectedItem = device.Link;
                ((Button)form.Controls.Find("buttonConnect", true)[0]).PerformClick();
                form.Controls.Find("textCommand", true)[0].Text = "AT";
                ((Button)form.Controls.Find("buttonSend", true)[0]).PerformClick();

                // The OK reply reaches the box through OnData and BeginInvoke; on failure, the
                // message shows the whole output.
                Assert.True(Device.Wait(() => output.Text.Contains("OK"), 3000), output.Text);
                ((Button)form.Controls.Find("buttonDisconnect", true)[0]).PerformClick();
            }
        }
    }
}
