// Stand-in for QLicense's LicenseHandler, written for this project: only the members BrareLin
// calls. It holds no verification key and validates nothing: every licence is refused.

using System;

namespace QLicense
{
    /// <summary>
    /// Reads licences. Here no licence can be validated, so every one comes back INVALID.
    /// </summary>
    public static class LicenseHandler
    {
        /// <summary>
        /// Parses a Base64 licence of the given type and checks it against the public key
        /// certificate. This stand-in cannot verify a signature, so it never returns a licence:
        /// the answer is always null with <see cref="LicenseStatus.INVALID"/> and a message
        /// saying why.
        /// </summary>
        public static LicenseEntity ParseLicenseFromBASE64String(Type licenseObjType, string licenseString, byte[] certPubKeyData, out LicenseStatus licStatus, out string validationMsg)
        {
            licStatus = LicenseStatus.INVALID;
            if (string.IsNullOrWhiteSpace(licenseString))
            {
                validationMsg = "The licence is empty.";
            }
            else
            {
                validationMsg = "The licence could not be validated: licence verification is not available in this build.";
            }
            return null;
        }
    }
}
