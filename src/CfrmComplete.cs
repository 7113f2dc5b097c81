/*
 * Shows the last setup page, with a success message and a checked launch option, or with an
 * aborted message if Cancel is called first. Finish copies the checkbox into
 * InstallationOptions.LaunchMacroWin and sets DialogResult to OK, so Cancel has to run before the
 * user can click Finish.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace MacroWin_Setup
{
    public class CfrmComplete : Form
    {
        private System.ComponentModel.IContainer components;
        private Label lblTitle;
        private Label lblSubtitle;
        private PictureBox picLogo;
        private CheckBox chkLaunchMacroWin;
        private Panel pnlNavigation;
        private Button btnFinish;

        public CfrmComplete()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call before showing the page when installation was aborted. It replaces the success text
        /// and hides and clears the launch checkbox, so Finish stores no launch.
        /// </summary>
        public void Cancel()
        {
            lblSubtitle.Text = "Setup was aborted.\n\nClick Finish to exit Setup.";
            chkLaunchMacroWin.Visible = false;
            chkLaunchMacroWin.Checked = false;
        }

        private void CfrmComplete_Shown(object sender, EventArgs e)
        {
            // Turning TopMost on and straight off again raises the window above others once,
            // without pinning it there.
            TopMost = true;
            TopMost = false;
        }

        private void BtnFinish_Click(object sender, EventArgs e)
        {
            // The checkbox starts checked, so a launch is stored unless the user clears it or
            // Cancel ran before.
            InstallationOptions.LaunchMacroWin = chkLaunchMacroWin.Checked;
            DialogResult = DialogResult.OK;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CfrmComplete));
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblSubtitle = new System.Windows.Forms.Label();
            this.chkLaunchMacroWin = new System.Windows.Forms.CheckBox();
            this.pnlNavigation = new System.Windows.Forms.Panel();
            this.btnFinish = new System.Windows.Forms.Button();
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
            this.lblTitle.Size = new System.Drawing.Size(59, 13);
            this.lblTitle.TabIndex = 0;
            this.lblTitle.Text = "Complete";
            // 
            // lblSubtitle
            // 
            this.lblSubtitle.AutoSize = true;
            this.lblSubtitle.Location = new System.Drawing.Point(18, 47);
            this.lblSubtitle.Name = "lblSubtitle";
            this.lblSubtitle.Size = new System.Drawing.Size(567, 39);
            this.lblSubtitle.TabIndex = 0;
            this.lblSubtitle.Text = "Setup has finished installing MacroWin on your computer. The application may be " +
    "launched by selecting the checkbox.\r\n\r\nClick Finish to exit Setup.";
            // 
            // chkLaunchMacroWin
            // 
            this.chkLaunchMacroWin.AutoSize = true;
            this.chkLaunchMacroWin.Checked = true;
            this.chkLaunchMacroWin.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkLaunchMacroWin.Location = new System.Drawing.Point(21, 140);
            this.chkLaunchMacroWin.Name = "chkLaunchMacroWin";
            this.chkLaunchMacroWin.Size = new System.Drawing.Size(114, 17);
            this.chkLaunchMacroWin.TabIndex = 0;
            this.chkLaunchMacroWin.Text = "Launch MacroWin";
            this.chkLaunchMacroWin.UseVisualStyleBackColor = true;
            // 
            // pnlNavigation
            // 
            this.pnlNavigation.BackColor = System.Drawing.SystemColors.Control;
            this.pnlNavigation.Controls.Add(this.btnFinish);
            this.pnlNavigation.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlNavigation.Location = new System.Drawing.Point(0, 353);
            this.pnlNavigation.Name = "pnlNavigation";
            this.pnlNavigation.Size = new System.Drawing.Size(645, 45);
            this.pnlNavigation.TabIndex = 0;
            // 
            // btnFinish
            // 
            this.btnFinish.Location = new System.Drawing.Point(555, 8);
            this.btnFinish.Name = "btnFinish";
            this.btnFinish.Size = new System.Drawing.Size(78, 28);
            this.btnFinish.TabIndex = 1;
            this.btnFinish.Text = "Finish";
            this.btnFinish.UseVisualStyleBackColor = true;
            this.btnFinish.Click += new System.EventHandler(this.BtnFinish_Click);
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
            // CfrmComplete
            // 
            this.AcceptButton = this.btnFinish;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(645, 398);
            this.Controls.Add(this.pnlNavigation);
            this.Controls.Add(this.chkLaunchMacroWin);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.lblSubtitle);
            this.Controls.Add(this.lblTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CfrmComplete";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MacroWin Setup";
            this.Shown += new System.EventHandler(this.CfrmComplete_Shown);
            this.pnlNavigation.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
