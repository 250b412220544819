/*
 * Runs the Weight Points tab's item, define, match, clear, select, report, push, CSV export and
 * geometry point jobs through EtoJob, each started by clicking its panel button. Prompts are
 * answered by text typed ahead into the click, dialogs by a ModalHook set before it, and message
 * boxes by EtoJob.Answer or Modals.Answer. Results are read back from object user strings, the
 * WeightInfo repository, the command line and the report window. The report stays open after its
 * click, so its grid and buttons are driven afterwards, and each test needing a project makes a
 * new one in the shared database.
 */
using System;
using System.IO;
using System.Linq;
using BrareLin.Logic.Handlers;
using BrareLin.Logic.Weight;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using Eto.Forms;
using Eto.Headless;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra.DataAccessLayer;
using Xunit;

namespace BrareLin.Tests.Jobs.Eto
{
    /// <summary>
    /// The weight item and geometry weight jobs of the Weight Points tab, each
    /// started from its panel button, with its prompts typed ahead and its Eto dialogs played
    /// through the headless platform's hooks.
    /// </summary>
    [Collection("Plug-in")]
    public class WeightJobTests
    {
        /// <summary>
        /// Shared collection fixture; Db gives the test database with its Hull category and Plating
        /// subcategory ids.
        /// </summary>
        private readonly PluginFixture fixture;

        public WeightJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void CreateWeightItemStoresTheRecordAndDrawsItsDot()
        {
            using (var job = new EtoJob())
            {
                int yachtId = ProjectDbTests.NewProject(fixture.Db, "Create item");
                job.SelectProject(yachtId);
                HeadlessPlatform.ModalHook = d =>
                {
                    var boxes = EtoJob.Boxes(d);
                    var drops = d.Children.OfType<DropDown>().ToList();
                    // The weight is filled but the name left empty, so the first Create shows the
                    // name message and the dialog stays open.
                    boxes[1].Text = "120";
                    EtoJob.Button(d, "Create").PerformClick();
                    boxes[0].Text = "Anchor";
                    // Drop-downs are set by item text. Boxes 2 to 5 take margin, LCG, TCG and VCG,
                    // as the stored row below shows.
                    drops[0].SelectedIndex = drops[0].Items.Select(i => i.Text).ToList().IndexOf("Hull");
                    drops[1].SelectedIndex = drops[1].Items.Select(i => i.Text).ToList().IndexOf("Plating");
                    boxes[2].Text = "10";
                    boxes[3].Text = "5";
                    boxes[4].Text = "0.5";
                    boxes[5].Text = "1.2";
                    EtoJob.Button(d, "Create").PerformClick();
                };
                // Modals.Answer wraps the click and returns the texts of the messages it answered,
                // here the creation notice.
                var seen = Modals.Answer(() => job.Click("btnCreateWeightItem"));

                // The name is checked first; the dialog stays open until it is given.
                Assert.Equal(new[] { "Create Weight Item: Please enter an item name." }, job.Messages);
                // The record is found by project and item name; its ID appears in the notice and
                // on the dot.
                var row = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Single(w => w.Item == "Anchor");
                Assert.Equal(new[] { "BrareLin: Weight item \"Anchor\" created (#" + row.ID + ")." }, seen);
                // The category is stored both as text and as the fixture's id, and the numbers as
                // typed.
                Assert.Equal(new object[] { "Hull", fixture.Db.HullCategoryId, fixture.Db.PlatingSubId, 120.0, 10.0, 5.0, 0.5, 1.2 },
                    new object[] { row.Category, row.CategoryID, row.SubCategoryID, row.Weight, row.Margin, row.LCG, row.TCG, row.VCG });

                // Its dot shows the weight with the margin (132 kg, below a tonne, reads as kilograms) at the CG in mm.
                var dot = (TextDot)job.Doc.Objects.Single(o => o.Attributes.GetUserString("WeightInfoID") == row.ID.ToString()).Geometry;
                // 120 with a margin of 10 gives 132, and LCG 5, TCG 0.5 and VCG 1.2 become 5000,
                // 500 and 1200.
                Assert.Equal("Anchor\n132.0kg", dot.Text);
                Assert.True(dot.Point.DistanceTo(new Point3d(5000, 500, 1200)) < 1e-9);
            }
        }

