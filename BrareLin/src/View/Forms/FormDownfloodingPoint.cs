/*
 * Modal editor that pre-fills its fields from the constructor arguments, validates them when OK is
 * pressed, and only then publishes the parsed values through the read-only properties. Callers
 * should read those properties only after the dialog returns DialogResult.OK. On Cancel, or before
 * a valid OK, they keep their defaults, so PointName is still null. Validation failures keep the
 * dialog open so the user can correct the input.
 */
using BrareLin.Logic.Extensions;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Editor dialog for a user-defined downflooding point.
    /// </summary>
    public class FormDownfloodingPoint : Form
    {
        /// <summary>
        /// Assigned only by BtnOk_Click after every numeric field has been validated.
        /// </summary>
        public string PointName { get; private set; }
        public double Lcg { get; private set; }
        public double Tcg { get; private set; }
        public double Vcg { get; private set; }
        public double OpeningAreaCm2 { get; private set; }
        public double RecessVolumeM3 { get; private set; }
        public bool QuickDraining { get; private set; }

        /// <summary>
        /// Created once and positioned by AddRow; BtnOk_Click reads them back.
        /// </summary>
        private readonly TextBox _tbName = new TextBox();
        private readonly TextBox _tbLcg = new TextBox();
        private readonly TextBox _tbTcg = new TextBox();
        private readonly TextBox _tbVcg = new TextBox();
        private readonly TextBox _tbArea = new TextBox();
        private readonly TextBox _tbRecess = new TextBox();
        private readonly CheckBox _cbQuickDrain = new CheckBox();

        public FormDownfloodingPoint(string name = "", double lcg = 0, double tcg = 0, double vcg = 0,
            double openingAreaCm2 = 0, double recessVolumeM3 = 0, bool quickDraining = false)
        {
            Text = "Downflooding Point";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(280, 300);
            TopMost = true;

            // Rows are 30 pixels apart starting at y = 15, so the sixth row sits at 165 and the
            // checkbox follows at 195.
            AddRow("Name:", _tbName, 15);
            AddRow("LCG (m):", _tbLcg, 45);
            AddRow("TCG (m):", _tbTcg, 75);
            AddRow("VCG (m):", _tbVcg, 105);
            AddRow("Area (cm²):", _tbArea, 135);
            AddRow("Recess (m³):", _tbRecess, 165);

            _cbQuickDrain.Text = "Quick-draining recess";
            _cbQuickDrain.Location = new Point(88, 195);
            _cbQuickDrain.AutoSize = true;
            Controls.Add(_cbQuickDrain);

            var hint = new Label()
            {
                Text = "Area / recess feed the ISO 12217-1 Annex A\nrequired-height factors (0 = not used).",
                Location = new Point(12, 220),
                Size = new Size(256, 30),
                ForeColor = Color.DimGray
            };
            Controls.Add(hint);

            _tbName.Text = name;
            // Values are shown in the current culture, so the user sees the decimal separator they
            // would normally type.
            _tbLcg.Text = lcg.ToString(CultureInfo.CurrentCulture);
            _tbTcg.Text = tcg.ToString(CultureInfo.CurrentCulture);
            _tbVcg.Text = vcg.ToString(CultureInfo.CurrentCulture);
            _tbArea.Text = openingAreaCm2.ToString(CultureInfo.CurrentCulture);
            _tbRecess.Text = recessVolumeM3.ToString(CultureInfo.CurrentCulture);
            _cbQuickDrain.Checked = quickDraining;

            var btnOk = new Button()
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(80, 260),
                Size = new Size(85, 27)
            };
            // The OK button's own DialogResult would close the form after this handler, unless the
            // handler resets it.
            btnOk.Click += BtnOk_Click;

            var btnCancel = new Button()
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(180, 260),
                Size = new Size(85, 27)
            };

            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
        }

        private void AddRow(string label, TextBox tb, int y)
        {
            // The label is shifted 3 pixels down so its text lines up with the text box beside it;
            // labels are 70 wide and text boxes start at x = 88.
            Controls.Add(new Label() { Text = label, Location = new Point(12, y + 3), Size = new Size(70, 18) });
            tb.Location = new Point(88, y);
            tb.Size = new Size(157, 22);
            Controls.Add(tb);
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // All three coordinates are required; a blank or non-numeric value in any of them
            // blocks OK.
            if (!_tbLcg.Text.TryToNumber(out double lcg) || !_tbTcg.Text.TryToNumber(out double tcg) ||
                !_tbVcg.Text.TryToNumber(out double vcg))
            {
                MessageBox.Show(this, "Please enter valid numeric coordinates (metres).",
                    "Downflooding Point", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resetting to None cancels the close that the OK button's DialogResult would
                // otherwise cause, keeping the dialog open for correction.
                DialogResult = DialogResult.None;
                return;
            }

            // Area and recess must be numeric; a blank field is left as "not used" and clamped at
            // zero below.
            if ((!_tbArea.Text.TryToNumber(out double area) && !string.IsNullOrWhiteSpace(_tbArea.Text)) ||
                (!_tbRecess.Text.TryToNumber(out double recess) && !string.IsNullOrWhiteSpace(_tbRecess.Text)))
            {
                MessageBox.Show(this, "Please enter a valid numeric area (cm²) and recess volume (m³).",
                    "Downflooding Point", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // A blank name falls back to "DF"; otherwise surrounding spaces are removed, e.g. "
            // Vent 1 " becomes "Vent 1".
            PointName = string.IsNullOrWhiteSpace(_tbName.Text) ? "DF" : _tbName.Text.Trim();
            Lcg = lcg;
            Tcg = tcg;
            Vcg = vcg;
            // Negative entries cannot be stored: an area of -5 is saved as 0, the same value that
            // means "not used".
            OpeningAreaCm2 = Math.Max(0, area);
            RecessVolumeM3 = Math.Max(0, recess);
            QuickDraining = _cbQuickDrain.Checked;
        }
    }
}
