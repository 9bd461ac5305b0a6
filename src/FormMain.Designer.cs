namespace cRPGLauncher
{
    partial class FormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.checkBoxForce = new System.Windows.Forms.CheckBox();
            this.progressBarTotal = new System.Windows.Forms.ProgressBar();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.checkBoxLog = new System.Windows.Forms.CheckBox();
            this.checkBoxBeta = new System.Windows.Forms.CheckBox();
            this.checkBoxOffline = new System.Windows.Forms.CheckBox();
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.actionLabel = new System.Windows.Forms.Label();
            this.buttonStart = new System.Windows.Forms.Button();
            this.buttonStartWarband = new System.Windows.Forms.Button();
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.flowLayoutPanel.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // openFileDialog
            // 
            this.openFileDialog.DefaultExt = "exe";
            this.openFileDialog.FileName = "mb_warband";
            this.openFileDialog.Filter = "mb_warband.exe|mb_warband.exe";
            // 
            // checkBoxForce
            // 
            this.checkBoxForce.AutoSize = true;
            this.checkBoxForce.Location = new System.Drawing.Point(496, 76);
            this.checkBoxForce.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.checkBoxForce.Name = "checkBoxForce";
            this.checkBoxForce.Size = new System.Drawing.Size(72, 21);
            this.checkBoxForce.TabIndex = 8;
            this.checkBoxForce.Text = "Repair";
            this.toolTip.SetToolTip(this.checkBoxForce, "Forces a full recheck");
            this.checkBoxForce.UseVisualStyleBackColor = true;
            // 
            // progressBarTotal
            // 
            this.progressBarTotal.Location = new System.Drawing.Point(115, 32);
            this.progressBarTotal.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.progressBarTotal.Name = "progressBarTotal";
            this.progressBarTotal.Size = new System.Drawing.Size(373, 28);
            this.progressBarTotal.TabIndex = 6;
            this.toolTip.SetToolTip(this.progressBarTotal, "Shows the total download progress");
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(115, 68);
            this.progressBar.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(373, 28);
            this.progressBar.TabIndex = 0;
            this.toolTip.SetToolTip(this.progressBar, "Shows the download progress of the current file");
            // 
            // checkBoxLog
            // 
            this.checkBoxLog.AutoSize = true;
            this.checkBoxLog.Location = new System.Drawing.Point(496, 105);
            this.checkBoxLog.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.checkBoxLog.Name = "checkBoxLog";
            this.checkBoxLog.Size = new System.Drawing.Size(92, 21);
            this.checkBoxLog.TabIndex = 4;
            this.checkBoxLog.Text = "Show Log";
            this.toolTip.SetToolTip(this.checkBoxLog, "Shows detailed information about the updating process");
            this.checkBoxLog.UseVisualStyleBackColor = true;
            this.checkBoxLog.CheckedChanged += new System.EventHandler(this.checkBoxLog_CheckedChanged);
            // 
            // checkBoxBeta
            // 
            this.checkBoxBeta.AutoSize = true;
            this.checkBoxBeta.Checked = true;
            this.checkBoxBeta.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxBeta.Location = new System.Drawing.Point(496, 133);
            this.checkBoxBeta.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.checkBoxBeta.Name = "checkBoxBeta";
            this.checkBoxBeta.Size = new System.Drawing.Size(69, 21);
            this.checkBoxBeta.TabIndex = 10;
            this.checkBoxBeta.Text = "WSE2";
            this.toolTip.SetToolTip(this.checkBoxBeta, "Enables the WSE2 client");
            this.checkBoxBeta.UseVisualStyleBackColor = true;
            this.checkBoxBeta.Visible = false;
            this.checkBoxBeta.CheckedChanged += new System.EventHandler(this.checkBoxBeta_CheckedChanged_1);
            // 
            // checkBoxOffline
            // 
            this.checkBoxOffline.AutoSize = true;
            this.checkBoxOffline.Location = new System.Drawing.Point(496, 48);
            this.checkBoxOffline.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.checkBoxOffline.Name = "checkBoxOffline";
            this.checkBoxOffline.Size = new System.Drawing.Size(71, 21);
            this.checkBoxOffline.TabIndex = 11;
            this.checkBoxOffline.Text = "Offline";
            this.toolTip.SetToolTip(this.checkBoxOffline, "Skips the update check");
            this.checkBoxOffline.UseVisualStyleBackColor = true;
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.AutoSize = true;
            this.flowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flowLayoutPanel.BackColor = System.Drawing.Color.Transparent;
            this.flowLayoutPanel.Controls.Add(this.panel1);
            this.flowLayoutPanel.Controls.Add(this.textBoxLog);
            this.flowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            this.flowLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this.flowLayoutPanel.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            this.flowLayoutPanel.Size = new System.Drawing.Size(632, 655);
            this.flowLayoutPanel.TabIndex = 5;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.Color.Transparent;
            this.panel1.Controls.Add(this.checkBoxOffline);
            this.panel1.Controls.Add(this.checkBoxBeta);
            this.panel1.Controls.Add(this.checkBoxForce);
            this.panel1.Controls.Add(this.progressBarTotal);
            this.panel1.Controls.Add(this.pictureBoxLogo);
            this.panel1.Controls.Add(this.actionLabel);
            this.panel1.Controls.Add(this.progressBar);
            this.panel1.Controls.Add(this.checkBoxLog);
            this.panel1.Controls.Add(this.buttonStart);
            this.panel1.Controls.Add(this.buttonStartWarband);
            this.panel1.Location = new System.Drawing.Point(4, 4);
            this.panel1.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(612, 194);
            this.panel1.TabIndex = 6;
            // 
            // pictureBoxLogo
            // 
            this.pictureBoxLogo.Image = global::cRPGLauncher.Properties.Resources.bg_logo;
            this.pictureBoxLogo.Location = new System.Drawing.Point(4, 32);
            this.pictureBoxLogo.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.Size = new System.Drawing.Size(77, 99);
            this.pictureBoxLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBoxLogo.TabIndex = 5;
            this.pictureBoxLogo.TabStop = false;
            // 
            // actionLabel
            // 
            this.actionLabel.Location = new System.Drawing.Point(4, 0);
            this.actionLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.actionLabel.Name = "actionLabel";
            this.actionLabel.Size = new System.Drawing.Size(604, 28);
            this.actionLabel.TabIndex = 1;
            this.actionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // buttonStart
            // 
            this.buttonStart.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonStart.Location = new System.Drawing.Point(115, 103);
            this.buttonStart.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new System.Drawing.Size(373, 50);
            this.buttonStart.TabIndex = 2;
            this.buttonStart.Text = "Play cRPG";
            this.buttonStart.UseVisualStyleBackColor = true;
            this.buttonStart.Click += new System.EventHandler(this.buttonStart_Click);
            // 
            // buttonStartWarband
            // 
            this.buttonStartWarband.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.buttonStartWarband.Location = new System.Drawing.Point(496, 160);
            this.buttonStartWarband.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.buttonStartWarband.Name = "buttonStartWarband";
            this.buttonStartWarband.Size = new System.Drawing.Size(112, 30);
            this.buttonStartWarband.TabIndex = 12;
            this.buttonStartWarband.Text = "Start Warband";
            this.buttonStartWarband.UseVisualStyleBackColor = true;
            this.buttonStartWarband.Click += new System.EventHandler(this.buttonStartWarband_Click);
            // 
            // textBoxLog
            // 
            this.textBoxLog.BackColor = System.Drawing.Color.BurlyWood;
            this.textBoxLog.Font = new System.Drawing.Font("Consolas", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBoxLog.Location = new System.Drawing.Point(4, 170);
            this.textBoxLog.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.textBoxLog.Multiline = true;
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            this.textBoxLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxLog.Size = new System.Drawing.Size(611, 212);
            this.textBoxLog.TabIndex = 3;
            this.textBoxLog.Visible = false;
            // 
            // FormMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.BackColor = System.Drawing.Color.Wheat;
            this.BackgroundImage = global::cRPGLauncher.Properties.Resources.sub_c;
            this.ClientSize = new System.Drawing.Size(632, 655);
            this.Controls.Add(this.flowLayoutPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.Name = "FormMain";
            this.Text = "cRPG Launcher";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FormMain_FormClosing);
            this.Shown += new System.EventHandler(this.FormMain_Shown);
            this.flowLayoutPanel.ResumeLayout(false);
            this.flowLayoutPanel.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label actionLabel;
        private System.Windows.Forms.Button buttonStart;
        private System.Windows.Forms.Button buttonStartWarband;
        private System.Windows.Forms.TextBox textBoxLog;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel;
        private System.Windows.Forms.CheckBox checkBoxLog;
        private System.Windows.Forms.PictureBox pictureBoxLogo;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar progressBarTotal;
        private System.Windows.Forms.OpenFileDialog openFileDialog;
        private System.Windows.Forms.CheckBox checkBoxForce;
        private System.Windows.Forms.ToolTip toolTip;
        private System.Windows.Forms.CheckBox checkBoxBeta;
        private System.Windows.Forms.CheckBox checkBoxOffline;
    }
}
