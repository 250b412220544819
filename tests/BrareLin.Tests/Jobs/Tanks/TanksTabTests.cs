/*
 * Exercises the Tanks tab on a database project whose box hull has been loaded: listing rooms and
 * previewing the clicked one, filling missing centroids when the project is selected, adding,
 * editing, deleting and mirroring rooms, the all-rooms overlay, and drawing rooms into the model.
 * Each test opens the panel through TankDesk, drives private controls found by field name, answers
 * message boxes through Modals and reads the results back from the database through repoYacht.
 * Volumes and centroids are for rooms cut by the hull, so a box that reaches past it, such as FO
 * Port, is clipped to y ≥ −2 m and z ≥ 0. Dispose closes the room forms and brings the
 * Hydrostatics tab back to the front for the next test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;
using static BrareLin.Tests.Jobs.Tanks.TankDesk;

namespace BrareLin.Tests.Jobs.Tanks
{
    /// <summary>
    /// The Tanks tab on a database project with the box hull loaded. "FO Port" is the
    /// box 1–3 m, y −3…−0.5 m, z −0.5…1 m: cut out of the hull it is 2 × 1.5 × 1 m = 3 m³ with
    /// its half-full centroid at (2, −1.25, 0.25) m. "Bilge" is a picked 1 × 1 × 0.5 m solid.
    /// </summary>
    [Collection("Plug-in")]
    public class TanksTabTests : IDisposable
    {
        /// <summary>
        /// Lies wholly inside the hull: 1 × 1 × 0.5 m = 0.5 m³, with its half-full centroid at
        /// (7.5, −1.0, 0.325) m.
        /// </summary>
        private static readonly Brep BilgeSolid = new BoundingBox(new Point3d(7000, -1500, 200), new Point3d(8000, -500, 700)).ToBrep();

        private readonly PluginFixture fixture;

        public TanksTabTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        public void Dispose()
        {
            // Closes every open FormTankBase window and brings the Hydrostatics tab back to the
            // front.
            Leave<FormTankBase>();
        }

        private static Compartment FoPort()
        {
            // Density 850 kg/m³; the box reaches past the hull's side and below its bottom, which
            // is why its volume is the cut 3 m³.
            return Box("FO Port", 1000, 3000, -3000, -500, -500, 1000, 850);
        }

        private ucTanks OpenTab(string name, out int yachtId, params Compartment[] rooms)
        {
            // The hull is always loaded here, since the cut volumes need it.
            return Show<ucTanks>(Open(fixture, name, out yachtId, true, rooms));
        }

        private static ListView List(ucTanks tab)
        {
            return Field<ListView>(tab, "lvTanks");
        }

        /// <summary>One of the two room previews of the viewport: "_single" (the highlighted room) or "_all".</summary>
        private static DisplayConduit Preview(string which)
        {
            // Reads a private static field by reflection; the conduits belong to the handler, not
            // to the tab.
            return (DisplayConduit)typeof(csCompartmentConduitHandler).GetField(which, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
        }

        /// <summary>A box's corners rounded to 0.001 mm, as text.</summary>
        private static string Corners(BoundingBox b)
        {
            return string.Join(",", new[] { b.Min.X, b.Min.Y, b.Min.Z, b.Max.X, b.Max.Y, b.Max.Z }.Select(v => Math.Round(v, 3)));
        }

        /// <summary>The corners of the one room the viewport highlights.</summary>
        private static string Highlighted()
        {
            // The single preview must be on before its brep is read.
            Assert.True(Preview("_single").Enabled);
            return Corners(Field<Brep>(Preview("_single"), "m_brep").GetBoundingBox(true));
        }

        /// <summary>The model objects drawn for the given rooms.</summary>
        private static List<RhinoObject> Drawn(IEnumerable<Compartment> rooms)
        {
            var ids = rooms.Select(r => r.ID.ToString()).ToList();
            // A drawn object belongs to a room when its TankIdUserString user string holds that
            // room's ID.
            return RhinoDoc.ActiveDoc.Objects.Where(o => ids.Contains(o.Attributes.GetUserString(TankVolumeCentroidHandler.TankIdUserString))).ToList();
        }

        private static Compartment Stored(int yachtId, string name)
        {
            return repoYacht.GetCompartmentRecordsByYachtId(yachtId).Single(c => c.Name == name);
        }

        [Fact]
        public void ListsRoomsAndPreviewsTheClickedOne()
        {
            var fo = FoPort();
            fo.Volume = 3;
            // Void is a zero-size box, which the list reports as having no geometry.
            var tab = OpenTab("List rooms", out int yachtId, fo, Picked("Bilge", BilgeSolid), Box("Void", 0, 0, 0, 0, 0, 0));
            ListView list = List(tab);
            Assert.Equal("List rooms", Field<Label>(tab, "lblProjectName").Text);
            // Rows come in name order, not in the order the rooms were added: name, type, stored
            // volume to two decimals, and geometry kind; Bilge shows 0.00 because no volume is
            // stored for it.
            Assert.Equal(new[] { "Bilge|Compartment|0.00|Picked solid", "FO Port|Tank|3.00|Box", "Void|Tank|0.00|Not defined" },
                Rows(list).Select(r => string.Join("|", r)));

            // OnMouseClick is raised directly, after the row is selected, because the handler
            // previews the selected room.
            var click = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            Select(list, "FO Port");
            Raise(list, "OnMouseClick", click);
            // FO Port is highlighted as cut by the hull: y starts at −2000 and z at 0, not at
            // −3000 and −500.
            Assert.Equal("1000,-2000,0,3000,-500,1000", Highlighted());
            Select(list, "Bilge");
            Raise(list, "OnMouseClick", click);
            Assert.Equal("7000,-1500,200,8000,-500,700", Highlighted());

            // A room deleted since the list was read.
            repoYacht.DeleteCompartments(new List<int> { fo.ID }, out _);
            Select(list, "FO Port");
            Assert.Equal(new[] { "Error: Tank record could not be found." }, Modals.Answer(() => Raise(list, "OnMouseClick", click)));
        }

        [Fact]
        public void FillsMissingCentroidsOnProjectSwitch()
        {
            var partial = Box("FW", 5000, 6000, -1000, 1000, 0, 500);
            // Only LCG is set, which counts as the room already having a value.
            partial.LCG = 7;
            OpenTab("Auto-fill", out int yachtId, FoPort(), partial, Picked("Bilge", BilgeSolid), Box("Void", 0, 0, 0, 0, 0, 0));

            // Centroids at half fill, in m; a room with any value, or without geometry, is left.
            var fo = Stored(yachtId, "FO Port");
            // Cut to 2 × 1.5 × 1 m, FO Port is half full at z 0–0.5 m, so VCG is 0.25.
            Assert.Equal(new[] { 2.0, -1.25, 0.25 }, new[] { fo.LCG.Value, fo.TCG.Value, fo.VCG.Value }.Select(v => Math.Round(v, 6)));
            var bilge = Stored(yachtId, "Bilge");
            // Bilge VCG = 0.2 + 0.5/4 = 0.325 m.
            Assert.Equal(new[] { 7.5, -1.0, 0.325 }, new[] { bilge.LCG.Value, bilge.TCG.Value, bilge.VCG.Value }.Select(v => Math.Round(v, 6)));
            var fw = Stored(yachtId, "FW");
            // FW keeps its LCG of 7 and gets no TCG or VCG.
            Assert.Equal((7.0, 0.0, 0.0), (fw.LCG.Value, fw.TCG ?? 0, fw.VCG ?? 0));
            var empty = Stored(yachtId, "Void");
            // Void has no geometry, so nothing is filled in.
            Assert.Equal(0.0, (empty.LCG ?? 0) + (empty.TCG ?? 0) + (empty.VCG ?? 0));
        }

        [Fact]
        public void AddsABoxRoomAndAPickedSolid()
        {
            var tab = OpenTab("Add rooms", out int yachtId);
            Assert.Empty(Click(tab, "btnAddTank"));
            var form = Field<FormAddTank>(tab, "_addTankForm");
            Assert.Empty(Click(tab, "btnAddTank"));
            // A second click brings back the same add form rather than opening a new one.
            Assert.Same(form, Field<FormAddTank>(tab, "_addTankForm"));

            Field<TextBox>(form, "tbName").Text = "FO Port";
            Field<ComboBox>(form, "cbFluid").Text = "Diesel";
            Field<TextBox>(form, "tbDensity").Text = "abc";
            // A density that is not a number is refused before anything is saved.
            Assert.Equal(new[] { "Add Tank / Compartment: Please enter the fluid density in kg/m³ (greater than 0)." }, Click(form, "btnSave"));
            Field<TextBox>(form, "tbDensity").Text = "850";
            foreach (var (box, value) in new[] { ("tbAft", "1000"), ("tbFore", "3000"), ("tbPort", "-3000"), ("tbStarboard", "-500"), ("tbBottom", "-500"), ("tbTop", "1000") })
            {
                Field<TextBox>(form, box).Text = value;
            }
            Assert.Empty(Click(form, "btnPreview"));
            // Preview computes the cut volume and centroid without saving anything.
            Assert.Equal("Volume 3.000 m³\nCentroid at 50 % fill: LCG 2.000  TCG -1.250  VCG 0.250 m", Field<Label>(form, "lblResult").Text);
            Assert.Equal(new[] { "Saved: \"FO Port\" saved.\nVolume 3.000 m³\nCentroid at 50 % fill: LCG 2.000  TCG -1.250  VCG 0.250 m" }, Click(form, "btnSave"));
            // Saving closes and disposes the form.
            Assert.True(form.IsDisposed);

            var fo = Stored(yachtId, "FO Port");
            // No permeability was typed, so the stored intact permeability is 98.
            Assert.Equal(("Tank", "Diesel", 850.0, 98.0, 3.0), (fo.Type, fo.FluidType, fo.SpecificGravity, fo.IntactPermability, Math.Round(fo.Volume, 9)));

            // A compartment whose solid is picked in the model.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            doc.Objects.UnselectAll();
            Guid solidId = doc.Objects.AddBrep(BilgeSolid, new ObjectAttributes());
            Click(tab, "btnAddTank");
            form = Field<FormAddTank>(tab, "_addTankForm");
            Field<TextBox>(form, "tbName").Text = "Bilge";
            Field<ComboBox>(form, "cbType").SelectedItem = "Compartment";
            Field<RadioButton>(form, "rbSolid").Checked = true;
            doc.Objects.Select(solidId, true);
            // Pick takes the solid that is currently selected in the model.
            Assert.Empty(Click(form, "btnPick"));
            Assert.Equal("1 object(s) picked: closed polysurface.", Field<Label>(form, "lblSolid").Text);
            Click(form, "btnSave");

            var bilge = Stored(yachtId, "Bilge");
            // As a compartment, Bilge is stored with a damaged permeability of 95; TCG −1.0 m is
            // the middle of y −1500…−500 mm.
            Assert.Equal(("Compartment", 95.0, 0.5, -1.0), (bilge.Type, bilge.DamagedPermability, Math.Round(bilge.Volume, 9), Math.Round(bilge.TCG.Value, 9)));
            Assert.True(csRoomTypes.HasCustomGeometry(bilge));
            // The picked model solid is tagged with the new room's ID.
            Assert.Equal(bilge.ID.ToString(), doc.Objects.FindId(solidId).Attributes.GetUserString(csTankGeometryStore.SourceIdUserString));
            Assert.Equal(new[] { "Bilge|Compartment|0.50|Picked solid", "FO Port|Tank|3.00|Box" }, Rows(List(tab)).Select(r => string.Join("|", r)));
        }

        [Fact]
        public void EditsTheSelectedRoom()
        {
            var tab = OpenTab("Edit rooms", out int yachtId, FoPort(), Box("FW", 5000, 6000, -1000, 1000, 0, 500));
            Assert.Equal(new[] { "Warning: Please select a tank to edit." }, Click(tab, "btnEditTank"));

            Select(List(tab), "FO Port");
            Assert.Empty(Click(tab, "btnEditTank"));
            var form = Field<FormEditTank>(tab, "_editTankForm");
            Assert.Equal("Edit Room: FO Port", form.Text);
            // The form opens filled with the stored values.
            Assert.Equal(("FO Port", "850", "1000"), (Field<TextBox>(form, "tbName").Text, Field<TextBox>(form, "tbDensity").Text, Field<TextBox>(form, "tbTop").Text));

            Field<TextBox>(form, "tbTop").Text = "-600";
            // −600 lies below the bottom of −500, so the save is refused.
            Assert.Equal(new[] { "Edit Room: FO Port: Bottom must be less than Top." }, Click(form, "btnSave"));
            Field<TextBox>(form, "tbTop").Text = "2000";
            Field<TextBox>(form, "tbName").Text = "FO Port 1";
            Click(form, "btnSave");

            var fo = Stored(yachtId, "FO Port 1");
            // With the top at 2000 the cut room spans z 0–2 m: 2 × 1.5 × 2 = 6 m³, half full to 1
            // m, so VCG is 0.5; Top is stored as typed.
            Assert.Equal((6.0, 0.5, 2000.0), (Math.Round(fo.Volume, 9), Math.Round(fo.VCG.Value, 9), fo.Top));
            Assert.Equal(new[] { "FO Port 1", "FW" }, Rows(List(tab)).Select(r => r[0]));
        }

        [Fact]
        public void DeletesRoomsWithTheirLoadCaseRowsAndModelObjects()
        {
            var tab = OpenTab("Delete rooms", out int yachtId, FoPort(), Box("FW", 5000, 6000, -1000, 1000, 0, 500), Picked("Bilge", BilgeSolid));
            var fo = Stored(yachtId, "FO Port");
            // FO Port's entry is 1.275 t and the crew's is 0.32 t at a vertical arm of 3 m;
            // together they make the stated total of 1.595 t.
            repoYacht.SaveLoadCaseItems(yachtId, new List<LoadCaseItem>
            {
                new LoadCaseItem { CompartmentID = fo.ID, CustomItemName = "FO Port", Quantity = 0.5, UnitMassTonne = 2.55, TotalMassTonne = "1.275", FSMType = "1" },
                new LoadCaseItem { CustomItemName = "Crew", Quantity = 4, UnitMassTonne = 0.08, TotalMassTonne = "0.32", VerticalArm = 3, FSMType = "1" }
            }, "Departure", 1.595, 0, 0, 0);
            Click(tab, "btnCreateTanksInModel");
            var rooms = repoYacht.GetCompartmentRecordsByYachtId(yachtId);
            // All three rooms are drawn, so the test can check which objects survive the deletion.
            Assert.Equal(3, Drawn(rooms).Count);

            Assert.Equal(new[] { "Warning: Please select at least one tank to delete." }, Click(tab, "btnDeleteTank"));
            Select(List(tab), "FO Port", "Bilge");
            // Answering No to the confirmation shows one message and deletes nothing.
            Assert.Single(Click(tab, "btnDeleteTank", "No"));
            Assert.Equal(3, List(tab).Items.Count);

            // The first Yes confirms the deletion and the second accepts removing the load-case
            // entries; the third message reports the result.
            var seen = Click(tab, "btnDeleteTank", "Yes", "Yes");
            Assert.Equal("Rooms in use: These rooms are still used by the following load cases:\n\n  • Departure  (FO Port)\n\n"
                + "Deleting them will also remove those entries from the load cases, which changes their displacement and centre of gravity.\n\n"
                + "Remove the entries and delete the rooms?", seen[1]);
            Assert.StartsWith("Deleted: 2 room(s) deleted successfully.", seen[2]);
            Assert.Equal(new[] { "FW" }, Rows(List(tab)).Select(r => r[0]));
            // The objects of the deleted rooms leave the model with them.
            Assert.Equal("FW", Drawn(rooms).Single().Attributes.Name);

            // The load case keeps the crew only, and its totals follow.
            var departure = repoYacht.getLoadCasesByYachtId(yachtId).Single(c => c.Name == "Departure");
            Assert.Equal(new[] { "Crew" }, repoLoadCase.GetLoadCaseItemsByLoadCaseId(departure.ID).Select(i => i.CustomItemName));
            // Only the crew is left: 0.32 t at a vertical arm of 3 m.
            Assert.Equal((0.32, 3.0), (departure.TotalMassTonne.Value, Math.Round(departure.Vertical_Arm.Value, 9)));
        }

        [Fact]
        public void MirrorsARoomAboutTheCentreline()
        {
            var sump = Picked("Sump P", BilgeSolid, "Tank");
            var tab = OpenTab("Mirror rooms", out int yachtId, FoPort(), sump);
            // The mirror action is an item of the tab's private tools menu.
            var mirror = Field<ContextMenuStrip>(tab, "_toolsMenu").Items.Cast<ToolStripItem>().Single(i => i.Text == "Mirror selected room…");

            Select(List(tab), "FO Port", "Sump P");
            Assert.Equal(new[] { "Warning: Please select exactly one room to mirror." }, Modals.Answer(() => mirror.PerformClick()));

            // The suggested name swaps the side; OK takes it.
            var named = new List<string>();
            // Records the name the dialog suggests and accepts it unchanged.
            Action<Form> ok = f =>
            {
                named.Add(f.Controls.OfType<TextBox>().Single().Text);
                f.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            };
            Select(List(tab), "FO Port");
            var seen = Modals.Answer(() => mirror.PerformClick(), ok);
            Assert.StartsWith("Success: \"FO Port\" mirrored to \"FO Stb\".", seen.Last());
            Select(List(tab), "Sump P");
            Modals.Answer(() => mirror.PerformClick(), ok);
            // The suggested names swap the side: "Port" becomes "Stb" and "P" becomes "Sb".
            Assert.Equal(new[] { "FO Stb", "Sump Sb" }, named);

            var fo = Stored(yachtId, "FO Port");
            var stb = Stored(yachtId, "FO Stb");
            // Mirroring y −3000…−500 gives 500…3000, so TCG changes sign and the volume stays the
            // same.
            Assert.Equal((500.0, 3000.0, -fo.TCG, fo.Volume), (stb.Port, stb.Starboard, stb.TCG, stb.Volume));
            Assert.True(csTankGeometryStore.TryGetSolid(Stored(yachtId, "Sump Sb").TankGeometry, out Brep solid, out _));
            // The picked solid is mirrored too: y −1500…−500 becomes 500…1500.
            Assert.Equal("7000,500,200,8000,1500,700", Corners(solid.GetBoundingBox(true)));
            Assert.Equal(4, List(tab).Items.Count);
        }

        [Fact]
        public void ShowsAllRoomsAsAnOverlay()
        {
            var tab = OpenTab("Show rooms", out _, FoPort(), Box("FW", 5000, 6000, -1000, 1000, 0, 500));
            var show = Field<CheckBox>(tab, "cboxShowAllBox");
            Assert.Empty(Modals.Answer(() => show.Checked = true));
            var all = Preview("_all");
            Assert.True(all.Enabled);
            // One preview brep per room.
            Assert.Equal(2, ((List<Brep>)all.GetType().GetProperty("PreviewBreps").GetValue(all)).Count);
            show.Checked = false;
            Assert.False(all.Enabled);

            // With the hull gone from the model, box rooms cannot be shown.
            RhinoDoc.ActiveDoc.Objects.Delete(csAppConfig.HullId, true);
            Assert.Equal(new[] { "Warning: Please select a hull on the Hydrostatics tab first." }, Modals.Answer(() => show.Checked = true));
            // The refusal also unticks the box again.
            Assert.False(show.Checked);
            Assert.False(all.Enabled);
        }

        [Fact]
        public void CreatesRoomsInTheModel()
        {
            var tab = OpenTab("Create rooms", out int yachtId, FoPort(), Picked("Bilge", BilgeSolid), Box("Void", 0, 0, 0, 0, 0, 0));
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            var rooms = repoYacht.GetCompartmentRecordsByYachtId(yachtId);
            Func<List<RhinoObject>> drawn = () => Drawn(rooms);

            // Every room with a geometry; the undefined one is left out.
            Assert.Equal(new[] { "Create Tanks in Model: 2/2 room(s) created in the model on the Tanks / Compartments layers." }, Click(tab, "btnCreateTanksInModel"));
            Assert.Equal(new[] { "Bilge|Compartments|0.5", "FO Port|Tanks|3" },
                drawn().OrderBy(o => o.Attributes.Name).Select(o => o.Attributes.Name + "|" + doc.Layers[o.Attributes.LayerIndex].FullPath + "|"
                    + Math.Round(VolumeMassProperties.Compute((Brep)o.Geometry).Volume / 1e9, 9)));
            Assert.Equal(Stored(yachtId, "FO Port").ID.ToString(), drawn().Single(o => o.Attributes.Name == "FO Port").Attributes.GetUserString(TankVolumeCentroidHandler.TankIdUserString));

            Assert.Equal(new[] { "Warning: Please select at least one tank in the list." }, Click(tab, "btnCreateSelectedTanksInModel"));
            Select(List(tab), "FO Port");
            Assert.Equal(new[] { "Create Selected in Model: 1/1 room(s) created in the model on the Tanks / Compartments layers." }, Click(tab, "btnCreateSelectedTanksInModel"));
            // Redrawing FO Port leaves two drawn objects, so the earlier FO Port object is not
            // kept alongside the new one.
            Assert.Equal(2, drawn().Count);
        }
    }
}
