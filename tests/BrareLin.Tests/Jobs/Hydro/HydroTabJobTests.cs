/*
 * Works the Hydrostatics tab through its buttons, combo boxes and text boxes on a database
 * project, checking the results against the box's hand-worked figures. Each test opens its own
 * project through Open, with or without the hull loaded, and clicks buttons through Click. It then
 * reads the messages and forms seen, the result list through Value and Lines, the Rhino document
 * and the database. Modal forms are answered by handlers the tests pass in, and several of these
 * post their steps with BeginInvoke so they run once the form is showing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using OxyPlot.Series;
using OxyPlot.WindowsForms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;
using Xunit;
using static BrareLin.Tests.Jobs.Hydro.HydroUi;

namespace BrareLin.Tests.Jobs.Hydro
{
    /// <summary>
    /// The Hydrostatics tab, run through its controls on a database project with the
    /// 12 × 4 × 3 m box hull.
    /// </summary>
    [Collection("Plug-in")]
    public class HydroTabJobTests
    {
        private readonly PluginFixture fixture;

        public HydroTabJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void ProjectAndLoadCaseFillTheInputs_ASwitchRemovesTheLoadedHull()
        {
            var hydro = Open(fixture, "Switch B", false, out int b);
            // A second project to switch to and from, given a unique name because the database is
            // shared across runs.
            int a = ProjectDbTests.NewProject(fixture.Db, "Switch A " + Guid.NewGuid().ToString("N").Substring(0, 6));
            // A 'Full' load case of 49.2 t, LCG 5.8 m and KG 1.1 m is written straight to the
            // table, so it appears after the LightShip case the project starts with.
            fixture.Db.Exec("INSERT INTO dbo.\"LoadCase\" (\"Name\", \"YachtID\", \"CreateDate\", \"TotalMassTonne\", \"Longitudinal_Arm\", "
                + "\"Transversal_Arm\", \"Vertical_Arm\", \"Source\") VALUES ('Full', " + a + ", now(), 49.2, 5.8, 0, 1.1, 'HydroStab')");
            // The hull is stored as the project's serialized object data: a dictionary of geometry
            // to attributes, here one box brep in millimetres.
            repoYacht.saveObjectData(a, csSerializeHandler.SerializeToBytes(new Dictionary<GeometryBase, ObjectAttributes>
            {
                [new BoundingBox(Point3d.Origin, new Point3d(L * 1000, B * 1000, D * 1000)).ToBrep()] = new ObjectAttributes()
            }));
            PanelTests.SelectProject(hydro, a);

            var cases = Field<ComboBox>(hydro, "cboxConditionType");
            Assert.Equal(new[] { "LightShip", "Full" }, cases.Items.Cast<LoadCase>().Select(c => c.Name));
            cases.SelectedIndex = 1;
            // Choosing the case fills displacement, LCG and KG, each formatted to two decimals.
            Assert.Equal(new[] { "49.20", "5.80", "1.10" },
                new[] { "tbDisplacement", "tbLCG", "tbKG" }.Select(n => Field<TextBox>(hydro, n).Text));
            // Selecting a project also records it as the last one used.
            Assert.Equal(a, csAppConfig.GetLastYachtId());

            Click(hydro, "btnLoadHull");
            var doc = RhinoDoc.ActiveDoc;
            // Load Hull puts one copy of the stored hull into the document, tagged with the
            // NHS_LoadedHull user string.
            Assert.Single(doc.Objects, o => o.Attributes.GetUserString("NHS_LoadedHull") != null);

            // Another project: the loaded copy leaves the document and no hull stays selected.
            var projects = Field<ComboBox>(hydro, "cboxProject");
            // The project is selected by id rather than by position, since the shared database may
            // list other projects too.
            projects.SelectedIndex = projects.Items.Cast<csYacht>().ToList().FindIndex(y => y.Id == b);
            Assert.Equal(b, csAppConfig.yachtId);
            Assert.DoesNotContain(doc.Objects, o => o.Attributes.GetUserString("NHS_LoadedHull") != null);
            Assert.Equal(Guid.Empty, csAppConfig.HullId);
            Assert.Equal(new[] { "LightShip" }, cases.Items.Cast<LoadCase>().Select(c => c.Name));
            // With the hull id cleared and only LightShip left, the upright calculation is refused
            // until a hull is chosen again; the message has an empty caption.
            Assert.Equal(new[] { ": Please select a hull first." }, Click(hydro, "btnCalculateUpright"));
        }

        [Fact]
        public void NewProjectIsCreatedAndSelected_AnEmptyNameIsRefused()
        {
            var hydro = Open(fixture, "New", false, out _);
            string name = "Created " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The clicks are posted so they run inside the dialog's loop. The first Create has an
            // empty name and is refused; the second, after the name is typed, succeeds.
            var seen = Click(hydro, "btnNewProject", f => f.BeginInvoke(new Action(() =>
            {
                Button create = All(f).OfType<Button>().Single(x => x.Text == "Create");
                create.PerformClick();
                Field<TextBox>(f, "_tbName").Text = name;
                create.PerformClick();
            })));

            // The form comes first, then the refusal; the successful create adds no further
            // message.
            Assert.Equal(new[] { "FormNewProject: New Project", "New Project: Please enter a project name." }, seen);
            var created = repoYacht.GetRecordsToCsYacht().Single(y => y.Name == name);
            Assert.Equal(created.Id, csAppConfig.yachtId);
            Assert.Equal(name, ((csYacht)Field<ComboBox>(hydro, "cboxProject").SelectedItem).Name);
            Assert.Equal(new[] { "LightShip" }, Field<ComboBox>(hydro, "cboxConditionType").Items.Cast<LoadCase>().Select(c => c.Name));
        }

        [Fact]
        public void SelectHullUploadsIt_ReplacingAsksFirst_NothingPickedKeepsIt()
        {
            var hydro = Open(fixture, "Hull upload", false, out int yachtId);
            Guid first = AddBox();
            // The first pick raises no question: it uploads the box and relabels the button
            // "Update Hull".
            Assert.Empty(SelectHull(hydro, first));
            Assert.Equal(new[] { first }, csAppConfig.HullIds);
            // 12 × 4 × 3 = 144 m³, read back from the database.
            Assert.Equal(L * B * D, StoredVolume(yachtId), 6);
            Assert.Equal("Update Hull", Field<Button>(hydro, "btnSelectHull").Text);

            // A second, longer box: declined, then confirmed.
            var doc = RhinoDoc.ActiveDoc;
            Guid second = doc.Objects.AddBrep(new BoundingBox(Point3d.Origin, new Point3d(14000, 4000, 3000)).ToBrep(), new ObjectAttributes());
            // Replacing the hull asks first, and No leaves the first hull in use.
            var seen = SelectHull(hydro, second, "No");
            Assert.StartsWith("Update hull?: This will replace the hull used for ALL calculations.", Assert.Single(seen));
            Assert.Equal(new[] { first }, csAppConfig.HullIds);
            SelectHull(hydro, second, "Yes");
            Assert.Equal(new[] { second }, csAppConfig.HullIds);
            // The 14 m box: 14 × 4 × 3 = 168 m³.
            Assert.Equal(14 * B * D, StoredVolume(yachtId), 6);

            // Enter with nothing picked changes nothing.
            doc.Objects.UnselectAll();
            // Enter is queued for the pick prompt, so the prompt ends with no object chosen.
            RhinoApp.SendKeystrokes("_Enter", false);
            Assert.Empty(Click(hydro, "btnSelectHull"));
            Assert.Equal(new[] { second }, csAppConfig.HullIds);
        }

        private static double StoredVolume(int yachtId)
        {
            var stored = (Dictionary<GeometryBase, ObjectAttributes>)csSerializeHandler.DeserializeFromBytes(repoYacht.getObjectData(yachtId));
            // The geometry is in millimetres, so the summed mm³ divided by 1e9 gives m³.
            return stored.Keys.Cast<Brep>().Sum(brep => VolumeMassProperties.Compute(brep).Volume) / 1e9;
        }

        /// <summary>
        /// The box floats upright at the draft its displacement gives, with displaced
        /// volume L·B·T, buoyancy centre at T/2 and mid-length, waterplane area L·B and
        /// transverse BM B²/12T.
        /// </summary>
        [Fact]
        public void UprightBoxHydrostatics()
        {
            var hydro = Open(fixture, "Upright", true, out _);
            // The same box at two drafts. At 0.5 m, BMt = 16 / 6 = 2.667 m and GMt = 0.25 + 2.667
            // − 1 = 1.917 m with KG 1 m.
            foreach (double t in new[] { T, 0.5 })
            {
                // The LCG is at mid-length, so the box floats level and both drafts equal t.
                Inputs(hydro, Displacement(t), L / 2, 1.0);
                Assert.Empty(Click(hydro, "btnCalculateUpright"));
                Assert.Equal(L * B * t, Value(hydro, "Volume (displaced)"), 2);
                Assert.Equal(t, Value(hydro, "Draft at FP"), 3);
                Assert.Equal(t, Value(hydro, "Draft at AP"), 3);
                Assert.Equal(t / 2, Value(hydro, "KB"), 3);
                Assert.Equal(L / 2, Value(hydro, "LCB from zero pt. (+ve fwd)"), 3);
                Assert.Equal(L * B, Value(hydro, "Waterpl. Area"), 2);
                Assert.Equal(B * B / (12 * t), Value(hydro, "BMt"), 3);
                Assert.Equal(t / 2 + B * B / (12 * t) - 1.0, Value(hydro, "GMt"), 3);
                Assert.Equal("0.000", Field<Label>(hydro, "lblResultTrim").Text);
            }

            // A non-numeric density refuses the calculation.
            Field<TextBox>(hydro, "tbDensity").Text = "sea water";
            Assert.Equal(new[] { ": Please enter valid numeric values." }, Click(hydro, "btnCalculateUpright"));
        }

        /// <summary>
        /// Free trim with the LCG 0.2 m aft of mid-length: the box trims by the stern about its
        /// centre of flotation until its LCB (in hull axes) is at the LCG; a box's LCB moves
        /// BML·tan θ, so tan θ = 0.2 / BML with BML = L²/12T.
        /// </summary>
        [Fact]
        public void TrimmedFloatTrimsByTheLcgOffset()
        {
            var hydro = Open(fixture, "Trimmed", true, out _);
            Inputs(hydro, Displacement(T), L / 2 - 0.2, 1.0);
            Assert.Empty(Click(hydro, "btnTrimmedFloat"));

            // At T = 1 m, BML = 144 / 12 = 12 m, so tan θ = 0.2 / 12 and θ ≈ 0.955°.
            double bml = L * L / (12 * T);
            double trimDeg = Math.Atan(0.2 / bml) * 180 / Math.PI;
            Assert.InRange(Value(hydro, "Trim angle (+ve by stern)"), trimDeg - 0.02, trimDeg + 0.02);
            Assert.Equal(L / 2 - 0.2, Value(hydro, "LCB from zero pt. (+ve fwd)"), 2);
            // The box turns about its LCF at mid-length, so the draft there stays T.
            Assert.Equal(T, Value(hydro, "Draft at LCF"), 2);
            // The trim over the 12 m length is 12 × 0.2 / 12 = 0.2 m by the stern.
            Assert.Equal(0.2, Value(hydro, "Trim (+ve by stern)"), 2);
            Assert.True(Value(hydro, "Draft at AP") > Value(hydro, "Draft at FP"));
            Assert.Equal(L * B * T, Value(hydro, "Volume (displaced)"), 2);

            Field<TextBox>(hydro, "tbDensity").Text = "0";
            Assert.Equal(new[] { ": Density must be greater than zero." }, Click(hydro, "btnTrimmedFloat"));
        }

        [Fact]
        public void DraftModeGivesTheHydrostaticsAtTheWaterline()
        {
            var hydro = Open(fixture, "Draft mode", true, out _);
            Field<RadioButton>(hydro, "rBtnDraft").Checked = true;
            // The draft is entered in millimetres: 1500 is 1.5 m.
            Field<TextBox>(hydro, "tBoxDraft").Text = "1500";
            Field<TextBox>(hydro, "tBoxTrim").Text = "0";
            Assert.Empty(Click(hydro, "btnCalculate"));
            Assert.Equal(Displacement(1.5), Value(hydro, "Displacement"), 2);
            Assert.Equal(L * B * 1.5, Value(hydro, "Volume (displaced)"), 2);
            Assert.Equal(0.75, Value(hydro, "VCB (KB)"), 2);
            // BM = B² / 12T = 16 / 18 = 0.889 m at 1.5 m draft, rounded to two decimals as the
            // list shows it.
            Assert.Equal(Math.Round(B * B / 18, 2), Value(hydro, "BM"), 2);
            Assert.Equal(L * B, Value(hydro, "Waterplane Area"), 2);

            // Trimmed 1° by the stern about mid-length.
            Field<TextBox>(hydro, "tBoxTrim").Text = "1";
            Assert.Empty(Click(hydro, "btnCalculate"));
            // It is 6 m from mid-length to each end: 6 × tan 1° ≈ 0.105 m, giving AP 1.605 m and
            // FP 1.395 m.
            Assert.Equal(1.5 + 6 * Math.Tan(Math.PI / 180), Value(hydro, "Draft AP"), 2);
            Assert.Equal(1.5 - 6 * Math.Tan(Math.PI / 180), Value(hydro, "Draft FP"), 2);

            Field<TextBox>(hydro, "tBoxTrim").Text = "x";
            Assert.Equal(new[] { ": Please enter valid numeric values." }, Click(hydro, "btnCalculate"));
        }

        [Fact]
        public void GZCurveStreamsIntoTheListAndOpensTheResults()
        {
            var hydro = Open(fixture, "GZ curve", false, out _);
            Inputs(hydro, Displacement(T), L / 2, 1.0);
            // Without a chosen hull the GZ run is refused before any dialog opens.
            Assert.Equal(new[] { ": Please select a hull first." }, Click(hydro, "BtnShowGZ"));

            Assert.Empty(SelectHull(hydro, AddBox()));
            var rows = new List<string>();
            var seen = Click(hydro, "BtnShowGZ", f =>
            {
                // The heel dialog is accepted with its defaults. The results window that follows
                // gives the name and status columns of its rows and is then closed.
                if (f is FormHeelAngles)
                {
                    All(f).OfType<Button>().Single(x => x.Text == "OK").PerformClick();
                    return;
                }
                rows.AddRange(All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[4].Text));
                f.Close();
            });

            Assert.Equal(new[] { "FormHeelAngles: GZ Heel Angles", "FormGZResults: GZ Curve & Stability Criteria — Valvivel Stability" }, seen);
            var lines = Lines(hydro);
            Assert.Equal("GZ Curve (starboard)", lines[0]);
            Assert.Contains("Heel 5 deg: 0.0731 m", lines);
            Assert.Contains(lines, l => l.StartsWith("Angle of max GZ: ", StringComparison.Ordinal));
            // GMt = 0.5 + 16/12 − 1 = 0.833 m.
            Assert.Contains("GMt: 0.833 m", lines);
            // Tcp = waterplane area × density / 100. The 48 m² waterplane of the 48 m³ box,
            // floating at 49.2 t, gives 48 × 49.2 / 48 / 100 = 0.492.
            Assert.Contains("Immersion Tcp: 0.492 ton/cm", lines);
            Assert.Contains(lines, l => l.StartsWith("NHS_GZCurve stamped", StringComparison.Ordinal));
            Assert.Contains("Area 0° to 30° Pass", rows);
            Assert.Contains("Initial GMt Pass", rows);
            // The run stamps the curve into the document's string table under NHS_GZCurve.
            Assert.False(string.IsNullOrEmpty(RhinoDoc.ActiveDoc.Strings.GetValue("NHS_GZCurve")));
        }

        [Fact]
        public void LimitingKGIsReportedWithItsGoverningCriterion()
        {
            var hydro = Open(fixture, "Limit KG", true, out _);
            string message = Assert.Single(Click(hydro, "btnLimitKG"));
            Assert.StartsWith("Limiting KG: Limiting KG = ", message);
            Assert.Contains("Entered KG = 1 m (passes)", message);
            Assert.Contains("Governing criteria:", message);

            Field<TextBox>(hydro, "tbKG").Text = "";
            // An empty KG is refused.
            Assert.Equal(new[] { ": Please enter valid input values." }, Click(hydro, "btnLimitKG"));
        }

        [Fact]
        public void CurveOfAreasOfTheFloatingBox()
        {
            var hydro = Open(fixture, "Areas", true, out _);
            List<OxyPlot.DataPoint> points = null;
            var seen = Click(hydro, "btnCrossArea", f =>
            {
                points = All(f).OfType<PlotView>().Single().Model.Series.OfType<LineSeries>().Single().Points.ToList();
                f.Close();
            });

            Assert.Equal(new[] { "Form: Curve of Areas" }, seen);
            // Ten stations; from the second on, each sits at i·L/10 and has the box's constant
            // section B·T = 4 m².
            Assert.Equal(10, points.Count);
            for (int i = 1; i < 10; i++)
            {
                Assert.Equal(i * L / 10, points[i].X, 6);
                Assert.Equal(B * T, points[i].Y, 2);
            }
        }

        [Fact]
        public void TableIsCopiedAndExportedAsCsv()
        {
            var hydro = Open(fixture, "Table", true, out _);
            // Before any calculation the list is empty, so copy and export only inform.
            Assert.Equal(new[] { "Information: There is no hydrostatics data to copy." }, Click(hydro, "btnCopyTable"));
            Assert.Equal(new[] { "Information: There is no hydrostatics data to export." }, Click(hydro, "btnExportCsv"));

            Click(hydro, "btnCalculateUpright");
            Assert.Equal(new[] { "Success: Hydrostatics table copied to clipboard." }, Click(hydro, "btnCopyTable"));
            // KB at 1 m draft is 0.5 m; copied rows are tab-separated.
            Assert.Contains("KB\t0.500 m" + Environment.NewLine, Clipboard.GetText());

            string csv = Path.Combine(TempFolder(), "hydrostatics.csv");
            var seen = Click(hydro, "btnExportCsv", f =>
            {
                if (f.GetType().Name == "DialogForm") SaveAs(f, csv);
                else f.Close();
            });
            Assert.Equal(new[] { "DialogForm: Export Hydrostatics CSV", "FileWrittenBox: BrareLin" }, seen);
            // The CSV starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            var lines = File.ReadAllLines(csv, Encoding.UTF8);
            // The "sep=," line tells Excel the separator, and each value is quoted together with
            // its unit.
            Assert.Equal(new[] { "sep=,", "\"Parameter\",\"Value\"", "\"Displacement\",\"49.200 t\"" }, lines.Take(3));
            Assert.Contains("\"BMt\",\"1.333 m\"", lines);
            // The file has two more lines than the list: the sep line and the header.
            Assert.Equal(Lines(hydro).Count + 2, lines.Length);
        }
    }
}
