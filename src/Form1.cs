/*
 * Runs the whole update from one window. On load it finds the host of the printer queue named
 * "Color Label Press". Once the UI is idle, it reads the installed rip and engine firmware
 * versions and compares them with the bundled versions held in application settings. The
 * comparison sets two flags that decide whether the Update button is enabled. Clicking it packs
 * the host, the bundled file paths and the flags into a RunWorkerArgs for a BackgroundWorker,
 * which sends each needed file as a raw print job and polls until the printer reports the new
 * version. When the worker ends, the check runs again to confirm the result.
 */
using System;
using System.IO;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace CX1200FWUpdater
{
    /// <summary>
    /// Summary description for Form1.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set only by Form1_Load from the printer's port name, then used by every status read and
        /// copied into the worker arguments.
        /// </summary>
        private string hostName;
        /// <summary>
        /// Written by DisplayVersion and read by buttonUpdate_Click, so they reflect the most
        /// recent version check when the worker is started.
        /// </summary>
        private bool fEngineNeedsUpdate=false;
        private bool fRipNeedsUpdate=false;

        /// <summary>
        /// Wired in InitializeComponent with progress reporting on, so DoWork can push status text
        /// to label2 through ProgressChanged.
        /// </summary>
        private System.ComponentModel.BackgroundWorker backgroundWorkerUpdater;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label labelUpdateMsg;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button buttonUpdate;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.Label label2;

        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Reads the printer status, fills label1 with the rip and engine comparison, and sets both
        /// update flags. It returns true when the result is shown. It returns false when the
        /// printer can't be read, or when quiet mode is on and nothing needs updating; both callers
        /// treat false as a reason to exit in quiet mode.
        /// </summary>
        private bool DisplayVersion()
        {
            
            CX1200StatusReader statusReader = new CX1200StatusReader();
            bool sucessCode = statusReader.GetCX1200SettingsFromWeb(hostName);
            // A failed read gets exactly one retry, so two failures in a row end the check with
            // error (3).
            if (!sucessCode)
            {
                // Try one more time
                sucessCode = statusReader.GetCX1200SettingsFromWeb(hostName);
            }
            if (sucessCode)
            {
                string labelMessage = "";
                // Return Major Rip FW Version(by convention A-Z)
                string ripFWVersionString = statusReader.ripFW.Substring(14, 1);
                char ripFWVersion = ripFWVersionString[0];
                // Rip versions are single characters compared by ordinal value. For example, an
                // installed 'C' against a bundled 'D' gives 'C' < 'D', so the rip is flagged for
                // update; any character at or past the bundled one passes.
                if (ripFWVersion < Properties.Settings.Default.BundledRipFWVersion)
                {
                    fRipNeedsUpdate = true;
                    labelMessage += "Your Rip firmware NEEDS updating\n   Installed " + ripFWVersionString + ", Bundled " + Properties.Settings.Default.BundledRipFWVersion.ToString() + "\n";
                }
                else
                {
                    fRipNeedsUpdate = false;
                    labelMessage += "Your Rip firmware DOES NOT need updating\n   Installed " + ripFWVersionString + ", Bundled " + Properties.Settings.Default.BundledRipFWVersion.ToString() + "\n";
                }

                //Engine FW Version
                if (statusReader.engineFW.Contains("Primera"))
                {
                    // Primera's FW version string is split on '.' and '-' and parsed in a special way.
                    char[] chars = { '.', '-' };
                    // Splitting on both '.' and '-' makes the third piece hold the version. For
                    // example, a third piece "v12" yields "12" from Substring(1, 2), which parses
                    // to 12. Convert.ToInt32 throws on non-digit text, and nothing here catches
                    // it.
                    string[] engineFWParts = statusReader.engineFW.Split(chars);
                    string sEngineVersion = engineFWParts[2].Substring(1, 2);
                    int engineVersion = System.Convert.ToInt32(sEngineVersion);
                    int bundledEngVersion = Properties.Settings.Default.LatestEngineFWVersion;
                    if (engineVersion < bundledEngVersion)
                    {
                        labelMessage += "Your Engine firmware NEEDS updating\n   Installed " + engineVersion.ToString() + ", Bundled " + Properties.Settings.Default.LatestEngineFWVersion.ToString() + "\n";
                        fEngineNeedsUpdate = true;
                    }
                    else
                    {
                        labelMessage += "Your Engine firmware DOES NOT need updating\n   Installed " + engineVersion.ToString() + ", Bundled " + Properties.Settings.Default.LatestEngineFWVersion.ToString() + "\n";
                        fEngineNeedsUpdate = false;
                    }

                }
                else
                {
                    // The engine version is the single character just after the seven-character
                    // marker "E162dPr", which is why the offset is 7. It is compared with the
                    // separate LatestEngineFWVersionAlt setting.
                    int engineFWpos = statusReader.engineFW.IndexOf("E162dPr");
                    string sEngineVersion = statusReader.engineFW.Substring(engineFWpos + 7, 1);
                    int engineVersion = System.Convert.ToInt32(sEngineVersion);
                    int bundledEngVersion = Properties.Settings.Default.LatestEngineFWVersionAlt;
                    if (engineVersion < bundledEngVersion)
                    {
                        labelMessage += "Your Engine firmware NEEDS updating\n   Installed " + engineVersion.ToString() + ", Bundled " + Properties.Settings.Default.LatestEngineFWVersionAlt.ToString() + "\n";
                        fEngineNeedsUpdate = true;
                    }
                    else
                    {
                        labelMessage += "Your Engine firmware DOES NOT need updating\n   Installed " + engineVersion.ToString() + ", Bundled " + Properties.Settings.Default.LatestEngineFWVersionAlt.ToString() + "\n";
                        fEngineNeedsUpdate = false;
                    }
                }

                // Either flag alone is enough to show the message in red and allow the update.
                if (fEngineNeedsUpdate || fRipNeedsUpdate)
                {
                    label1.Text = labelMessage;
                    label1.ForeColor = Color.Red;
                    buttonUpdate.Enabled = true;
                }
                else
                {
                    // In quiet mode an up-to-date printer produces no message; the false return
                    // lets the caller close the program.
                    if (!Properties.Settings.Default.QuietMode)
                    {
                        label1.ForeColor = Color.Black;
                        label1.Text = labelMessage;
                        buttonUpdate.Enabled = false;
                    }
                    else
                        return false;
                }
                    
            }
            else
            {
                MessageBox.Show("Unable to update firmware. Please check that the CX1200 is connected and try again. (3)");
                return false;
            }
            // Hides the marquee shown while checking or updating. The quiet-mode early return
            // skips this line, but OnLoaded hides the bar itself.
            progressBar1.Visible = false;
            return true;
        }

        /// <summary>
        /// Runs on the worker thread, so it works only from the RunWorkerArgs snapshot and
        /// settings, and talks to the UI through ReportProgress. The rip is always handled before
        /// the engine.
        /// </summary>
        private void backgroundWorkerUpdater_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
           
            RunWorkerArgs args = (RunWorkerArgs)e.Argument;
            PrintLabel printLabel = new PrintLabel();
            CX1200StatusReader statusReader = new CX1200StatusReader();
            printLabel.sPrinter = Properties.Settings.Default.DefaultPrinter;
            if (args.updateRip)
            {
                // The percentage is ignored; ProgressChanged shows only the message text.
                backgroundWorkerUpdater.ReportProgress(1, "Updating Rip Firmware (DO NOT POWER OFF)");
                // Update the Rip FW
                printLabel.sFile = args.sRipFile;
                printLabel.PrintRawFile();
                // Pause for the firmware to be written
                System.Threading.Thread.Sleep(30000);
                // Poll for the firmware update every ten seconds until the retries run out
                int waitCount = 30;
                backgroundWorkerUpdater.ReportProgress(1, "Waiting for Update (DO NOT POWER OFF)");
                // Trace of the count: the loop body runs up to 31 times. waitCount is tested at 30
                // down to 0 and ends at -1 only after the last failed test. A break happens before
                // the decrement, so waitCount stays at 0 or above. The worst-case wait is
                // therefore 30 seconds plus 31 ten-second sleeps, plus the time of each status
                // read.
                do
                {
                    if (statusReader.GetCX1200SettingsFromWeb(args.hostName))
                    {
                        // Return Major Rip FW Version(by convention A-Z)
                        string ripFWVersionString = statusReader.ripFW.Substring(14, 1);
                        char ripFWVersion = ripFWVersionString[0];
                        if (ripFWVersion >= Properties.Settings.Default.BundledRipFWVersion)
                            break;
                    }
                    System.Threading.Thread.Sleep(10000);
                } while (waitCount-- > 0);
                // A timed-out rip update returns here, so the engine file is never sent in that
                // run.
                if (waitCount < 0)
                {
                    MessageBox.Show("Error updating the Rip firmware.  Please restart the printer and try again");
                    return;
                }
            }
            if (args.updateEngine)
            {
                backgroundWorkerUpdater.ReportProgress(1, "Updating Engine Firmware (DO NOT POWER OFF)");
                // Update the Engine FW
                printLabel.sFile = args.sEngineFile;
                printLabel.PrintRawFile();
                // Pause for the firmware to be written
                System.Threading.Thread.Sleep(30000);
                // Poll for the firmware update every ten seconds until the retries run out
                int waitCount = 30;
                backgroundWorkerUpdater.ReportProgress(1, "Waiting for Update (DO NOT POWER OFF)");
                do
                {
                    if (statusReader.GetCX1200SettingsFromWeb(args.hostName))
                    {
                        // During polling, the engine version is read and compared as in the
                        // engine branch that DisplayVersion takes: the two characters at index 12
                        // against LatestEngineFWVersion when the string has "Primera", else the
                        // character after "E162dPr" against LatestEngineFWVersionAlt.
                        string enginePartString;
                        int bundledEngVersion;
                        if (statusReader.engineFW.Contains("Primera"))
                        {
                            enginePartString = statusReader.engineFW.Substring(12, 2);
                            bundledEngVersion = Properties.Settings.Default.LatestEngineFWVersion;
                        }
                        else
                        {
                            enginePartString = statusReader.engineFW.Substring(statusReader.engineFW.IndexOf("E162dPr") + 7, 1);
                            bundledEngVersion = Properties.Settings.Default.LatestEngineFWVersionAlt;
                        }
                        int engineVersion = System.Convert.ToInt32(enginePartString);
                        if (engineVersion >= bundledEngVersion)
                            break;
                    }
                    System.Threading.Thread.Sleep(10000);
                } while (waitCount-- > 0);
                if (waitCount < 0)
                    MessageBox.Show("Error updating the Engine firmware.  Please restart the printer and try again");
            }
        }

        /// <summary>
        /// Raised on the UI thread, so label2 can be set directly.
        /// </summary>
        private void backgroundWorkerUpdater_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            label2.Text = e.UserState.ToString();
        }

        /// <summary>
        /// Runs on the UI thread after DoWork ends, whether or not the updates succeeded.
        /// </summary>
        private void backgroundWorkerUpdater_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // Enable close button
            buttonClose.Enabled = true;

            // Allow another attempt at updating
            buttonUpdate.Enabled = true;

            label2.Text = "";
            if (e.Error != null)
            {
                MessageBox.Show("Error updating the firmware.  Please restart the printer and try again (" + e.Error.Message + ")");
            }
            // Verify Update
            if (!DisplayVersion() && Properties.Settings.Default.QuietMode)
            {
                // In quiet mode the program also exits when the status can't be read after the
                // update.
                Application.Exit();
            }
        }

        /// <summary>
        /// Works out the printer host before any status read. On any failure it shows a message and
        /// returns before hooking Application.Idle, so the version check never runs.
        /// </summary>
        private void Form1_Load(object sender, System.EventArgs e)
        {
            PrinterSettings printerSettings = new PrinterSettings();
            PrinterSettings.PRINTER_INFO_2 info = new PrinterSettings.PRINTER_INFO_2();
            string activePrinter = "Color Label Press";


            try
            {

                bool gotinfo = printerSettings.GetPrinterInfo(activePrinter, ref info);
                if (gotinfo)
                {
                    if (info.pPortName.StartsWith("IP_"))
                    {
                        hostName = info.pPortName.Remove(0, 3);
                    }
                    else
                        if (info.pPortName.StartsWith("http://"))
                        {
                            hostName = info.pPortName.Remove(0, 7);
                        }
                        else
                        {
                            hostName = info.pPortName;
                        }
                }
                else
                {
                    MessageBox.Show("Unable to update firmware. Please check that the CX1200 is connected and try again. (1)");
                    return;
                }
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to update firmware. Please check that the CX1200 is connected and try again. (2)");
                return;
            }

            label2.Text = "Checking for Update";
            progressBar1.Visible = true;
            //The OnLoaded method is attached to the Application object’s idle event. This event is raised when the application is ready and idle so that any required activity can be performed before the form is displayed. The OnLoaded method then detaches itself from this event so that it is not executed each time.
            Application.Idle += new EventHandler(OnLoaded);
            label1.Text = "";
            // Both buttons stay disabled until DisplayVersion or the worker decides which actions
            // are allowed.
            buttonUpdate.Enabled = false;
            buttonClose.Enabled = false; // Will be enabled at end of Updater thread
        }

        void OnLoaded(object sender, EventArgs args)
        {

            // Removing a new delegate for the same method and instance detaches the handler added
            // in Form1_Load, because delegates compare by target and method.
            Application.Idle -= new EventHandler(OnLoaded);
            if (!DisplayVersion())
            {
                Application.Exit();
            }

            progressBar1.Visible = false;
        }

        private void buttonUpdate_Click(object sender, System.EventArgs e)
        {
            // Disable close button
            buttonClose.Enabled = false;

            // Disable this button until results are known
            buttonUpdate.Enabled = false;
            progressBar1.Visible = true;


            // Both bundled files must exist before the worker starts, even when only one of them
            // needs to be sent.
            string sEngineFile = Application.StartupPath + "\\" + Properties.Settings.Default.BundledEngineFWFile;
            FileInfo info = new FileInfo(sEngineFile);
            if (!info.Exists)
            {
                MessageBox.Show("Engine firmware file " + sEngineFile + " does not exist");
                buttonClose.Enabled = true;
                buttonUpdate.Enabled = true;
                progressBar1.Visible = false;
                return;
            }
            string sRipFile = Application.StartupPath + "\\" + Properties.Settings.Default.BundledRipFWFile;
            info = new FileInfo(sRipFile);
            if (!info.Exists)
            {
                MessageBox.Show("Rip firmware file " + sRipFile + " does not exist");
                buttonClose.Enabled = true;
                buttonUpdate.Enabled = true;
                progressBar1.Visible = false;
                return;
            }

            
            // The worker receives a snapshot of the host, paths and flags, so a later change to
            // the form's fields doesn't affect the running update.
            RunWorkerArgs uwa = new RunWorkerArgs(hostName, sEngineFile, sRipFile, fEngineNeedsUpdate, fRipNeedsUpdate, Properties.Settings.Default.LatestEngineFWVersion, Properties.Settings.Default.BundledRipFWVersion);
            backgroundWorkerUpdater.RunWorkerAsync(uwa);
            label1.Text = "";
        }

        private void buttonClose_Click(object sender, System.EventArgs e)
        {
             this.Close();
        }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.backgroundWorkerUpdater = new System.ComponentModel.BackgroundWorker();
            this.label1 = new System.Windows.Forms.Label();
            this.labelUpdateMsg = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonUpdate = new System.Windows.Forms.Button();
            this.buttonClose = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // backgroundWorkerUpdater
            // 
            this.backgroundWorkerUpdater.WorkerReportsProgress = true;
            this.backgroundWorkerUpdater.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorkerUpdater_DoWork);
            this.backgroundWorkerUpdater.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorkerUpdater_RunWorkerCompleted);
            this.backgroundWorkerUpdater.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorkerUpdater_ProgressChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(33, 77);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(45, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // labelUpdateMsg
            // 
            this.labelUpdateMsg.AutoSize = true;
            this.labelUpdateMsg.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelUpdateMsg.Location = new System.Drawing.Point(33, 128);
            this.labelUpdateMsg.Name = "labelUpdateMsg";
            this.labelUpdateMsg.Size = new System.Drawing.Size(0, 16);
            this.labelUpdateMsg.TabIndex = 1;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(36, 42);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(406, 23);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 2;
            // 
            // buttonUpdate
            // 
            this.buttonUpdate.Location = new System.Drawing.Point(148, 217);
            this.buttonUpdate.Name = "buttonUpdate";
            this.buttonUpdate.Size = new System.Drawing.Size(75, 23);
            this.buttonUpdate.TabIndex = 3;
            this.buttonUpdate.Text = "Update";
            this.buttonUpdate.UseVisualStyleBackColor = true;
            this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
            // 
            // buttonClose
            // 
            this.buttonClose.Location = new System.Drawing.Point(240, 217);
            this.buttonClose.Name = "buttonClose";
            this.buttonClose.Size = new System.Drawing.Size(75, 23);
            this.buttonClose.TabIndex = 4;
            this.buttonClose.Text = "Close";
            this.buttonClose.UseVisualStyleBackColor = true;
            this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(18, 17);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(60, 16);
            this.label2.TabIndex = 5;
            this.label2.Text = "adfasdf";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(470, 252);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.buttonUpdate);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.labelUpdateMsg);
            this.Controls.Add(this.label1);
            this.Name = "Form1";
            this.Text = "CX1200 Firmware Updater";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    /// <summary>
    /// Carries everything the worker needs as plain fields, set once in the constructor and read
    /// only by backgroundWorkerUpdater_DoWork.
    /// </summary>
    public class RunWorkerArgs
    {
        public string sEngineFile;
        public string sRipFile;
        public bool updateEngine;
        public bool updateRip;

        public int engineVersion;
        /// <summary>
        /// A char, matching the single-character rip version compared in DisplayVersion and DoWork.
        /// </summary>
        public char ripVersion;
        public string hostName;

        public RunWorkerArgs(string hostNameIn, string sEngineFileIn, string sRipFileIn, bool updateEngineIn, bool updateRipIn, int engineVersionIn, char ripVersionIn)
        {
            sEngineFile = sEngineFileIn;
            sRipFile = sRipFileIn;
            updateEngine = updateEngineIn;
            updateRip = updateRipIn;
            engineVersion = engineVersionIn;
            ripVersion = ripVersionIn;
            hostName = hostNameIn;
        }
    }
}
