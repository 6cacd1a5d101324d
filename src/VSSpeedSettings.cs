/*
 * A settings dialog whose check boxes are bound to Settings.Default in the designer code, so the
 * Close handler has nothing to save.
 */
using System;
using System.Windows.Forms;
using VSSpeeder.Properties;

namespace VSSpeeder
{
    public partial class VSSpeedSettings : Form
    {
        public VSSpeedSettings()
        {
            this.InitializeComponent();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
        }

    }
}