        [Fact]
        public void DefineWeightStoresTheLayersOnTheSelection()
        {
            using (var job = new EtoJob())
            {
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid rail = job.Line(new Point3d(0, 0, 500), new Point3d(3000, 0, 500));
                // Only the plate is selected, so the title counts 1 object and the type starts at
                // Area.
                job.Select(plate);
                HeadlessPlatform.ModalHook = d =>
                {
                    Assert.Equal("Define Weight - 1 object", d.Title);
                    Assert.Equal("Area", d.Children.OfType<DropDown>().First().SelectedKey);
                    var boxes = EtoJob.Boxes(d);
                    // The first "Add layer" has no name and raises the message checked below. Each
                    // later one adds a layer from the boxes, and OK stores them in order, joined
                    // by ";".
                    EtoJob.Button(d, "Add layer").PerformClick();
                    boxes[0].Text = "PL5 steel";
                    boxes[1].Text = "39.25";
                    EtoJob.Button(d, "Add layer").PerformClick();
                    boxes[0].Text = "Paint";
                    boxes[1].Text = "1.5";
                    EtoJob.Button(d, "Add layer").PerformClick();
                    EtoJob.Button(d, "OK").PerformClick();
                };
                job.Click("btnDefineWeight");
                Assert.Equal(new[] { "Define Weight: Please enter a name." }, job.Messages);
                Assert.Equal("PL5 steel|Area|39.25;Paint|Area|1.5", job.Entries(plate));

                // A curve is offered Length and the beam presets; a picked preset keeps its link.
                job.Select(rail);
                HeadlessPlatform.ModalHook = d =>
                {
                    var drops = d.Children.OfType<DropDown>().ToList();
                    Assert.Equal("Length", drops[0].SelectedKey);
                    // The second drop-down lists beam presets. The FB60x6 one fills the unit
                    // weight and profile, so only a name is typed.
                    drops[1].SelectedIndex = drops[1].Items.Select(i => i.Text).ToList().FindIndex(t => t.StartsWith("FB60x6-AH36 Steel"));
                    EtoJob.Boxes(d)[0].Text = "Rail";
                    EtoJob.Button(d, "OK").PerformClick();
                };
                job.Click("btnDefineWeight");
                var attributes = job.Doc.Objects.FindId(rail).Attributes;
                Assert.Equal("Rail|Length|2.826", job.Entries(rail));
                // A picked preset leaves a material link starting "db:", and the profile is stored
                // on its own key.
                Assert.StartsWith("db:", attributes.GetUserString(WeightData.KeyEntryMaterials));
                Assert.Equal("FB60x6", attributes.GetUserString(WeightData.KeyProfile));

                // The panel's list of defined weights shows the selected rail: 3 m at 2.826 kg/m.
                var listed = PanelTests.Field<System.Windows.Forms.ListView>(job.Weights, "lvDefinedWeights").Items[0];
                // Unit weight 2.826 shows as 2.83, the 3000 mm rail as 3 m, and 3 × 2.826 = 8.478
                // as 8.48.
                Assert.Equal(new[] { "Rail", "Length", "2.83", "3", "8.48" }, listed.SubItems.Cast<System.Windows.Forms.ListViewItem.ListViewSubItem>().Take(5).Select(s => s.Text));
            }
        }

