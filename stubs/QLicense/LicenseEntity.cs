// Stand-in for QLicense's LicenseEntity, written for this project: only the members BrareLin reads.

using System;

namespace QLicense
{
    /// <summary>
    /// Base of every licence type. Products derive their own licence from it and add the fields
    /// they carry.
    /// </summary>
    public abstract class LicenseEntity
    {
        /// <summary>
        /// When the licence was issued. The licence days count from here.
        /// </summary>
        public DateTime CreateDateTime { get; set; }
    }
}
