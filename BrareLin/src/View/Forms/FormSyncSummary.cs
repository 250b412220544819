using BrareLin.Logic.Handlers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Confirmation before moved weight points are written back: one row per weight point with
    /// its old and new LCG / TCG / VCG and where the new position comes from (its dot or its
    /// linked objects). Unticked rows are not written. On OK, <see cref="AcceptedRows"/> holds the
    /// ticked rows.
    /// </summary>
    public class FormSyncSummary : Form
    {
        /// <summary>One weight point whose position changed (positions in metres).</summary>
        public class MoveRow
        {
            public int WeightInfoID { get; set; }
            public string Category { get; set; }
            public string Item { get; set; }
            public double OldLcg { get; set; }
            public double OldTcg { get; set; }
            public double OldVcg { get; set; }
            public double NewLcg { get; set; }
            public double NewTcg { get; set; }
            public double NewVcg { get; set; }
            /// <summary>True when the new position is the centre of the linked objects, false
            /// when it is the moved dot.</summary>
            public bool FromLinkedObject { get; set; }
        }

        /// <summary>The ticked rows; empty until OK is pressed.</summary>
        public List<MoveRow> AcceptedRows { get; private set; } = new List<MoveRow>();

        private const string ColPick = "colPick";

        private readonly DataGridView _grid;
        private readonly List<MoveRow> _rows;

        public FormSyncSummary(List<MoveRow> rows)
        {
            _rows = rows ?? new List<MoveRow>();

            Text = "Sync Moved Points → Weight";
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(860, 420);
            MinimumSize = new Size(560, 260);
            TopMost = true;
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            var lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(10, 8, 10, 0),
                Text = _rows.Count + " weight point(s) moved. Positions in metres; changed values are in bold.\n" +
                       "Untick the rows that must keep their recorded position."
            };

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window
            };
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = ColPick, HeaderText = "Write", FillWeight = 7 });
            AddTextColumn("Category", 16);
            AddTextColumn("Item", 20);
            AddTextColumn("From", 10);
            AddTextColumn("LCG old", 8);
            AddTextColumn("LCG new", 8);
            AddTextColumn("TCG old", 8);
            AddTextColumn("TCG new", 8);
            AddTextColumn("VCG old", 8);
            AddTextColumn("VCG new", 8);
            AddTextColumn("Move (mm)", 9);
            _grid.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            var bold = new Font(_grid.Font, FontStyle.Bold);
            foreach (MoveRow r in _rows)
            {
                double dl = r.NewLcg - r.OldLcg, dt = r.NewTcg - r.OldTcg, dv = r.NewVcg - r.OldVcg;
                double moveMm = Math.Sqrt(dl * dl + dt * dt + dv * dv) * 1000.0;
                int i = _grid.Rows.Add(true, r.Category, r.Item, r.FromLinkedObject ? "Linked object" : "Dot",
                    M(r.OldLcg), M(r.NewLcg), M(r.OldTcg), M(r.NewTcg), M(r.OldVcg), M(r.NewVcg),
                    moveMm.ToString("0.#", CultureInfo.CurrentCulture));
                DataGridViewRow row = _grid.Rows[i];
                row.Tag = r;
                // A value that moved by 0.1 mm or more is shown in bold in its "new" column.
                if (Math.Abs(dl) >= 0.0001) row.Cells[5].Style.Font = bold;
                if (Math.Abs(dt) >= 0.0001) row.Cells[7].Style.Font = bold;
                if (Math.Abs(dv) >= 0.0001) row.Cells[9].Style.Font = bold;
            }

            var bottom = csTickListBar.Create(this, _grid, ColPick, "Write", "Cancel", BtnOk_Click);

            Controls.Add(_grid);
            Controls.Add(lblInfo);
            Controls.Add(bottom);
        }

        private void AddTextColumn(string header, float weight)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, ReadOnly = true, FillWeight = weight });
        }

        /// <summary>Metres with three decimals (millimetre resolution).</summary>
        private static string M(double metres)
        {
            return metres.ToString("0.000", CultureInfo.CurrentCulture);
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            _grid.EndEdit();
            var accepted = new List<MoveRow>();
            foreach (DataGridViewRow r in _grid.Rows)
            {
                if (r.Cells[ColPick].Value is bool picked && picked && r.Tag is MoveRow move)
                    accepted.Add(move);
            }
            AcceptedRows = accepted;
        }
    }
}