        [Fact]
        public void MatchWeightCopiesTheLayersTheTargetsCanCarry()
        {
            using (var job = new EtoJob())
            {
                Guid source = job.Plate(0, 0, 0, 2000, 1000);
                Guid plate = job.Plate(0, 0, 1000, 1000, 1000);
                Guid rail = job.Line(new Point3d(0, 0, 500), new Point3d(3000, 0, 500));
                // The 2 m2 source carries two Area layers; the other plate is a 1 m2 surface, the
                // rail a curve.
                WeightData.AssignMany(job.Doc.Objects.FindId(source), new[]
                {
                    new WeightEntry("PL5", WeightType.Area, 40), new WeightEntry("Paint", WeightType.Area, 1.5)
                });

                // A source without a definition is refused.
                job.Click("btnMatchWeight", rail.ToString());
                Assert.Contains("Source object has no weight definition. Use Define Weight first.", job.CommandLine);

                // Typed in order: source, the targets, and Enter to end the targets.
                job.Select();
                job.Click("btnMatchWeight", source + " " + plate + " " + rail + " _Enter");
                // Both Area layers were copied to the plate; the rail, a curve, takes no Area
                // layer and is skipped.
                Assert.Equal(job.Entries(source), job.Entries(plate));
                Assert.Null(job.Entries(rail));
                Assert.Contains("1 object(s) skipped (geometry not valid for any source layer).", job.CommandLine);
                Assert.Contains("Weight definition matched to 1 object(s).", job.CommandLine);
            }
        }

        [Fact]
        public void ClearWeightRemovesTheDefinitionAndOffersToDeleteTheOrphanedRecord()
        {
            using (var job = new EtoJob())
            {
                int yachtId = ProjectDbTests.NewProject(fixture.Db, "Clear");
                job.SelectProject(yachtId);
                // A WeightInfo record is inserted for the project directly; its id is what the
                // link points at.
                int record = repoWeightInfo.InsertWeightItem(yachtId, "Hull", fixture.Db.HullCategoryId, null, "Plating", 80, 0, 1, 0.5, 0, null, null);
                Guid linked = job.Plate(0, 0, 0, 2000, 1000);
                Guid other = job.Plate(0, 0, 1000, 1000, 1000);
                WeightData.Assign(job.Doc.Objects.FindId(linked), "Plating", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(other), "Paint", WeightType.Area, 1.5);
                // Only the linked plate is tied to the record, so clearing breaks 1 link on 1
                // record.
                Assert.True(csWeightObjectLink.LinkObjectToWeight(job.Doc, job.Doc.Objects.FindId(linked), record, yachtId, entryName: "Plating"));

                // Enter with nothing picked clears nothing.
                job.Click("btnClearWeight", "_Enter");
                // No object picked, so the layers stay.
                Assert.Equal("Plating|Area|40", job.Entries(linked));

                job.Select(linked, other);
                // With both preselected no prompt is asked; the single message is the delete
                // question, taken as Yes, so the record goes.
                var seen = Modals.Answer(() => job.Click("btnClearWeight"), null, "Yes");
                Assert.Contains("Delete this item from ValvivelWeight (WeightInfo) as well?", Assert.Single(seen));
                foreach (Guid id in new[] { linked, other })
                {
                    // No user string keeps either prefix, so the layers and the link were removed
                    // together.
                    Assert.DoesNotContain(job.Doc.Objects.FindId(id).Attributes.GetUserStrings().AllKeys, k => k.StartsWith("NSH_") || k.StartsWith("NHS_"));
                }
                Assert.DoesNotContain(repoWeightInfo.GetWeightInfoByYachtId(yachtId), w => w.ID == record);
                Assert.Contains("Cleared 2 object(s)", job.CommandLine);
                Assert.Contains("1 weight point link(s) broken on 1 record(s)", job.CommandLine);
            }
        }

