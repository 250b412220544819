using System.Linq;
using System.Windows.Forms;
using BrareLin.Tests.Host;
using BrareLin.View.Forms;
using BrareLin.View.UserControls;
using TorriTra;
using static BrareLin.Tests.Jobs.Tanks.TankDesk;

namespace BrareLin.Tests.Jobs.LoadCases
{
    /// <summary>
    /// A database project for the load-case jobs: the box hull, a light ship of 20 t at
    /// (4, 0, 1.5) m, and two box tanks cut out of the hull — "FW" (2 × 2 × 1 m = 4 m³ of fresh
    /// water, 1000 kg/m³, centred at x 6 m) and "DO" (1 × 4 × 0.5 m = 2 m³ of diesel, 850 kg/m³,
    /// centred at x 1.5 m) — with the Loadcases tab in front.
    /// </summary>
    internal static class LoadCaseDesk
    {
        public static ucLoadCases OpenCases(PluginFixture fixture, string name, out int yachtId, bool loadHull = true, params Compartment[] more)
        {
            Compartment fw = Box("FW", 5000, 7000, -1000, 1000, 0, 1000);
            fw.Volume = 4;
            Compartment diesel = Box("DO", 1000, 2000, -2500, 2500, 0, 500, 850);
            diesel.Volume = 2;
            var panel = Tanks.TankDesk.Open(fixture, name, out yachtId, loadHull, new[] { fw, diesel }.Concat(more).ToArray());
            fixture.Db.Exec("UPDATE dbo.\"LoadCase\" SET \"TotalMassTonne\" = 20000, \"Longitudinal_Arm\" = 4, \"Transversal_Arm\" = 0, \"Vertical_Arm\" = 1.5 "
                + "WHERE \"Source\" = 'LightShip' AND \"YachtID\" = " + yachtId);
            return Show<ucLoadCases>(panel);
        }

        /// <summary>The load-case editor the tab has open.</summary>
        public static FormLoadCaseItems Editor(ucLoadCases tab)
        {
            return Field<FormLoadCaseItems>(tab, "_openLoadCaseForm");
        }

        public static DataGridView Grid(FormLoadCaseItems form)
        {
            return Field<DataGridView>(form, "dgvLoadCase");
        }

        /// <summary>
        /// The grid's rows as shown, one line each: name, quantity, unit and total mass, unit and
        /// total volume, the three arms and the free-surface moment (the FSM type is left out).
        /// </summary>
        public static string[] Lines(FormLoadCaseItems form)
        {
            return Grid(form).Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible && c.OwningColumn.Name != "colFsmType").Select(c => c.FormattedValue)))
                .ToArray();
        }

        /// <summary>The line of the named row.</summary>
        public static string Line(FormLoadCaseItems form, string name)
        {
            return Lines(form).Single(l => l.StartsWith(name + "|"));
        }

        /// <summary>Index of the named row.</summary>
        public static int Row(FormLoadCaseItems form, string name)
        {
            return Lines(form).ToList().FindIndex(l => l.StartsWith(name + "|"));
        }

        /// <summary>Puts text on the clipboard and presses Ctrl+V in the grid with the given cell selected.</summary>
        public static void Paste(FormLoadCaseItems form, int row, string column, string text)
        {
            DataGridView grid = Grid(form);
            grid.CurrentCell = grid.Rows[row].Cells[column];
            grid.ClearSelection();
            grid.CurrentCell.Selected = true;
            Clipboard.SetText(text);
            Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
        }
    }
}
