/*
 * Record of one license in the general database: identifier, email, product, generation date,
 * duration in days, a Base64 text field and an active flag.
 */
using System;

namespace TorriTra
{
    public class License
    {
        public string UID { get; set; }
        public int DurationInDays { get; set; }
        public string Email { get; set; }
        public DateTime GenerateDate { get; set; }
        public string Product { get; set; }
        public string LicBase64 { get; set; }
        public int ID { get; set; }
        public bool isActive { get; set; }
    }
}
