using System;
using System.Windows.Forms;

namespace CAPIDesktop.Forms
{
    public partial class SplashForm : Form
    {
        public SplashForm()
        {
            InitializeComponent();
            lblCopyright.Text = $"Copyright {Convert.ToChar(0xa9)} 1998 - {DateTime.Now.Year}.  All rights reserved.";
        }
    }
}
