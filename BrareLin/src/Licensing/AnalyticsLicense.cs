using QLicense;

namespace AnalyticsLicense
{
    /// <summary>
    /// The Weight (analytics) licence: what a licence file for the weight tools carries besides
    /// the QLicense basics. The licence check reads it after QLicense has verified the file.
    /// </summary>
    public class MyLicense : LicenseEntity
    {
        /// <summary>
        /// How many days the licence runs from its creation date.
        /// </summary>
        public int LicenseDays { get; set; }

        /// <summary>
        /// Entity connection string of the company's database.
        /// </summary>
        public string ConnStr { get; set; }

        /// <summary>
        /// The company's id in the database.
        /// </summary>
        public int CompanyCodeID { get; set; }
    }
}
