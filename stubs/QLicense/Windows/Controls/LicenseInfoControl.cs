// Stand-in for QLicense's LicenseInfoControl, written for this project: a plain UserControl with
// only the members BrareLin's designer code sets.

using System.Windows.Forms;

namespace QLicense.Windows.Controls
{
    /// <summary>
    /// A panel for licence details. Here it shows nothing: no licence is ever valid.
    /// </summary>
    public class LicenseInfoControl : UserControl
    {
        /// <summary>
        /// Format for dates shown in the panel; null means the culture's default.
        /// </summary>
        public string DateFormat { get; set; }

        /// <summary>
        /// Format for date and time values shown in the panel; null means the culture's default.
        /// </summary>
        public string DateTimeFormat { get; set; }
    }
}
