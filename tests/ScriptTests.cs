/*
 * Runs scripts through Terminal against the modem stub, checking variables, regex captures,
 * counted loops, labels and halts; errors found while parsing, which abort the script before any
 * line is sent; a failed line retried before the script gives up; and labels and waits matched
 * without regard to case. The last test checks VariableList on its own.
 */
using Xunit;

namespace DorbeDex.Tests
{
    public class ScriptTests
    {
        [Fact]
        public void ScriptRunsWithVariablesCapturesAndLoops()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                // Loop trace: @n starts at 2, so n=2 is printed and $DEC makes it 1, which $JEZ
                // lets through to $JMP loop; n=1 is printed, @n becomes 0, $JEZ jumps to done, and
                // n=0 never appears. $MATCH puts its first group into @1, so a reply starting ATI
                // gives "got ATI".
                string output = terminal.Run(
                    "$SET @cmd=ATI",
                    "@cmd",
                    "$WAIT OK 2000",
                    "$MATCH ^(AT\\w+)",
                    "$PRINT got @1",
                    "$SET @n=2",
                    ":loop",
                    "$PRINT n=@n",
                    "$DEC @n",
                    "$JEZ @n done",
                    "$JMP loop",
                    ":done",
                    "$HALT finished",
                    "$PRINT not reached");

                Assert.Contains("got ATI", output);
                Assert.Contains("n=2", output);
                Assert.Contains("n=1", output);
                Assert.DoesNotContain("n=0", output);
                Assert.Contains("finished", output);
                Assert.DoesNotContain("not reached", output);
                Assert.DoesNotContain("Error", output);
            }
        }

        [Fact]
        public void ScriptWithErrorsIsReportedAndNotRun()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                // All three errors must be reported together, from the unknown command, the
                // missing label and the repeated label, and the script then aborts; Wait is
                // expected to return false because ATZ is never sent or echoed within 500 ms.
                string output = terminal.Run("$BOGUS", "ATZ", "$JMP nowhere", ":twice", ":twice");

                Assert.Contains("Error at line 1 :Unknown $ command", output);
                Assert.Contains("Label not found: nowhere", output);
                Assert.Contains("Redefinition of label twice", output);
                Assert.Contains("Script Execution Aborted due to errors.", output);
                Assert.False(Device.Wait(() => terminal.Output.Contains("ATZ"), 500), "a line was sent to the device");
            }
        }

        [Fact]
        public void FailedLineIsRetriedTwiceThenAborts()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                // HELLO gets no OK within 200 ms. Splitting on "then retrying" and subtracting one
                // counts the messages, which must be exactly 2 before the script gives up.
                string output = terminal.Run("HELLO", "$WAIT OK 200", "$PRINT not reached");

                Assert.Equal(2, output.Split(new[] { "then retrying" }, System.StringSplitOptions.None).Length - 1);
                Assert.Contains("Failed too many times... aborting.", output);
                Assert.DoesNotContain("not reached", output);
            }
        }

        [Fact]
        public void WaitAndJumpIgnoreCase()
        {
            using (var device = new Device("modem.sh"))
            using (var terminal = new Terminal(device))
            {
                // Case differs at each step: Next against :next, ok against OK, Done against
                // :done. If every match ignores case, both "skipped" lines are passed over and
                // "landed" is printed.
                string output = terminal.Run("AT", "$JMPONSUCCESS Next", "$WAIT ok 2000", "$PRINT skipped", ":next",
                    "$JMP Done", "$PRINT skipped", ":done", "$PRINT landed");

                Assert.Contains("landed", output);
                Assert.DoesNotContain("skipped", output);
                Assert.DoesNotContain("Error", output);
            }
        }

        [Fact]
        public void VariableListKeepsTokensAndOldObjects()
        {
            var vars = new VariableList();
            vars.Set("@1", "one");
            vars.Set("@x", "ex");
            // Only whole tokens are replaced: @10 is not @1 followed by 0, and the undefined @y is
            // left as it is.
            Assert.Equal("one @10 @y ex", vars.Interpolate("@1 @10 @y @x"));

            // ParseScript's copy of the list must not change the real variables.
            var parseTime = new VariableList();
            // AddRange shares the same entry objects, so @x keeps "ex" only if Set on the copy
            // does not change the shared entry.
            parseTime.list.AddRange(vars.list);
            parseTime.Set("@x", "changed");
            Assert.Equal("ex", vars.Get("@x").value);
        }
    }
}
