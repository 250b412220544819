using BrareLin.Logic.Handlers;
using Rhino;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Review of the hull check: the problems found on each picked surface, and the choice of
    /// how to go on: cancel, leave the flagged surfaces out of the hull, or use all surfaces
    /// despite the warnings. Closing the window counts as Cancel.
    /// </summary>
    public class FormHullValidation : Form
    {
        /// <summary>What the user chose.</summary>
        public enum Choice
        {
            /// <summary>Keep the current hull; nothing changes.</summary>
            Cancel,
            /// <summary>Use only the surfaces without findings.</summary>
            ExcludeFlagged,
            /// <summary>Use all surfaces despite the warnings.</summary>
            KeepAll
        }

        /// <summary>The user's choice; Cancel until a button is pressed.</summary>
        public Choice Result { get; private set; } = Choice.Cancel;

        private readonly ListView _list;

        internal FormHullValidation(csHullValidator.Report report)
        {
            Text = "Hull Check";
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(600, 340);
            MinimumSize = new Size(460, 240);
            TopMost = true;
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            int flagged = report?.FlaggedIds.Count ?? 0;
            int total = report?.Surfaces.Count ?? 0;
            var lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 48,
                Padding = new Padding(10, 8, 10, 0),
                Text = flagged + " of " + total + " hull surface(s) have problems that can make the hydrostatics wrong.\n" +
                       "Fix them in Rhino, or choose how to go on."
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true,
                GridLines = true,
                HideSelection = false,
                ShowItemToolTips = true
            };
            _list.Columns.Add("Surface", 160);
            _list.Columns.Add("Problem", 420);
            FillList(report);

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 46 };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 8, 10, 0)
            };
            var btnCancel = new Button { Text = "Cancel", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
            btnCancel.Click += (s, e) => Result = Choice.Cancel;
            var btnKeep = new Button { Text = "Use all surfaces", AutoSize = true, Height = 30, DialogResult = DialogResult.OK };
            btnKeep.Click += (s, e) => Result = Choice.KeepAll;
            var btnExclude = new Button { Text = "Leave out flagged", AutoSize = true, Height = 30, DialogResult = DialogResult.OK };
            btnExclude.Click += (s, e) => Result = Choice.ExcludeFlagged;
            // Nothing would be left when every surface is flagged.
            btnExclude.Enabled = flagged < total;
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnKeep);
            buttons.Controls.Add(btnExclude);
            bottom.Controls.Add(buttons);

            Controls.Add(_list);
            Controls.Add(lblInfo);
            Controls.Add(bottom);
            CancelButton = btnCancel;
        }

        /// <summary>One row per problem; the surface is named by its object name, else its id.</summary>
        private void FillList(csHullValidator.Report report)
        {
            if (report == null) return;
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            foreach (csHullValidator.SurfaceResult s in report.Surfaces)
            {
                if (!s.IsFlagged) continue;
                string name = doc?.Objects.FindId(s.Id)?.Attributes.Name;
                string label = string.IsNullOrWhiteSpace(name) ? s.Id.ToString() : name + " (" + s.Id.ToString().Substring(0, 8) + ")";
                foreach (string issue in s.Issues)
                {
                    var item = new ListViewItem(label) { ToolTipText = issue };
                    item.SubItems.Add(issue);
                    _list.Items.Add(item);
                }
            }
        }
    }
}
