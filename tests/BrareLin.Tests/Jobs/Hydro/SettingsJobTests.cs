/*
 * Tests the settings command by running it from the command line, capturing what it prints and
 * every window it shows, and working the dialog from a callback queued on that dialog. The tests
 * that write settings restore Medium mode, the default criteria and the company name in finally
 * blocks, because the settings outlive each test.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using Rhino;
using Rhino.Commands;
using Xunit;
using static BrareLin.Tests.Jobs.Hydro.HydroUi;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// nhsSettings and its dialog: the calculation mode, the criteria and the report
    /// data. Saved values are put back at the end, as other tests read them.
    /// </summary>
    [Collection("Plug-in")]
    public class SettingsJobTests
    {
        public SettingsJobTests(PluginFixture fixture)
        {
        }

        /// <summary>Runs nhsSettings; <paramref name="inDialog"/> works the dialog after it shows.</summary>
        private static string Settings(Action<FormCalculationSettings> inDialog, out List<string> seen)
        {
            // A lambda cannot capture an out parameter, so the window list is caught in this local
            // and copied to seen afterwards.
            List<string> shown = null;
            // BeginInvoke queues the dialog work on the form's message loop, so it runs while the
            // modal dialog is open rather than inside the show callback.
            string said = CommandLine(() => shown = Modals.Answer(() => RhinoApp.RunScript("_nhsSettings", false),
                f => f.BeginInvoke(new Action(() => inDialog((FormCalculationSettings)f)))));
            seen = shown;
            // Checked after the dialog closes, so even a Cancel in the dialog must leave the
            // command itself successful.
            Assert.Equal(Result.Success, Command.LastCommandResult);
            return said;
        }

        private static void Press(Form dialog, string button)
        {
            Field<Button>(dialog, button).PerformClick();
        }

        [Fact]
        public void SettingsOpensFromTheCommandLine_CancelChangesNothing()
        {
            CalculationMode before = NhsCalculationSettings.Mode;
            string said = Settings(f =>
            {
                // The choice is made but then discarded by Cancel, so the mode must still equal
                // the value read before the command ran.
                Field<RadioButton>(f, "rbPrecise").Checked = true;
                Press(f, "btnCancel");
            }, out var seen);
            Assert.Equal(new[] { "FormCalculationSettings: NHS Settings" }, seen);
            Assert.DoesNotContain("[NHS] Calculation mode", said);
            Assert.Equal(before, NhsCalculationSettings.Mode);
        }

        [Fact]
        public void CalculationModeIsSetOnOK()
        {
            try
            {
                bool medium = false;
                string description = null;
                string said = Settings(f =>
                {
                    // Medium is checked on open because the finally block below always leaves the
                    // saved mode at Medium.
                    medium = Field<RadioButton>(f, "rbMedium").Checked;
                    Field<RadioButton>(f, "rbFast").Checked = true;
                    description = Field<Label>(f, "lblDescription").Text;
                    Press(f, "btnOK");
                }, out _);
                Assert.True(medium);
                // The description label follows the checked radio button, so it is read after Fast
                // is set and before OK closes the dialog.
                Assert.StartsWith("Fast — uses a looser volume tolerance", description);
                Assert.Contains("[NHS] Calculation mode set to: Fast", said);
                Assert.Equal(CalculationMode.Fast, NhsCalculationSettings.Mode);
            }
            finally
            {
                NhsCalculationSettings.Mode = CalculationMode.Medium;
            }
        }

        [Fact]
        public void CriteriaAndReportDataAreSaved_ANonNumericValueIsRefused()
        {
            string company = Properties.Settings.Default.CompanyName;
            string stored = NhsCriteriaSettings.Area0to30Min_mrad.ToString(System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                TabPage shownTab = null;
                string shownArea = null;
                Settings(f =>
                {
                    TextBox area = FirstCriterion(f);
                    shownArea = area.Text;
                    // A non-numeric value makes OK show a message box, keep the dialog open and
                    // select the Criteria tab, so the second OK works on the same dialog.
                    area.Text = "a lot";
                    Press(f, "btnOK");
                    shownTab = Field<TabControl>(f, "tabControl").SelectedTab;
                    // A comma as the decimal separator is accepted and saved as 0.06, and the
                    // company name is saved trimmed to "Yard Ltd".
                    area.Text = "0,06";
                    Field<TextBox>(f, "tbCompany").Text = "  Yard Ltd ";
                    Press(f, "btnOK");
                }, out var seen);

                Assert.Equal(new[] { "FormCalculationSettings: NHS Settings", "Invalid value: 'Area 0°–30° min (m·rad)' must be a valid number." }, seen);
                Assert.Equal(stored, shownArea);
                Assert.Equal("tabCriteria", shownTab.Name);
                Assert.Equal(0.06, NhsCriteriaSettings.Area0to30Min_mrad);
                Assert.Equal("Yard Ltd", Properties.Settings.Default.CompanyName);
            }
            finally
            {
                Settings(f =>
                {
                    Field<TabControl>(f, "tabControl").SelectedTab = Field<TabPage>(f, "tabCriteria");
                    // Reset works on the Criteria tab, so that tab is brought to the front first.
                    Press(f, "btnResetCriteria");
                    Field<TextBox>(f, "tbCompany").Text = company ?? "";
                    Press(f, "btnOK");
                }, out _);
                // Reset sets the first criterion back to 0.055.
                Assert.Equal(0.055, NhsCriteriaSettings.Area0to30Min_mrad);
            }
        }

        /// <summary>The input box of the first criterion row (Area 0°–30°).</summary>
        private static TextBox FirstCriterion(Form dialog)
        {
            // Each row in the dialog's _fields list keeps its input box in a public field named
            // Box, which is read here by reflection.
            object row = Field<IList>(dialog, "_fields")[0];
            return (TextBox)row.GetType().GetField("Box").GetValue(row);
        }
    }
}
