using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TorriTra;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Offers the tanks that a load case does not hold yet: each with a tick box and a fill level
    /// in percent. On OK, <see cref="Rows"/> lists the ticked tanks with their fill as a fraction.
    /// </summary>
    public class FormNewTankFill : Form
    {
        /// <summary>A tank picked for the load case and its fill (0..1).</summary>
        public class TankRow
        {
            public int CompartmentID { get; set; }
            public double Fill { get; set; }
        }

        /// <summary>The ticked tanks; empty until OK is pressed.</summary>
        public List<TankRow> Rows { get; private set; } = new List<TankRow>();

        private const string ColPick = "colPick";
        private const string ColName = "colName";
        private const string ColVolume = "colVolume";
        private const string ColFill = "colFill";

        private readonly DataGridView _grid;
        private readonly List<Compartment> _tanks;

        public FormNewTankFill(string loadCaseName, List<Compartment> missingTanks)
        {
            _tanks = missingTanks ?? new List<Compartment>();

            Text = "Tanks not in this load case";
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(440, 360);
            MinimumSize = new Size(360, 260);
            TopMost = true;
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            var lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 8, 10, 0),
                Text = _tanks.Count + " tank(s) of this project are not in the load case \"" + loadCaseName +
                       "\".\nTick the ones to add and give their fill level."
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window
            };
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = ColPick, HeaderText = "Add", FillWeight = 12 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColName, HeaderText = "Tank", ReadOnly = true, FillWeight = 48 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColVolume, HeaderText = "Capacity (m³)", ReadOnly = true, FillWeight = 20 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColFill, HeaderText = "Fill (%)", FillWeight = 20 });
            // A tick is committed at once, not when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            // Every tank starts ticked at 50 %, the fill a new load case gives its tanks.
            foreach (Compartment t in _tanks)
            {
                int i = _grid.Rows.Add(true, t.Name, t.Volume.ToString("0.00", CultureInfo.CurrentCulture),
                                       50.0.ToString(CultureInfo.CurrentCulture));
                _grid.Rows[i].Tag = t.ID;
            }

            var bottom = csTickListBar.Create(this, _grid, ColPick, "Add", "Skip", BtnOk_Click);

            // The Fill grid is added first so it takes the space the docked label and bar leave.
            Controls.Add(_grid);
            Controls.Add(lblInfo);
            Controls.Add(bottom);
        }

        /// <summary>
        /// Collects the ticked rows. A fill that is not a number between 0 and 100 keeps the
        /// dialog open and points at the cell.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();
            var rows = new List<TankRow>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (!(r.Cells[ColPick].Value is bool picked) || !picked) continue;

                string text = Convert.ToString(r.Cells[ColFill].Value, CultureInfo.CurrentCulture);
                if (!text.TryToNumber(out double percent) || percent < 0 || percent > 100)
                {
                    MessageBox.Show(this, "Fill of \"" + r.Cells[ColName].Value + "\" must be a number from 0 to 100 %.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _grid.CurrentCell = r.Cells[ColFill];
                    DialogResult = DialogResult.None;
                    return;
                }
                rows.Add(new TankRow { CompartmentID = (int)r.Tag, Fill = percent / 100.0 });
            }
            Rows = rows;
        }
    }
}
