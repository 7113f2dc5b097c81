/*
 * Runs the install page: once it is shown, it creates the target folders and offers to stop the
 * running program if its executable is locked. It then writes each bundled resource to disk in a
 * fixed order and moves the progress bar after each file. The Cancel flag can be set by the Cancel
 * button, by a declined prompt or by a declined retry. Once set, every later write does nothing,
 * and the run rolls back what it wrote and ends with DialogResult.Cancel. Otherwise it registers
 * the update task and ends with OK. The awaits between steps return control to the message loop,
 * which is how a Cancel click can land during the run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MacroWin_Setup
{
    public class CfrmInstall : Form
    {
        /// <summary>
        /// Stop flag that is only ever set and never cleared, so once it is true every remaining
        /// Extract call returns false without writing.
        /// </summary>
        private bool Cancel;
        /// <summary>
        /// Count of files written so far. UpdateProgress pre-increments it after each successful
        /// write, so it tracks Written.Count.
        /// </summary>
        private double Current;
        /// <summary>
        /// Whether the installation folder was there before this run, as when upgrading. Rollback
        /// then deletes only the files in Written, the ones this run wrote.
        /// </summary>
        private bool Existed;
        /// <summary>
        /// Relative names, as passed to Extract, of the files whose write returned in this run, in
        /// write order. Rollback deletes these when the folder already existed.
        /// </summary>
        private readonly List<string> Written = new List<string>();
        /// <summary>
        /// Equals the 64 Extract calls in Install, so the last write lands exactly on 100 percent.
        /// Adding or removing a file means changing this value too.
        /// </summary>
        private double Total = 64d;
        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private Label lblSubtitle;
        private PictureBox picLogo;
        private Panel pnlNavigation;
        private Button btnCancel;
        private Label lblExtractingFiles;
        private Label lblFileName;
        private ProgressBar progressBar;

        public CfrmInstall()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs as async void from the Shown handler, so nothing awaits it. Each of its normal exit
        /// paths ends the page by setting DialogResult.
        /// </summary>
        private async void Install()
        {
            // Yields first, so the Shown handler returns and the page is painted before any disk
            // work starts.
            await Task.Delay(50);

            // Must be read before the CreateDirectory calls below, which would make it always true
            // and keep Rollback from deleting a folder this run created.
            Existed = Directory.Exists(InstallationOptions.InstallationDirectory);
            Directory.CreateDirectory(InstallationOptions.InstallationDirectory);
            // The subfolders must exist before extraction, because the write calls in Extract do
            // not create missing directories for names such as Custom Triggers\Custom Trigger.exe.
            Directory.CreateDirectory(Path.Combine(InstallationOptions.InstallationDirectory, "Custom Triggers"));
            Directory.CreateDirectory(Path.Combine(InstallationOptions.InstallationDirectory, "Resources"));

            if (Tool.FileLocked(InstallationOptions.ExecutablePath))
            {
                if (MessageBox.Show("MacroWin is running. Close now?", "MacroWin Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Kill does not wait for the processes to exit, so the loop below waits for
                    // the file to be released.
                    KillMacroWinAndSubprocesses();
                    // Polls every 100 ms. Each await hands control back to the message loop, so
                    // the page stays responsive while it waits.
                    while (Tool.FileLocked(InstallationOptions.ExecutablePath))
                        await Task.Delay(100);
                }
                else
                {
                    // Declining here skips every write below, so the rollback removes only the
                    // folders just created, or nothing from a folder that was already there.
                    Cancel = true;
                }
            }

            // Each call writes one resource relative to the install folder and advances progress.
            // After Cancel is set, the remaining calls return false at once, so the list is still
            // walked but nothing more is written. The overload is chosen by the compile-time type
            // of each resource.
            await Extract(Properties.Resources.Launcher, "Launcher.exe");
            await Extract(Properties.Resources.MacroWin, "MacroWin.exe");
            await Extract(Properties.Resources.Uninstall, "Uninstall.exe");
            await Extract(Properties.Resources.Update, "Update.exe");
            await Extract(Properties.Resources.AHKSR, "AHKSR.exe");
            await Extract(Properties.Resources.WinOCR, "WinOCR.exe");
            await Extract(Properties.Resources.wires_0_6_0_win, "wires-0.6.0-win.exe");
            await Extract(Properties.Resources.chromedriver, "chromedriver.exe");
            await Extract(Properties.Resources.geckodriver, "geckodriver.exe");
            await Extract(Properties.Resources.msedgedriver, "msedgedriver.exe");
            await Extract(Properties.Resources.Custom_Trigger, @"Custom Triggers\Custom Trigger.exe");
            await Extract(Properties.Resources.mw0, @"Resources\mw0.dat");
            await Extract(Properties.Resources.mw1, @"Resources\mw1.dat");
            await Extract(Properties.Resources.mw2, @"Resources\mw2.dat");
            await Extract(Properties.Resources.mw3, @"Resources\mw3.dat");
            await Extract(Properties.Resources.mw4, @"Resources\mw4.dat");
            await Extract(Properties.Resources.mw5, @"Resources\mw5.dat");
            await Extract(Properties.Resources.mw6, @"Resources\mw6.dat");
            await Extract(Properties.Resources.mw7, @"Resources\mw7.dat");
            await Extract(Properties.Resources.mw8, @"Resources\mw8.dat");
            await Extract(Properties.Resources.mw9, @"Resources\mw9.dat");
            await Extract(Properties.Resources.mw10, @"Resources\mw10.dat");
            await Extract(Properties.Resources.mw11, @"Resources\mw11.dat");
            await Extract(Properties.Resources.mw12, @"Resources\mw12.dat");
            await Extract(Properties.Resources.mw13, @"Resources\mw13.dat");
            await Extract(Properties.Resources.mw14, @"Resources\mw14.dat");
            await Extract(Properties.Resources.AutoHotkey_Interop, "AutoHotkey.Interop.dll");
            await Extract(Properties.Resources.BouncyCastle_Crypto, "BouncyCastle.Crypto.dll");
            await Extract(Properties.Resources.CSCore, "CSCore.dll");
            await Extract(Properties.Resources.discord_webhook_client, "discord-webhook-client.dll");
            await Extract(Properties.Resources.ExcelDataReader, "ExcelDataReader.dll");
            await Extract(Properties.Resources.ExcelDataReader_DataSet, "ExcelDataReader.DataSet.dll");
            await Extract(Properties.Resources.Facepunch_Steamworks_Win64, "Facepunch.Steamworks.Win64.dll");
            await Extract(Properties.Resources.FlaUI_Core, "FlaUI.Core.dll");
            await Extract(Properties.Resources.FlaUI_UIA3, "FlaUI.UIA3.dll");
            await Extract(Properties.Resources.ICSharpCode_SharpZipLib, "ICSharpCode.SharpZipLib.dll");
            await Extract(Properties.Resources.Interop_UIAutomationClient, "Interop.UIAutomationClient.dll");
            await Extract(Properties.Resources.itextsharp, "itextsharp.dll");
            await Extract(Properties.Resources.Microsoft_WindowsAPICodePack, "Microsoft.WindowsAPICodePack.dll");
            await Extract(Properties.Resources.Microsoft_WindowsAPICodePack_Shell, "Microsoft.WindowsAPICodePack.Shell.dll");
            await Extract(Properties.Resources.Nager_Date, "Nager.Date.dll");
            await Extract(Properties.Resources.Newtonsoft_Json, "Newtonsoft.Json.dll");
            await Extract(Properties.Resources.notifique_me, "notifique-me.dll");
            await Extract(Properties.Resources.NPOI, "NPOI.dll");
            await Extract(Properties.Resources.NPOI_OOXML, "NPOI.OOXML.dll");
            await Extract(Properties.Resources.NPOI_OpenXml4Net, "NPOI.OpenXml4Net.dll");
            await Extract(Properties.Resources.NPOI_OpenXmlFormats, "NPOI.OpenXmlFormats.dll");
            await Extract(Properties.Resources.Polly, "Polly.dll");
            await Extract(Properties.Resources.Query, "Query.dll");
            await Extract(Properties.Resources.RawInputManager, "RawInputManager.dll");
            await Extract(Properties.Resources.SimpleWifi, "SimpleWifi.dll");
            await Extract(Properties.Resources.System_Buffers, "System.Buffers.dll");
            await Extract(Properties.Resources.steam_api64, "steam_api64.dll");
            await Extract(Properties.Resources.System_CodeDom, "System.CodeDom.dll");
            await Extract(Properties.Resources.System_Memory, "System.Memory.dll");
            await Extract(Properties.Resources.System_Net_Http_Formatting, "System.Net.Http.Formatting.dll");
            await Extract(Properties.Resources.System_Numerics_Vectors, "System.Numerics.Vectors.dll");
            await Extract(Properties.Resources.System_Runtime_CompilerServices_Unsafe, "System.Runtime.CompilerServices.Unsafe.dll");
            await Extract(Properties.Resources.WebDriver, "WebDriver.dll");
            await Extract(Properties.Resources.WebDriver_Support, "WebDriver.Support.dll");
            await Extract(Properties.Resources.dmc, "dmc.zip");
            await Extract(Properties.Resources.MacroWin_exe, "MacroWin.exe.config");
            await Extract(Properties.Resources.Windows, "Windows.winmd");
            await Extract(Properties.Resources.MacroIcon, "Macro.ico");

            if (Cancel)
            {
                // Deletes the installation folder if this run created it, else just the files
                // written in this run.
                Rollback();
                DialogResult = DialogResult.Cancel;
            }
            else
            {
                try
                {
                    // Reached only when no write was cancelled, which means every Extract call
                    // succeeded. A failure here undoes the whole install instead of leaving files
                    // without the update task.
                    Tool.AddUpdateTask();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to create update task: " + ex.Message);
                    Rollback();
                    DialogResult = DialogResult.Cancel;
                    return;
                }

                // One more short yield, so the last progress value can be drawn before setting
                // DialogResult closes a modally shown form.
                await Task.Delay(10);
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Stops the main executable and the five helper executables that Install also writes, so
        /// none of them keeps a file in the install folder locked.
        /// </summary>
        private void KillMacroWinAndSubprocesses()
        {
            KillProcess("MacroWin");
            KillProcess("AHKSR");
            KillProcess("WinOCR");
            KillProcess("chromedriver");
            KillProcess("msedgedriver");
            KillProcess("geckodriver");
        }

        private void KillProcess(string processName)
        {
            // GetProcessesByName takes the name without .exe and returns every matching instance,
            // possibly none. A failure to kill one instance, such as one that has already exited,
            // is ignored so the rest are still tried.
            foreach (var process in Process.GetProcessesByName(processName))
            {
                try
                {
                    process.Kill();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Writes raw bytes into the install folder and retries on error until the write succeeds
        /// or the user answers No, which sets Cancel. It returns true only for a completed write,
        /// and Written and the progress change only in that case.
        /// </summary>
        private async Task<bool> Extract(byte[] bytes, string name)
        {
            if (!Cancel)
            {
                while (true)
                {
                    try
                    {
                        File.WriteAllBytes(InstallationOptions.InstallationDirectory + @"\" + name, bytes);
                        // Added only after the write call returned, so the list holds only names
                        // that this run actually wrote.
                        Written.Add(name);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Yes loops back to the same write with no limit on attempts. No stops the
                        // whole install, because every later Extract sees Cancel.
                        if (MessageBox.Show($"Error occured while extracting the file '{name}':\n\n{ex.Message}\n\nTry again?", "MacroWin Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                        {
                            Cancel = true;
                            return false;
                        }
                    }
                }

                UpdateProgress(name);
                // Short yield that lets the label and bar repaint and lets a Cancel click be
                // handled before the next file.
                await Task.Delay(10);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same retry, cancel and progress rules as the byte overload, but writes text
        /// with WriteAllText's default UTF-8 encoding without a byte order mark.
        /// </summary>
        private async Task<bool> Extract(string text, string name)
        {
            if (!Cancel)
            {
                while (true)
                {
                    try
                    {
                        File.WriteAllText(InstallationOptions.InstallationDirectory + @"\" + name, text);
                        Written.Add(name);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (MessageBox.Show($"Error occured while extracting the file '{name}':\n\n{ex.Message}\n\nTry again?", "MacroWin Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                        {
                            Cancel = true;
                            return false;
                        }
                    }
                }

                UpdateProgress(name);
                await Task.Delay(10);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same rules as the byte overload. The icon is saved through a FileStream
        /// opened with FileMode.Create, which replaces any existing file of that name.
        /// </summary>
        private async Task<bool> Extract(Icon icon, string name)
        {
            if (!Cancel)
            {
                while (true)
                {
                    try
                    {
                        using (var stream = new FileStream(InstallationOptions.InstallationDirectory + @"\" + name, FileMode.Create))
                        {
                            icon.Save(stream);
                            Written.Add(name);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (MessageBox.Show($"Error occured while extracting the file '{name}':\n\n{ex.Message}\n\nTry again?", "MacroWin Setup", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.No)
                        {
                            Cancel = true;
                            return false;
                        }
                    }
                }

                UpdateProgress(name);
                await Task.Delay(10);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Deletes the whole folder only when this run created it, so files that this run did not
        /// write stay. Errors are swallowed, so a file left undeleted is not reported.
        /// </summary>
        private void Rollback()
        {
            // The labels and bar are reset first, so the page shows the rollback instead of the
            // last file name and percentage.
            lblExtractingFiles.Text = "Rolling back...";
            lblFileName.Text = string.Empty;
            progressBar.Value = 0;

            try
            {
                // Existed is false when this run created the folder, so the recursive delete also
                // removes the two subfolders made at the start of Install.
                if (!Existed)
                    Directory.Delete(InstallationOptions.InstallationDirectory, true);
                else
                    foreach (var name in Written)
                        File.Delete(InstallationOptions.InstallationDirectory + @"\" + name);
            }
            catch { }
        }

        /// <summary>
        /// Shows the file name, then derives the percentage from Current and Total. For example,
        /// after the 16th of 64 files, 16 / 64 * 100 gives 25, so the bar is set to 26 and then to
        /// 25.
        /// </summary>
        private void UpdateProgress(string name)
        {
            lblFileName.Text = name;

            int percentage;
            // Stepping one past the value and back makes the bar show it at once, because
            // visual-style progress bars animate increases but draw decreases directly. At 100 the
            // extra step is skipped, since 101 would exceed the bar's default Maximum of 100 and
            // throw.
            if ((percentage = (int)(++Current / Total * 100)) != 100)
                progressBar.Value = (percentage + 1);

            progressBar.Value = percentage;
        }

        private void CfrmInstall_Shown(object sender, EventArgs e)
        {
            // Raises the window above others once without pinning it there.
            TopMost = true;
            TopMost = false;
            // Starts Install without awaiting it, so this handler returns at once and the form
            // keeps processing messages.
            Install();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Only raises the flag. The install stops at the next Extract call, and rollback runs
            // once Install has walked the remaining calls.
            Cancel = true;
        }

        private void PicLogo_Click(object sender, EventArgs e)
        {
            Process.Start("https://www.product-site.example/");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CfrmInstall));
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.pnlNavigation = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblExtractingFiles = new System.Windows.Forms.Label();
            this.lblFileName = new System.Windows.Forms.Label();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.pnlNavigation.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new System.Drawing.Point(18, 13);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(58, 13);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Installing";
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(18, 47);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(262, 13);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Text = "Please wait while MacroWin installs on your computer.";
            // 
            // pnlNavigation
            // 
            this.pnlNavigation.BackColor = System.Drawing.SystemColors.Control;
            this.pnlNavigation.Controls.Add(this.btnCancel);
            this.pnlNavigation.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlNavigation.Location = new System.Drawing.Point(0, 353);
            this.pnlNavigation.Name = "pnlNavigation";
            this.pnlNavigation.Size = new System.Drawing.Size(645, 45);
            this.pnlNavigation.TabIndex = 0;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(555, 8);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(78, 28);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // lblExtractingFiles
            // 
            this.lblExtractingFiles.AutoSize = true;
            this.lblExtractingFiles.Location = new System.Drawing.Point(18, 96);
            this.lblExtractingFiles.Name = "lblExtractingFiles";
            this.lblExtractingFiles.Size = new System.Drawing.Size(84, 13);
            this.lblExtractingFiles.TabIndex = 0;
            this.lblExtractingFiles.Text = "Extracting files...";
            // 
            // lblFileName
            // 
            this.lblFileName.Location = new System.Drawing.Point(18, 113);
            this.lblFileName.Name = "lblFileName";
            this.lblFileName.Size = new System.Drawing.Size(605, 15);
            this.lblFileName.TabIndex = 0;
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(21, 142);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(602, 23);
            this.progressBar.TabIndex = 0;
            // 
            // picLogo
            // 
            this.picLogo.Cursor = System.Windows.Forms.Cursors.Hand;
            this.picLogo.Image = global::MacroWin_Setup.Properties.Resources.Macro;
            this.picLogo.Location = new System.Drawing.Point(595, -6);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(45, 45);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 2;
            this.picLogo.TabStop = false;
            this.picLogo.Click += new System.EventHandler(this.PicLogo_Click);
            // 
            // CfrmInstall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(645, 398);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.pnlNavigation);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.lblFileName);
            this.Controls.Add(this.lblExtractingFiles);
            this.Controls.Add(this.lblSubtitle);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CfrmInstall";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MacroWin Setup";
            this.Shown += new System.EventHandler(this.CfrmInstall_Shown);
            this.pnlNavigation.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
