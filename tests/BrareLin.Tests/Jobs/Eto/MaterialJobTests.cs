/*
 * Drives the material library dialogs, the plate and beam profile jobs and the beam preview
 * through EtoJob, then checks what reached the company library, the project's material choice,
 * object user strings and the command line. Each test sets HeadlessPlatform.ModalHook before
 * clicking a panel button. The hook runs inside the click, fills the dialog's boxes and presses
 * its buttons, so the asserts after the click see the saved state. EnsureBase and Library read and
 * write the library through MaterialStore against the database shared by the collection.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BrareLin.Logic.Weight;
using BrareLin.Tests.Db;
using BrareLin.Tests.Host;
using BrareLin.View.EtoDialogs;
using Eto.Forms;
using Eto.Headless;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BrareLin.Tests.Jobs.Eto
{
    /// <summary>
    /// The material library jobs and the beam preview, each started from its
    /// Weight Points button with its Eto dialogs played through the headless platform's hooks.
    /// The company library lives in the test database, shared by the tests, so each test uses
    /// names of its own.
    /// </summary>
    [Collection("Plug-in")]
    public class MaterialJobTests
    {
        /// <summary>
        /// The collection's shared fixture; its Db is the test database that projects and library
        /// records go to.
        /// </summary>
        private readonly PluginFixture fixture;

        public MaterialJobTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>Adds a base material (kg/m3) to the company library unless it is there.</summary>
        internal static void EnsureBase(string name, double density)
        {
            // Loads the whole library, adds at most one Volume entry and saves only when it added
            // one, so a second call with the same name changes nothing, even with another density.
            var library = MaterialStore.Load();
            if (MaterialStore.FindByNameType(library, name, WeightType.Volume) == null)
            {
                library.Add(new MaterialDef { Name = name, Type = WeightType.Volume, UnitWeight = density });
                // Save reports failure through Failed rather than by throwing, so the assert stops
                // the test here instead of letting later lookups find no base material.
                Assert.False(MaterialStore.Save(library).Failed);
            }
        }

        /// <summary>
        /// Looks a preset up by name and type in a freshly loaded library. It returns null when
        /// none matches, which the tests use to show that a renamed entry is gone.
        /// </summary>
        internal static MaterialDef Library(string name, WeightType type)
        {
            return MaterialStore.FindByNameType(MaterialStore.Load(), name, type);
        }

        [Fact]
        public void MaterialsDialogSavesThePresetsTheProjectChoiceAndTheDisplayColour()
        {
            using (var job = new EtoJob())
            {
                // A new project per test, so its material choice starts empty and no other test's
                // choice is seen.
                int yachtId = ProjectDbTests.NewProject(fixture.Db, "Materials");
                job.SelectProject(yachtId);
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                // The plate carries a "Deck varnish" Area layer at 1.2 before the dialog opens, so
                // saving the library's 1.4 must reach it.
                WeightData.Assign(job.Doc.Objects.FindId(plate), "Deck varnish", WeightType.Area, 1.2);
                HeadlessPlatform.ModalHook = d =>
                {
                    // The boxes and the type drop-down are taken once; the same controls are
                    // reused after each add. The first "Add as new" runs with an empty name and
                    // raises the first message checked below.
                    var boxes = EtoJob.Boxes(d);
                    var type = d.Children.OfType<DropDown>().ElementAt(1);
                    EtoJob.Button(d, "Add as new").PerformClick();
                    boxes[0].Text = "Deck varnish";
                    boxes[1].Text = "1.4";
                    EtoJob.Button(d, "Add as new").PerformClick();
                    boxes[0].Text = "Mooring rope";
                    // Index 1 of the second drop-down is Length, as the Library lookup for
                    // "Mooring rope" shows.
                    type.SelectedIndex = 1;
                    boxes[1].Text = "0.3";
                    EtoJob.Button(d, "Add as new").PerformClick();

                    // Unticking "In project" narrows the project to every other preset.
                    var grid = d.Children.OfType<GridView>().First();
                    // Column 0 is the "In project" tick; EditCell returns true only when the edit
                    // was taken.
                    Assert.True(grid.EditCell(EtoJob.RowOf<MaterialDef>(grid, m => m.Name == "Mooring rope"), 0, (bool?)false));
                    // This turns colouring on, which is global state; the finally block switches
                    // ColorSettings off again so later tests mark nothing.
                    d.Children.OfType<CheckBox>().Single(c => c.Text == "Color defined objects").Checked = true;
                    EtoJob.Button(d, "Save && Close").PerformClick();
                };
                try
                {
                    job.Click("btnWeightMaterials");
                    Assert.Equal("Materials: Enter a material name.", job.Messages.First());
                    // Both presets reached the saved library with the unit weights typed.
                    Assert.Equal(1.4, Library("Deck varnish", WeightType.Area).UnitWeight);
                    Assert.Equal(0.3, Library("Mooring rope", WeightType.Length).UnitWeight);
                    // Only the still-ticked preset stays among the project's material ids, and
                    // LoadForProject leaves out the unticked one.
                    Assert.Contains(Library("Deck varnish", WeightType.Area).EffectiveId, csAppConfig.GetProjectMaterialIds(yachtId));
                    Assert.DoesNotContain(MaterialStore.LoadForProject(WeightType.Length), m => m.Name == "Mooring rope");

                    // The plate's layer took the library's new weight and the mark colour.
                    Assert.Contains("1 object(s) in this model use the material(s) you changed:", job.Messages.Last());
                    // The layer kept its name and type and took 1.4 from the library.
                    Assert.Equal("Deck varnish|Area|1.4", job.Entries(plate));
                    var attributes = job.Doc.Objects.FindId(plate).Attributes;
                    // ColorFromObject with the mark colour is what "Color defined objects" writes
                    // on each changed object.
                    Assert.Equal(ObjectColorSource.ColorFromObject, attributes.ColorSource);
                    Assert.Equal(ColorSettings.MarkColor.ToArgb(), attributes.ObjectColor.ToArgb());
                }
                finally
                {
                    ColorSettings.Enabled = false;
                }
            }
        }

        [Fact]
        public void BaseMaterialsDialogEditsTheDensities()
        {
            using (var job = new EtoJob())
            {
                // The hook runs for each modal. For MaterialsDialog it presses "Materials...",
                // which opens the base dialog modally inside the same click, so the hook runs
                // again for that dialog before "Save && Close" is pressed.
                HeadlessPlatform.ModalHook = d =>
                {
                    if (d is MaterialsDialog)
                    {
                        EtoJob.Button(d, "Materials...").PerformClick();
                        EtoJob.Button(d, "Save && Close").PerformClick();
                        return;
                    }
                    var boxes = EtoJob.Boxes(d);
                    var grid = d.Children.OfType<GridView>().Single();
                    boxes[0].Text = "Bronze";
                    // A density of 0 is refused with the only message checked below; 8800 is then
                    // added under the same name.
                    boxes[1].Text = "0";
                    EtoJob.Button(d, "Add as new").PerformClick();
                    boxes[1].Text = "8800";
                    EtoJob.Button(d, "Add as new").PerformClick();
                    boxes[0].Text = "Oak";
                    boxes[1].Text = "700";
                    EtoJob.Button(d, "Add as new").PerformClick();
                    // Clicking the Oak row loads it into the boxes, so "Update selected" renames
                    // that entry to Teak at 650 instead of adding a third.
                    grid.ClickCell(EtoJob.RowOf<MaterialDef>(grid, m => m.Name == "Oak"), 1);
                    boxes[0].Text = "Teak";
                    boxes[1].Text = "650";
                    EtoJob.Button(d, "Update selected").PerformClick();
                    Assert.Equal("True | Teak | 650", EtoJob.Row(grid, EtoJob.RowOf<MaterialDef>(grid, m => m.Name == "Teak")));
                    EtoJob.Button(d, "Close").PerformClick();
                };
                job.Click("btnWeightMaterials");

                // Only the zero density raised a message; saving MaterialsDialog showed none.
                Assert.Equal(new[] { "Materials: Enter a unit weight greater than zero (kg/m3)." }, job.Messages);
                Assert.Equal(8800, Library("Bronze", WeightType.Volume).UnitWeight);
                Assert.Equal(650, Library("Teak", WeightType.Volume).UnitWeight);
                Assert.Null(Library("Oak", WeightType.Volume));
            }
        }

        [Fact]
        public void BeamProfilesDialogKeepsTheProfilesAndTheirKgPerMetrePresets()
        {
            using (var job = new EtoJob())
            {
                // Steel at 7850 kg/m3 is the base from which the tee's weight below is derived.
                EnsureBase("Steel", 7850);
                // Choosing a material in the grid opens a context menu; this hook answers every
                // such menu with Steel.
                HeadlessPlatform.ContextMenuHook = (menu, at) => menu.Items.Single(i => i.Text == "Steel").PerformClick();
                HeadlessPlatform.ModalHook = d =>
                {
                    var grid = d.Children.OfType<GridView>().Single();
                    EtoJob.Button(d, "+ Add profile").PerformClick();
                    // The new profile is the last row of the grid.
                    int added = grid.DataStore.Count() - 1;
                    Assert.Equal("FB100x8-AH36 Steel | flatbar | AH36 Steel | 100 | 8 | 0 | 0 | 6.28", EtoJob.Row(grid, added));
                    // Column 3 sets 120 and column 5 sets 60. Of the entries tried in column 6,
                    // "-6" ends as 0, as checked next, before 6 is entered.
                    grid.EditCell(added, 3, "120");
                    grid.EditCell(added, 5, "60");
                    grid.EditCell(added, 6, "abc");
                    grid.EditCell(added, 6, "-6");
                    Assert.Equal("0", grid.GetCellValue(added, 6));
                    grid.EditCell(added, 6, "6");
                    // Clicking column 2 opens the material menu and the hook picks Steel. The name
                    // follows the sizes, and (0.120 × 0.008 + 0.060 × 0.006) m2 × 7850 = 10.362
                    // kg/m shows as 10.36.
                    grid.ClickCell(added, 2);
                    Assert.Equal("T120x8+60x6-Steel | tee | Steel | 120 | 8 | 60 | 6 | 10.36", EtoJob.Row(grid, added));
                    EtoJob.Button(d, "Close").PerformClick();
                };
                job.Click("btnBeamProfiles");

                // Closing writes the profiles to beam-profiles.txt under the run's data folder;
                // the last record is the edited tee.
                string stored = File.ReadAllText(Path.Combine(job.DataFolder, "BrareLin", "beam-profiles.txt"));
                Assert.EndsWith(";120|8|60|6|Steel", stored);
                // The library keeps the unrounded 10.362 kg/m as a Length preset, and none for the
                // flat bar's first name.
                Assert.Equal(10.362, Library("T120x8+60x6-Steel", WeightType.Length).UnitWeight);
                Assert.Null(Library("FB100x8-AH36 Steel", WeightType.Length));
            }
        }

        [Fact]
        public void CreatePlateSavesThePresetAndAssignsItToTheSelectedSurfaces()
        {
            using (var job = new EtoJob())
            {
                EnsureBase("Steel", 7850);
                Guid plate = job.Plate(0, 0, 0, 2000, 1000);
                Guid rail = job.Line(Point3d.Origin, new Point3d(1000, 0, 0));
                // Both are selected, but only the plate is a surface.
                job.Select(plate, rail);
                HeadlessPlatform.ModalHook = d =>
                {
                    var material = d.Children.OfType<DropDown>().Single();
                    var thickness = EtoJob.Boxes(d).Single();
                    material.SelectedIndex = material.Items.Select(i => i.Text).ToList().IndexOf("Steel");
                    // "x" is no thickness, so OK shows the message checked below and the dialog
                    // stays open.
                    thickness.Text = "x";
                    EtoJob.Button(d, "OK").PerformClick();
                    thickness.Text = "6";
                    // 7850 kg/m3 × 0.006 m = 47.1 kg/m2, shown in the label once the thickness is
                    // typed.
                    Assert.Contains(d.Children.OfType<Label>(), l => l.Text == "PL6-Steel  =  47.1 kg/m2");
                    EtoJob.Button(d, "OK").PerformClick();
                };
                job.Click("btnCreatePlate");

                Assert.Equal(new[] { "Create Plate: Pick a material and enter a valid thickness." }, job.Messages);
                var preset = Library("PL6-Steel", WeightType.Area);
                Assert.Equal(47.1, preset.UnitWeight);
                Assert.Equal("PL6-Steel|Area|47.1", job.Entries(plate));
                // The layer's material link is the preset's EffectiveId.
                Assert.Equal(preset.EffectiveId, job.Doc.Objects.FindId(plate).Attributes.GetUserString(WeightData.KeyEntryMaterials));
                // The rail gets no layer; the command line counts only 1 assigned object.
                Assert.Null(job.Entries(rail));
                Assert.Contains("Plate preset saved: PL6-Steel = 47.1 kg/m2.", job.CommandLine);
                Assert.Contains("Assigned to 1 selected object(s).", job.CommandLine);
            }
        }

        [Fact]
        public void BeamsPreviewBakeAndClear()
        {
            using (var job = new EtoJob())
            {
                Guid beam = job.Line(Point3d.Origin, new Point3d(2000, 0, 0));
                Guid plain = job.Line(new Point3d(0, 1000, 0), new Point3d(2000, 1000, 0));
                WeightData.Assign(job.Doc.Objects.FindId(beam), "FB80x8-AH36 Steel", WeightType.Length, 5.024);
                // The conduit and its list of preview breps are private, so reflection reads them
                // to see what would be drawn.
                var conduit = (DisplayConduit)typeof(csGeometryWeightHandler).GetField("Conduit", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var previewed = (IList)conduit.GetType().GetField("_breps", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(conduit);
                int objects = job.Doc.Objects.Count();

                // A curve without a beam profile is skipped.
                job.Click("btnPreviewBeams", plain + " _Enter _Enter");
                Assert.Contains("1 curve(s) skipped (no T/FB beam profile assigned).", job.CommandLine);
                Assert.False(conduit.Enabled);

                // Enter takes every curve with a profile; the preview adds nothing to the model.
                job.Select();
                job.Click("btnPreviewBeams", "_Enter _Enter");
                Assert.True(conduit.Enabled);
                // 80 mm × 8 mm × 2000 mm = 1,280,000 mm3, to three decimals.
                Assert.Equal(80 * 8 * 2000, VolumeMassProperties.Compute((Brep)Assert.Single(previewed)).Volume, 3);
                Assert.Equal(objects, job.Doc.Objects.Count());

                // Baking keeps the solid on a layer named after the profile, web towards the inside.
                job.Click("btnBakeBeams", "_Enter 0,0,500");
                var baked = job.Doc.Objects.Single(o => o.Geometry is Brep);
                Assert.Equal("BrareLin::FB80x8", job.Doc.Layers[baked.Attributes.LayerIndex].FullPath);
                var box = baked.Geometry.GetBoundingBox(true);
                // The point 0,0,500 typed with the bake sets the side: the web runs from Z 0 to
                // 80, and the 8 mm thickness sits centred on Y 0, from -4 to 4.
                Assert.Equal(new[] { 0.0, -4, 0, 2000, 4, 80 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }.Select(v => Math.Round(v, 6)));
                Assert.Contains("1 beam solid(s) baked under layer BrareLin.", job.CommandLine);

                // Clearing empties the preview list and turns the conduit off.
                job.Click("btnClearBeamPreview");
                Assert.Empty(previewed);
                Assert.False(conduit.Enabled);
            }
        }
    }
}
