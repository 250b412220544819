// Stand-in for QLicense's LicenseStatus, written for this project: only the values BrareLin reads.

namespace QLicense
{
    /// <summary>
    /// The outcome of checking a licence.
    /// </summary>
    public enum LicenseStatus
    {
        UNDEFINED,
        VALID,
        INVALID
    }
}
