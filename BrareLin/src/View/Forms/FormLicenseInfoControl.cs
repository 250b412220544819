/*
 * Checks the installed license once the form is first shown. It reads a license file from the
 * user's local application data folder and verifies it with one of two embedded public keys. On
 * success, it writes the license's dates, connection string and company ID into static settings.
 * On failure, it shows the error and an activation dialog, then exits the application. The static
 * cert flag holds the outcome, and _certPubicKeyData records which key matched the file that was
 * found.
 */
using BrareLin.Logic.Handlers;
using BrareLin.Properties;
using TorriTra;
using QLicense;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BrareLin.View.Forms {
    public partial class FormLicenseInfoControl : System.Windows.Forms.Form {
        /// <summary>
        /// True only after a VALID parse; otherwise it takes whatever FormActivation.cert holds
        /// once the activation dialog closes.
        /// </summary>
        internal static Boolean cert = false;
        internal static String licText = "";

        public FormLicenseInfoControl() {
            InitializeComponent();
            this.Icon = Resources.Logo5_icon;
        }

        byte[] _certPubicKeyDataWeight = null;
        byte[] _certPubicKeyDataHydroStab = null;
        /// <summary>
        /// Stays null when neither license file exists, which is why the activation step falls back
        /// to the second key.
        /// </summary>
        byte[] _certPubicKeyData = null;

        enum LicenseType {
            None,
            Weight,
            HydroStab
        }

        /// <summary>
        /// The first path takes precedence, so if both files exist only that one is parsed.
        /// licStatus starts as UNDEFINED and only VALID leads to ApplyValidLicense.
        /// </summary>
        internal void controlLicense() {
            AnalyticsLicense.MyLicense analyticLicense = null;
            HydroStabLicense.MyLicense hydroStabLicense = null;
            LicenseType licenseType = LicenseType.None;

            string licFileData = "";
            string licError = string.Empty;
            LicenseStatus licStatus = LicenseStatus.UNDEFINED;

            // Load certificates from embedded resources
            _certPubicKeyDataWeight = Resources.AnalyticsLicenseVerify;       // check for validity license
            _certPubicKeyDataHydroStab = Resources.HydroStabLicenseVerify;    // check for validity license

            // Check both local license files
            string weightLicPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValvivelWeight", "license.lic");
            string hydroStabLicPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrareLin", "license.lic");

            if (File.Exists(weightLicPath)) {
                licFileData = File.ReadAllText(weightLicPath);
                analyticLicense = (AnalyticsLicense.MyLicense)LicenseHandler.ParseLicenseFromBASE64String(typeof(AnalyticsLicense.MyLicense), licFileData, _certPubicKeyDataWeight, out licStatus, out licError);
                licenseType = LicenseType.Weight;
                _certPubicKeyData = _certPubicKeyDataWeight;
            }
            else if (File.Exists(hydroStabLicPath)) {
                licFileData = File.ReadAllText(hydroStabLicPath);
                hydroStabLicense = (HydroStabLicense.MyLicense)LicenseHandler.ParseLicenseFromBASE64String(typeof(HydroStabLicense.MyLicense), licFileData, _certPubicKeyDataHydroStab, out licStatus, out licError);
                licenseType = LicenseType.HydroStab;
                _certPubicKeyData = _certPubicKeyDataHydroStab;
            }
            else {
                licStatus = LicenseStatus.INVALID;
                licError = "Your copy of this application is not activated";
            }

            // licenseType is set in the same branch as the parse that produced VALID, so exactly
            // one of the two inner branches runs here.
            if (licStatus == LicenseStatus.VALID) {
                cert = true;
                if (licenseType == LicenseType.Weight) {
                    ApplyValidLicense(analyticLicense.CreateDateTime, analyticLicense.LicenseDays, analyticLicense.ConnStr, analyticLicense.CompanyCodeID, licFileData);
                }
                else if (licenseType == LicenseType.HydroStab) {
                    ApplyValidLicense(hydroStabLicense.CreateDateTime, hydroStabLicense.LicenseDays, hydroStabLicense.ConnStr, hydroStabLicense.CompanyCodeID, licFileData);
                }
            } else {
                cert = false;
                System.Windows.Forms.MessageBox.Show(csRhinoUi.RhinoOwner, licError, "BrareLin", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                using (var activationForm = new FormActivation()) {
                    activationForm.TopMost = true;
                    activationForm.BringToFront();
                    // Falls back to the second key when no license file was found and
                    // _certPubicKeyData was never assigned.
                    activationForm.CertificatePublicKeyData = _certPubicKeyData ?? _certPubicKeyDataHydroStab;
                    activationForm.ShowDialog(csRhinoUi.RhinoOwner);
                    cert = FormActivation.cert;
                    // Reached after the dialog closes, whatever FormActivation.cert ended up
                    // being.
                    System.Windows.Forms.Application.Exit();
                }
            }
        }

        /// <summary>
        /// Expiry is createDateTime plus licenseDays. For example, with 36500 days and a recent
        /// creation date, more than 3650 days remain, so the lifetime message is logged. With 365
        /// days, the log shows the expiry date in dd.MM.yyyy format instead.
        /// </summary>
        private void ApplyValidLicense(DateTime createDateTime, int licenseDays, String connStr, int companyCodeId, String licText) {
            if (createDateTime + TimeSpan.FromDays(licenseDays) - DateTime.Now > TimeSpan.FromDays(3650)) {
                csLogger.log("Lifetime license recognized");
            }
            else {
                csLogger.log("License is valid until " + (createDateTime + TimeSpan.FromDays(licenseDays)).ToString("dd.MM.yyyy"));
            }

            // Update connection strings for both databases
            csDbConfig.analyticsBaseStr = connStr.Replace("ModelNCGeneral", "ModelMHSAnalytics").Replace("persist security info=True;", "").Replace("catalog=general", "catalog=analytics");
            // Both strings drop "persist security info=True;", but only the analytics string also
            // swaps the catalog name.
            csDbConfig.hydroStabBaseStr = connStr.Replace("ModelNCGeneral", "ModelHydroStabGeneral").Replace("persist security info=True;", "");
            csDbConfig.companyId = companyCodeId;

            // TimeSpan.Days truncates toward zero, so 2.9 remaining days is stored as "2". The
            // value is formatted with the invariant culture.
            BrareLinPlugin.remainingDays = ((createDateTime + TimeSpan.FromDays(licenseDays)) - DateTime.Now).Days.ToString(System.Globalization.CultureInfo.InvariantCulture);
            BrareLinPlugin.licText = licText;
        }

        /// <summary>
        /// Returns true only when a row's LicBase64 exactly equals the given text and that row is
        /// marked active; a missing row returns false.
        /// </summary>
        private Boolean licenseIsActive(String licText) {
            using (var db = new generalEntities()) {
                var license = db.License.Where(r => r.LicBase64 == licText).FirstOrDefault();
                if (license == null) {
                    return false;
                }
                return license.isActive;
            }
        }

        #region Events

        private void FormLicenseInfoControl_Load(object sender, EventArgs e) {
        }

        /// <summary>
        /// The check runs on Shown rather than Load, so the form is already displayed when message
        /// boxes or the activation dialog appear.
        /// </summary>
        private void FormLicenseInfoControl_Shown(object sender, EventArgs e) {
            controlLicense();
        }

        #endregion
    }
}
