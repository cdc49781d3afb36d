using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace WaveMate
{
    public partial class FormAbout : Form
    {
        public FormAbout()
        {
            InitializeComponent();

            this.Text = WaveMate.Language.UIStrings.GetString("Menu_Help_AboutWaveMate");

            AssyInfo ai = new AssyInfo();

            lblProductName.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
            lblProductName.Text += " v" + Application.ProductVersion;
            lblProductWeb.Text = ai.Website;
            lblProductCopyright.Text = ai.Copyright;
            lblProductCopyright.Text += Environment.NewLine + "All Rights Reserved.";

            // Each label moves left by the logo's width, 111 px in the designer, so the text takes
            // the hidden picture's place and keeps its own spacing.
            if (ai.CustomProduct)
            {
                int w = pictureBox1.Width;
                pictureBox1.Visible = false;
                lblProductName.Left -= w;
                lblProductWeb.Left -= w;
                lblProductCopyright.Left -= w;
            }
        }

        private void lblProductWeb_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // If the website text cannot be launched, the exception is swallowed and the dialog
            // stays open.
            try
            {
                System.Diagnostics.Process.Start(lblProductWeb.Text);
            }
            catch
            {

            }
        }

        private void FormAbout_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
                Close();
        }
    }
}
