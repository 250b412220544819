/*
 * Tests that drive the panel's Loadcases tab and its FormLoadCaseItems editor as a user would, by
 * reaching private controls, clicking buttons and answering the message boxes that open. Each test
 * makes its own project through OpenCases and, where it needs existing cases, writes them straight
 * through repoYacht. It then reads back the list view or the editor grid as pipe-joined text, and
 * sometimes the database too. Expected message strings pair each box's caption with its text, so
 * an empty caption reads as ": text".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using TorriTra;
using TorriTra.DataAccessLayer;
using Xunit;
using static BrareLin.Tests.Jobs.LoadCases.LoadCaseDesk;
using static BrareLin.Tests.Jobs.Tanks.TankDesk;

namespace BrareLin.Tests.Jobs.LoadCases
{
    /// <summary>
    /// The Loadcases tab and its editor on a database project (with FormNewTankFill).
    /// FW half full is 2 t at (6, 0, 0.25) m; DO half full is 0.85 t at (1.5, 0, 0.125) m.
    /// </summary>
    [Collection("Plug-in")]
    public class LoadCasesTabTests : IDisposable
    {
        /// <summary>
        /// The shared plug-in fixture. It is handed to OpenCases, and SavesTheLoadCase also uses
        /// its database for a second project.
        /// </summary>
        private readonly PluginFixture fixture;

        public LoadCasesTabTests(PluginFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Closes every editor left open and brings the Hydrostatics tab forward. Without this, a
        /// later test's Add would bring back this test's editor, since Add reuses an open one.
        /// </summary>
        public void Dispose()
        {
            Leave<FormLoadCaseItems>();
        }

        private static ListView List(ucLoadCases tab)
        {
            return Field<ListView>(tab, "lvLoadCase");
        }

        /// <summary>
        /// Each row without its hidden id column, joined by "|": name, mass, then the three
        /// centres, e.g. "LightShip|20.000|4.000|0.000|1.500".
        /// </summary>
        private static string[] ListLines(ucLoadCases tab)
        {
            return Rows(List(tab)).Select(r => string.Join("|", r)).ToArray();
        }

        /// <summary>
        /// Saves a case behind the tab's back. The trailing 5, 0.1 and 0.6 come back as the last
        /// three list columns, as in "Arrival|2.500|5.000|0.100|0.600".
        /// </summary>
        private static void SaveCase(int yachtId, string name, double mass, params LoadCaseItem[] items)
        {
            repoYacht.SaveLoadCaseItems(yachtId, items.ToList(), name, mass, 5, 0.1, 0.6);
        }

        private static LoadCaseItem Stores(string mass)
        {
            // The total mass keeps the caller's text, so a kilogram figure such as "2000" is
            // stored unconverted.
            return new LoadCaseItem { CustomItemName = "Stores", Quantity = 1, UnitMassTonne = double.Parse(mass), TotalMassTonne = mass, LongitudinalArm = 5, VerticalArm = 1, FSMType = "1" };
        }

        [Fact]
        public void ListsTheLoadCases()
        {
            var tab = OpenCases(fixture, "List cases", out int yachtId);
            // A fresh project lists only its LightShip case.
            Assert.Equal(new[] { "LightShip|20.000|4.000|0.000|1.500" }, ListLines(tab));

            // A case saved elsewhere shows after a refresh.
            SaveCase(yachtId, "Arrival", 2.5, Stores("2.5"));
            // The list does not see a case saved through the repository until Refresh is pressed.
            Field<Button>(tab, "btnRefresh").PerformClick();
            Assert.Equal(new[] { "LightShip|20.000|4.000|0.000|1.500", "Arrival|2.500|5.000|0.100|0.600" }, ListLines(tab));
            Assert.Equal("List cases", Field<Label>(tab, "lblProjectName").Text);
        }

        [Fact]
        public void CreatesALoadCaseWithEveryTankHalfFull()
        {
            // The hull is left unloaded, and a Void room is added with all six planes at zero.
            var tab = OpenCases(fixture, "New case", out int yachtId, false, Box("Void", 0, 0, 0, 0, 0, 0));
            Assert.Equal(new[] { "Hull Not Selected: Please select a hull before creating a load case." }, Click(tab, "btnAddTank"));

            var panel = ucAutoFloatTabControl.Instance;
            // Load Hull lives on the Hydrostatics tab, so the test switches there and back.
            Field<Button>(Show<ucAutoFloat>(panel), "btnLoadHull").PerformClick();
            Show<ucLoadCases>(panel);
            Assert.Equal(new[] { "Undefined Tanks: Some tanks are not defined. Please define them first." }, Click(tab, "btnAddTank"));

            // With the zero-sized Void deleted, Add raises no message and opens the editor.
            repoYacht.DeleteCompartments(repoYacht.GetCompartmentRecordsByYachtId(yachtId).Where(c => c.Name == "Void").Select(c => c.ID).ToList(), out _);
            Assert.Empty(Click(tab, "btnAddTank"));
            FormLoadCaseItems form = Editor(tab);
            Assert.Equal("NewLoadCase", Field<TextBox>(form, "tboxName").Text);
            // The tanks come in the order the database gives them.
            string[] lines = Lines(form);
            // The two tank rows are sorted before comparing. Totals: 20 + 0.85 + 2 = 22.85 t, LCG
            // (80 + 1.275 + 12) / 22.85 = 4.082, VCG (30 + 0.106 + 0.5) / 22.85 = 1.339.
            Assert.Equal(new[]
            {
                "LightShip|1|20.000|20.000|0.000|0.000|4.000|0.000|1.500|",
                "DO|%50|1.700|0.850|2.000|1.000|1.500|0.000|0.125|",
                "FW|%50|4.000|2.000|4.000|2.000|6.000|0.000|0.250|",
                "Total Loadcase|||22.850|6.000|3.000|4.082|0.000|1.339|0.000",
                "FS correction||||||||0.000|0.000",
                "VCG fluid||||||||1.339|"
            }, lines.Take(1).Concat(lines.Skip(1).Take(2).OrderBy(l => l)).Concat(lines.Skip(3)));

            // One editor at a time: Add again brings the open one forward.
            Click(tab, "btnAddTank");
            Assert.Same(form, Editor(tab));
        }

        [Fact]
        public void OpensASavedCaseHealsKilogramsAndOffersMissingTanks()
        {
            var tab = OpenCases(fixture, "Open case", out int yachtId);
            // Stores written in kilograms against a 2 t case.
            SaveCase(yachtId, "Departure", 2, Stores("2000"));
            Field<Button>(tab, "btnRefresh").PerformClick();

            // With no row selected the tab refuses to edit; the LightShip case is refused too.
            Assert.Equal(new[] { ": Please select a load case." }, Click(tab, "btnEditTank"));
            Select(List(tab), "LightShip");
            Assert.Equal(new[] { ": LightShip load case cannot be edited." }, Click(tab, "btnEditTank"));

            // The missing tanks are offered ticked at 50 %; a fill that is no number is refused.
            Select(List(tab), "Departure");
            var offered = new List<string>();
            // The callback answers FormNewTankFill. Its rows are sorted by name, so rows[0] is DO
            // and rows[1] is FW. DO is unticked, and FW's fill is first refused as "abc", then
            // accepted as 75.
            var seen = Modals.Answer(() => Field<Button>(tab, "btnEditTank").PerformClick(), f =>
            {
                var rows = f.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().OrderBy(r => r.Cells["colName"].Value).ToList();
                offered.AddRange(rows.Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
                rows[0].Cells["colPick"].Value = false;
                rows[1].Cells["colFill"].Value = "abc";
                Button add = All(f).OfType<Button>().Single(b => b.Text == "Add");
                offered.AddRange(Modals.Answer(() => add.PerformClick()));
                rows[1].Cells["colFill"].Value = "75";
                add.PerformClick();
            });
            Assert.Equal(new[] { "FormNewTankFill: Tanks not in this load case" }, seen);
            Assert.Equal(new[] { "True|DO|2.00|50", "True|FW|4.00|50", "Tanks not in this load case: Fill of \"FW\" must be a number from 0 to 100 %." }, offered);

            FormLoadCaseItems form = Editor(tab);
            // The 2000 stores now read 2 t. FW at 75 % is 3 t with VCG 0.375, giving LCG (10 + 18)
            // / 5 = 5.6 and VCG (2 + 1.125) / 5 = 0.625.
            Assert.Equal(new[]
            {
                "Stores|1|2.000|2.000||0.000|5.000||1.000|",
                "FW|%75|4.000|3.000|4.000|3.000|6.000|0.000|0.375|0.000",
                "Total Loadcase|||5.000|4.000|3.000|5.600|0.000|0.625|0.000",
                "FS correction||||||||0.000|0.000",
                "VCG fluid||||||||0.625|"
            }, Lines(form));
        }

        [Fact]
        public void DeletesALoadCase()
        {
            var tab = OpenCases(fixture, "Delete case", out int yachtId);
            SaveCase(yachtId, "Arrival", 2.5, Stores("2.5"));
            SaveCase(yachtId, "Departure", 3, Stores("3"));
            Field<Button>(tab, "btnRefresh").PerformClick();

            Assert.Equal(new[] { ": Please select a load case to delete." }, Click(tab, "btnDeleteTank"));
            Select(List(tab), "Arrival");
            // Answering No keeps all three cases listed.
            Assert.Equal(new[] { "Confirm Delete: Are you sure you want to delete this load case?" }, Click(tab, "btnDeleteTank", "No"));
            Assert.Equal(3, List(tab).Items.Count);

            // The hidden first column holds the case's database id, which is then checked to be
            // gone.
            int id = int.Parse(List(tab).SelectedItems[0].Text);
            Assert.Equal(": Load case deleted successfully.", Click(tab, "btnDeleteTank", "Yes").Last());
            Assert.Equal(new[] { "LightShip", "Departure" }, Rows(List(tab)).Select(r => r[0]));
            Assert.Null(repoLoadCase.GetById(id));
        }

        [Fact]
        public void EditsTheItemsInTheGrid()
        {
            var tab = OpenCases(fixture, "Edit items", out int yachtId);
            SaveCase(yachtId, "Arrival", 2.5, Stores("2.5"));
            Click(tab, "btnAddTank");
            FormLoadCaseItems form = Editor(tab);
            DataGridView grid = Grid(form);

            // A fill typed as a fraction (Mono raises no CellParsing, so "25" would stay 25); the
            // FSM type pasted by its name (Mono's drop-down cell commits the name, not the code).
            Type(grid, Row(form, "FW"), "colQuantity", "0.25");
            Paste(form, Row(form, "FW"), "colFsmType", "Max");
            // At a fraction of 0.25, FW carries 1 t with its VCG halved to 0.125.
            Assert.Equal("FW|%25|4.000|1.000|4.000|1.000|6.000|0.000|0.125|1.333", Line(form, "FW"));

            // A load of our own, added below the current row and moved up with Alt+↑.
            Click(form, "btnAddLoad");
            // The added load row becomes the current cell, just below FW.
            int crew = grid.CurrentCell.RowIndex;
            Assert.Equal(Row(form, "FW") + 1, crew);
            Type(grid, crew, "colItemName", "Crew");
            Type(grid, crew, "colQuantity", "4");
            Type(grid, crew, "colUnitMassTonne", "0.08");
            // OnKeyDown is protected, so Raise calls it by reflection to send Alt+Up.
            Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Alt | Keys.Up));
            Assert.Equal((crew - 1, crew), (Row(form, "Crew"), Row(form, "FW")));
            // Mono's grid moves the current cell on ↑ even when the key was handled: click Crew again.
            grid.CurrentCell = grid.Rows[crew - 1].Cells["colItemName"];
            Click(form, "btnMoveDown");
            Assert.Equal((crew, crew - 1), (Row(form, "Crew"), Row(form, "FW")));

            // Pasted text: a percentage for a tank; text that is no number leaves a mass alone.
            Paste(form, Row(form, "DO"), "colQuantity", "40");
            Paste(form, Row(form, "Crew"), "colUnitMassTonne", "abc");
            // DO at 40 % carries 0.68 t. Crew keeps 0.08 t each, so its total is 4 × 0.08 = 0.32
            // t.
            Assert.Equal("DO|%40|1.700|0.680|2.000|0.800|1.500|0.000|0.100|", Line(form, "DO"));
            Assert.Equal("Crew|4|0.080|0.320|0.000|0.000||||", Line(form, "Crew"));
            // 20 + 0.68 + 1 + 0.32 = 22 t.
            Assert.StartsWith("Total Loadcase|||22.000|", Line(form, "Total Loadcase"));

            // Ctrl+C copies the selected cells as shown.
            grid.ClearSelection();
            grid.Rows[Row(form, "FW")].Cells["colItemName"].Selected = true;
            grid.Rows[Row(form, "FW")].Cells["colQuantity"].Selected = true;
            Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.C));
            // The copied cells are tab-separated, in the text the grid shows.
            Assert.Equal("FW\t%25", Clipboard.GetText());

            // Another case's tab shows that case; coming back keeps the edits.
            var cases = Field<TabControl>(form, "tabsCases");
            Assert.Equal(new[] { "Arrival", "NewLoadCase" }, cases.TabPages.Cast<TabPage>().Select(p => p.Text));
            // Switching cases can open a modal box, so the change runs inside Modals.Answer.
            Modals.Answer(() => cases.SelectedIndex = 0);
            Assert.Equal("Arrival", Field<TextBox>(form, "tboxName").Text);
            Assert.StartsWith("Stores|1|2.500|2.500|", Lines(form)[0]);
            cases.SelectedIndex = 1;
            Assert.Equal("FW|%25|4.000|1.000|4.000|1.000|6.000|0.000|0.125|1.333", Line(form, "FW"));
        }

        [Fact]
        public void SavesTheLoadCase()
        {
            var tab = OpenCases(fixture, "Save case", out int yachtId);
            Click(tab, "btnAddTank");
            FormLoadCaseItems form = Editor(tab);
            Field<TextBox>(form, "tboxName").Text = "Departure";
            int diesel = Row(form, "DO");
            // Blanking DO's name makes Save fail, and the grid's current cell moves to that row.
            Type(Grid(form), diesel, "colItemName", "");
            Assert.Equal(new[] { "Validation Error: The highlighted row (mass 0.850 t, LCG 1.500, TCG 0.000, VCG 0.125) has no item name. Type a name or delete the row." },
                Click(form, "btnSave"));
            Assert.Equal(diesel, Grid(form).CurrentCell.RowIndex);

            // Another project picked meanwhile on the Hydrostatics tab: the case stays with its own.
            var panel = ucAutoFloatTabControl.Instance;
            var hydro = Show<ucAutoFloat>(panel);
            // A second project is picked on the Hydrostatics tab while the editor stays open.
            PanelTests.SelectProject(hydro, Db.ProjectDbTests.NewProject(fixture.Db, "Save case other"));
            Type(Grid(form), diesel, "colItemName", "Diesel");
            // A load added and only named is saved with its zero mass.
            Click(form, "btnAddLoad");
            Type(Grid(form), Grid(form).CurrentCell.RowIndex, "colItemName", "Spares");
            // A successful save closes the editor.
            Assert.Equal(new[] { "Information: Load case items have been saved successfully." }, Click(form, "btnSave"));
            Assert.True(form.IsDisposed);
            PanelTests.SelectProject(hydro, yachtId);
            Show<ucLoadCases>(panel);
            // The list is read back on the original project. Departure totals match the
            // all-half-full case, since the tanks stay at 50 %.
            Assert.Equal(new[] { "LightShip|20.000|4.000|0.000|1.500", "Departure|22.850|4.082|0.000|1.339" }, ListLines(tab));

            LoadCase saved = repoYacht.getLoadCasesByYachtId(yachtId).Single(c => c.Name == "Departure");
            Assert.Equal(("HydroStab", 22.85), (saved.Source, saved.TotalMassTonne.Value));
            // Item masses come back as text with six decimals. The named-only Spares row is stored
            // at zero.
            Assert.Equal(new[] { "Diesel|0.850000", "FW|2.000000", "LightShip|20.000000", "Spares|0.000000" },
                repoLoadCase.GetLoadCaseItemsByLoadCaseId(saved.ID).Select(i => i.CustomItemName + "|" + i.TotalMassTonne).OrderBy(l => l));
        }
    }
}
