namespace DorbeDex
{
    partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.labelPort = new System.Windows.Forms.Label();
            this.comboPort = new System.Windows.Forms.ComboBox();
            this.labelBaud = new System.Windows.Forms.Label();
            this.textBaud = new System.Windows.Forms.TextBox();
            this.labelBits = new System.Windows.Forms.Label();
            this.textBits = new System.Windows.Forms.TextBox();
            this.labelStopBits = new System.Windows.Forms.Label();
            this.textStopBits = new System.Windows.Forms.TextBox();
            this.labelParity = new System.Windows.Forms.Label();
            this.textParity = new System.Windows.Forms.TextBox();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonDisconnect = new System.Windows.Forms.Button();
            this.textOutput = new System.Windows.Forms.TextBox();
            this.textCommand = new System.Windows.Forms.TextBox();
            this.buttonSend = new System.Windows.Forms.Button();
            this.textScript = new System.Windows.Forms.TextBox();
            this.buttonRun = new System.Windows.Forms.Button();
            this.checkPrompt = new System.Windows.Forms.CheckBox();
            this.timerPorts = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(12, 15);
            this.labelPort.Name = "labelPort";
            this.labelPort.TabIndex = 0;
            this.labelPort.Text = "Port";
            // 
            // comboPort
            // 
            this.comboPort.Location = new System.Drawing.Point(44, 12);
            this.comboPort.Name = "comboPort";
            this.comboPort.Size = new System.Drawing.Size(130, 21);
            this.comboPort.TabIndex = 1;
            // 
            // labelBaud
            // 
            this.labelBaud.AutoSize = true;
            this.labelBaud.Location = new System.Drawing.Point(184, 15);
            this.labelBaud.Name = "labelBaud";
            this.labelBaud.TabIndex = 2;
            this.labelBaud.Text = "Baud";
            // 
            // textBaud
            // 
            this.textBaud.Location = new System.Drawing.Point(220, 12);
            this.textBaud.Name = "textBaud";
            this.textBaud.Size = new System.Drawing.Size(60, 20);
            this.textBaud.TabIndex = 3;
            this.textBaud.Text = "9600";
            // 
            // labelBits
            // 
            this.labelBits.AutoSize = true;
            this.labelBits.Location = new System.Drawing.Point(290, 15);
            this.labelBits.Name = "labelBits";
            this.labelBits.TabIndex = 4;
            this.labelBits.Text = "Bits";
            // 
            // textBits
            // 
            this.textBits.Location = new System.Drawing.Point(320, 12);
            this.textBits.Name = "textBits";
            this.textBits.Size = new System.Drawing.Size(30, 20);
            this.textBits.TabIndex = 5;
            this.textBits.Text = "8";
            // 
            // labelStopBits
            // 
            this.labelStopBits.AutoSize = true;
            this.labelStopBits.Location = new System.Drawing.Point(360, 15);
            this.labelStopBits.Name = "labelStopBits";
            this.labelStopBits.TabIndex = 6;
            this.labelStopBits.Text = "Stop";
            // 
            // textStopBits
            // 
            this.textStopBits.Location = new System.Drawing.Point(394, 12);
            this.textStopBits.Name = "textStopBits";
            this.textStopBits.Size = new System.Drawing.Size(30, 20);
            this.textStopBits.TabIndex = 7;
            this.textStopBits.Text = "1";
            // 
            // labelParity
            // 
            this.labelParity.AutoSize = true;
            this.labelParity.Location = new System.Drawing.Point(434, 15);
            this.labelParity.Name = "labelParity";
            this.labelParity.TabIndex = 8;
            this.labelParity.Text = "Parity";
            // 
            // textParity
            // 
            this.textParity.Location = new System.Drawing.Point(474, 12);
            this.textParity.Name = "textParity";
            this.textParity.Size = new System.Drawing.Size(50, 20);
            this.textParity.TabIndex = 9;
            this.textParity.Text = "None";
            // 
            // buttonConnect
            // 
            this.buttonConnect.Location = new System.Drawing.Point(534, 10);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(75, 23);
            this.buttonConnect.TabIndex = 10;
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonDisconnect
            // 
            this.buttonDisconnect.Enabled = false;
            this.buttonDisconnect.Location = new System.Drawing.Point(615, 10);
            this.buttonDisconnect.Name = "buttonDisconnect";
            this.buttonDisconnect.Size = new System.Drawing.Size(75, 23);
            this.buttonDisconnect.TabIndex = 11;
            this.buttonDisconnect.Text = "Disconnect";
            this.buttonDisconnect.Click += new System.EventHandler(this.buttonDisconnect_Click);
            // 
            // textOutput
            // 
            this.textOutput.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textOutput.Font = new System.Drawing.Font("Courier New", 9F);
            this.textOutput.Location = new System.Drawing.Point(12, 40);
            this.textOutput.Name = "textOutput";
            this.textOutput.Multiline = true;
            this.textOutput.ReadOnly = true;
            this.textOutput.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textOutput.Size = new System.Drawing.Size(678, 280);
            this.textOutput.TabIndex = 12;
            // 
            // textCommand
            // 
            this.textCommand.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textCommand.Location = new System.Drawing.Point(12, 328);
            this.textCommand.Name = "textCommand";
            this.textCommand.Size = new System.Drawing.Size(597, 20);
            this.textCommand.TabIndex = 13;
            // 
            // buttonSend
            // 
            this.buttonSend.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonSend.Location = new System.Drawing.Point(615, 326);
            this.buttonSend.Name = "buttonSend";
            this.buttonSend.Size = new System.Drawing.Size(75, 23);
            this.buttonSend.TabIndex = 14;
            this.buttonSend.Text = "Send";
            this.buttonSend.Click += new System.EventHandler(this.buttonSend_Click);
            // 
            // textScript
            // 
            this.textScript.AcceptsReturn = true;
            this.textScript.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.textScript.Font = new System.Drawing.Font("Courier New", 9F);
            this.textScript.Location = new System.Drawing.Point(12, 356);
            this.textScript.Name = "textScript";
            this.textScript.Multiline = true;
            this.textScript.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textScript.Size = new System.Drawing.Size(597, 150);
            this.textScript.TabIndex = 15;
            // 
            // buttonRun
            // 
            this.buttonRun.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.buttonRun.Location = new System.Drawing.Point(615, 354);
            this.buttonRun.Name = "buttonRun";
            this.buttonRun.Size = new System.Drawing.Size(75, 23);
            this.buttonRun.TabIndex = 16;
            this.buttonRun.Text = "Run";
            this.buttonRun.Click += new System.EventHandler(this.buttonRun_Click);
            // 
            // checkPrompt
            // 
            this.checkPrompt.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.checkPrompt.AutoSize = true;
            this.checkPrompt.Checked = true;
            this.checkPrompt.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkPrompt.Location = new System.Drawing.Point(615, 383);
            this.checkPrompt.Name = "checkPrompt";
            this.checkPrompt.Size = new System.Drawing.Size(75, 30);
            this.checkPrompt.TabIndex = 17;
            this.checkPrompt.Text = "Prompt for\r\nvariables";
            this.checkPrompt.CheckedChanged += new System.EventHandler(this.checkPrompt_CheckedChanged);
            // 
            // timerPorts
            // 
            this.timerPorts.Interval = 1500;
            this.timerPorts.Tick += new System.EventHandler(this.timerPorts_Tick);
            // 
            // MainForm
            // 
            this.AcceptButton = this.buttonSend;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(702, 518);
            this.Controls.Add(this.checkPrompt);
            this.Controls.Add(this.buttonRun);
            this.Controls.Add(this.textScript);
            this.Controls.Add(this.buttonSend);
            this.Controls.Add(this.textCommand);
            this.Controls.Add(this.textOutput);
            this.Controls.Add(this.buttonDisconnect);
            this.Controls.Add(this.buttonConnect);
            this.Controls.Add(this.textParity);
            this.Controls.Add(this.labelParity);
            this.Controls.Add(this.textStopBits);
            this.Controls.Add(this.labelStopBits);
            this.Controls.Add(this.textBits);
            this.Controls.Add(this.labelBits);
            this.Controls.Add(this.textBaud);
            this.Controls.Add(this.labelBaud);
            this.Controls.Add(this.comboPort);
            this.Controls.Add(this.labelPort);
            this.Name = "MainForm";
            this.Text = "DorbeDex";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label labelPort;
        private System.Windows.Forms.ComboBox comboPort;
        private System.Windows.Forms.Label labelBaud;
        private System.Windows.Forms.TextBox textBaud;
        private System.Windows.Forms.Label labelBits;
        private System.Windows.Forms.TextBox textBits;
        private System.Windows.Forms.Label labelStopBits;
        private System.Windows.Forms.TextBox textStopBits;
        private System.Windows.Forms.Label labelParity;
        private System.Windows.Forms.TextBox textParity;
        private System.Windows.Forms.Button buttonConnect;
        private System.Windows.Forms.Button buttonDisconnect;
        private System.Windows.Forms.TextBox textOutput;
        private System.Windows.Forms.TextBox textCommand;
        private System.Windows.Forms.Button buttonSend;
        private System.Windows.Forms.TextBox textScript;
        private System.Windows.Forms.Button buttonRun;
        private System.Windows.Forms.CheckBox checkPrompt;
        private System.Windows.Forms.Timer timerPorts;
    }
}