        [Fact]
        public void SelectUnassignedPicksGeometryWithoutAWeight()
        {
            using (var job = new EtoJob())
            {
                Guid tagged = job.Plate(0, 0, 0, 2000, 1000);
                Guid plate = job.Plate(0, 0, 1000, 1000, 1000);
                Guid rail = job.Line(new Point3d(0, 0, 500), new Point3d(3000, 0, 500));
                var connector = new ObjectAttributes();
                connector.SetUserString("NHS_WeightLinkConnector", "1");
                // A curve tagged as a link connector and a text dot: neither has a weight, yet
                // neither is picked below.
                job.Doc.Objects.AddCurve(new LineCurve(Point3d.Origin, new Point3d(0, 0, 100)), connector);
                job.Doc.Objects.AddTextDot("note", Point3d.Origin, null);
                WeightData.Assign(job.Doc.Objects.FindId(tagged), "PL5", WeightType.Area, 40);

                // The tagged plate is selected first; after the click only the plate and rail are
                // selected, so the old selection is replaced.
                job.Select(tagged);
                job.Click("btnSelectUnassigned");
                Assert.Equal(new[] { plate, rail }.OrderBy(g => g), job.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id).OrderBy(g => g));
                Assert.Contains("2 object(s) without weight definition selected.", job.CommandLine);

                // The all-objects job reports in a message box rather than on the command line.
                var seen = Modals.Answer(() => job.Click("btnSelectAllUnassigned"));
                Assert.Contains("Geometry: 2 object(s) with no weight definition selected.", Assert.Single(seen));
            }
        }

        [Fact]
        public void WeightReportListsTheGroupsAndPlacesTheCgMarker()
        {
            using (var job = new EtoJob())
            {
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid block = job.Box(Point3d.Origin, new Point3d(1000, 500, 200));
                Guid hidden = job.Plate(0, 0, 1000, 1000, 1000);
                WeightData.Assign(job.Doc.Objects.FindId(plate), "PL5", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(hidden), "PL5", WeightType.Area, 40);
                // Plate: 2 m2 × 40 = 80 kg at (1000, 500, 0). Block: 0.1 m3 × 7850 = 785 kg at
                // (500, 250, 100). Hidden plate: 1 m2 × 40 = 40 kg, left out unless IncludeHidden.
                WeightData.Assign(job.Doc.Objects.FindId(block), "Block", WeightType.Volume, 7850);
                job.Doc.Objects.Hide(hidden, true);

                job.Click("btnCalculateWeight", "_Enter");
                Assert.Contains("1 hidden tagged object(s) EXCLUDED from the report", job.CommandLine);
                var report = EtoJob.Report;
                Assert.True(report.Visible);
                var grid = report.Children.OfType<GridView>().First();
                // Block comes before PL5 in the grid.
                Assert.Equal("True | Block | Volume | 1 | 0.100 m3 | 7850.000 | 785.00 | 500.0 | 250.0 | 100.0", EtoJob.Row(grid, 0));
                Assert.Equal("True | PL5 | Area | 1 | 2.000 m2 | 40.000 | 80.00 | 1000.0 | 500.0 | 0.0", EtoJob.Row(grid, 1));
                // 785 + 80 = 865; LCG = (785 × 500 + 80 × 1000) / 865 = 546.24, TCG = (785 × 250 +
                // 80 × 500) / 865 = 273.12, VCG = 785 × 100 / 865 = 90.75.
                Assert.StartsWith("TOTAL: 865.00 kg      LCG: 546.24   TCG: 273.12   VCG: 90.75",
                    report.Children.OfType<Label>().Single(l => l.Text.StartsWith("TOTAL")).Text);

                // A row picks its objects in Rhino and lists them below.
                grid.ClickCell(1, 1);
                // Row 1 is PL5, whose only visible object is the plate.
                Assert.Equal(new[] { plate }, job.Doc.Objects.GetSelectedObjects(false, false).Select(o => o.Id));
                Assert.Single(report.Children.OfType<GridView>().Last().DataStore);

                // Closing with the box ticked places the marker: a point and a dot on NSH_CG.
                EtoJob.Button(report, "Close").PerformClick();
                // The marker objects are found by their NSH_CGMarker tag; the point's X equals the
                // report's LCG.
                var marker = job.Doc.Objects.Where(o => o.Attributes.GetUserString("NSH_CGMarker") == "1").ToList();
                Assert.Equal(new[] { "NSH_CG" }, marker.Select(o => job.Doc.Layers[o.Attributes.LayerIndex].FullPath).Distinct());
                Assert.Equal("CG  865.0 kg", marker.Select(o => o.Geometry).OfType<TextDot>().Single().Text);
                Assert.Equal(546.24, marker.Select(o => o.Geometry).OfType<Rhino.Geometry.Point>().Single().Location.X, 2);

                // IncludeHidden counts the hidden plate too.
                job.Click("btnCalculateWeight", "IncludeHidden=Yes _Enter");
                // 865 + 40 = 905 with the hidden plate counted.
                Assert.StartsWith("TOTAL: 905.00 kg", EtoJob.Report.Children.OfType<Label>().Single(l => l.Text.StartsWith("TOTAL")).Text);
            }
        }

