/*
 * Drives the plug-in's sample-project features end to end, using the shared plug-in fixture. The
 * first test restores the embedded sample and checks what the repositories, the project list and
 * the Hydrostatics tab see, with the database on and then disabled. The second builds a project
 * with one row of each kind in the test database, exports it with nhsExportSample, registers the
 * written files and compares each table through Text. The third floats the sample hull and checks
 * the results against closed forms for a prism. Registration is static and shared, so tests that
 * replace it put the embedded sample back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;

namespace BrareLin.Tests.Jobs.Sample
{
    /// <summary>
    /// Behind the licence check: the loader registers the embedded sample project and the project
    /// lists offer it first; nhsExportSample writes files that Register reads back; the sample's
    /// hard-chine hull floats in the Hydrostatics tab as its closed forms say.
    /// </summary>
    [Collection("Plug-in")]
    public class SampleJobTests
    {
        /// <summary>
        /// Gives access to the test database, which creates projects and takes rows inserted
        /// directly by SQL.
        /// </summary>
        private readonly PluginFixture fixture;

        public SampleJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void TheLoaderRegistersTheEmbeddedSampleAndTheProjectListsOfferItFirst()
        {
            // Another test may have left its own sample registered, so the embedded one is put
            // back first and the sample id is read only afterwards.
            EmbeddedSample.Restore();
            int id = csSampleProject.SampleYachtId;
            Assert.True(csSampleProject.IsRegistered);
            Assert.Equal(new[] { "FO Tank", "Forepeak Void", "FW Tank", "WB Tank" }, repoYacht.getCompartmentByYachtId(id).Select(c => c.Name));
            Assert.Equal(new[] { "LightShip", "Arrival 10% Ballasted", "Full Load Departure" }, repoYacht.getLoadCasesByYachtId(id).Select(c => c.Name));
            Assert.True(repoYacht.HasHullData(id));

            // A project of the test's own, which must appear in the list somewhere after the
            // sample that heads it.
            int own = ProjectDbTests.NewProject(fixture.Db, "Listed after the sample");
            var list = repoYacht.GetRecordsToCsYacht();
            Assert.Equal((id, "Sample Project"), (list[0].Id, list[0].Name));
            Assert.Contains(list, y => y.Id == own);

            // With cboxBringFromWeight checked, the tab's project combo is refilled from the same
            // list, so its ids must match in order.
            var hydro = PanelTests.Tab<ucAutoFloat>(PanelTests.OpenPanel());
            PanelTests.Field<CheckBox>(hydro, "cboxBringFromWeight").Checked = true;
            hydro.RefreshDataFromDb();
            Assert.Equal(list.Select(y => y.Id), PanelTests.Field<ComboBox>(hydro, "cboxProject").Items.Cast<csYacht>().Select(y => y.Id));

            // Without a database the sample is the only project and its rows are still served.
            csDbConfig.DatabaseDisabled = true;
            try
            {
                // With the flag set, the project list falls back to the sample alone.
                Assert.Equal(new[] { id }, repoYacht.GetRecordsToCsYacht().Select(y => y.Id));
                var full = repoYacht.getLoadCasesByYachtId(id).Single(c => c.Name == "Full Load Departure");
                Assert.Equal(new[] { "LightShip", "FO Tank", "FW Tank", "WB Tank", "Crew and effects" },
                    repoLoadCase.GetLoadCaseItemsByLoadCaseId(full.ID).Select(i => i.CustomItemName));
                Assert.Equal(9, repoWeightInfo.GetWeightInfoByYachtId(id).Count);
                Assert.Equal(new[] { "Departure", "Arrival" }, repoLoadCondition.GetByYachtId(id).Select(c => c.Type));
                Assert.Equal(13080.0, repoLoadCase.GetLightShipById(id).TotalMassTonne);
            }
            finally
            {
                // The flag is a static setting, so it is cleared even when an assertion fails;
                // otherwise later tests would run without a database.
                csDbConfig.DatabaseDisabled = false;
            }
        }

        [Fact]
        public void ExportSampleWritesFilesThatRegisterReadsBackToTheSameRowsAndHull()
        {
            // The hull is a 10 m × 4 m × 2 m box, with coordinates in millimetres, serialised as
            // the project's stored object data.
            int id = ProjectDbTests.NewProject(fixture.Db, "Exported");
            var box = new BoundingBox(new Point3d(0, -2000, 0), new Point3d(10000, 2000, 2000)).ToBrep();
            repoYacht.saveObjectData(id, csSerializeHandler.SerializeToBytes(new Dictionary<GeometryBase, ObjectAttributes> { [box] = new ObjectAttributes() }));
            var tank = new Compartment { YachtID = id, Name = "FO", Type = "Tank", FluidType = "Fuel Oil", SpecificGravity = 850, IntactPermability = 98,
                DamagedPermability = 95, Aft = 1000, Fore = 2000, Port = -1000, Starboard = 1000, Top = 1000, Volume = 2, LCG = 1.5, TCG = 0, VCG = 0.5 };
            repoYacht.AddCompartment(tank);
            // The tank item refers to the compartment by its new ID and the crew item has none, so
            // the copy's tank link can be checked after registration.
            repoYacht.SaveLoadCaseItems(id, new List<LoadCaseItem>
            {
                new LoadCaseItem { CompartmentID = tank.ID, CustomItemName = "FO", Quantity = 0.5, UnitMassTonne = 1.7, TotalMassTonne = "0.850", LongitudinalArm = 1.5, VerticalArm = 0.25, FSMType = "3" },
                new LoadCaseItem { CustomItemName = "Crew", Quantity = 4, UnitMassTonne = 0.1, TotalMassTonne = "0.400", LongitudinalArm = 5, VerticalArm = 1.8, FSMType = "1" }
            }, "Half", 1.25, 2.62, 0, 0.75);
            repoWeightInfo.InsertWeightItem(id, "Hull", fixture.Db.HullCategoryId, fixture.Db.PlatingSubId, "Keel", 1200, 5, 4, 0, -0.5);
            fixture.Db.Exec("INSERT INTO dbo.\"LoadCondition\" (\"ProjectID\", \"Type\", \"Weight\", \"LCG\", \"TCG\", \"VCG\") VALUES (" + id + ", 'Departure', 1.5, 4, 0, 0.5)");

            var hydro = PanelTests.Tab<ucAutoFloat>(PanelTests.OpenPanel());
            // A fresh empty folder for each run, so the emptiness check after a cancel and the
            // files read back belong to this run only; finally removes it.
            string folder = Path.Combine(Path.GetTempPath(), "sample-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // With no project chosen the command refuses before it reads or asks anything.
                PanelTests.Field<CheckBox>(hydro, "cboxBringFromWeight").Checked = false;
                Assert.Equal(new[] { "Export Sample: Please select the project you want to export as the sample first." },
                    Modals.Answer(() => RhinoApp.RunScript("_nhsExportSample", false)));
                Assert.Equal(Result.Cancel, Command.LastCommandResult);

                // A cancelled folder dialog writes nothing.
                PanelTests.SelectProject(hydro, id);
                // No handler is given here, so the folder dialog is not confirmed; the command
                // must end in Cancel with the folder still empty.
                Modals.Answer(() => RhinoApp.RunScript("_nhsExportSample", false));
                Assert.Equal(Result.Cancel, Command.LastCommandResult);
                Assert.Empty(Directory.GetFiles(folder));

                // This time ChooseFolder fills in the temp folder and presses OK, and the last
                // message reports the export.
                var seen = Modals.Answer(() => RhinoApp.RunScript("_nhsExportSample", false), f => ChooseFolder(f, folder));
                Assert.Equal(Result.Success, Command.LastCommandResult);
                Assert.StartsWith("Export Sample: Sample exported", seen.Last());

                // Registering the exported JSON and hull bytes replaces the static sample, so
                // SampleYachtId now names the copy built from these files.
                csSampleProject.Register(File.ReadAllText(Path.Combine(folder, "sample.json")), File.ReadAllBytes(Path.Combine(folder, "sample_hull.bin")));
                int s = csSampleProject.SampleYachtId;
                // The hull bytes must match exactly; rows are compared through Text, which drops
                // the ids so the copy's new keys do not count.
                Assert.Equal(repoYacht.getObjectData(id), repoYacht.getObjectData(s));
                Assert.Equal(Text(repoYacht.getCompartmentByYachtId(id)), Text(repoYacht.getCompartmentByYachtId(s)));
                var cases = repoYacht.getLoadCasesByYachtId(id);
                var sampleCases = repoYacht.getLoadCasesByYachtId(s);
                Assert.Equal(Text(cases), Text(sampleCases));
                Assert.Equal(Text(cases.SelectMany(c => repoLoadCase.GetLoadCaseItemsByLoadCaseId(c.ID))),
                    Text(sampleCases.SelectMany(c => repoLoadCase.GetLoadCaseItemsByLoadCaseId(c.ID))));
                Assert.Equal(Text(repoWeightInfo.GetWeightInfoByYachtId(id)), Text(repoWeightInfo.GetWeightInfoByYachtId(s)));
                Assert.Equal(Text(repoLoadCondition.GetByYachtId(id)), Text(repoLoadCondition.GetByYachtId(s)));
                // The tank item still names the sample's copy of its tank.
                int? room = repoLoadCase.GetLoadCaseItemsByLoadCaseId(sampleCases[1].ID)[0].CompartmentID;
                // Looking up the copied item's CompartmentID gives a compartment named FO, so the
                // copied item points at an existing compartment.
                Assert.Equal("FO", repoYacht.GetCompartmentByTankId(room.Value).Name);
            }
            finally
            {
                Directory.Delete(folder, true);
                // Register replaced the shared sample, so the embedded one is restored even on
                // failure, for the tests that follow.
                EmbeddedSample.Restore();
            }
        }

        [Fact]
        public void TheSampleHullFloatsUprightAtItsClosedForms()
        {
            // Restore first, in case an earlier test left an exported copy registered.
            EmbeddedSample.Restore();
            var hydro = PanelTests.Tab<ucAutoFloat>(PanelTests.OpenPanel());
            PanelTests.SelectProject(hydro, csSampleProject.SampleYachtId);
            PanelTests.Field<Button>(hydro, "btnLoadHull").PerformClick();
            var cases = PanelTests.Field<ComboBox>(hydro, "cboxConditionType");
            // The combo holds LoadCase objects; the index of Full Load Departure selects that
            // condition before the upright run.
            cases.SelectedIndex = cases.Items.Cast<LoadCase>().ToList().FindIndex(c => c.Name == "Full Load Departure");
            // The upright calculation must finish without showing any modal message.
            Assert.Empty(Modals.Answer(() => PanelTests.Field<Button>(hydro, "btnCalculateUpright").PerformClick()));

            // A prism of length L whose section is a V bottom up to the chine c, then walls B
            // apart; it floats above the chine, so the section below draft T is B (T - c/2).
            const double L = 12, B = 4, c = 0.5;
            // V is the displacement over the density divided by 1000; for example, a displacement
            // of 49.2 with a density of 1025 gives V = 48.
            double V = Number(PanelTests.Field<TextBox>(hydro, "tbDisplacement").Text) / (Number(PanelTests.Field<TextBox>(hydro, "tbDensity").Text) / 1000);
            // Solving V = L B (T - c/2) for T: with V = 48, T = 48 / 48 + 0.25 = 1.25.
            double T = V / (L * B) + c / 2;
            var list = PanelTests.Field<ListBox>(hydro, "lstHydrostatics").Items.Cast<string>().ToList();
            // Each list line reads as name, colon, value, unit. value takes the text after the
            // name and colon up to the first space and parses it with the invariant culture;
            // Single throws if a name is missing or repeated.
            Func<string, double> value = name => Number(list.Single(i => i.StartsWith(name + ": ")).Substring(name.Length + 2).Split(' ')[0]);
            // The draft label holds T scaled by 1000, so the band is ±0.05 in the label's units.
            Assert.InRange(Number(PanelTests.Field<Label>(hydro, "lblResultDraft").Text) - T * 1000, -0.05, 0.05);
            Assert.InRange(value("Volume (displaced)") - V, -0.001, 0.001);
            Assert.Equal(L * B, value("Waterpl. Area"), 3);
            Assert.Equal(L / 2, value("LCB from zero pt. (+ve fwd)"), 3);
            // KB is the section's first moment over its area. The V part, of area B c/2 with its
            // centroid at 2c/3, gives B c²/3. The walled part, B (T - c) at (T + c)/2, gives B (T²
            // - c²)/2. B cancels against the area B (T - c/2).
            Assert.InRange(value("KB") - (c * c / 3 + (T * T - c * c) / 2) / (T - c / 2), -0.001, 0.001);
            // The waterplane is an L × B rectangle, so BMt is L B³/12 over V and BML is B L³/12
            // over V.
            Assert.InRange(value("BMt") - L * B * B * B / 12 / V, -0.001, 0.001);
            Assert.InRange(value("BML") - B * L * L * L / 12 / V, -0.001, 0.001);
            // Cb uses the full draft T, so the V bottom keeps it below 1: it equals (T - c/2) / T.
            Assert.InRange(value("Block coeff. (Cb)") - V / (L * B * T), -0.001, 0.001);
        }

        /// <summary>Answers the folder dialog as a user does: the folder chosen, then OK.</summary>
        private static void ChooseFolder(Form form, string folder)
        {
            // The form handed over hosts the dialog. Its non-public owner field holds the
            // FolderBrowserDialog, whose path is set before its okButton is clicked, so the
            // command reads that path.
            var dialog = (FolderBrowserDialog)form.GetType().GetField("owner", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(form);
            dialog.SelectedPath = folder;
            PanelTests.Field<Button>(dialog, "okButton").PerformClick();
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>Each row's scalar fields but its own and its owners' ids, a line per row.</summary>
        private static string Text<T>(IEnumerable<T> rows)
        {
            // Copies get new keys, so these id columns are left out; all other compared columns
            // must match as stored.
            var ids = new[] { "ID", "YachtID", "ProjectID", "LoadCaseID", "CompartmentID" };
            // Only value types, strings and byte arrays are compared; other reference-typed
            // properties are skipped.
            var fields = typeof(T).GetProperties()
                .Where(p => !ids.Contains(p.Name) && (p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(byte[])))
                .ToList();
            // Byte arrays become Base64 and everything else goes through the invariant culture, so
            // numbers print the same on any machine; a null value prints as an empty string. Rows
            // stay in their given order, so order differences fail the comparison.
            return string.Join("\n", rows.Select(r => string.Join("|", fields.Select(p =>
                p.GetValue(r) is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(p.GetValue(r), CultureInfo.InvariantCulture)))));
        }
    }
}
