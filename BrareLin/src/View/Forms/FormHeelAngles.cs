using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Heel sweep dialog for the GZ curve: heel range and step, the side to heel to, and the trim
    /// mode. It opens with the sweep saved last time and, on OK, saves the new one to the GZ
    /// settings, which the Limiting KG calculation reads as the committed sweep.
    /// </summary>
    public class FormHeelAngles : Form
    {
        /// <summary>First heel angle of the sweep (degrees).</summary>
        public double HeelFrom { get; private set; }

        /// <summary>Last heel angle of the sweep (degrees).</summary>
        public double HeelTo { get; private set; }

        /// <summary>Heel angle step (degrees).</summary>
        public double HeelStep { get; private set; }

        /// <summary>The side the vessel is heeled to.</summary>
        public HeelDirection Direction { get; private set; }

        /// <summary>Trim held fixed while heeling, or found free at each angle.</summary>
        public GZTrimMode TrimMode { get; private set; }

        /// <summary>Trim used in fixed-trim mode (m, positive by the stern).</summary>
        public double FixedTrim { get; private set; }

        private readonly TextBox _tbFrom = new TextBox();
        private readonly TextBox _tbTo = new TextBox();
        private readonly TextBox _tbStep = new TextBox();
        private readonly RadioButton _rbStarboard = new RadioButton();
        private readonly RadioButton _rbPort = new RadioButton();
        private readonly RadioButton _rbBoth = new RadioButton();
        private readonly RadioButton _rbFixedTrim = new RadioButton();
        private readonly RadioButton _rbFreeTrim = new RadioButton();
        private readonly TextBox _tbFixedTrim = new TextBox();

        public FormHeelAngles()
        {
            Text = "GZ Heel Angles";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(300, 330);
            TopMost = true;
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            var grpHeel = new GroupBox { Text = "Heel angles (deg)", Location = new Point(12, 10), Size = new Size(276, 110) };
            AddRow(grpHeel, "From:", _tbFrom, 22);
            AddRow(grpHeel, "To:", _tbTo, 50);
            AddRow(grpHeel, "Step:", _tbStep, 78);
            Controls.Add(grpHeel);

            var grpSide = new GroupBox { Text = "Heel to", Location = new Point(12, 126), Size = new Size(276, 50) };
            _rbStarboard.Text = "Starboard";
            _rbStarboard.Location = new Point(12, 20);
            _rbStarboard.Size = new Size(86, 22);
            _rbPort.Text = "Port";
            _rbPort.Location = new Point(104, 20);
            _rbPort.Size = new Size(60, 22);
            _rbBoth.Text = "Both";
            _rbBoth.Location = new Point(170, 20);
            _rbBoth.Size = new Size(60, 22);
            grpSide.Controls.Add(_rbStarboard);
            grpSide.Controls.Add(_rbPort);
            grpSide.Controls.Add(_rbBoth);
            Controls.Add(grpSide);

            var grpTrim = new GroupBox { Text = "Trim", Location = new Point(12, 182), Size = new Size(276, 96) };
            _rbFreeTrim.Text = "Free to trim";
            _rbFreeTrim.Location = new Point(12, 20);
            _rbFreeTrim.AutoSize = true;
            _rbFixedTrim.Text = "Fixed trim (m, + by stern):";
            _rbFixedTrim.Location = new Point(12, 46);
            _rbFixedTrim.AutoSize = true;
            _tbFixedTrim.Location = new Point(190, 44);
            _tbFixedTrim.Size = new Size(72, 22);
            _rbFixedTrim.CheckedChanged += (s, e) => _tbFixedTrim.Enabled = _rbFixedTrim.Checked;
            grpTrim.Controls.Add(_rbFreeTrim);
            grpTrim.Controls.Add(_rbFixedTrim);
            grpTrim.Controls.Add(_tbFixedTrim);
            Controls.Add(grpTrim);

            var btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(112, 292),
                Size = new Size(85, 27)
            };
            btnOk.Click += BtnOk_Click;
            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(203, 292),
                Size = new Size(85, 27)
            };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            LoadSettings();
        }

        /// <summary>Label on the left, text box on the right, inside a group box.</summary>
        private static void AddRow(Control parent, string label, TextBox tb, int y)
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), Size = new Size(60, 18) });
            tb.Location = new Point(80, y);
            tb.Size = new Size(100, 22);
            parent.Controls.Add(tb);
        }

        /// <summary>Fills the controls from the saved GZ settings.</summary>
        private void LoadSettings()
        {
            var s = Properties.Settings.Default;
            _tbFrom.Text = s.GZHeelFrom.ToString(CultureInfo.CurrentCulture);
            _tbTo.Text = s.GZHeelTo.ToString(CultureInfo.CurrentCulture);
            _tbStep.Text = s.GZHeelStep.ToString(CultureInfo.CurrentCulture);
            // The stored side is the HeelDirection value: 0 starboard, 1 port, 2 both.
            switch ((HeelDirection)s.GZHeelDirection)
            {
                case HeelDirection.Port: _rbPort.Checked = true; break;
                case HeelDirection.Both: _rbBoth.Checked = true; break;
                default: _rbStarboard.Checked = true; break;
            }
            _tbFixedTrim.Text = s.GZFixedTrim.ToString(CultureInfo.CurrentCulture);
            if ((GZTrimMode)s.GZTrimMode == GZTrimMode.FreeToTrim)
                _rbFreeTrim.Checked = true;
            else
                _rbFixedTrim.Checked = true;
            _tbFixedTrim.Enabled = _rbFixedTrim.Checked;
        }

        /// <summary>
        /// Checks the sweep (0 ≤ from &lt; to ≤ 180, step &gt; 0) and saves it. A failed check keeps
        /// the dialog open; the properties are set only on a successful OK.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            double trim = 0.0;
            if (!_tbFrom.Text.TryToNumber(out double from) || !_tbTo.Text.TryToNumber(out double to) ||
                !_tbStep.Text.TryToNumber(out double step) ||
                (_rbFixedTrim.Checked && !_tbFixedTrim.Text.TryToNumber(out trim)))
            {
                Refuse("Please enter numeric values.");
                return;
            }
            if (from < 0 || to > 180 || from >= to)
            {
                Refuse("The heel range must run upwards within 0 to 180 degrees.");
                return;
            }
            if (step <= 0 || step > to - from)
            {
                Refuse("The step must be greater than 0 and no larger than the heel range.");
                return;
            }

            HeelFrom = from;
            HeelTo = to;
            HeelStep = step;
            Direction = _rbPort.Checked ? HeelDirection.Port : _rbBoth.Checked ? HeelDirection.Both : HeelDirection.Starboard;
            TrimMode = _rbFreeTrim.Checked ? GZTrimMode.FreeToTrim : GZTrimMode.FixedTrim;
            FixedTrim = _rbFixedTrim.Checked ? trim : 0.0;

            var s = Properties.Settings.Default;
            s.GZHeelFrom = HeelFrom;
            s.GZHeelTo = HeelTo;
            s.GZHeelStep = HeelStep;
            s.GZHeelDirection = (int)Direction;
            s.GZTrimMode = (int)TrimMode;
            s.GZFixedTrim = FixedTrim;
            try { s.Save(); }
            catch (Exception ex) { csLogger.log("GZ heel settings could not be saved: " + ex.Message); }
        }

        private void Refuse(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Keeps the dialog open despite the OK button's own DialogResult.
            DialogResult = DialogResult.None;
        }
    }
}
