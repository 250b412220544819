using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
            var answered = new List<string>();
            // Answers each modal window the load opens, as a user closing it would.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    answered.Add(f.GetType().Name + ": " + f.Text);
                    f.Close();
                }
            };
            BrareLinPlugin loaded = BrareLinPlugin.Instance;
            LoadReturnCode result;
            timer.Start();
            try
            {
                result = PlugIn.LoadPlugIn(typeof(BrareLinPlugin).Assembly, out _);
            }
            finally
            {
                timer.Stop();
                // The refused instance and its licence type must not stay behind for the other
                // tests, whose plug-in was loaded as a valid licence would load it.
                typeof(BrareLinPlugin).GetProperty("Instance").SetValue(null, loaded);
                BrareLinPlugin.licenseType = null;
            }

            Assert.Equal(LoadReturnCode.ErrorShowDialog, result);
            Assert.False(FormLicenseInfoControl.cert);
            Assert.Equal(2, answered.Count);
            Assert.EndsWith(": BrareLin", answered[0]);
            Assert.Equal("FormActivation: BrareLin Activation", answered[1]);
            Assert.Equal((analytics, general, company), (csDbConfig.analyticsBaseStr, csDbConfig.hydroStabBaseStr, csDbConfig.companyId));
        }
    }
}
