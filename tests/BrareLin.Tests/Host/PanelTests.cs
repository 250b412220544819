/*
 * Drives the plug-in's Rhino panel as a user would, behind the PluginFixture that loads the
 * plug-in once per process. OpenPanel runs the nhsAutoFloat command and returns the registered
 * panel. Tab and Field reach its tab controls and private fields by type and by name, and
 * SelectProject picks a project, after which csAppConfig.yachtId must follow. The helpers are
 * internal static so other test classes can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Db;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;

namespace BrareLin.Tests.Host
{
    /// <summary>
    /// Behind the licence check: the panel opens through nhsAutoFloat with its tabs, and Load
    /// Hull puts the project's stored hull into the document.
    /// </summary>
    [Collection("Plug-in")]
    public class PanelTests
    {
        private readonly PluginFixture fixture;

        public PanelTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        internal static ucAutoFloatTabControl OpenPanel()
        {
            // RunScript only reports that the script ran; LastCommandResult checks that the
            // command itself succeeded.
            Assert.True(RhinoApp.RunScript("_nhsAutoFloat", false));
            Assert.Equal(Result.Success, Command.LastCommandResult);
            return Assert.IsType<ucAutoFloatTabControl>(Panels.GetPanel(RhinoPanelManager.PanelId));
        }

        internal static T Tab<T>(ucAutoFloatTabControl panel) where T : Control
        {
            // Single is applied both to the tab control and to the matches, so a type found on no
            // tab, or on two, fails here.
            return panel.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>()
                .SelectMany(p => p.Controls.OfType<T>()).Single();
        }

        /// <summary>A control that a form or user control keeps in a private field.</summary>
        internal static T Field<T>(object owner, string name)
        {
            // Reflection reaches designer fields whatever their access; a wrong name gives a null
            // FieldInfo, and GetValue on it throws.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>Picks a project in the Hydrostatics tab's project list, as a user does.</summary>
        internal static void SelectProject(ucAutoFloat hydro, int yachtId)
        {
            // The checkbox is ticked before RefreshDataFromDb, so the refresh runs with it set.
            Field<CheckBox>(hydro, "cboxBringFromWeight").Checked = true;
            hydro.RefreshDataFromDb();
            var project = Field<ComboBox>(hydro, "cboxProject");
            // FindIndex gives −1 for a yacht missing from the list, which clears the selection and
            // lets the assertion below fail.
            project.SelectedIndex = project.Items.Cast<csYacht>().ToList().FindIndex(y => y.Id == yachtId);
            Assert.Equal(yachtId, csAppConfig.yachtId);
        }

        [Fact]
        public void AutoFloatOpensThePanelWithItsSevenTabs()
        {
            var panel = OpenPanel();
            Assert.True(Panels.IsPanelVisible(RhinoPanelManager.PanelId));
            var tabs = panel.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().ToList();
            Assert.Equal(
                new[] { typeof(ucAutoFloat), typeof(ucTanks), typeof(ucLoadCases), typeof(ucWeightPoints),
                    typeof(ucDownfloodingPoints), typeof(ucDamageStability), typeof(ucMarginLine) },
                tabs.Select(t => t.Controls.OfType<UserControl>().Single().GetType()));
        }

        [Fact]
        public void LoadHullPutsTheStoredHullIntoTheDocument()
        {
            int yachtId = ProjectDbTests.NewProject(fixture.Db, "Load hull");
            // The box is 12 m × 4 m × 3 m in millimetres; it is serialized and stored as the
            // project's object data for Load Hull to read.
            var box = new BoundingBox(new Point3d(0, -2000, -1000), new Point3d(12000, 2000, 2000)).ToBrep();
            repoYacht.saveObjectData(yachtId, csSerializeHandler.SerializeToBytes(
                new Dictionary<GeometryBase, ObjectAttributes> { [box] = new ObjectAttributes() }));

            var hydro = Tab<ucAutoFloat>(OpenPanel());
            SelectProject(hydro, yachtId);
            var doc = RhinoDoc.ActiveDoc;
            int before = doc.Objects.Count();
            var load = Field<Button>(hydro, "btnLoadHull");
            load.PerformClick();

            var loaded = doc.Objects.Where(o => o.Attributes.GetUserString("NHS_LoadedHull") != null).ToList();
            Assert.Single(loaded);
            Assert.Equal(new[] { loaded[0].Id }, csAppConfig.HullIds);
            // The volume in mm³ divided by 1e9 gives m³: 12 × 4 × 3 = 144, to six decimals.
            Assert.Equal(12 * 4 * 3, VolumeMassProperties.Compute(csHullProvider.GetCombinedHull(doc)).Volume / 1e9, 6);
            Assert.Equal("Hull Loaded ✔", load.Text);

            // A second load replaces the first copy rather than adding another.
            load.PerformClick();
            // One object more than before the first load, so the second click removed the first
            // copy.
            Assert.Equal(before + 1, doc.Objects.Count());
        }
    }
}
