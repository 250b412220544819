/*
 * Builds a four-tab dialog that edits the program's settings: calculation mode, stability criteria
 * values and standard switches, report project and company data with a logo path, and the fluid
 * type list. The constructor fills each tab from its store once the designer layout exists. OK
 * saves in a fixed order (criteria, fluids, report settings, mode), stops at the first failure and
 * switches to the tab that failed. The criteria rows come from a list of getter/setter pairs, so
 * one loop each fills, lays out, refreshes and saves all of them.
 */
using System;
using System.Windows.Forms;

using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using BrareLin.Logic;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Modal dialog with Calculation Mode, Criteria, Report and Fluid Types tabs. The caller reads
    /// DialogResult to learn whether OK completed all saves or Cancel was pressed.
    /// </summary>
    public class FormCalculationSettings : Form
    {
        // ---------------------------------------------------------------
        // Criteria tab state / widgets
        // ---------------------------------------------------------------
        private class CriteriaField
        {
            /// <summary>
            /// Row caption shown in the criteria panel, and also quoted in the invalid-number
            /// message in SaveCriteria.
            /// </summary>
            public string Label;
            /// <summary>
            /// Reads the current value of one NhsCriteriaSettings property, so a refresh always
            /// shows the live static value.
            /// </summary>
            public Func<double> Get;
            /// <summary>
            /// Writes a parsed value back into the same NhsCriteriaSettings property that Get
            /// reads.
            /// </summary>
            public Action<double> Set;
            /// <summary>
            /// Null until LayoutFields creates it, so RefreshFieldValues and SaveCriteria must run
            /// only after layout.
            /// </summary>
            public TextBox Box;
        }

        /// <summary>
        /// The order of AddField calls sets the top-to-bottom row order on screen and the order in
        /// which SaveCriteria checks and writes the values.
        /// </summary>
        private readonly List<CriteriaField> _fields = new List<CriteriaField>();

        /// <summary>
        /// The order matters: InitializeComponent must create the radio buttons, pnlCriteria,
        /// tabFluids and the report text boxes before the load and build steps touch them.
        /// </summary>
        public FormCalculationSettings()
        {
            InitializeComponent();
            // Uses the application's logo icon from the project resources for the dialog's title
            // bar.
            this.Icon = BrareLin.Properties.Resources.Logo5_icon;
            // Selects the radio button that matches the stored mode and fills the description
            // label from that choice.
            LoadCurrentMode();
            // Creates the criteria rows and the standards group, then shows the current values.
            BuildCriteriaTab();
            // Builds the fluid grid in code, because the designer leaves tabFluids empty.
            BuildFluidsTab();
            // Fills the Report tab from the application settings and shows the logo preview.
            LoadReportTab();
        }

        /// <summary>Reflects the current static setting, defaulting to Medium.</summary>
        private void LoadCurrentMode()
        {
            // Any mode other than Fast or Precise, including values this switch does not list,
            // selects Medium.
            switch (NhsCalculationSettings.Mode)
            {
                case CalculationMode.Fast:
                    rbFast.Checked = true;
                    break;
                case CalculationMode.Precise:
                    rbPrecise.Checked = true;
                    break;
                default:
                    rbMedium.Checked = true;
                    break;
            }
            // Fills the label here as well, so it does not depend on a CheckedChanged event
            // firing, which only happens when Checked actually changes.
            UpdateDescription();
        }

        /// <summary>
        /// Reads whichever radio button is checked now. The tolerance figures are fixed text: this
        /// form only stores the chosen mode and does not apply tolerances itself.
        /// </summary>
        private void UpdateDescription()
        {
            // The three buttons share grpMode and so exclude each other. A switch fires
            // CheckedChanged on both the old and the new button, and both calls see the same final
            // state.
            if (rbFast.Checked)
            {
                lblDescription.Text =
                    "Fast — uses a looser volume tolerance (≈ 0.5 L) and fewer iterations. "
                    + "Calculations finish quicker but may be slightly less accurate on fine hull forms.";
            }
            else if (rbPrecise.Checked)
            {
                lblDescription.Text =
                    "Precise — uses a tighter volume tolerance (≈ 0.01 L) and allows more iterations. "
                    + "Results are closest to the true value but calculations take longer.";
            }
            else
            {
                lblDescription.Text =
                    "Medium — balanced tolerance (≈ 0.1 L). This is the default behaviour "
                    + "and suits most design tasks.";
            }
        }

        /// <summary>
        /// All three handlers do the same thing, because UpdateDescription works out the state
        /// itself rather than using the sender.
        /// </summary>
        private void rbFast_CheckedChanged(object sender, EventArgs e) => UpdateDescription();
        private void rbMedium_CheckedChanged(object sender, EventArgs e) => UpdateDescription();
        private void rbPrecise_CheckedChanged(object sender, EventArgs e) => UpdateDescription();

        // ===============================================================
        // Criteria tab
        // ===============================================================
        private CheckBox _cbImo;
        private CheckBox _cbIso1;
        private CheckBox _cbIso2;
        private CheckBox _cbIso3;
        private CheckBox _cbPaxCrowd;
        private CheckBox _cbNarrowDecks;
        private CheckBox _cbReserveBuoyancy;
        private ComboBox _cmbCategory;
        private ComboBox _cmbIsoOption;
        private ComboBox _cmbBoatType;
        private TextBox _tbIsoLH;

        /// <summary>
        /// Registers 53 rows in display order, then builds the selector group, then creates the
        /// text boxes, and only then fills them, because RefreshFieldValues needs each Box to
        /// exist.
        /// </summary>
        private void BuildCriteriaTab()
        {
            // Each getter/setter pair must name the same NhsCriteriaSettings property, or a value
            // shown in one row would be saved into a different setting.
            AddField("Area 0°–30° min (m·rad)", () => NhsCriteriaSettings.Area0to30Min_mrad, v => NhsCriteriaSettings.Area0to30Min_mrad = v);
            AddField("Area 0°–40° min (m·rad)", () => NhsCriteriaSettings.Area0to40Min_mrad, v => NhsCriteriaSettings.Area0to40Min_mrad = v);
            AddField("Area 30°–40° min (m·rad)", () => NhsCriteriaSettings.Area30to40Min_mrad, v => NhsCriteriaSettings.Area30to40Min_mrad = v);
            AddField("Max GZ min (m)", () => NhsCriteriaSettings.MaxGZMin_m, v => NhsCriteriaSettings.MaxGZMin_m = v);
            AddField("Max GZ range lower (deg)", () => NhsCriteriaSettings.MaxGZRangeLower_deg, v => NhsCriteriaSettings.MaxGZRangeLower_deg = v);
            AddField("Max GZ range upper (deg)", () => NhsCriteriaSettings.MaxGZRangeUpper_deg, v => NhsCriteriaSettings.MaxGZRangeUpper_deg = v);
            AddField("Angle of max GZ min (deg)", () => NhsCriteriaSettings.AngleOfMaxGZMin_deg, v => NhsCriteriaSettings.AngleOfMaxGZMin_deg = v);
            AddField("Initial GMt min (m)", () => NhsCriteriaSettings.InitialGMtMin_m, v => NhsCriteriaSettings.InitialGMtMin_m = v);
            AddField("Wind pressure P (Pa)", () => NhsCriteriaSettings.WindPressure_Pa, v => NhsCriteriaSettings.WindPressure_Pa = v);
            AddField("Wind constant a", () => NhsCriteriaSettings.WindConstant_a, v => NhsCriteriaSettings.WindConstant_a = v);
            AddField("Gust ratio", () => NhsCriteriaSettings.GustRatio, v => NhsCriteriaSettings.GustRatio = v);
            AddField("Cosine power n", () => NhsCriteriaSettings.CosinePower_n, v => NhsCriteriaSettings.CosinePower_n = v);
            AddField("Roll-back angle (deg)", () => NhsCriteriaSettings.RollBackAngle_deg, v => NhsCriteriaSettings.RollBackAngle_deg = v);
            AddField("Lateral area A (m²)", () => NhsCriteriaSettings.LateralArea_m2, v => NhsCriteriaSettings.LateralArea_m2 = v);
            AddField("Lever height h−H (m)", () => NhsCriteriaSettings.AreaCentroidHeight_m, v => NhsCriteriaSettings.AreaCentroidHeight_m = v);
            AddField("Steady heel max (deg)", () => NhsCriteriaSettings.SteadyHeelMax_deg, v => NhsCriteriaSettings.SteadyHeelMax_deg = v);
            AddField("Area1/Area2 min (%)", () => NhsCriteriaSettings.AreaRatioMin_pct, v => NhsCriteriaSettings.AreaRatioMin_pct = v);
            AddField("Downflooding angle (deg)", () => NhsCriteriaSettings.DownfloodingAngle_deg, v => NhsCriteriaSettings.DownfloodingAngle_deg = v);
            // Counts such as passengers or crew limit are held as doubles here as well, so the box
            // accepts fractions like 2.5 and writes them back unchanged.
            AddField("Pax count nPass", () => NhsCriteriaSettings.PassengerCount, v => NhsCriteriaSettings.PassengerCount = v);
            AddField("Pax mass M (t)", () => NhsCriteriaSettings.PassengerMass_t, v => NhsCriteriaSettings.PassengerMass_t = v);
            AddField("Pax distance from CL D (m)", () => NhsCriteriaSettings.PassengerDistance_m, v => NhsCriteriaSettings.PassengerDistance_m = v);
            AddField("Pax cosine power n", () => NhsCriteriaSettings.PassengerCosinePower_n, v => NhsCriteriaSettings.PassengerCosinePower_n = v);
            AddField("Pax heel max (deg)", () => NhsCriteriaSettings.PassengerHeelMax_deg, v => NhsCriteriaSettings.PassengerHeelMax_deg = v);
            AddField("ISO-3 AVS min (deg)", () => NhsCriteriaSettings.IsoAvsMin_deg, v => NhsCriteriaSettings.IsoAvsMin_deg = v);
            AddField("ISO-1 GZ at 30° min (m)", () => NhsCriteriaSettings.Iso1ResWavesGZMin_m, v => NhsCriteriaSettings.Iso1ResWavesGZMin_m = v);
            AddField("ISO-1 offset-load heel value (deg)", () => NhsCriteriaSettings.Iso1OffsetHeelValue_deg, v => NhsCriteriaSettings.Iso1OffsetHeelValue_deg = v);
            AddField("ISO-1 downflood height value (m)", () => NhsCriteriaSettings.Iso1DownfloodHeightValue_m, v => NhsCriteriaSettings.Iso1DownfloodHeightValue_m = v);
            AddField("ISO-1 freeboard value (m)", () => NhsCriteriaSettings.Iso1FreeboardValue_m, v => NhsCriteriaSettings.Iso1FreeboardValue_m = v);
            AddField("Crew limit CL (persons)", () => NhsCriteriaSettings.CrewLimit, v => NhsCriteriaSettings.CrewLimit = v);
            AddField("Crew area breadth BC (m)", () => NhsCriteriaSettings.CrewAreaBreadth_m, v => NhsCriteriaSettings.CrewAreaBreadth_m = v);
            // A 0 entered in these rows is stored as 0. The substitution named in the label
            // (lateral area, lever h−H and so on) happens wherever the setting is used, not in
            // this form.
            AddField("ISO windage area ALV (m², 0 = lateral area)", () => NhsCriteriaSettings.IsoWindageArea_m2, v => NhsCriteriaSettings.IsoWindageArea_m2 = v);
            AddField("ISO wind lever h (m, 0 = lever h−H)", () => NhsCriteriaSettings.IsoWindageLever_m, v => NhsCriteriaSettings.IsoWindageLever_m = v);
            AddField("Freeboard amidships FM (m, 0 = unknown)", () => NhsCriteriaSettings.IsoFreeboardMid_m, v => NhsCriteriaSettings.IsoFreeboardMid_m = v);
            AddField("Reference sail area AS (m², 0 = no sails)", () => NhsCriteriaSettings.SailAreaAs_m2, v => NhsCriteriaSettings.SailAreaAs_m2 = v);
            AddField("ISO-2 downflood height value (m)", () => NhsCriteriaSettings.Iso2DownfloodHeightValue_m, v => NhsCriteriaSettings.Iso2DownfloodHeightValue_m = v);
            AddField("ISO-2 downflood height min (m, fallback)", () => NhsCriteriaSettings.Iso2DownfloodHeightMin_m, v => NhsCriteriaSettings.Iso2DownfloodHeightMin_m = v);
            AddField("ISO-2 STIX value (0 = computed)", () => NhsCriteriaSettings.Iso2StixValue, v => NhsCriteriaSettings.Iso2StixValue = v);
            AddField("ISO-2 LWL (m, 0 = LH)", () => NhsCriteriaSettings.Iso2Lwl_m, v => NhsCriteriaSettings.Iso2Lwl_m = v);
            AddField("ISO-2 waterline beam BWL (m, 0 = BH)", () => NhsCriteriaSettings.Iso2Bwl_m, v => NhsCriteriaSettings.Iso2Bwl_m = v);
            AddField("ISO-2 sail CoE height hCE (m)", () => NhsCriteriaSettings.Iso2SailCoeHeight_m, v => NhsCriteriaSettings.Iso2SailCoeHeight_m = v);
            AddField("ISO-2 underwater lever hLP (m)", () => NhsCriteriaSettings.Iso2Hlp_m, v => NhsCriteriaSettings.Iso2Hlp_m = v);
            AddField("ISO-2 demihull spacing BCB (m)", () => NhsCriteriaSettings.Iso2Bcb_m, v => NhsCriteriaSettings.Iso2Bcb_m = v);
            AddField("ISO-2 bare-poles wind vBP (kn)", () => NhsCriteriaSettings.Iso2VbpKnots, v => NhsCriteriaSettings.Iso2VbpKnots = v);
            AddField("ISO-2 pitchpole RM area (kN·m·rad)", () => NhsCriteriaSettings.Iso2PitchpoleArea_kNmRad, v => NhsCriteriaSettings.Iso2PitchpoleArea_kNmRad = v);
            AddField("ISO-2 diagonal RM at 1° (N·m)", () => NhsCriteriaSettings.Iso2DiagonalRm1_Nm, v => NhsCriteriaSettings.Iso2DiagonalRm1_Nm = v);
            AddField("ISO-2 knockdown-recovery value (deg)", () => NhsCriteriaSettings.Iso2KnockdownValue_deg, v => NhsCriteriaSettings.Iso2KnockdownValue_deg = v);
            AddField("ISO-2 knockdown-recovery min (deg)", () => NhsCriteriaSettings.Iso2KnockdownMin_deg, v => NhsCriteriaSettings.Iso2KnockdownMin_deg = v);
            AddField("ISO-2 wind stiffness value (deg)", () => NhsCriteriaSettings.Iso2WindStiffnessValue_deg, v => NhsCriteriaSettings.Iso2WindStiffnessValue_deg = v);
            AddField("ISO-2 wind stiffness max (deg)", () => NhsCriteriaSettings.Iso2WindStiffnessMax_deg, v => NhsCriteriaSettings.Iso2WindStiffnessMax_deg = v);
            AddField("ISO-3 offset-load heel value (deg)", () => NhsCriteriaSettings.Iso3OffsetHeelValue_deg, v => NhsCriteriaSettings.Iso3OffsetHeelValue_deg = v);
            AddField("ISO-3 offset-load heel max (deg)", () => NhsCriteriaSettings.Iso3OffsetHeelMax_deg, v => NhsCriteriaSettings.Iso3OffsetHeelMax_deg = v);
            AddField("ISO-3 downflood height value (m)", () => NhsCriteriaSettings.Iso3DownfloodHeightValue_m, v => NhsCriteriaSettings.Iso3DownfloodHeightValue_m = v);
            AddField("ISO-3 downflood height min (m)", () => NhsCriteriaSettings.Iso3DownfloodHeightMin_m, v => NhsCriteriaSettings.Iso3DownfloodHeightMin_m = v);

            // The group sits at the top of pnlCriteria, and LayoutFields starts its first row
            // below it.
            BuildStandardSelectors();
            LayoutFields();
            RefreshFieldValues();
        }

        /// <summary>Standards switches + ISO/Crowding option selectors at the top of the tab.</summary>
        private void BuildStandardSelectors()
        {
            // The group spans y = 6 to 206 inside the panel, which is why the field rows start at
            // y = 216.
            var grp = new GroupBox
            {
                Text = "Standards to evaluate",
                Location = new System.Drawing.Point(6, 6),
                Size = new System.Drawing.Size(410, 200)
            };

            // Each switch is set from the stored flag when built. SaveCriteria reads Checked back
            // on OK.
            _cbImo = new CheckBox
            {
                Text = "IMO IS-Code (intact + weather)",
                Location = new System.Drawing.Point(12, 20),
                AutoSize = true,
                Checked = NhsCriteriaSettings.EnableImoIntact
            };
            _cbIso1 = new CheckBox
            {
                Text = "ISO 12217-1 (motor ≥6 m)",
                Location = new System.Drawing.Point(12, 42),
                AutoSize = true,
                Checked = NhsCriteriaSettings.EnableIso12217_1
            };
            _cbIso2 = new CheckBox
            {
                Text = "ISO 12217-2 (sailing)",
                Location = new System.Drawing.Point(220, 42),
                AutoSize = true,
                Checked = NhsCriteriaSettings.EnableIso12217_2
            };
            _cbIso3 = new CheckBox
            {
                Text = "ISO 12217-3 (small craft <6 m)",
                Location = new System.Drawing.Point(12, 64),
                AutoSize = true,
                Checked = NhsCriteriaSettings.EnableIso12217_3
            };
            _cbPaxCrowd = new CheckBox
            {
                Text = "IMO passenger crowding (A.749 3.1.2.5)",
                Location = new System.Drawing.Point(12, 86),
                AutoSize = true,
                Checked = NhsCriteriaSettings.EnablePassengerCrowding
            };

            var lblCat = new Label { Text = "ISO design category:", Location = new System.Drawing.Point(220, 65), AutoSize = true };
            _cmbCategory = new ComboBox
            {
                Location = new System.Drawing.Point(330, 62),
                Width = 60,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbCategory.Items.AddRange(new object[] { "A", "B", "C", "D" });
            // The stored category is a zero-based index into A–D, so 0 shows "A" and 3 shows "D".
            // A value outside -1..3 makes setting SelectedIndex throw.
            _cmbCategory.SelectedIndex = NhsCriteriaSettings.IsoDesignCategory;

            var lblOpt = new Label { Text = "ISO option (Table 2):", Location = new System.Drawing.Point(12, 112), AutoSize = true };
            _cmbIsoOption = new ComboBox
            {
                Location = new System.Drawing.Point(140, 109),
                Width = 60,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbIsoOption.Items.AddRange(new object[] { "1", "2", "3", "4", "5", "6" });
            // IsoOption is stored one-based and the list is zero-based: a stored 4 selects index
            // 3, shown as "4". A stored 0 gives -1, which leaves nothing selected.
            _cmbIsoOption.SelectedIndex = NhsCriteriaSettings.IsoOption - 1;

            var lblLH = new Label { Text = "Hull length LH (m, 0 = auto):", Location = new System.Drawing.Point(12, 140), AutoSize = true };
            _tbIsoLH = new TextBox
            {
                Location = new System.Drawing.Point(170, 137),
                Width = 70,
                Text = NhsCriteriaSettings.IsoHullLength_m.ToString("0.###", CultureInfo.InvariantCulture)
            };
            _cbNarrowDecks = new CheckBox
            {
                Text = "Side decks < 0,4 m",
                Location = new System.Drawing.Point(250, 139),
                AutoSize = true,
                Checked = NhsCriteriaSettings.CrewNarrowSideDecks
            };

            // ISO-2 (sailing) options — boat type and the reserve buoyancy switch.
            var lblBoat = new Label { Text = "ISO-2 boat type:", Location = new System.Drawing.Point(12, 170), AutoSize = true };
            _cmbBoatType = new ComboBox
            {
                Location = new System.Drawing.Point(110, 167),
                Width = 100,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cmbBoatType.Items.AddRange(new object[] { "Monohull", "Catamaran", "Trimaran" });
            // The stored index maps in list order: 0 Monohull, 1 Catamaran, 2 Trimaran.
            _cmbBoatType.SelectedIndex = NhsCriteriaSettings.Iso2BoatType;
            _cbReserveBuoyancy = new CheckBox
            {
                Text = "ISO-2 reserve buoyancy (FDF +20 %)",
                Location = new System.Drawing.Point(220, 169),
                AutoSize = true,
                Checked = NhsCriteriaSettings.Iso2ReserveBuoyancy
            };

            grp.Controls.Add(lblBoat);
            grp.Controls.Add(_cmbBoatType);
            grp.Controls.Add(_cbReserveBuoyancy);
            grp.Controls.Add(_cbImo);
            grp.Controls.Add(_cbIso1);
            grp.Controls.Add(_cbIso2);
            grp.Controls.Add(_cbIso3);
            grp.Controls.Add(_cbPaxCrowd);
            grp.Controls.Add(lblCat);
            grp.Controls.Add(_cmbCategory);
            grp.Controls.Add(lblOpt);
            grp.Controls.Add(_cmbIsoOption);
            grp.Controls.Add(lblLH);
            grp.Controls.Add(_tbIsoLH);
            grp.Controls.Add(_cbNarrowDecks);
            // Putting the group inside the auto-scrolling panel makes it scroll away together with
            // the field rows instead of staying fixed.
            pnlCriteria.Controls.Add(grp);
        }

        /// <summary>
        /// Only records the row. The text box is created later by LayoutFields.
        /// </summary>
        private void AddField(string label, Func<double> get, Action<double> set)
        {
            _fields.Add(new CriteriaField { Label = label, Get = get, Set = set });
        }

        /// <summary>Lays out the input fields into the scrollable criteria panel below the standards group.</summary>
        private void LayoutFields()
        {
            // Rows are 30 px apart from y = 216, so the 53rd row sits at 216 + 52 × 30 = 1776.
            // That is far below the 348 px panel, and the panel's AutoScroll provides the scroll
            // bar.
            int y = 216;
            const int rowH = 30;
            foreach (var f in _fields)
            {
                // The caption is drawn 3 px lower than its box so its text lines up with the text
                // inside the box.
                var lbl = new Label
                {
                    Text = f.Label,
                    Location = new System.Drawing.Point(6, y + 3),
                    AutoSize = true
                };
                // Every box starts at x = 280, so captions longer than about 274 px would run
                // under it.
                f.Box = new TextBox
                {
                    Location = new System.Drawing.Point(280, y),
                    Width = 120
                };
                pnlCriteria.Controls.Add(lbl);
                pnlCriteria.Controls.Add(f.Box);
                y += rowH;
            }
        }

        /// <summary>
        /// Overwrites any unsaved edits with the current static values. Up to six decimals are
        /// shown with a '.' separator, for example 1/3 becomes "0.333333" and 0.055 stays "0.055".
        /// </summary>
        private void RefreshFieldValues()
        {
            foreach (var f in _fields)
                f.Box.Text = f.Get().ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the edited values back into the static criteria record.</summary>
        private bool SaveCriteria()
        {
            // Values are checked and written one row at a time. If row k fails, rows before k
            // already hold their new values in NhsCriteriaSettings, but Save is not reached.
            foreach (var f in _fields)
            {
                // The parse is done by StringExtensions.TryToNumber, so what input counts as a
                // number is decided there, not in this form.
                if (!StringExtensions.TryToNumber(f.Box.Text, out var v))
                {
                    MessageBox.Show($"'{f.Label}' must be a valid number.", "Invalid value",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                f.Set(v);
            }
            NhsCriteriaSettings.EnableImoIntact = _cbImo.Checked;
            NhsCriteriaSettings.EnablePassengerCrowding = _cbPaxCrowd.Checked;
            NhsCriteriaSettings.EnableIso12217_1 = _cbIso1.Checked;
            NhsCriteriaSettings.EnableIso12217_2 = _cbIso2.Checked;
            NhsCriteriaSettings.EnableIso12217_3 = _cbIso3.Checked;
            // Math.Max turns a missing selection (-1) into 0, so the category becomes A and the
            // boat type becomes Monohull.
            NhsCriteriaSettings.IsoDesignCategory = Math.Max(0, _cmbCategory.SelectedIndex);
            // Converts back to one-based storage: index 2 is saved as option 3, and no selection
            // is saved as option 1.
            NhsCriteriaSettings.IsoOption = Math.Max(0, _cmbIsoOption.SelectedIndex) + 1;
            NhsCriteriaSettings.Iso2BoatType = Math.Max(0, _cmbBoatType.SelectedIndex);
            NhsCriteriaSettings.Iso2ReserveBuoyancy = _cbReserveBuoyancy.Checked;
            // The switches above are already written to the static record by the time this check
            // can still fail. A negative length is rejected, and 0 is kept as "auto".
            if (!StringExtensions.TryToNumber(_tbIsoLH.Text, out var lh) || lh < 0)
            {
                MessageBox.Show("'Hull length LH' must be a valid non-negative number (0 = auto).", "Invalid value",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            NhsCriteriaSettings.IsoHullLength_m = lh;
            NhsCriteriaSettings.CrewNarrowSideDecks = _cbNarrowDecks.Checked;
            // The single persist call for the whole criteria record. It runs only once every row
            // and the length have passed their checks.
            NhsCriteriaSettings.Save();
            return true;
        }

        /// <summary>
        /// ResetToDefaults acts on the static record at once, so it does not wait for OK. The
        /// controls are then reloaded from it, so OK saves whatever they show at that time.
        /// </summary>
        private void btnResetCriteria_Click(object sender, EventArgs e)
        {
            NhsCriteriaSettings.ResetToDefaults();
            RefreshFieldValues();
            _cbImo.Checked = NhsCriteriaSettings.EnableImoIntact;
            _cbPaxCrowd.Checked = NhsCriteriaSettings.EnablePassengerCrowding;
            _cbIso1.Checked = NhsCriteriaSettings.EnableIso12217_1;
            _cbIso2.Checked = NhsCriteriaSettings.EnableIso12217_2;
            _cbIso3.Checked = NhsCriteriaSettings.EnableIso12217_3;
            // Same index mapping as in BuildStandardSelectors, so the defaults must keep category
            // and option within the list ranges.
            _cmbCategory.SelectedIndex = NhsCriteriaSettings.IsoDesignCategory;
            _cmbIsoOption.SelectedIndex = NhsCriteriaSettings.IsoOption - 1;
            _tbIsoLH.Text = NhsCriteriaSettings.IsoHullLength_m.ToString("0.###", CultureInfo.InvariantCulture);
            _cbNarrowDecks.Checked = NhsCriteriaSettings.CrewNarrowSideDecks;
        }

        // ---------------------------------------------------------------
        // Report tab — company data & logo for the PDF booklet
        // ---------------------------------------------------------------
        private void LoadReportTab()
        {
            // The null checks keep a missing setting from reaching the text boxes, so each box
            // shows an empty string instead.
            tbProject.Text = Properties.Settings.Default.ProjectName ?? "";
            tbCompany.Text = Properties.Settings.Default.CompanyName ?? "";
            tbLogoPath.Text = Properties.Settings.Default.CompanyLogoPath ?? "";
            // The preview follows the stored path even when the file no longer exists. In that
            // case the box stays empty while the path text is kept.
            LoadLogoPreview(tbLogoPath.Text);
        }

        /// <summary>Shows the logo file in the picture box; clears it on any problem.</summary>
        private void LoadLogoPreview(string path)
        {
            // The image is detached before it is disposed, so the picture box never paints a
            // disposed image. The old preview is dropped on every call, including when the new
            // path is empty.
            if (picLogo.Image != null)
            {
                var old = picLogo.Image;
                picLogo.Image = null;
                old.Dispose();
            }
            // An empty or missing path ends here with the preview cleared. No error is shown.
            if (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path))
                return;
            try
            {
                // Load a bitmap copy so the file handle is released immediately.
                using (var img = System.Drawing.Image.FromFile(path))
                    picLogo.Image = new System.Drawing.Bitmap(img);
            }
            catch
            {
                picLogo.Image = null;
            }
        }

        /// <summary>
        /// tbLogoPath is read-only, so Browse and Clear are the only ways to change the path.
        /// Cancelling the dialog leaves both the path and the preview unchanged.
        /// </summary>
        private void btnBrowseLogo_Click(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Select company logo";
                dlg.Filter = "Image files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|All files (*.*)|*.*";
                dlg.RestoreDirectory = true;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                tbLogoPath.Text = dlg.FileName;
                LoadLogoPreview(dlg.FileName);
            }
        }

        /// <summary>
        /// An empty path is saved on OK, so no logo is stored.
        /// </summary>
        private void btnClearLogo_Click(object sender, EventArgs e)
        {
            tbLogoPath.Text = "";
            LoadLogoPreview("");
        }

        /// <summary>
        /// Saves run in a fixed order and stop at the first failure, leaving the dialog open. Any
        /// saves that ran before the failure stay done, so a fluid-save failure still leaves the
        /// criteria persisted.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            if (!SaveCriteria())   // validates & persists criteria; guards against invalid input
            {
                // Switches to the tab that holds the rejected value so the user sees the field the
                // message named.
                tabControl.SelectedTab = tabCriteria;
                return;
            }
            if (!SaveFluids())     // validates & persists the fluid type list
            {
                tabControl.SelectedTab = tabFluids;
                return;
            }
            // Trimmed text is stored. The null checks guard against a null Text, giving ""
            // instead.
            Properties.Settings.Default.ProjectName = tbProject.Text?.Trim() ?? "";
            Properties.Settings.Default.CompanyName = tbCompany.Text?.Trim() ?? "";
            Properties.Settings.Default.CompanyLogoPath = tbLogoPath.Text?.Trim() ?? "";
            Properties.Settings.Default.Save();

            // The mode is set last, only after every earlier save has succeeded, so a failed save
            // leaves the previous mode in place.
            if (rbFast.Checked)
                NhsCalculationSettings.Mode = CalculationMode.Fast;
            else if (rbPrecise.Checked)
                NhsCalculationSettings.Mode = CalculationMode.Precise;
            else
                NhsCalculationSettings.Mode = CalculationMode.Medium;

            // Setting DialogResult tells the caller the dialog ended with OK. Close ends the
            // dialog explicitly.
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---------------------------------------------------------------
        // Fluid Types tab (programme-wide fluid library)
        // ---------------------------------------------------------------
        private DataGridView _gridFluids;
        /// <summary>
        /// Wraps the list returned by FluidTypeStore.Load, so grid edits, added rows and deleted
        /// rows change that list in memory until SaveFluids persists it.
        /// </summary>
        private BindingList<FluidDef> _fluids;

        private void BuildFluidsTab()
        {
            // Loaded once when the form is built. The list stays in memory, and only SaveFluids on
            // OK writes it back.
            _fluids = new BindingList<FluidDef>(FluidTypeStore.Load());

            var info = new Label
            {
                Location = new System.Drawing.Point(6, 8),
                Size = new System.Drawing.Size(440, 32),
                Text = "Fluids offered in the tank dialogs. Picking one there fills Specific Gravity with its density; the value stays editable."
            };

            // AutoGenerateColumns is false, so only the two columns below are shown, each bound to
            // a FluidDef property through DataPropertyName.
            _gridFluids = new DataGridView
            {
                Location = new System.Drawing.Point(6, 44),
                Size = new System.Drawing.Size(440, 302),
                AutoGenerateColumns = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = false,
                RowHeadersVisible = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            var colName = new DataGridViewTextBoxColumn
            {
                Name = "Name",
                DataPropertyName = "Name",
                HeaderText = "Fluid",
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var colDensity = new DataGridViewTextBoxColumn
            {
                Name = "Density",
                DataPropertyName = "Density",
                HeaderText = "Density (kg/m\u00B3)",
                Width = 130,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            colDensity.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Only affects display: a density of 1025.456 is shown as "1025.46", while the stored
            // value keeps all its digits.
            colDensity.DefaultCellStyle.Format = "0.##";
            _gridFluids.Columns.Add(colName);
            _gridFluids.Columns.Add(colDensity);
            // Binding happens after the columns are added, so the data fills those two columns
            // rather than generated ones.
            _gridFluids.DataSource = _fluids;
            // A non-numeric density leaves the cell invalid instead of throwing.
            _gridFluids.DataError += (s2, e2) => { e2.ThrowException = false; e2.Cancel = true; };

            var btnReset = new Button
            {
                Location = new System.Drawing.Point(6, 352),
                Size = new System.Drawing.Size(140, 26),
                Text = "Reset to defaults",
                UseVisualStyleBackColor = true
            };
            // Replaces the contents of the same bound list rather than swapping in a new one, so
            // the grid stays bound and refreshes from the list's change events. The change is
            // persisted only by OK.
            btnReset.Click += (s2, e2) =>
            {
                if (MessageBox.Show("Replace the fluid list with the built-in defaults?",
                        "Fluid Types", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                _fluids.Clear();
                foreach (var f in FluidTypeStore.DefaultList())
                    _fluids.Add(f);
            };

            tabFluids.Controls.Add(info);
            tabFluids.Controls.Add(_gridFluids);
            tabFluids.Controls.Add(btnReset);
        }

        /// <summary>
        /// Validates and persists the fluid list (called from OK).
        /// Returns false when the list could not be saved.
        /// </summary>
        private bool SaveFluids()
        {
            // Commits a cell that is still being edited, so the typed value reaches _fluids before
            // it is saved. The null-conditional call skips this when the grid was never built.
            _gridFluids?.EndEdit();
            // The save result decides whether OK may continue. Saving the criteria before this
            // point is not undone when this fails.
            if (!FluidTypeStore.Save(_fluids))
            {
                MessageBox.Show("The fluid type list could not be saved. Check that %LocalAppData%\\BrareLin is writable.",
                    "Fluid Types", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes nothing itself. Only edits already applied to the static records, such as a
        /// criteria reset, remain after Cancel.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only disposes the designer component container. Controls added in code are children
            // of the form's panels and tabs, so base.Dispose handles them as part of the control
            // tree.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Container for designer-created components, which Dispose releases when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabMode;
        private System.Windows.Forms.TabPage tabCriteria;
        private System.Windows.Forms.TabPage tabReport;
        /// <summary>
        /// The designer puts no controls on this page; BuildFluidsTab adds the label, grid and
        /// reset button at run time.
        /// </summary>
        private System.Windows.Forms.TabPage tabFluids;
        private System.Windows.Forms.Label lblProject;
        private System.Windows.Forms.TextBox tbProject;
        private System.Windows.Forms.Label lblCompany;
        private System.Windows.Forms.TextBox tbCompany;
        private System.Windows.Forms.Label lblLogo;
        /// <summary>
        /// Read-only, so the saved logo path can come only from Browse or Clear.
        /// </summary>
        private System.Windows.Forms.TextBox tbLogoPath;
        private System.Windows.Forms.Button btnBrowseLogo;
        private System.Windows.Forms.Button btnClearLogo;
        private System.Windows.Forms.PictureBox picLogo;
        private System.Windows.Forms.GroupBox grpMode;
        /// <summary>
        /// The three radio buttons are the only source the form uses to choose the mode saved on
        /// OK.
        /// </summary>
        private System.Windows.Forms.RadioButton rbFast;
        private System.Windows.Forms.RadioButton rbMedium;
        private System.Windows.Forms.RadioButton rbPrecise;
        private System.Windows.Forms.Label lblDescription;
        /// <summary>
        /// Auto-scrolling host for the standards group and every criteria row created in code.
        /// </summary>
        private System.Windows.Forms.Panel pnlCriteria;
        /// <summary>
        /// The designer wires this button's Click event to btnResetCriteria_Click.
        /// </summary>
        private System.Windows.Forms.Button btnResetCriteria;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabMode = new System.Windows.Forms.TabPage();
            this.tabCriteria = new System.Windows.Forms.TabPage();
            this.tabReport = new System.Windows.Forms.TabPage();
            this.tabFluids = new System.Windows.Forms.TabPage();
            this.lblProject = new System.Windows.Forms.Label();
            this.tbProject = new System.Windows.Forms.TextBox();
            this.lblCompany = new System.Windows.Forms.Label();
            this.tbCompany = new System.Windows.Forms.TextBox();
            this.lblLogo = new System.Windows.Forms.Label();
            this.tbLogoPath = new System.Windows.Forms.TextBox();
            this.btnBrowseLogo = new System.Windows.Forms.Button();
            this.btnClearLogo = new System.Windows.Forms.Button();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.grpMode = new System.Windows.Forms.GroupBox();
            this.rbPrecise = new System.Windows.Forms.RadioButton();
            this.rbMedium = new System.Windows.Forms.RadioButton();
            this.rbFast = new System.Windows.Forms.RadioButton();
            this.lblDescription = new System.Windows.Forms.Label();
            this.pnlCriteria = new System.Windows.Forms.Panel();
            this.btnResetCriteria = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabMode.SuspendLayout();
            this.tabCriteria.SuspendLayout();
            this.tabReport.SuspendLayout();
            this.tabFluids.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.grpMode.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            //
            this.tabControl.Controls.Add(this.tabMode);
            this.tabControl.Controls.Add(this.tabCriteria);
            this.tabControl.Controls.Add(this.tabReport);
            this.tabControl.Controls.Add(this.tabFluids);
            this.tabControl.Location = new System.Drawing.Point(12, 12);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(460, 420);
            this.tabControl.TabIndex = 0;
            // 
            // tabMode
            //
            this.tabMode.Controls.Add(this.grpMode);
            this.tabMode.Controls.Add(this.lblDescription);
            this.tabMode.Location = new System.Drawing.Point(4, 22);
            this.tabMode.Name = "tabMode";
            this.tabMode.Padding = new System.Windows.Forms.Padding(3);
            this.tabMode.Size = new System.Drawing.Size(452, 394);
            this.tabMode.TabIndex = 0;
            this.tabMode.Text = "Calculation Mode";
            this.tabMode.UseVisualStyleBackColor = true;
            // 
            // tabCriteria
            //
            this.tabCriteria.Controls.Add(this.pnlCriteria);
            this.tabCriteria.Controls.Add(this.btnResetCriteria);
            this.tabCriteria.Location = new System.Drawing.Point(4, 22);
            this.tabCriteria.Name = "tabCriteria";
            this.tabCriteria.Padding = new System.Windows.Forms.Padding(3);
            this.tabCriteria.Size = new System.Drawing.Size(452, 394);
            this.tabCriteria.TabIndex = 1;
            this.tabCriteria.Text = "Criteria";
            this.tabCriteria.UseVisualStyleBackColor = true;
            // 
            // pnlCriteria
            //
            this.pnlCriteria.AutoScroll = true;
            this.pnlCriteria.Location = new System.Drawing.Point(6, 6);
            this.pnlCriteria.Name = "pnlCriteria";
            this.pnlCriteria.Size = new System.Drawing.Size(440, 348);
            this.pnlCriteria.TabIndex = 0;
            //
            // btnResetCriteria
            //
            this.btnResetCriteria.Location = new System.Drawing.Point(6, 360);
            this.btnResetCriteria.Name = "btnResetCriteria";
            this.btnResetCriteria.Size = new System.Drawing.Size(140, 26);
            this.btnResetCriteria.TabIndex = 1;
            this.btnResetCriteria.Text = "Reset to IMO defaults";
            this.btnResetCriteria.UseVisualStyleBackColor = true;
            this.btnResetCriteria.Click += new System.EventHandler(this.btnResetCriteria_Click);
            //
            // tabFluids
            //
            this.tabFluids.Location = new System.Drawing.Point(4, 22);
            this.tabFluids.Name = "tabFluids";
            this.tabFluids.Padding = new System.Windows.Forms.Padding(3);
            this.tabFluids.Size = new System.Drawing.Size(452, 394);
            this.tabFluids.TabIndex = 3;
            this.tabFluids.Text = "Fluid Types";
            this.tabFluids.UseVisualStyleBackColor = true;
            //
            // tabReport
            //
            this.tabReport.Controls.Add(this.lblProject);
            this.tabReport.Controls.Add(this.tbProject);
            this.tabReport.Controls.Add(this.lblCompany);
            this.tabReport.Controls.Add(this.tbCompany);
            this.tabReport.Controls.Add(this.lblLogo);
            this.tabReport.Controls.Add(this.tbLogoPath);
            this.tabReport.Controls.Add(this.btnBrowseLogo);
            this.tabReport.Controls.Add(this.btnClearLogo);
            this.tabReport.Controls.Add(this.picLogo);
            this.tabReport.Location = new System.Drawing.Point(4, 22);
            this.tabReport.Name = "tabReport";
            this.tabReport.Padding = new System.Windows.Forms.Padding(3);
            this.tabReport.Size = new System.Drawing.Size(452, 394);
            this.tabReport.TabIndex = 2;
            this.tabReport.Text = "Report";
            this.tabReport.UseVisualStyleBackColor = true;
            // 
            // lblProject
            //
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(16, 20);
            this.lblProject.Name = "lblProject";
            this.lblProject.Text = "Project name:";
            //
            // tbProject
            //
            this.tbProject.Location = new System.Drawing.Point(16, 38);
            this.tbProject.Name = "tbProject";
            this.tbProject.Size = new System.Drawing.Size(410, 20);
            this.tbProject.TabIndex = 0;
            //
            // lblCompany
            //
            this.lblCompany.AutoSize = true;
            this.lblCompany.Location = new System.Drawing.Point(16, 72);
            this.lblCompany.Name = "lblCompany";
            this.lblCompany.Text = "Company name:";
            //
            // tbCompany
            //
            this.tbCompany.Location = new System.Drawing.Point(16, 90);
            this.tbCompany.Name = "tbCompany";
            this.tbCompany.Size = new System.Drawing.Size(410, 20);
            this.tbCompany.TabIndex = 1;
            //
            // lblLogo
            //
            this.lblLogo.AutoSize = true;
            this.lblLogo.Location = new System.Drawing.Point(16, 124);
            this.lblLogo.Name = "lblLogo";
            this.lblLogo.Text = "Company logo (shown on the PDF booklet):";
            //
            // tbLogoPath
            //
            this.tbLogoPath.Location = new System.Drawing.Point(16, 142);
            this.tbLogoPath.Name = "tbLogoPath";
            this.tbLogoPath.ReadOnly = true;
            this.tbLogoPath.Size = new System.Drawing.Size(290, 20);
            this.tbLogoPath.TabIndex = 2;
            //
            // btnBrowseLogo
            //
            this.btnBrowseLogo.Location = new System.Drawing.Point(312, 140);
            this.btnBrowseLogo.Name = "btnBrowseLogo";
            this.btnBrowseLogo.Size = new System.Drawing.Size(55, 24);
            this.btnBrowseLogo.TabIndex = 3;
            this.btnBrowseLogo.Text = "Browse";
            this.btnBrowseLogo.UseVisualStyleBackColor = true;
            this.btnBrowseLogo.Click += new System.EventHandler(this.btnBrowseLogo_Click);
            //
            // btnClearLogo
            //
            this.btnClearLogo.Location = new System.Drawing.Point(371, 140);
            this.btnClearLogo.Name = "btnClearLogo";
            this.btnClearLogo.Size = new System.Drawing.Size(55, 24);
            this.btnClearLogo.TabIndex = 4;
            this.btnClearLogo.Text = "Clear";
            this.btnClearLogo.UseVisualStyleBackColor = true;
            this.btnClearLogo.Click += new System.EventHandler(this.btnClearLogo_Click);
            //
            // picLogo
            //
            this.picLogo.Location = new System.Drawing.Point(16, 176);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(410, 188);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.picLogo.TabIndex = 4;
            this.picLogo.TabStop = false;
            // 
            // grpMode
            //
            this.grpMode.Controls.Add(this.rbPrecise);
            this.grpMode.Controls.Add(this.rbMedium);
            this.grpMode.Controls.Add(this.rbFast);
            this.grpMode.Location = new System.Drawing.Point(16, 16);
            this.grpMode.Name = "grpMode";
            this.grpMode.Size = new System.Drawing.Size(360, 104);
            this.grpMode.TabIndex = 0;
            this.grpMode.TabStop = false;
            this.grpMode.Text = "Calculation Mode";
            // 
            // rbFast
            //
            this.rbFast.AutoSize = true;
            this.rbFast.Location = new System.Drawing.Point(16, 24);
            this.rbFast.Name = "rbFast";
            this.rbFast.Size = new System.Drawing.Size(48, 17);
            this.rbFast.TabIndex = 0;
            this.rbFast.Text = "Fast";
            this.rbFast.UseVisualStyleBackColor = true;
            this.rbFast.CheckedChanged += new System.EventHandler(this.rbFast_CheckedChanged);
            //
            // rbMedium
            //
            this.rbMedium.AutoSize = true;
            this.rbMedium.Location = new System.Drawing.Point(16, 52);
            this.rbMedium.Name = "rbMedium";
            this.rbMedium.Size = new System.Drawing.Size(62, 17);
            this.rbMedium.TabIndex = 1;
            this.rbMedium.Text = "Medium";
            this.rbMedium.UseVisualStyleBackColor = true;
            this.rbMedium.CheckedChanged += new System.EventHandler(this.rbMedium_CheckedChanged);
            //
            // rbPrecise
            //
            this.rbPrecise.AutoSize = true;
            this.rbPrecise.Location = new System.Drawing.Point(16, 78);
            this.rbPrecise.Name = "rbPrecise";
            this.rbPrecise.Size = new System.Drawing.Size(63, 17);
            this.rbPrecise.TabIndex = 2;
            this.rbPrecise.Text = "Precise";
            this.rbPrecise.UseVisualStyleBackColor = true;
            this.rbPrecise.CheckedChanged += new System.EventHandler(this.rbPrecise_CheckedChanged);
            // 
            // lblDescription
            //
            this.lblDescription.Location = new System.Drawing.Point(16, 132);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(420, 80);
            this.lblDescription.TabIndex = 1;
            this.lblDescription.Text = "";
            //
            // btnOK
            //
            this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnOK.Location = new System.Drawing.Point(316, 442);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 26);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnCancel.Location = new System.Drawing.Point(397, 442);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FormCalculationSettings
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(484, 480);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCalculationSettings";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NHS Settings";
            this.tabControl.ResumeLayout(false);
            this.tabMode.ResumeLayout(false);
            this.tabCriteria.ResumeLayout(false);
            this.tabReport.ResumeLayout(false);
            this.tabReport.PerformLayout();
            this.tabFluids.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.grpMode.ResumeLayout(false);
            this.grpMode.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