        [Fact]
        public void PushSendsTheTickedRowsToTheProjectAndLinksTheirObjects()
        {
            using (var job = new EtoJob())
            {
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid block = job.Box(Point3d.Origin, new Point3d(1000, 500, 200));
                WeightData.Assign(job.Doc.Objects.FindId(plate), "PL5", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(block), "Block", WeightType.Volume, 7850);
                // The report is opened while no project is chosen.
                job.Click("btnCalculateWeight", "_Enter");
                var report = EtoJob.Report;
                var push = EtoJob.Button(report, "Push to ValvivelWeight...");

                // Without a project nothing is pushed.
                push.PerformClick();
                Assert.Equal("Push to ValvivelWeight: Select a project in the HydroStab panel first.", job.Messages.Last());

                int yachtId = ProjectDbTests.NewProject(fixture.Db, "Push");
                job.SelectProject(yachtId);
                // The push dialog files the rows under Hull.
                HeadlessPlatform.ModalHook = d =>
                {
                    var drops = d.Children.OfType<DropDown>().ToList();
                    drops[0].SelectedIndex = drops[0].Items.Select(i => i.Text).ToList().IndexOf("Hull");
                    EtoJob.Button(d, "Push").PerformClick();
                };
                var grid = report.Children.OfType<GridView>().First();
                // "None" unticks every row, so the next push is refused. Ticking row 1, PL5, then
                // pushes one item.
                EtoJob.Button(report, "None").PerformClick();
                push.PerformClick();
                Assert.Equal("Push to ValvivelWeight: No rows are checked. Check at least one row in the \"Push\" column.", job.Messages.Last());
                grid.EditCell(1, 0, (bool?)true);
                push.PerformClick();
                Assert.StartsWith("Push to ValvivelWeight: 1 item(s) added, 0 updated in ValvivelWeight under \"Hull\".\nSaved as Revision ", job.Messages.Last());

                // Pushing all again updates the existing item (after asking) and adds the other.
                EtoJob.Button(report, "All").PerformClick();
                push.PerformClick();
                Assert.Contains("1 item(s) already exist in ValvivelWeight for this project:\n\n  • PL5", job.Messages[job.Messages.Count - 2]);
                Assert.Contains("1 item(s) added, 1 updated", job.Messages.Last());
                var rows = repoWeightInfo.GetWeightInfoByYachtId(yachtId).Where(w => w.Item == "Block" || w.Item == "PL5").OrderBy(w => w.Item).ToList();
                // The CG is stored in metres: the block's 500, 250, 100 mm become 0.5, 0.25, 0.1.
                Assert.Equal(new[] { "Block 785 0.5 0.25 0.1", "PL5 80 1 0.5 0" },
                    rows.Select(w => string.Join(" ", w.Item, w.Weight, w.LCG, w.TCG, w.VCG)));
                // Rows ordered Block then PL5 match block then plate, so each object links to its
                // own record.
                Assert.Equal(rows.Select(w => w.ID), new[] { block, plate }.Select(id => csWeightObjectLink.GetLinkedWeightId(job.Doc.Objects.FindId(id), yachtId).Value));
            }
        }

