/*
 * Runs Form1 as a whole program against a printer process that RunningPrinter starts with chosen
 * firmware strings, its queue's port pointing at that process's web port. Each test polls label1
 * through the form's own thread until the expected text appears. It then checks the verdicts, the
 * colour and the update button, or that the program left by itself. Settings that a test changes
 * are set back in a finally block, since later tests share them.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CX1200FWUpdater.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Each row gives the installed rip and engine strings, then whether the rip and the engine
        /// are each expected to need updating.
        /// </summary>
        [Theory]
        [InlineData("CX1200_RIP_FW_C.08", "Primera-EN.v12", true, false)]
        [InlineData("CX1200_RIP_FW_D.01", "E162dPr2_Rev11", false, true)]
        [InlineData("CX1200_RIP_FW_D.01", "E162dPr3_Rev12", false, false)]
        public void CheckOnLoadComparesTheInstalledVersionsWithTheBundledOnes(string ripFW, string engineFW, bool fRip, bool fEngine)
        {
            using (new RunningPrinter(ripFW, engineFW))
            using (RunningForm running = new RunningForm())
            {
                Control label1 = running["label1"];
                // Up to 20 seconds, checked every tenth of a second, until the engine verdict is
                // on the label.
                Assert.True(running.WaitFor(() => label1.Text.Contains("Engine"), 20));
                running.form.Invoke(new Action(() =>
                {
                    Assert.Contains("Your Rip firmware " + (fRip ? "NEEDS" : "DOES NOT"), label1.Text);
                    Assert.Contains("Your Engine firmware " + (fEngine ? "NEEDS" : "DOES NOT"), label1.Text);
                    // Red when either part needs updating, black when neither does.
                    Assert.Equal(fRip || fEngine ? Color.Red : Color.Black, label1.ForeColor);
                    Assert.Equal(fRip || fEngine, running["buttonUpdate"].Enabled);
                }));
            }
        }

        [Fact]
        public void UpdateSendsBothFilesAndTheRecheckShowsNothingToUpdate()
        {
            // Form1 looks for the bundled files beside the exe; under the test host that is the
            // host's folder, so the names lead from there back to this folder
            string sBack = string.Concat(Enumerable.Repeat("../", Application.StartupPath.Split('/').Length)) + RunningPrinter.sDir.Trim('/') + "/";
            Properties.Settings.Default["BundledRipFWFile"] = sBack + "RipFW.bin";
            Properties.Settings.Default["BundledEngineFWFile"] = sBack + "EngineFW.bin";
            try
            {
                // The engine string that EngineFW.bin installs, E162dPr3_Rev01, has "01" at index
                // 12, where a Primera string has its version
                using (new RunningPrinter("CX1200_RIP_FW_C.08", "E162dPr2_Rev11"))
                using (RunningForm running = new RunningForm())
                {
                    Control label1 = running["label1"];
                    Button buttonUpdate = (Button)running["buttonUpdate"];
                    Assert.True(running.WaitFor(() => label1.Text.Contains("Your Rip firmware NEEDS"), 20));
                    // The click runs on the form's thread, as a user's click would.
                    running.form.Invoke(new Action(buttonUpdate.PerformClick));
                    // 150 seconds covers sending both files and the recheck that follows.
                    Assert.True(running.WaitFor(() => label1.Text.Contains("Your Rip firmware DOES NOT"), 150));
                    Assert.Contains("Installed D", label1.Text);
                    Assert.Contains("Your Engine firmware DOES NOT need updating\n   Installed 3", label1.Text);
                }
            }
            finally
            {
                Properties.Settings.Default["BundledRipFWFile"] = "RipFW.bin";
                Properties.Settings.Default["BundledEngineFWFile"] = "EngineFW.bin";
            }
        }

        [Fact]
        public void QuietModeExitsWhenNothingNeedsUpdating()
        {
            Properties.Settings.Default["QuietMode"] = true;
            try
            {
                using (new RunningPrinter("CX1200_RIP_FW_D.01", "E162dPr3_Rev12"))
                using (RunningForm running = new RunningForm())
                {
                    // Nothing closes the form here, so Application.Run must return by itself
                    // within 20 seconds.
                    Assert.True(running.Exited(20));
                }
            }
            finally
            {
                Properties.Settings.Default["QuietMode"] = false;
            }
        }

        [Fact]
        public void ReaderReturnsFalseWithoutBothFirmwareStrings()
        {
            CX1200StatusReader statusReader = new CX1200StatusReader();
            // Nothing answers on port 1
            Assert.False(statusReader.GetCX1200SettingsFromWeb("127.0.0.1:1"));
            // An empty engine string leaves "Engine Firmware: <br>" on the page, and the pattern
            // needs at least one character before "<", so that string counts as missing.
            using (RunningPrinter printer = new RunningPrinter("CX1200_RIP_FW_D.01", ""))
            {
                Assert.False(statusReader.GetCX1200SettingsFromWeb(printer.hostName));
            }
        }
    }
}
