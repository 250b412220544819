/*
 * Tests the Damage Stability tab end to end on a box-hull project from BoxProject. Each fact
 * builds the project with an engine room and a wing fuel tank, saves damage cases and shows the
 * tab. It then clicks the tab's buttons and answers the message boxes and dialogs they open. Open
 * and OpenWithCases fill the fields project, engineRoom and wingTank that the facts read, and
 * Dispose calls BoxProject.Leave after each fact. Expected numbers are built from BoxProject's
 * constants with box-hull formulas, EngineDraft among them, so the expectations move with those
 * constants. The verdict fact calls DamageStabilityRunner directly and restores the criteria
 * settings it changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic;
using BrareLin.Logic.Conduits;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.Tests.Jobs.Flooding;
using BrareLin.View.UserControls;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using Rhino;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Damage
{
    /// <summary>
    /// The Damage Stability tab on a box-hull database project: an engine room
    /// across the whole breadth amidships and a wing fuel tank on the +Y side, each flooded by its
    /// own damage case. Then a case's verdict against the criteria thresholds, and the out-of-date
    /// mark after a room's limits move.
    /// </summary>
    [Collection("Plug-in")]
    public class DamageJobTests : IDisposable
    {
        /// <summary>
        /// The shared plug-in fixture, handed to BoxProject.Create so that the project is made in
        /// its database.
        /// </summary>
        private readonly PluginFixture fixture;

        public DamageJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// xUnit makes a new instance for each fact and disposes it afterwards, so Leave runs once
        /// per fact.
        /// </summary>
        public void Dispose()
        {
            BoxProject.Leave();
        }

        /// <summary>Draft (mm) of the box with the engine room (l = 4 m, μ = 0.95) open to the sea: lost buoyancy sinkage.</summary>
        private const double EngineDraft = BoxProject.T + 0.95 * 4000.0 * BoxProject.T / (BoxProject.L - 0.95 * 4000.0);

        /// <summary>
        /// Set by Open; null until a fact calls it.
        /// </summary>
        private BoxProject project;
        /// <summary>
        /// Room ids returned by AddRoom, used to tick the matrix and to build expected text.
        /// </summary>
        private int engineRoom, wingTank;

        /// <summary>The project with its two rooms, the cases given (name, flooded rooms) saved, and the tab shown.</summary>
        private ucDamageStability Open(string name, params Tuple<string, int[]>[] cases)
        {
            project = BoxProject.Create(fixture, name);
            // The engine room spans 8–12 m, the full 6 m breadth and 3 m height: 72 m³ at 95 %.
            // The wing tank, 2 × 3 × 1.5 m = 9 m³ at 98 %, lies wholly on the +Y side.
            engineRoom = project.AddRoom("Engine room", "Compartment", 8000, 12000, -3000, 3000, 0, 3000, 95);
            wingTank = project.AddRoom("FO wing", "Tank", 4000, 6000, 0, 3000, 0, 1500, 98);
            // Cases are saved with the room ids given, before the tab is shown.
            repoDamageCase.SaveAll(project.YachtId, cases.Select(c => new DamageCase { Name = c.Item1, FloodedRoomIds = c.Item2.ToList() }).ToList());
            return project.Show<ucDamageStability>();
        }

        private ucDamageStability OpenWithCases(string name)
        {
            // Both cases are first saved with no rooms, then read back, ticked (Engine floods the
            // engine room, Wing the wing tank) and saved again; RefreshProjectContext makes the
            // tab already shown reload them.
            var tab = Open(name, Tuple.Create("Engine", new int[0]), Tuple.Create("Wing", new int[0]));
            List<DamageCase> cases = repoDamageCase.GetByYachtId(project.YachtId);
            cases[0].FloodedRoomIds.Add(engineRoom);
            cases[1].FloodedRoomIds.Add(wingTank);
            repoDamageCase.SaveAll(project.YachtId, cases);
            tab.RefreshProjectContext();
            return tab;
        }

        /// <summary>Calculates the chosen damage case (0 = intact) at Departure and returns the windows it opened.</summary>
        private static List<string> Calculate(ucDamageStability tab, int damageCase, Action<Form> onForm = null)
        {
            var loadCases = PanelTests.Field<ComboBox>(tab, "cboLoadCase");
            // The last load case in the list is picked, which the result rows show as Departure.
            loadCases.SelectedIndex = loadCases.Items.Count - 1;
            // Index 0 is "Intact (reference)", followed by the saved cases in order.
            PanelTests.Field<ComboBox>(tab, "cboDamageCase").SelectedIndex = damageCase;
            // Returns one line for every window the click opened, as BoxProject.Click records
            // them.
            return BoxProject.Click(tab, "btnCalculate", onForm);
        }

        private static string[] Results(ucDamageStability tab)
        {
            return BoxProject.Rows(PanelTests.Field<ListView>(tab, "lvResults"));
        }

        private static string Matrix(ucDamageStability tab)
        {
            var grid = PanelTests.Field<DataGridView>(tab, "gridMatrix");
            // Each row's first cell is skipped. Headers are joined by " / " and followed by " ::
            // ", then rows are joined by " / " with their cells joined by commas.
            return string.Join(" / ", grid.Columns.Cast<DataGridViewColumn>().Skip(1).Select(c => c.HeaderText)) + " :: "
                + string.Join(" / ", grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join(",", r.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value))));
        }

        /// <summary>Types a name into the case-name prompt and confirms it.</summary>
        private static Action<Form> Name(string name)
        {
            return f =>
            {
                // The prompt must hold exactly one text box; AcceptButton confirms it as Enter
                // would.
                f.Controls.OfType<TextBox>().Single().Text = name;
                f.AcceptButton.PerformClick();
            };
        }

        [Fact]
        public void TheMatrixDefinesAndSavesTheCases()
        {
            var tab = Open("DS matrix");
            var grid = PanelTests.Field<DataGridView>(tab, "gridMatrix");
            // FO wing is listed before the engine room, so below row 0 is the wing tank and row 1
            // the engine room.
            Assert.Equal("Room / Type / Perm % :: FO wing,Tank,98.0 / Engine room,Comp.,95.0", Matrix(tab));

            // The prompt offers the next default name.
            string offered = null;
            // The first case keeps the offered "DCase 1"; the next two are named Wing and Spare,
            // which gives the columns case_1 to case_3 in that order.
            BoxProject.Click(tab, "btnAddCase", f => { offered = f.Controls.OfType<TextBox>().Single().Text; f.AcceptButton.PerformClick(); });
            Assert.Equal("DCase 1", offered);
            BoxProject.Click(tab, "btnAddCase", Name("Wing"));
            BoxProject.Click(tab, "btnAddCase", Name("Spare"));
            // The engine room is ticked into DCase 1 and the wing tank into Wing; Spare floods
            // nothing.
            grid.Rows[1].Cells["case_1"].Value = true;
            grid.Rows[0].Cells["case_2"].Value = true;
            Assert.Equal("Room / Type / Perm % / DCase 1 / Wing / Spare :: FO wing,Tank,98.0,False,True,False / Engine room,Comp.,95.0,True,False,False", Matrix(tab));
            // The group title counts the three cases.
            Assert.EndsWith("3 case(s) *", PanelTests.Field<GroupBox>(tab, "groupMatrix").Text);

            // Rename and delete act on the case of the current cell; without one they say so.
            grid.CurrentCell = null;
            // With no current cell the button shows only this message, and no name prompt opens.
            Assert.Equal(new[] { "BrareLin: Click a cell in the damage case column you want to rename." }, BoxProject.Click(tab, "btnRenameCase"));
            grid.CurrentCell = grid.Rows[0].Cells["case_1"];
            BoxProject.Click(tab, "btnRenameCase", Name("Engine"));
            grid.CurrentCell = grid.Rows[0].Cells["case_3"];
            // Answering No keeps the case. The current cell is set again before the Yes click,
            // which then deletes Spare.
            Assert.Equal(new[] { "BrareLin: Delete damage case 'Spare'?" }, BoxProject.Click(tab, "btnDeleteCase", null, "No"));
            grid.CurrentCell = grid.Rows[0].Cells["case_3"];
            BoxProject.Click(tab, "btnDeleteCase", null, "Yes");

            // The save reports two cases. The stored names and flooded rooms are those of the
            // renamed DCase 1, now Engine, and of Wing.
            Assert.Equal(new[] { "BrareLin: 2 damage case(s) saved." }, BoxProject.Click(tab, "btnSaveMatrix"));
            Assert.Equal(new[] { "Engine:" + engineRoom, "Wing:" + wingTank },
                repoDamageCase.GetByYachtId(project.YachtId).Select(c => c.Name + ":" + string.Join(",", c.FloodedRoomIds)));
            Assert.Equal(new[] { "Intact (reference)", "Engine", "Wing" }, PanelTests.Field<ComboBox>(tab, "cboDamageCase").Items.Cast<object>().Select(o => o.ToString()));
        }

        [Fact]
        public void CalculateOneCondition()
        {
            var tab = Open("DS one", Tuple.Create("Engine", new int[0]));
            // A case with no flooded room is refused before any run, and this message is the only
            // window it opens.
            Assert.Equal(new[] { "BrareLin: Damage case 'Engine' has no rooms ticked, so it is identical to the intact condition. Tick the rooms that flood in the matrix above." },
                Calculate(tab, 1));

            List<DamageCase> cases = repoDamageCase.GetByYachtId(project.YachtId);
            cases[0].FloodedRoomIds.Add(engineRoom);
            repoDamageCase.SaveAll(project.YachtId, cases);
            // A length left in the box by an earlier project is kept on reload; start empty.
            PanelTests.Field<TextBox>(tab, "tbLpp").Text = "";
            tab.RefreshProjectContext();
            Assert.Equal("20.000", PanelTests.Field<TextBox>(tab, "tbLpp").Text);

            // The runner works in millimetres: a model in metres is refused before it runs.
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Meters;
            // Only the unit message opens and no GZ window, so nothing was calculated.
            Assert.Equal(new[] { "BrareLin: Please change the model unit system to millimetres for calculations." }, Calculate(tab, 1));
            RhinoDoc.ActiveDoc.ModelUnitSystem = UnitSystem.Millimeters;

            // The run opens its GZ window; the row shows the lost-buoyancy draft and GMt
            // (KB + BM − KG with the engine room's waterplane lost).
            Assert.Equal(new[] { "FormGZResults: Loadcase - Departure / Damage Case - Engine" }, Calculate(tab, 1));
            // Lost-buoyancy BM: the waterplane inertia left by the flooded room, B³ × (L − 0.95 ×
            // 4000) / 12, over the unchanged volume L × B × T.
            double bm = BoxProject.B * BoxProject.B * (BoxProject.L - 0.95 * 4000.0) / (12.0 * BoxProject.L * BoxProject.T);
            // For a box KB is half the damaged draft, so GMt = EngineDraft / 2 + BM − KG,
            // converted from mm to m.
            double gm = (EngineDraft / 2 + bm - BoxProject.Kg) / 1000.0;
            // The engine room is symmetric about the centreline, so the heel is 0.0; the draft is
            // EngineDraft in metres.
            Assert.Equal(new[] { "Departure / Engine,0.0," + (EngineDraft / 1000).ToString("0.000") + ",0.000," + gm.ToString("0.000") + ",Pass" }, Results(tab));
            // A completed run stamps LastRunAt on the stored case.
            Assert.NotNull(repoDamageCase.GetByYachtId(project.YachtId)[0].LastRunAt);

            // A second run of the same condition replaces its row.
            Calculate(tab, 1);
            // Still one row, so the second result replaced the first rather than being appended.
            Assert.Single(Results(tab));
        }

        [Fact]
        public void CalculateAllConditions()
        {
            var tab = OpenWithCases("DS all");
            // 2 load cases × (2 damage cases + intact) = 6 conditions; answering No runs nothing
            // and leaves the list empty.
            Assert.Equal(new[] { "BrareLin: This will solve 6 condition(s) (2 load case(s) × 2 damage case(s) + intact).\n\nPress Esc during the run to cancel. Continue?" },
                BoxProject.Click(tab, "btnCalculateAll", null, "No"));
            Assert.Empty(Results(tab));

            // seen[0] is the confirmation and seen[1] the summary shown after the run.
            List<string> seen = BoxProject.Click(tab, "btnCalculateAll", null, "Yes");
            // The new project's light ship weighs nothing, so its three conditions cannot be solved.
            Assert.Equal("BrareLin: 6 condition(s) solved.\n0 fail at least one criterion.\n3 could not be solved — see the command line.", seen[1]);
            string[] rows = Results(tab);
            // Rows are grouped by load case, LightShip first; its three conditions cannot be
            // solved, so they show dashes and Error.
            Assert.Equal(new[] { "LightShip / Intact,-,-,-,-,Error", "LightShip / Engine,-,-,-,-,Error", "LightShip / Wing,-,-,-,-,Error" }, rows.Take(3));
            // Intact at Departure the box floats at 2.000 m draft with 1.500 m GMt and no heel.
            Assert.Equal("Departure / Intact,0.0,2.000,0.000,1.500,Pass", rows[3]);
            Assert.StartsWith("Departure / Engine,0.0," + (EngineDraft / 1000).ToString("0.000"), rows[4]);
            // The wing tank on the +Y side heels the ship to port (negative heel).
            Assert.StartsWith("Departure / Wing,-2.0,", rows[5]);
        }

        [Fact]
        public void ShowTheFloodedRooms()
        {
            var tab = OpenWithCases("DS rooms");
            var choice = PanelTests.Field<ComboBox>(tab, "cboDamageCase");
            choice.SelectedIndex = 0;
            // The intact condition floods nothing, so the click only shows this message.
            Assert.Equal(new[] { "BrareLin: The intact condition floods nothing — there is nothing to show." }, BoxProject.Click(tab, "btnShowRooms"));

            // The overlay conduit is kept in the handler's private static field _all and is read
            // through reflection after each click.
            var overlay = typeof(csCompartmentConduitHandler).GetField("_all", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
            // Each pair holds a case index and its overlay volume in m³: Engine 72 (4 × 6 × 3) and
            // Wing 9 (2 × 3 × 1.5).
            foreach (var shown in new[] { Tuple.Create(1, 72.0), Tuple.Create(2, 9.0) })
            {
                choice.SelectedIndex = shown.Item1;
                // A case that has rooms opens no window; it enables the conduit with a single
                // preview Brep of the flooded room.
                Assert.Empty(BoxProject.Click(tab, "btnShowRooms"));
                var conduit = (csAllTankConduit)overlay.GetValue(null);
                Assert.True(conduit.Enabled);
                Assert.Equal(shown.Item2, VolumeMassProperties.Compute(Assert.Single(conduit.PreviewBreps)).Volume / 1e9, 6);
            }
        }

        [Fact]
        public void DetailsOpenTheGZWindow()
        {
            var tab = OpenWithCases("DS details");
            Calculate(tab, 2);
            // With no row selected Details only shows this message.
            Assert.Equal(new[] { "BrareLin: Select a result row first." }, BoxProject.Click(tab, "btnDetails"));

            PanelTests.Field<ListView>(tab, "lvResults").Items[0].Selected = true;
            string[] criteria = null;
            List<OxyPlot.DataPoint> points = null;
            // The callback reads the criteria rows and the first GZ line series from the results
            // form, then closes the form so that the click returns.
            List<string> seen = BoxProject.Click(tab, "btnDetails", f =>
            {
                criteria = BoxProject.Rows(PanelTests.Field<ListView>(f, "_listCriteria"));
                points = PanelTests.Field<PlotView>(f, "_plotView").Model.Series.OfType<LineSeries>().First().Points;
                f.Close();
            });

            Assert.Equal(new[] { "FormGZResults: Loadcase - Departure / Damage Case - Wing" }, seen);
            // 13 points on the curve; the interpolation below takes the first two to be 5° apart.
            Assert.Equal(13, points.Count);
            Assert.Equal("11.3 Damage Stability,11.3.1.4 Equilibrium angle,<= 7 deg,2.038 deg,Pass", criteria[1]);
            // The wing tank lists the ship to −heel, and the curve is swept to that side: GZ is
            // negative upright and about zero at the equilibrium heel.
            Assert.Equal(-1.0, Assert.Single(PanelTests.Field<List<DamageRunResult>>(tab, "_results")).SweptDirectionSign);
            // SweptDirectionSign is −1, and the first point, taken upright, has negative GZ.
            Assert.True(points[0].Y < 0);
            // Interpolating linearly between the first two points at 2.038° of the 5° step must
            // cross zero to two decimals, which matches the equilibrium angle in the criteria.
            Assert.Equal(0.0, points[0].Y + (points[1].Y - points[0].Y) * 2.038 / 5.0, 2);
            // The names are compared without their numbered prefix: the text after the first space
            // of each row's second column.
            Assert.Equal(new[] { "Equilibrium waterline", "Equilibrium angle", "Range of positive stability", "Value of max. GZ", "GZ area under curve" },
                criteria.Select(r => r.Split(',')[1].Substring(r.Split(',')[1].IndexOf(' ') + 1)));
        }

        [Fact]
        public void TheBookletPdf()
        {
            var tab = OpenWithCases("DS booklet");
            // The booklet needs at least one result, and none exists yet.
            Assert.Equal(new[] { "BrareLin: Calculate at least one condition first." }, BoxProject.Click(tab, "btnBooklet"));
            Calculate(tab, 1);
            Calculate(tab, 2);

            string pdf = Path.Combine(Path.GetTempPath(), "flood-booklet-" + Guid.NewGuid().ToString("N") + ".pdf");
            // Any window other than the save dialog, such as the written-file notice, is closed.
            List<string> seen = BoxProject.Click(tab, "btnBooklet", f =>
            {
                if (f.Text != "Save As")
                {
                    f.Close();
                    return;
                }
                // The save dialog: the file name typed, then Save.
                f.Controls.OfType<ComboBox>().Single(c => c.Text.EndsWith(".pdf")).Text = pdf;
                // BeginInvoke queues the Save click to run after this callback returns, so the
                // file name typed above is already in the box when the dialog handles the click.
                f.BeginInvoke((Action)(() => f.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick()));
            });
            // Exactly the save dialog and the written-file notice, in that order.
            Assert.Equal(new[] { "DialogForm: Save As", "FileWrittenBox: BrareLin" }, seen);

            string text = PdfText(pdf);
            // The temporary file is deleted as soon as its text has been read.
            File.Delete(pdf);
            Assert.Contains("Damage Stability Booklet", text);
            Assert.Contains("1. Loadcase - Departure / Damage Case - Engine", text);
            Assert.Contains("2. Loadcase - Departure / Damage Case - Wing", text);
            Assert.Contains("Heel direction Port", text);
            // The room row in metres: 95 twice, x 8 to 12, y −3 to 3, z 3 and 0, and a volume of
            // 72.00 m³.
            Assert.Contains("Engine room Compartment 95 95 8 12 -3 3 3 0 72.00", text);
            Assert.Contains("Draft amidships " + (EngineDraft / 1000).ToString("0.000") + " m", text);
            // 8.820 m³ equals the wing tank's 9 m³ at 98 % permeability.
            Assert.Contains("Buoyancy lost to flooding 8.820 m^3", text);
        }

        [Fact]
        public void CaseVerdict_FollowsTheCriteriaThresholds()
        {
            OpenWithCases("DS verdict");
            // A hatch on deck: with the engine room flooded it stands D − T' clear.
            repoDownfloodingPoint.Insert(new DownfloodingPoint { YachtID = project.YachtId, Name = "Hatch", LCG = 15, TCG = 0, VCG = 3 });
            // The runner is called directly rather than through the tab, so a threshold can be set
            // before each run.
            LoadCase departure = repoYacht.getLoadCasesByYachtId(project.YachtId).Single(c => c.Name == "Departure");
            List<DamageCase> cases = repoDamageCase.GetByYachtId(project.YachtId);
            // Freeboard is the depth D less the damaged draft EngineDraft, in metres; the hatch is
            // the governing point.
            double freeboard = (BoxProject.D - EngineDraft) / 1000.0;
            try
            {
                // Limits 5 mm on either side of the freeboard: the lower one passes, the higher
                // one fails, and the case verdict follows the freeboard criterion.
                foreach (double limit in new[] { freeboard - 0.005, freeboard + 0.005 })
                {
                    NhsCriteriaSettings.DamageMinFreeboard_m = limit;
                    // A new runner is built after each setting change and disposed after its
                    // single run.
                    using (var runner = new DamageStabilityRunner(project.YachtId, BoxProject.Rho, 20.0) { ShowPreview = false })
                    {
                        DamageRunResult r = runner.Run(departure, cases[0]);
                        CriterionResult fb = r.Criteria[0];
                        Assert.Equal(freeboard, fb.Actual.Value, 3);
                        Assert.Equal("governing point: Hatch", fb.Note);
                        Assert.Equal(limit < freeboard, fb.Pass);
                        Assert.Equal(limit < freeboard, r.OverallPass);
                    }
                }

                // The wing case lolls 2.04° to port: within 2.1°, beyond 2°.
                NhsCriteriaSettings.DamageMinFreeboard_m = 0.075;
                foreach (double limit in new[] { 2.1, 2.0 })
                {
                    NhsCriteriaSettings.DamageEquilibriumHeelMax_deg = limit;
                    using (var runner = new DamageStabilityRunner(project.YachtId, BoxProject.Rho, 20.0) { ShowPreview = false })
                    {
                        DamageRunResult r = runner.Run(departure, cases[1]);
                        // The equilibrium heel is 2.038°, so 2.1 passes and 2.0 fails; 2.05 lies
                        // between the two limits.
                        Assert.Equal(limit > 2.05, r.Criteria.Single(c => c.Name == "11.3.1.4 Equilibrium angle").Pass);
                        Assert.Equal(limit > 2.05, r.OverallPass);
                    }
                }
            }
            finally
            {
                // The criteria settings are static, so they are reset even after a failed
                // assertion, which leaves the other facts on the defaults.
                NhsCriteriaSettings.ResetToDefaults();
            }
        }

        [Fact]
        public void CaseIsMarkedOutOfDate_WhenARoomsLimitsMove()
        {
            var tab = OpenWithCases("DS out of date");
            Calculate(tab, 1);
            Calculate(tab, 2);
            // Before any edit, neither case column carries the ⚠ mark.
            Assert.Equal("Room / Type / Perm % / Engine / Wing", Matrix(tab).Split(new[] { " :: " }, StringSplitOptions.None)[0]);

            // The engine room's forward bulkhead moves on the Tanks tab; the damage tab, shown
            // again, marks the case that floods it.
            Compartment room = repoYacht.GetCompartmentByTankId(engineRoom);
            // The engine room's forward limit moves from 12000 to 12500 mm; only the Engine case
            // floods it.
            room.Fore = 12500;
            repoYacht.UpdateCompartment(room);
            // Showing another tab and then the damage tab again makes the damage tab refresh, as a
            // user coming back from the Tanks tab would.
            project.Show<ucAutoFloat>();
            project.Show<ucDamageStability>();

            Assert.Equal("Room / Type / Perm % / ⚠ Engine / Wing", Matrix(tab).Split(new[] { " :: " }, StringSplitOptions.None)[0]);
            Assert.EndsWith("— ⚠ 1 out of date", PanelTests.Field<GroupBox>(tab, "groupMatrix").Text);
            string tip = PanelTests.Field<DataGridView>(tab, "gridMatrix").Columns["case_1"].HeaderCell.ToolTipText;
            Assert.Contains("The result is OUT OF DATE", tip);
            Assert.Contains("• Engine room: limits changed (fore 12000 -> 12500 mm)\nRecalculate this case.", tip);
            // The Wing case floods only the wing tank, which did not move, so its tooltip has no
            // out-of-date line.
            Assert.Null(PanelTests.Field<DataGridView>(tab, "gridMatrix").Columns["case_2"].HeaderCell.ToolTipText.Split('\n').FirstOrDefault(l => l.Contains("OUT OF DATE")));
        }

        /// <summary>The text of a PDF, read back with pdftotext, its white space runs made single spaces.</summary>
        private static string PdfText(string path)
        {
            // pdftotext must be on the PATH; "-" sends its text to standard output, which is
            // redirected and read here.
            var psi = new ProcessStartInfo("pdftotext", "-layout \"" + path + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi))
            {
                // The output is read to the end before WaitForExit, so a full pipe cannot stall
                // the child process.
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Runs of spaces and tabs become one space, so the Contains checks do not depend
                // on the layout's column padding.
                return System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]+", " ");
            }
        }
    }
}
