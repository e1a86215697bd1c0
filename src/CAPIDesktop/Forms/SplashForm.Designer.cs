using System.Drawing;
using System.Windows.Forms;

namespace CAPIDesktop.Forms
{
    partial class SplashForm
    {
        private System.ComponentModel.IContainer components;
        private Label lblCopyright;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SplashForm));
            this.lblCopyright = new Label();
            this.SuspendLayout();
            // 
            // lblCopyright
            // 
            this.lblCopyright.BackColor = Color.Transparent;
            this.lblCopyright.Font = new Font("Arial", 8F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblCopyright.ForeColor = Color.AliceBlue;
            this.lblCopyright.Location = new Point(12, 372);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new Size(616, 18);
            this.lblCopyright.TabIndex = 0;
            this.lblCopyright.Text = "Copyright";
            this.lblCopyright.TextAlign = ContentAlignment.TopCenter;
            // 
            // SplashForm
            // 
            this.AutoScaleMode = AutoScaleMode.Inherit;
            this.BackgroundImage = ((Image)(resources.GetObject("$this.BackgroundImage")));
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(640, 400);
            this.ControlBox = false;
            this.Controls.Add(this.lblCopyright);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SplashForm";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.ResumeLayout(false);
        }
    }
}
