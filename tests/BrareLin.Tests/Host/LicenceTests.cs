using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrareLin.View.Forms;
using Rhino.PlugIns;
using TorriTra;
using Xunit;

namespace BrareLin.Tests.Host
{
    /// <summary>
    /// The plug-in load as Rhino does it: with no valid licence the check refuses, after its
    /// message and the activation dialog, and the database settings stay as they were.
    /// </summary>
    [Collection("Plug-in")]
    public class LicenceTests
    {
        [Fact]
        public void LoadRefusesWithoutALicenceAndLeavesTheDatabaseSettings()
        {
            string analytics = csDbConfig.analyticsBaseStr, general = csDbConfig.hydroStabBaseStr;
            int company = csDbConfig.companyId;
            BrareLinPlugin loaded = BrareLinPlugin.Instance;
            LoadReturnCode result = LoadReturnCode.Success;
            List<string> answered;
            try
            {
                answered = Modals.Answer(() => result = PlugIn.LoadPlugIn(typeof(BrareLinPlugin).Assembly, out _));
            }
            finally
            {
                // The refused instance and its licence type must not stay behind for the other
                // tests, whose plug-in was loaded as a valid licence would load it.
                typeof(BrareLinPlugin).GetProperty("Instance").SetValue(null, loaded);
                BrareLinPlugin.licenseType = null;
            }

            Assert.Equal(LoadReturnCode.ErrorShowDialog, result);
            Assert.False(FormLicenseInfoControl.cert);
            Assert.Equal(2, answered.Count);
            Assert.Equal("BrareLin: Your copy of this application is not activated", answered[0]);
            Assert.Equal("FormActivation: BrareLin Activation", answered[1]);
            Assert.Equal((analytics, general, company), (csDbConfig.analyticsBaseStr, csDbConfig.hydroStabBaseStr, csDbConfig.companyId));
        }
    }
}
