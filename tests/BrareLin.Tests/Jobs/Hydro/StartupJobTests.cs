/*
 * Exercises what runs at plug-in start, from the panel header and from commands, against the live
 * host and the test database. Database tests insert rows with SQL and then drive the panel through
 * HydroUi, so the UI has to pick up data it did not write itself. EfClashProbe and
 * SqlCeOnlyConfiguration act as another plug-in that registered its EF configuration first. That
 * check runs in a separate application domain, because EF allows only one configuration per domain
 * and the host domain's configuration is already set.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using TorriTra;
using Xunit;
using static BrareLin.Tests.Jobs.Hydro.HydroUi;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// What runs at plug-in start and from the panel's header and the command line: the EF
    /// clash check, the panel, the update check, the global refresh
    ///, nhsDrawTanks and nhsHelp.
    /// </summary>
    [Collection("Plug-in")]
    public class StartupJobTests
    {
        private readonly PluginFixture fixture;

        public StartupJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// The host's own configuration (set before the plug-in loads) is no clash. In a fresh
        /// application domain where another plug-in set a configuration that cannot open this
        /// project's connection, the first EF touch fails and the culprit is named.
        /// </summary>
        [Fact]
        public void AForeignEfConfigurationIsNamed()
        {
            // The host domain loaded the plug-in with its own configuration, so it must report no
            // conflict.
            Assert.Null(csEfBootstrap.ConflictInfo);

            // The same base folder and configuration file let the new domain resolve the same
            // assemblies and app settings as the host.
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile
            };
            AppDomain domain = AppDomain.CreateDomain("Clash check", null, setup);
            try
            {
                // EfClashProbe derives from MarshalByRefObject, so this returns a proxy and
                // LoadAfterForeignPlugin runs inside the new domain.
                var probe = (EfClashProbe)domain.CreateInstanceAndUnwrap(typeof(EfClashProbe).Assembly.FullName, typeof(EfClashProbe).FullName);
                Assert.StartsWith(typeof(SqlCeOnlyConfiguration).FullName + "  —  assembly: BrareLin.Tests", probe.LoadAfterForeignPlugin());
            }
            finally
            {
                // Unloading discards the foreign EF configuration together with the domain.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void PanelClosesAndOpensAgainFromTheCommand()
        {
            var panel = PanelTests.OpenPanel();
            RhinoPanelManager.RegisterPanel();
            RhinoPanelManager.ClosePanel();
            Assert.False(Panels.IsPanelVisible(RhinoPanelManager.PanelId));
            // A second close on a panel that is already closed must not fail.
            RhinoPanelManager.ClosePanel();

            RhinoPanelManager.EnsurePanelOpen();
            Assert.True(Panels.IsPanelVisible(RhinoPanelManager.PanelId));
            Assert.Equal("BrareLin", panel.FindForm().Text);

            RhinoPanelManager.ClosePanel();
            // Reopening must return the same panel instance rather than build a new one.
            Assert.Same(panel, PanelTests.OpenPanel());
            Assert.True(Panels.IsPanelVisible(RhinoPanelManager.PanelId));
        }

        [Fact]
        public void UpdateCheckOffersANewerBuildOnly()
        {
            var hydro = Open(fixture, "Update check", false, out _);
            var note = Field<Label>(hydro, "lblUpToDate");
            // A version number that is not a date-style build number must not be offered as an
            // update. Its ID is kept so that the finally block can delete it.
            int odd = fixture.Db.Scalar("INSERT INTO dbo.\"Version\" (\"Plugin\", \"Number\", \"Info\") VALUES ('BrareLin', 'beta', 'x') RETURNING \"ID\"");
            try
            {
                // No window is expected and the up-to-date label stays visible.
                Assert.Empty(CheckForUpdate(hydro));
                Assert.True(note.Visible);

                int newer = fixture.Db.Scalar("INSERT INTO dbo.\"Version\" (\"Plugin\", \"Number\", \"Info\", \"Data\") "
                    + "VALUES ('BrareLin', '27.01.05.0900', 'Faster GZ', '\\x0102') RETURNING \"ID\"");
                // A larger number under another plug-in's name must be ignored, so the offer names
                // only the BrareLin build.
                fixture.Db.Exec("INSERT INTO dbo.\"Version\" (\"Plugin\", \"Number\") VALUES ('OtherPlugin', '2030.12.31.2359')");
                // "No" answers the offer, so nothing is downloaded, and the label is hidden once
                // an update is known.
                Assert.Equal(new[] { "Update available: BrareLin 27.01.05.0900 is available (installed: " + csAppConfig.GetInstalledVersion()
                    + ").\n\nFaster GZ\n\nDownload and install it now?" }, CheckForUpdate(hydro, "No"));
                Assert.False(note.Visible);
            }
            finally
            {
                // Deletes this row and every row with a larger ID, which also catches the two
                // later inserts whose IDs are not kept, provided later rows get larger IDs.
                fixture.Db.Exec("DELETE FROM dbo.\"Version\" WHERE \"ID\" >= " + odd);
            }
        }

        private static List<string> CheckForUpdate(ucAutoFloat hydro, params string[] answers)
        {
            return Modals.Answer(() =>
            {
                // The check button is a Label with no PerformClick, so its click is raised through
                // reflection.
                RaiseClick(Field<Label>(hydro, "btnCheckUpdate"));
                DateTime until = DateTime.Now.AddSeconds(20);
                // The check finishes in the background and clears _checkingUpdate. Messages are
                // pumped for up to 20 seconds so that any window it opens appears inside
                // Modals.Answer and gets answered.
                while (Field<bool>(hydro, "_checkingUpdate") && DateTime.Now < until)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
            }, null, answers);
        }

        [Fact]
        public void RefreshReloadsTheHydrostaticsAndLoadcasesTabs()
        {
            var hydro = Open(fixture, "Refresh", false, out int yachtId);
            // The load case is written straight to the database, so the combo keeps its old list
            // until a refresh.
            fixture.Db.Exec("INSERT INTO dbo.\"LoadCase\" (\"Name\", \"YachtID\", \"CreateDate\", \"TotalMassTonne\", \"Source\") "
                + "VALUES ('Arrival', " + yachtId + ", now(), 40, 'HydroStab')");
            Assert.Equal(new[] { "LightShip" }, Field<ComboBox>(hydro, "cboxConditionType").Items.Cast<LoadCase>().Select(c => c.Name));

            Field<Button>(hydro, "_btnGlobalRefresh").PerformClick();

            Assert.Equal(new[] { "LightShip", "Arrival" }, Field<ComboBox>(hydro, "cboxConditionType").Items.Cast<LoadCase>().Select(c => c.Name));
            var loadCases = PanelTests.Tab<ucLoadCases>(PanelTests.OpenPanel());
            Assert.Equal(csAppConfig.projectName, Field<Label>(loadCases, "lblProjectName").Text);
            // Column 1 of the load-case list holds the case name.
            Assert.Contains("Arrival", Field<ListView>(loadCases, "lvLoadCase").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
        }

        [Fact]
        public void DrawTanksBakesEveryRoomOfTheProject()
        {
            var hydro = Open(fixture, "Draw tanks", true, out int yachtId);
            // Each string supplies Name, Type, Aft and Fore in mm. The values that follow are
            // permeabilities, specific gravity, Port −1000, Starboard 1000, Top 1000, Bottom 0 and
            // Volume 4.
            foreach (string room in new[] { "'FO 1', 'Tank', 1000, 3000", "'Void 1', 'Compartment', 4000, 6000" })
            {
                fixture.Db.Exec("INSERT INTO dbo.\"Compartment\" (\"Name\", \"Type\", \"Aft\", \"Fore\", \"IntactPermability\", \"DamagedPermability\", "
                    + "\"SpecificGravity\", \"Port\", \"Starboard\", \"Top\", \"Bottom\", \"YachtID\", \"Volume\") VALUES ("
                    + room + ", 0.98, 0.95, 0.85, -1000, 1000, 1000, 0, " + yachtId + ", 4)");
            }

            string said = CommandLine(() => RhinoApp.RunScript("_nhsDrawTanks", false));
            Assert.Contains("[HydroStab] 2/2 room(s) drawn to the Tanks / Compartments layers.", said);
            Assert.Equal(Result.Success, Command.LastCommandResult);
            var doc = RhinoDoc.ActiveDoc;
            // Layer 0 is left out, so the hull is not counted. The index bound guards the lookup,
            // and the sorted list expects one room on each of the two layers.
            Assert.Equal(new[] { "Compartments", "Tanks" }, doc.Objects
                .Where(o => o.Attributes.LayerIndex > 0 && o.Attributes.LayerIndex < doc.Layers.Count)
                .Select(o => doc.Layers[o.Attributes.LayerIndex].FullPath).OrderBy(n => n));

            // Without a project the command stops and says why.
            Field<CheckBox>(hydro, "cboxBringFromWeight").Checked = false;
            // The command reports the missing project and ends with Cancel rather than Success.
            Assert.Contains("[HydroStab] Please select a project first.", CommandLine(() => RhinoApp.RunScript("_nhsDrawTanks", false)));
            Assert.Equal(Result.Cancel, Command.LastCommandResult);
        }

        [Fact]
        public void HelpListsTheCommandsInOneWindow()
        {
            Assert.True(RhinoApp.RunScript("_nhsHelp", false));
            // Run twice, yet Single below requires exactly one help window, so a second run must
            // not open another.
            Assert.True(RhinoApp.RunScript("_nhsHelp", false));
            Assert.Equal(Result.Success, Command.LastCommandResult);
            Form help = Application.OpenForms.Cast<Form>().Single(f => f.Text == "BrareLin Help");
            var names = All(help).OfType<ListBox>().Single().Items.Cast<string>().ToList();
            Assert.Contains("nhsAutoFloat", names);
            Assert.Contains("nhsSettings", names);
            Assert.Contains("nhsDrawTanks", names);
            help.Close();
        }
    }

    /// <summary>
    /// Loads the plug-in's EF side the way OnLoad does, after another plug-in has put its own
    /// EF configuration in place first. Runs in an application domain of its own.
    /// </summary>
    public sealed class EfClashProbe : MarshalByRefObject
    {
        public string LoadAfterForeignPlugin()
        {
            // The foreign configuration is set first, as another plug-in loading earlier would do.
            DbConfiguration.SetConfiguration(new SqlCeOnlyConfiguration());
            // Called the way OnLoad calls it; the conflict found is reported through ConflictInfo.
            csEfBootstrap.LockConfigurationEarly();
            return csEfBootstrap.ConflictInfo;
        }
    }

    /// <summary>Another plug-in's EF configuration: SQL Server Compact connections only.</summary>
    public class SqlCeOnlyConfiguration : DbConfiguration
    {
        public SqlCeOnlyConfiguration()
        {
            // Connections made through this factory use the SQL Server Compact provider, which
            // cannot open this project's connection.
            SetDefaultConnectionFactory(new SqlCeConnectionFactory("System.Data.SqlServerCe.4.0"));
        }
    }
}
