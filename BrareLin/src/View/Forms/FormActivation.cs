using BrareLin.Properties;
using QLicense;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Activation dialog, shown by the licence check when no valid licence is found. The user
    /// pastes a licence; it is verified against <see cref="CertificatePublicKeyData"/> and, if
    /// valid, saved where the licence check looks for it.
    /// </summary>
    public class FormActivation : Form
    {
        /// <summary>
        /// Whether the last activation succeeded. The licence check reads it after the dialog
        /// closes.
        /// </summary>
        internal static bool cert = false;

        /// <summary>
        /// The public key certificate licences are verified against.
        /// </summary>
        public byte[] CertificatePublicKeyData { get; set; }

        private readonly TextBox _tbLicense = new TextBox();
        private readonly Label _lblStatus = new Label();

        public FormActivation()
        {
            Text = "BrareLin Activation";
            Icon = Resources.Logo5_icon;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 300);

            Controls.Add(new Label() { Text = "Paste your licence:", Location = new Point(12, 12), Size = new Size(396, 18) });

            _tbLicense.Multiline = true;
            _tbLicense.ScrollBars = ScrollBars.Vertical;
            _tbLicense.Location = new Point(12, 34);
            _tbLicense.Size = new Size(396, 180);
            Controls.Add(_tbLicense);

            _lblStatus.Location = new Point(12, 220);
            _lblStatus.Size = new Size(396, 36);
            _lblStatus.ForeColor = Color.Firebrick;
            Controls.Add(_lblStatus);

            var btnActivate = new Button()
            {
                Text = "Activate",
                Location = new Point(228, 262),
                Size = new Size(85, 27)
            };
            btnActivate.Click += BtnActivate_Click;

            var btnClose = new Button()
            {
                Text = "Close",
                DialogResult = DialogResult.Cancel,
                Location = new Point(323, 262),
                Size = new Size(85, 27)
            };

            Controls.Add(btnActivate);
            Controls.Add(btnClose);
            AcceptButton = btnActivate;
            CancelButton = btnClose;
        }

        /// <summary>
        /// Tries the pasted text as a HydroStab licence, then as a Weight licence. A valid one is
        /// saved to that product's licence file and closes the dialog with OK; otherwise the
        /// reason is shown and the dialog stays open.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e)
        {
            string licText = _tbLicense.Text.Trim();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            LicenseStatus status;
            string msg;
            string path = Path.Combine(localAppData, "BrareLin", "license.lic");
            LicenseHandler.ParseLicenseFromBASE64String(typeof(HydroStabLicense.MyLicense), licText, CertificatePublicKeyData, out status, out msg);
            if (status != LicenseStatus.VALID)
            {
                path = Path.Combine(localAppData, "ValvivelWeight", "license.lic");
                LicenseHandler.ParseLicenseFromBASE64String(typeof(AnalyticsLicense.MyLicense), licText, CertificatePublicKeyData, out status, out msg);
            }

            if (status != LicenseStatus.VALID)
            {
                cert = false;
                _lblStatus.Text = msg;
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, licText);
            cert = true;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
