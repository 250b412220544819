/*
 * Opens the embedded sample on the plug-in panel and loads its hull. It then tries to rename a
 * tank on the Tanks tab and to save a damage matrix on the Damage Stability tab. Each attempt must
 * raise its read-only message, and the repositories must still show the sample unchanged: the old
 * tank name present and no damage case stored.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Tests.Host;
using BrareLin.Tests.Jobs.Tanks;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;

namespace BrareLin.Tests.Jobs.Sample
{
    /// <summary>
    /// The read-only sample on the Tanks and Damage Stability tabs: a room edit and the damage
    /// matrix are refused with a message and leave the sample as it was.
    /// </summary>
    [Collection("Plug-in")]
    public class SamplePassTests : IDisposable
    {
        public SamplePassTests(PluginFixture fixture)
        {
        }

        public void Dispose()
        {
            // Leaves any FormTankBase the test opened, so later tests start without it.
            TankDesk.Leave<FormTankBase>();
        }

        [Fact]
        public void TheSampleRefusesRoomEditsAndDamageCaseSaves()
        {
            // Restore first, so the sample is the embedded one and not a copy left registered by
            // an export test.
            EmbeddedSample.Restore();
            var panel = PanelTests.OpenPanel();
            PanelTests.SelectProject(TankDesk.Show<ucAutoFloat>(panel), csSampleProject.SampleYachtId);
            PanelTests.Field<Button>(PanelTests.Tab<ucAutoFloat>(panel), "btnLoadHull").PerformClick();

            var tanks = TankDesk.Show<ucTanks>(panel);
            TankDesk.Select(PanelTests.Field<ListView>(tanks, "lvTanks"), "FW Tank");
            TankDesk.Click(tanks, "btnEditTank");
            var form = TankDesk.Forms<FormTankBase>().Single();
            TankDesk.Field<TextBox>(form, "tbName").Text = "FW Renamed";
            // The save is refused with the read-only message instead of being written.
            Assert.Equal(new[] { "Edit Room: FW Tank: This project is read-only (sample project or no database), so the room cannot be saved." },
                TankDesk.Click(form, "btnSave"));
            Assert.Contains("FW Tank", repoYacht.getCompartmentByYachtId(csSampleProject.SampleYachtId).Select(c => c.Name));

            var damage = TankDesk.Show<ucDamageStability>(panel);
            // A case is added through its dialog and accepted with its default button, so the
            // matrix has something to save.
            Modals.Answer(() => PanelTests.Field<Button>(damage, "btnAddCase").PerformClick(), f => f.AcceptButton.PerformClick());
            Assert.Equal(new[] { "BrareLin: The damage definition could not be saved. This project may be the read-only sample, or the database is disabled." },
                TankDesk.Click(damage, "btnSaveMatrix"));
            // Nothing reached the damage-case table for the sample.
            Assert.Empty(repoDamageCase.GetByYachtId(csSampleProject.SampleYachtId));
        }
    }
}