        [Fact]
        public void ExportCsvWritesTheGroupsTheObjectsAndTheTotal()
        {
            using (var job = new EtoJob())
            {
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                WeightData.Assign(job.Doc.Objects.FindId(plate), "PL5", WeightType.Area, 40);
                job.Click("btnCalculateWeight", "_Enter");
                string file = Path.Combine(job.DataFolder, "report.csv");
                // The "missing" folder is never created, so the first export fails.
                string chosen = Path.Combine(job.DataFolder, "missing", "report.csv");
                // The lambda reads chosen when it runs, so reassigning chosen later changes the
                // next dialog's answer.
                HeadlessPlatform.FileDialogHook = (dialog, owner) =>
                {
                    dialog.FileName = chosen;
                    return DialogResult.Ok;
                };

                // A folder that does not exist is reported.
                EtoJob.Button(EtoJob.Report, "Export CSV...").PerformClick();
                Assert.StartsWith("Export CSV: Could not save file:", job.Messages.Last());

                // "Open it now?" is answered No.
                chosen = file;
                // Every message box is answered No from here on, so the saved file is not opened.
                job.Answer = box => DialogResult.No;
                EtoJob.Button(EtoJob.Report, "Export CSV...").PerformClick();
                Assert.Equal("Export CSV: Report saved:\n" + file + "\n\nOpen it now?", job.Messages.Last());
                // Semicolon-separated: the group block, a blank line, the object block, a blank
                // line and the TOTAL with weight and CG.
                Assert.Equal(new[]
                {
                    "Group;Type;Count;Quantity;QuantityUnit;UnitWeight;WeightKg;LCG;TCG;VCG",
                    "PL5;Area;1;2.0000;m2;40.0000;80.000;1000.000;500.000;0.000",
                    "",
                    "ObjectId;Name;Type;Quantity;UnitWeight;WeightKg;LCG;TCG;VCG",
                    plate + ";PL5;Area;2.0000;40.0000;80.000;1000.000;500.000;0.000",
                    "",
                    "TOTAL;;;;;80.000;1000.000;500.000;0.000"
                }, File.ReadAllLines(file));
            }
        }

        [Fact]
        public void GeometryPointsShowOneDotPerWeightAndHideRemovesThem()
        {
            using (var job = new EtoJob())
            {
                job.Click("btnShowGeomPoints");
                // No weights are defined yet, so the job only reports and draws nothing.
                Assert.Contains("No geometry weights found (use Define Weight first).", job.CommandLine);

                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid upper = job.Plate(0, 0, 1000, 1000, 1000);
                Guid block = job.Box(Point3d.Origin, new Point3d(1000, 500, 200));
                WeightData.Assign(job.Doc.Objects.FindId(plate), "PL5", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(upper), "PL5", WeightType.Area, 40);
                WeightData.Assign(job.Doc.Objects.FindId(block), "Block", WeightType.Volume, 7850);
                job.Click("btnShowGeomPoints");
                // Shown twice, yet only two dots, one per group, are counted below, so showing
                // again does not add a second set.
                job.Click("btnShowGeomPoints");

                var dots = job.Doc.Objects.Where(o => o.Attributes.GetUserString("NSH_GeomPointDot") == "1")
                    .Select(o => (TextDot)o.Geometry).OrderBy(d => d.Text).ToList();
                // PL5 totals 80 + 40 = 120 kg over the two plates.
                Assert.Equal(new[] { "Block\nCG  785.0 kg", "PL5\nCG  120.0 kg" }, dots.Select(d => d.Text));
                Assert.True(dots[0].Point.DistanceTo(new Point3d(500, 250, 100)) < 1e-9);
                // (80 × (1000, 500, 0) + 40 × (500, 500, 1000)) / 120 = (2500/3, 500, 1000/3).
                Assert.True(dots[1].Point.DistanceTo(new Point3d(2500 / 3.0, 500, 1000 / 3.0)) < 1e-9);

                int before = job.Doc.Objects.Count();
                job.Click("btnHideGeomPoints");
                // Hiding deletes exactly the two dots and nothing else.
                Assert.Equal(before - 2, job.Doc.Objects.Count());
                Assert.Contains("2 geometry point(s) removed.", job.CommandLine);
            }
        }
    }
}
