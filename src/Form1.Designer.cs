namespace PicBootloaderUploader {
    partial class Form1 {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            btnOpen = new System.Windows.Forms.Button();
            btnWrite = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            cmbPorts = new System.Windows.Forms.ComboBox();
            btnRefreshPorts = new System.Windows.Forms.Button();
            label2 = new System.Windows.Forms.Label();
            txtStatus = new System.Windows.Forms.TextBox();
            txtFile = new System.Windows.Forms.TextBox();
            txtLog = new System.Windows.Forms.TextBox();
            panel1 = new System.Windows.Forms.Panel();
            prgUpload = new System.Windows.Forms.ProgressBar();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // btnOpen
            // 
            btnOpen.Location = new System.Drawing.Point(25, 22);
            btnOpen.Name = "btnOpen";
            btnOpen.Size = new System.Drawing.Size(215, 86);
            btnOpen.TabIndex = 0;
            btnOpen.Text = "Open File";
            btnOpen.UseVisualStyleBackColor = true;
            // 
            // btnWrite
            // 
            btnWrite.Location = new System.Drawing.Point(25, 133);
            btnWrite.Name = "btnWrite";
            btnWrite.Size = new System.Drawing.Size(215, 88);
            btnWrite.TabIndex = 1;
            btnWrite.Text = "Write";
            btnWrite.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(142, 40);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(95, 25);
            label1.TabIndex = 2;
            label1.Text = "Select Port";
            // 
            // cmbPorts
            // 
            cmbPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            cmbPorts.FormattingEnabled = true;
            cmbPorts.Location = new System.Drawing.Point(270, 32);
            cmbPorts.Name = "cmbPorts";
            cmbPorts.Size = new System.Drawing.Size(151, 33);
            cmbPorts.TabIndex = 3;
            // 
            // btnRefreshPorts
            // 
            btnRefreshPorts.Location = new System.Drawing.Point(270, 192);
            btnRefreshPorts.Name = "btnRefreshPorts";
            btnRefreshPorts.Size = new System.Drawing.Size(152, 63);
            btnRefreshPorts.TabIndex = 4;
            btnRefreshPorts.Text = "Refresh";
            btnRefreshPorts.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(82, 116);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(155, 25);
            label2.TabIndex = 5;
            label2.Text = "Connection Status";
            // 
            // txtStatus
            // 
            txtStatus.Location = new System.Drawing.Point(270, 110);
            txtStatus.Name = "txtStatus";
            txtStatus.ReadOnly = true;
            txtStatus.Size = new System.Drawing.Size(148, 31);
            txtStatus.TabIndex = 6;
            // 
            // txtFile
            // 
            txtFile.Dock = System.Windows.Forms.DockStyle.Bottom;
            txtFile.ForeColor = System.Drawing.Color.Aquamarine;
            txtFile.Location = new System.Drawing.Point(0, 419);
            txtFile.MaxLength = 10;
            txtFile.Name = "txtFile";
            txtFile.ReadOnly = true;
            txtFile.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            txtFile.Size = new System.Drawing.Size(800, 31);
            txtFile.TabIndex = 7;
            // 
            // txtLog
            // 
            txtLog.Location = new System.Drawing.Point(25, 260);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            txtLog.Size = new System.Drawing.Size(215, 80);
            txtLog.TabIndex = 8;
            // 
            // panel1
            // 
            panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            panel1.Controls.Add(txtStatus);
            panel1.Controls.Add(btnRefreshPorts);
            panel1.Controls.Add(cmbPorts);
            panel1.Controls.Add(label2);
            panel1.Controls.Add(label1);
            panel1.Location = new System.Drawing.Point(330, 22);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(441, 318);
            panel1.TabIndex = 9;
            panel1.Paint += panel1_Paint;
            // 
            // prgUpload
            // 
            prgUpload.Location = new System.Drawing.Point(0, 389);
            prgUpload.Name = "prgUpload";
            prgUpload.Size = new System.Drawing.Size(800, 33);
            prgUpload.TabIndex = 10;
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(10F, 25F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Controls.Add(prgUpload);
            Controls.Add(panel1);
            Controls.Add(txtLog);
            Controls.Add(txtFile);
            Controls.Add(btnWrite);
            Controls.Add(btnOpen);
            HelpButton = true;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            Name = "Form1";
            Text = "ZenlaVo";
            Load += Form1_Load;
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Button btnOpen;
        private System.Windows.Forms.Button btnWrite;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbPorts;
        private System.Windows.Forms.Button btnRefreshPorts;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox txtStatus;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.ProgressBar prgUpload;
    }
}
