using System.Drawing;
using System.Windows.Forms;

namespace CAPIDesktop.Forms
{
    partial class SurveyForm
    {
        private System.ComponentModel.IContainer components;
        private Panel panelBrowser;
        private Panel pnlToolStrip;
        private Button btnClose;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SurveyForm));
            this.panelBrowser = new Panel();
            this.pnlToolStrip = new Panel();
            this.btnClose = new Button();
            this.pnlToolStrip.SuspendLayout();
            this.SuspendLayout();
            //
            // panelBrowser
            //
            this.panelBrowser.Dock = DockStyle.Fill;
            this.panelBrowser.Location = new Point(0, 46);
            this.panelBrowser.Name = "panelBrowser";
            this.panelBrowser.Size = new Size(850, 565);
            this.panelBrowser.TabIndex = 1;
            //
            // pnlToolStrip
            //
            this.pnlToolStrip.AutoSize = true;
            this.pnlToolStrip.BackColor = Color.FromArgb(96, 96, 96);
            this.pnlToolStrip.Controls.Add(this.btnClose);
            this.pnlToolStrip.Dock = DockStyle.Top;
            this.pnlToolStrip.Location = new Point(0, 0);
            this.pnlToolStrip.Name = "pnlToolStrip";
            this.pnlToolStrip.Size = new Size(850, 46);
            this.pnlToolStrip.TabIndex = 0;
            //
            // btnClose
            //
            this.btnClose.Anchor = AnchorStyles.Right;
            this.btnClose.FlatAppearance.BorderSize = 0;
            this.btnClose.FlatStyle = FlatStyle.Flat;
            this.btnClose.ForeColor = Color.White;
            this.btnClose.Location = new Point(787, 3);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(60, 40);
            this.btnClose.TabIndex = 0;
            this.btnClose.TabStop = false;
            this.btnClose.Text = "Close";
            this.btnClose.UseMnemonic = false;
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += this.btnClose_Click;
            //
            // SurveyForm
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new Size(850, 611);
            this.ControlBox = false;
            this.Controls.Add(this.panelBrowser);
            this.Controls.Add(this.pnlToolStrip);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new Size(850, 600);
            this.Name = "SurveyForm";
            this.ShowInTaskbar = false;
            this.Text = "CAPI Desktop";
            this.WindowState = FormWindowState.Maximized;
            this.pnlToolStrip.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
