using Fleck;

namespace Teste2
{
    public  partial class Form1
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
        lblWarnings = new Label();
        lblInfo = new Label();
        lblIPe = new Label();
        lblIPw = new Label();
        lnkFenvovel = new LinkLabel();
        SuspendLayout();
        // 
        // lblWarnings
        // 
        lblWarnings.AutoSize = true;
        lblWarnings.Location = new Point(12, 9);
        lblWarnings.Name = "lblWarnings";
        lblWarnings.Size = new Size(130, 15);
        lblWarnings.TabIndex = 1;
        lblWarnings.Text = "Aguardando conexao...";
        // 
        // lblInfo
        // 
        lblInfo.AutoSize = true;
        lblInfo.Location = new Point(12, 50);
        lblInfo.Name = "lblInfo";
        lblInfo.Size = new Size(40, 15);
        lblInfo.TabIndex = 2;
        lblInfo.Text = "Dados";
        // 
        // lblIPe
        // 
        lblIPe.AutoSize = true;
        lblIPe.Location = new Point(12, 87);
        lblIPe.Name = "lblIPe";
        lblIPe.Size = new Size(64, 15);
        lblIPe.TabIndex = 3;
        lblIPe.Text = "IP Ethernet";
        // 
        // lblIPw
        // 
        lblIPw.AutoSize = true;
        lblIPw.Location = new Point(12, 123);
        lblIPw.Name = "lblIPw";
        lblIPw.Size = new Size(48, 15);
        lblIPw.TabIndex = 4;
        lblIPw.Text = "IP Wi-Fi";
        // 
        // lnkFenvovel
        // 
        lnkFenvovel.AutoSize = true;
        lnkFenvovel.Location = new Point(12, 426);
        lnkFenvovel.Name = "lnkFenvovel";
        lnkFenvovel.Size = new Size(181, 15);
        lnkFenvovel.TabIndex = 5;
        lnkFenvovel.TabStop = true;
        lnkFenvovel.Text = "Criado Por Fenvovel (clique aqui)";
        lnkFenvovel.LinkClicked += lnkFenvovel_LinkClicked;
        // 
        // Form1
        // 
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Controls.Add(lnkFenvovel);
        Controls.Add(lblIPw);
        Controls.Add(lblIPe);
        Controls.Add(lblInfo);
        Controls.Add(lblWarnings);
        Name = "Form1";
        Text = "Form1";
        Load += Form1_Load;
        ResumeLayout(false);
        PerformLayout();
        }

        private Label lblWarnings;
        private Label lblInfo;
        private Label lblIPe;
        private Label lblIPw;
        private WebSocketServer server;
        private string commandFile;
        private string gamePath;
        private string telemetryFile;
        private string inputFile;

        private IntPtr telemetryDllHandle;
        private GetTelemetryDataDelegate GetTelemetryData;
        private LinkLabel lnkFenvovel;
        #endregion
    }
}  
