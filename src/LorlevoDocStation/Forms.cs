/*
 * Two small dialogs built in code. frmCredentials is a login form whose properties map straight
 * onto its text boxes and check box. Its buttons are created through frmScan.AddButton, so each
 * can be found by its caption. frmUploadProgress holds only a progress bar, which ShowProgress
 * moves.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlevoDocStation
{
    public class frmCredentials : Form
    {
        private Label lblDomain = new Label { Text = "Domain" };
        private TextBox txtDomain = new TextBox(), txtUserName = new TextBox(), txtPassword = new TextBox { UseSystemPasswordChar = true };
        private CheckBox chkRememberMe = new CheckBox { Text = "Remember me", AutoSize = true };

        public frmCredentials()
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
            panel.Controls.AddRange(new Control[] { lblDomain, txtDomain, new Label { Text = "User name" }, txtUserName,
                new Label { Text = "Password" }, txtPassword, chkRememberMe });
            // Accept and Cancel buttons let Enter and Esc close the dialog, and the buttons'
            // DialogResult closes it when it is shown modally.
            AcceptButton = frmScan.AddButton(panel, "OK", DialogResult.OK);
            CancelButton = frmScan.AddButton(panel, "Cancel", DialogResult.Cancel);
            Controls.Add(panel);
        }

        /// <summary>
        /// This property is write-only and sets only the window caption.
        /// </summary>
        public string SiteName { set { Text = "Credentials - " + value; } }
        /// <summary>
        /// Setting it hides or shows the domain label and its box together.
        /// </summary>
        public bool HideDomain { set { lblDomain.Visible = txtDomain.Visible = !value; } }
        public string Domain { get { return txtDomain.Text; } set { txtDomain.Text = value; } }
        public string UserName { get { return txtUserName.Text; } set { txtUserName.Text = value; } }
        public string Password { get { return txtPassword.Text; } set { txtPassword.Text = value; } }
        public bool RememberMe { get { return chkRememberMe.Checked; } set { chkRememberMe.Checked = value; } }
    }

    public class frmUploadProgress : Form
    {
        private ProgressBar pbUpload = new ProgressBar { Dock = DockStyle.Fill };

        public frmUploadProgress()
        {
            Text = "Uploading";
            ClientSize = new Size(400, 30);
            Controls.Add(pbUpload);
        }

        public void ShowProgress(int value, int total)
        {
            // Maximum is set before Value, so a value above the old maximum is accepted; a value
            // above total still throws ArgumentOutOfRangeException.
            pbUpload.Maximum = total;
            pbUpload.Value = value;
        }
    }
}
