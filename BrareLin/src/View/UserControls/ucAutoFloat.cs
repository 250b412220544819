/*
 * Builds a scaled hull-flotation input panel. The constructor adds header widgets for the version
 * note and the update check, and loads the project and load-case combos from the database. It also
 * wires every hydro input so that any edit clears the shown results, and then asks
 * LayoutAutoFloatControls to place the controls. Layout scales design-time pixel values by S,
 * follows the checked mode radio button and _showLoadHullButton, and reruns whenever the panel or
 * groupBox1 is resized. Small helpers persist inputs to settings, publish values to document user
 * text and stop calculation when the model is in inches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Rhino;
using Rhino.Geometry;
using Point = System.Drawing.Point;

using BrareLin.Logic.Constants;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;

namespace BrareLin.View.UserControls
{
    /// <summary>
    /// Autofloat user control.
    /// </summary>
    public partial class ucAutoFloat : UserControl
    {
        #region Fields

        /// <summary>
        /// Set to the most recently constructed control, so a later construction replaces the
        /// reference.
        /// </summary>
        public static ucAutoFloat Instance;
        private static Dictionary<GeometryBase, Rhino.DocObjects.ObjectAttributes> cachedDict;

        // Controls whether the "Load Hull" button is shown next to the "Select Hull" button.
        private bool _showLoadHullButton;
        /// <summary>
        /// True only while LayoutAutoFloatControls runs. Resize events raised by its own size
        /// changes then return at once instead of starting a nested layout pass.
        /// </summary>
        private bool _isApplyingLayout;
        private Label lblUpToDate;
        /// <summary>
        /// A Label used as a clickable button. Its Text is empty because the refresh glyph is
        /// painted by a handler in the constructor.
        /// </summary>
        private Label btnCheckUpdate;
        /// <summary>
        /// True from a click until the update-check callback restores it. While set, further clicks
        /// are ignored and the glyph is painted grey.
        /// </summary>
        private bool _checkingUpdate;
        private bool _refreshHover;     // pointer is over the refresh glyph (hover highlight)

        /// <summary>Hydrostatic values published to the Rhino document user text
        /// by PublishToDocument().</summary>
        internal csDocUserText.HydroValues LastDocValues;

        private Button _btnGlobalRefresh;

        private HydrostaticSolver.SubmergedBooleanCache _boolCache;
        private double _persistedMeshVolBias;

        private Brep[] _lastFloatSubmerged;

        private double _lastFloatDisp;
        private double _lastFloatDensity;
        private double _lastFloatLCG;
        private bool _lastFloatUpright;
        private string _lastFloatHullSig;
        private Plane _lastFloatWaterplane = Rhino.Geometry.Plane.Unset;

        private double[] _lastSliceAreas;
        private string _lastSliceKey;
        private BoundingBox _lastSliceBbox = Rhino.Geometry.BoundingBox.Empty;

        private Guid lastHullId = Guid.Empty;

        private const string LoadedHullTag = "NHS_LoadedHull";

        private IContainer components;
        private PictureBox pictureBox1;
        private Label lblDisplacement;
        private Label lblKg;
        private Label lblLcg;
        private Label lblFluidDensity;
        private TextBox tbDisplacement;
        private TextBox tbKG;
        private TextBox tbLCG;
        private TextBox tbDensity;
        private Button btnSelectHull;
        private Button btnCalculateUpright;
        private Button btnTrimmedFloat;
        private Label label1;
        private Label label2;
        private Label lblResultDraft;
        private Label lblResultTrim;
        private Button BtnShowGZ;
        private ListBox lstHydrostatics;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private RadioButton rBtnDraft;
        private RadioButton rBtnDisplacement;
        private TextBox tBoxTrim;
        private TextBox tBoxDraft;
        private Label lblTrimAngle;
        private Label lblDraftZ;
        private Button btnCalculate;
        private CheckBox cboxBringFromWeight;
        private GroupBox groupBoxProjectWeight;
        private ComboBox cboxProject;
        private Button btnNewProject;
        private GroupBox groupBoxConditionWeight;
        private ComboBox cboxConditionType;
        private Button btnCrossArea;
        private Button btnLimitKG;
        private Button btnLoadHull;
        private Button btnCopyTable;
        private Button btnExportCsv;
        private Label label8;
        #endregion

        private void PublishToDocument()
        {
            // With no values there is nothing to write. Write reports success as a bool, and the
            // debug line is logged only when it returns true.
            if (LastDocValues == null) return;
            if (csDocUserText.Write(RhinoDoc.ActiveDoc, LastDocValues))
                csLogger.debug("Hydrostatics published to document user text (NHS_* keys).");
        }

        public ucAutoFloat()
        {
            // Must run first, because label8, groupBox1 and the other designer controls are
            // dereferenced below.
            InitializeComponent();
            Instance = this;
            label8.Text = "v" + csAppConfig.GetInstalledVersion();
            label8.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // "You're using the latest version" note, shown under the version label.
            lblUpToDate = new Label
            {
                AutoSize = false,
                Visible = false,
                Text = "You're using the latest version",
                Font = new Font("Segoe UI", 6.75f),
                ForeColor = Color.FromArgb(22, 163, 74),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopRight
            };
            // The note is added to the same parent as label8, so PositionUpToDateNote can place it
            // using label8's Right and Bottom directly.
            label8.Parent.Controls.Add(lblUpToDate);
            lblUpToDate.BringToFront();
            // Manual update re-check: a 14x14 owner-drawn refresh glyph with a hover highlight,
            // parented to the version label's parent.
            btnCheckUpdate = new Label
            {
                AutoSize = false,
                Size = new Size(14, 14),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand,
                Text = string.Empty
            };
            btnCheckUpdate.Paint += (s, pe) =>
            {
                pe.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Grey while a check is running, darker blue while hovered, otherwise the normal
                // blue. Each MouseEnter and MouseLeave invalidates the label so this colour is
                // re-evaluated.
                Color c = _checkingUpdate ? Color.FromArgb(150, 158, 170) : _refreshHover ? Color.FromArgb(29, 78, 216) : Color.FromArgb(37, 99, 235);
                // The glyph is drawn in an 11x11 rectangle inset 1.5 px inside the 14x14 label,
                // leaving a margin for anti-aliased edges.
                ucAutoFloatTabControl.DrawRefreshGlyph(pe.Graphics, new RectangleF(1.5f, 1.5f, 11f, 11f), c);
            };
            btnCheckUpdate.MouseEnter += (s, ev) => { _refreshHover = true; btnCheckUpdate.Invalidate(); };
            btnCheckUpdate.MouseLeave += (s, ev) => { _refreshHover = false; btnCheckUpdate.Invalidate(); };
            btnCheckUpdate.Click += BtnCheckUpdate_Click;
            new ToolTip().SetToolTip(btnCheckUpdate, "Check for updates");
            label8.Parent.Controls.Add(btnCheckUpdate);
            btnCheckUpdate.BringToFront();
            // groupBox1 fills the control, so its ClientSize drives contentWidth and the list
            // height in LayoutAutoFloatControls.
            groupBox1.Dock = DockStyle.Fill;
            AutoScroll = true;
            // Re-layout whenever the panel or groupBox is resized.
            Resize += (s, e) => LayoutAutoFloatControls();
            groupBox1.Resize += (s, e) => LayoutAutoFloatControls();
            // Displacement mode is the default, which decides which input rows the layout places.
            rBtnDisplacement.Checked = true;
            loadComboBoxes();
            new ToolTip().SetToolTip(btnNewProject, "Create a new Valvivel Weight project");
            // With the database disabled, no new project can be created, so the button is
            // disabled.
            if (TorriTra.csDbConfig.DatabaseDisabled)
                btnNewProject.Enabled = false;

            // Do NOT fire CheckedChanged handlers during construction.
            cboxBringFromWeight.CheckedChanged -= cboxBringFromWeight_CheckedChanged;
            // Restores the stored checkbox state while its handler is detached, so the handler
            // runs only through the explicit call below.
            cboxBringFromWeight.Checked = csAppConfig.cBoxWeight;
            cboxBringFromWeight.CheckedChanged += cboxBringFromWeight_CheckedChanged;

            RefreshHullSelectionUI();
            // Called directly with null sender and args to apply the enabled or disabled state
            // once, after the hull selection UI is refreshed.
            cboxBringFromWeight_CheckedChanged(null, null); // apply initial enabled/disabled state

            // Any hydro input change makes the displayed results stale: clear them.
            WireResultResetHandlers();

            WireTabNavigation();

            // Global refresh button reloads the combos from the database.
            _btnGlobalRefresh = ucAutoFloatTabControl.AddGlobalRefreshButton(this, RefreshDataFromDb);
            // Anchored top-left to match the position LayoutAutoFloatControls gives it at the top
            // margin.
            _btnGlobalRefresh.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            groupBox1.Controls.Add(_btnGlobalRefresh);
            _btnGlobalRefresh.BringToFront();
            // If the handle does not exist yet, the call returns without moving anything. The
            // Resize handlers wired above then place the controls on later passes.
            LayoutAutoFloatControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs once now and once more through BeginInvoke, which posts to the message queue so
            // the second pass runs after the current load processing. IsDisposed is checked
            // because the control may be gone by then.
            ApplyCurrentModeLayout();
            BeginInvoke(new Action(() =>
            {
                if (!IsDisposed)
                {
                    ApplyCurrentModeLayout();
                }
            }));
        }

        private void ApplyCurrentModeLayout()
        {
            // Passes whichever radio button is checked as the sender, so the handler applies the
            // layout for the current mode.
            rBtn_CheckedChanged(rBtnDisplacement.Checked ? rBtnDisplacement : rBtnDraft, EventArgs.Empty);
        }

        /// <summary>
        /// DPI scale factor. Returns 1.0 at the standard 96 DPI baseline (i.e. design-time
        /// layout works as before); scales up at 120/144/168/192 etc.
        /// </summary>
        private float UiScale
        {
            get
            {
                try
                {
                    // DeviceDpi is per monitor, so the factor follows the screen the panel is on.
                    // Example: 144 DPI gives 1.5, so S(16) returns 24.
                    // Read in a local function, so that a runtime without DeviceDpi (Mono) fails
                    // inside this try and falls back to 1.0.
                    int Dpi() => DeviceDpi;
                    float s = Dpi() / 96f;
                    // Guard against bizarre values that could break layout (negative or
                    // astronomical DPI). Returns 1.0 as a safe default.
                    return (s < 0.5f || s > 4f) ? 1f : s;
                }
                catch { return 1f; }
            }
        }

        /// <summary>Scale a design-time pixel value to actual device pixels.</summary>
        private int S(int px)
        {
            // Rounds to the nearest pixel. For example, 103 at 120 DPI (factor 1.25) gives 128.75,
            // which rounds to 129.
            return (int)Math.Round(px * UiScale);
        }

        /// <summary>
        /// Lays out the controls at runtime; design-time pixel values (96 DPI) are
        /// multiplied by S(...).
        /// </summary>
        private void LayoutAutoFloatControls()
        {
            // Reentrancy and handle guards: without a handle, sizes such as ClientSize are not yet
            // meaningful to lay out from.
            if (_isApplyingLayout) return;
            if (!IsHandleCreated) return;

            _isApplyingLayout = true;
            try
            {

                int sideMargin = S(16);
                int topMargin = S(10);
                int rowGap = S(5);
                int groupWeightGap = S(8);
                int actionBtnH = S(28);
                int narrowBtnH = S(26);
                int inputHeight = S(24);
                int projectBarH = S(56);
                int smallBtnH = S(24);
                int labelHeight = S(20);
                int smallBtnWidth = S(103);

                // The content column is never narrower than S(280). Example at 96 DPI: a 400 px
                // client width gives 368, halfWidth (368-8)/2 = 180, and rightX 16+180+8 = 204.
                int contentWidth = Math.Max(S(280), groupBox1.ClientSize.Width - sideMargin * 2);
                int halfWidth = Math.Max(S(120), (contentWidth - groupWeightGap) / 2);
                int rightX = sideMargin + halfWidth + groupWeightGap;
                // Puts the label in the left half-column, shifted down S(4) against its 24 px
                // editor, and the editor in the right half-column starting at rightX.
                Action<Label, Control, int> LayoutPair = delegate(Label label, Control editor, int rowY)
                {
                    label.Location = new Point(sideMargin, rowY + S(4));
                    label.Size = new Size(halfWidth, labelHeight);
                    editor.Location = new Point(rightX, rowY);
                    editor.Size = new Size(halfWidth, inputHeight);
                };

                int y = topMargin;

                // Refresh button top-left; version label and update glyph on the right.
                if (_btnGlobalRefresh != null)
                {
                    _btnGlobalRefresh.Location = new Point(sideMargin, topMargin);
                    _btnGlobalRefresh.BringToFront();
                }
                // Reserves the glyph width plus S(2), so the version label ends just before the
                // glyph and the pair together ends at the content's right edge.
                int pairGap = btnCheckUpdate != null ? btnCheckUpdate.Width + S(2) : 0;
                // Vertically centres the version label on the refresh button when that button
                // exists; otherwise the label sits at the top margin.
                label8.Location = new Point(sideMargin + contentWidth - label8.Width - pairGap, _btnGlobalRefresh != null ?
                    topMargin + (_btnGlobalRefresh.Height - label8.Height) / 2 : topMargin);
                if (btnCheckUpdate != null)
                {
                    btnCheckUpdate.Location = new Point(label8.Right + S(2), label8.Top + (label8.Height - btnCheckUpdate.Height) / 2);
                    btnCheckUpdate.BringToFront();
                }
                // The up-to-date note sits below the version label.
                PositionUpToDateNote();
                // The header ends at the lower of the refresh button's bottom and the version
                // label plus the note. The note's preferred height is counted even when it is
                // hidden, so the header height does not jump when it appears.
                int headerBottom = Math.Max(_btnGlobalRefresh != null ? _btnGlobalRefresh.Bottom : 0,
                    label8.Bottom + (lblUpToDate != null ? lblUpToDate.GetPreferredSize(Size.Empty).Height + 1 : 0));
                y = headerBottom + S(4);

                // Centres the picture in the content column, but never further left than the side
                // margin when the picture is wider than the column.
                pictureBox1.Location = new Point(Math.Max(sideMargin, sideMargin + (contentWidth - pictureBox1.Width) / 2), y);
                y = pictureBox1.Bottom + S(8);

                // Shifted S(4) left and made S(8) wider than the content column so the group frame
                // brackets it; its designer height is kept.
                groupBox2.Location = new Point(sideMargin - S(4), y);
                groupBox2.Size = new Size(contentWidth + S(8), groupBox2.Height);
                y = groupBox2.Bottom + rowGap;

                // Weight project and condition side by side.
                groupBoxProjectWeight.Location = new Point(sideMargin - S(4), y);
                groupBoxProjectWeight.Size = new Size(halfWidth + S(8), projectBarH);
                int newButtonW = S(46);
                int groupPadding = S(10);
                // Inner width is the client width minus S(10) padding on each side. The combo
                // takes that width minus the New button and a S(4) gap, with S(60) as the minimum.
                int projectInnerW = groupBoxProjectWeight.ClientSize.Width - S(20);
                cboxProject.Location = new Point(groupPadding, S(22));
                cboxProject.Size = new Size(Math.Max(S(60), projectInnerW - newButtonW - S(4)),
                    cboxProject.Height);
                if (btnNewProject != null)
                {
                    btnNewProject.Size = new Size(newButtonW, cboxProject.Height);
                    btnNewProject.Location = new Point(cboxProject.Right + S(4), cboxProject.Top);
                }
                groupBoxConditionWeight.Location = new Point(rightX - S(4), y);
                groupBoxConditionWeight.Size = new Size(halfWidth + S(8), projectBarH);
                cboxConditionType.Location = new Point(groupPadding, S(22));
                cboxConditionType.Size = new Size(groupBoxConditionWeight.ClientSize.Width - S(20),
                    cboxConditionType.Height);

                y = groupBoxProjectWeight.Bottom + S(14);

                // ---- Input rows: depend on the selected mode ----
                if (rBtnDisplacement.Checked)
                {
                    LayoutPair(lblDisplacement, tbDisplacement, y);
                    y += inputHeight + rowGap;
                    LayoutPair(lblLcg, tbLCG, y);
                    y += inputHeight + rowGap;
                }
                else
                {
                    LayoutPair(lblDraftZ, tBoxDraft, y);
                    y += inputHeight + rowGap;
                    LayoutPair(lblTrimAngle, tBoxTrim, y);
                    y += inputHeight + rowGap;
                }
                LayoutPair(lblKg, tbKG, y);
                y += inputHeight + rowGap;
                LayoutPair(lblFluidDensity, tbDensity, y);
                y += inputHeight + S(8);

                // Select / Load hull row; Select takes the full width when Load is hidden.
                btnSelectHull.Location = new Point(sideMargin, y);
                // Select Hull takes the full content width when Load Hull is hidden; otherwise
                // both share the row as half-columns.
                btnSelectHull.Size = new Size(_showLoadHullButton ? halfWidth : contentWidth, actionBtnH);
                btnLoadHull.Location = new Point(rightX, y);
                btnLoadHull.Size = new Size(halfWidth, actionBtnH);
                btnLoadHull.Visible = _showLoadHullButton;
                y += actionBtnH + rowGap;

                // Displacement mode offers separate upright and trimmed float buttons; draft mode
                // has a single full-width Calculate button.
                if (rBtnDisplacement.Checked)
                {
                    btnCalculateUpright.Location = new Point(sideMargin, y);
                    btnCalculateUpright.Size = new Size(halfWidth, actionBtnH);
                    btnTrimmedFloat.Location = new Point(rightX, y);
                    btnTrimmedFloat.Size = new Size(halfWidth, actionBtnH);
                }
                else
                {
                    btnCalculate.Location = new Point(sideMargin, y);
                    btnCalculate.Size = new Size(contentWidth, actionBtnH);
                }
                y += actionBtnH + S(6);

                // Results: label column on the same left x as everything else.
                label1.Location = new Point(sideMargin, y + S(3));
                label1.Size = new Size(halfWidth, labelHeight);
                lblResultDraft.Location = new Point(rightX, y + S(3));
                lblResultDraft.Size = new Size(halfWidth, labelHeight);
                y += S(22);
                label2.Location = new Point(sideMargin, y + S(3));
                label2.Size = new Size(halfWidth, labelHeight);
                lblResultTrim.Location = new Point(rightX, y + S(3));
                lblResultTrim.Size = new Size(halfWidth, labelHeight);
                y += S(26);

                // Crossing area + Limit KG
                if (BtnShowGZ.Visible || btnCrossArea.Visible)
                {
                    if (BtnShowGZ.Visible)
                    {
                        BtnShowGZ.Location = new Point(sideMargin, y);
                        BtnShowGZ.Size = new Size((btnCrossArea.Visible ? halfWidth : contentWidth), narrowBtnH);
                    }
                    if (btnCrossArea.Visible)
                    {
                        btnCrossArea.Location = new Point(rightX, y);
                        btnCrossArea.Size = new Size(halfWidth, narrowBtnH);
                    }
                    y += narrowBtnH + rowGap;
                }
                // Limit KG gets its own full-width row, and y advances only when it is shown.
                if (btnLimitKG.Visible)
                {
                    btnLimitKG.Location = new Point(sideMargin, y);
                    btnLimitKG.Size = new Size(contentWidth, narrowBtnH);
                    y += narrowBtnH + rowGap;
                }

                // The results list fills the remaining height; Copy / Export sit directly below it.
                int bottomPanelHeight = smallBtnH;
                // The list ends at the lower of y+S(120) and the bottom of the client area minus
                // the button row. Example at 96 DPI: y 500 and client height 700 give 620 versus
                // 660, so the height is 660-500-5 = 155. It is never shorter than S(120).
                int preferredGridBottom = y + S(120);
                int fillGridBottom = groupBox1.ClientSize.Height - bottomPanelHeight - S(16);
                int desiredGridBottom = Math.Max(preferredGridBottom, fillGridBottom);
                lstHydrostatics.Location = new Point(sideMargin, y);
                lstHydrostatics.Size = new Size(contentWidth, Math.Max(S(120), desiredGridBottom - y - rowGap));
                // Copy and Export sit as a right-aligned pair just under the list, separated by
                // S(6). Copy's x is clamped at the side margin when the column is narrower than
                // the pair.
                btnCopyTable.Location = new Point(Math.Max(sideMargin, sideMargin + contentWidth - smallBtnWidth * 2 - S(6)),
                    lstHydrostatics.Bottom + S(1));
                btnCopyTable.Size = new Size(smallBtnWidth, bottomPanelHeight);
                btnExportCsv.Location = new Point(btnCopyTable.Right + S(6), lstHydrostatics.Bottom + S(1));
                btnExportCsv.Size = new Size(smallBtnWidth, bottomPanelHeight);
            }
            finally
            {
                // Cleared in finally, so an exception during layout does not leave every later
                // layout pass returning early.
                _isApplyingLayout = false;
            }
        }

        /// <summary>
        /// Shows or hides the "you're using the latest version" note under the version label.
        /// </summary>
        public void ShowUpToDateNote(bool visible)
        {
            // A no-op once the note is missing or the control is disposed. Showing it also
            // repositions it under the version label.
            if (lblUpToDate == null || IsDisposed) return;
            lblUpToDate.Visible = visible;
            PositionUpToDateNote();
        }

        /// <summary>
        /// Manual update re-check (header refresh glyph). Delegates the check to the tab
        /// control and restores the glyph when it completes.
        /// </summary>
        private void BtnCheckUpdate_Click(object sender, EventArgs e)
        {
            // Ignored while a check is already running or the tab control is unavailable; in those
            // cases the glyph stays in its current state.
            if (_checkingUpdate) return;
            ucAutoFloatTabControl tab = ucAutoFloatTabControl.Instance;
            if (tab == null || tab.IsDisposed) return;
            _checkingUpdate = true;
            btnCheckUpdate.Invalidate();
            // The completion callback may arrive off the UI thread, so restore is marshalled with
            // BeginInvoke when needed. Any exception from that marshalling is discarded.
            tab.CheckForPluginUpdate(true, () =>
            {
                Action restore = () =>
                {
                    if (IsDisposed || btnCheckUpdate == null) return;
                    _checkingUpdate = false;
                    btnCheckUpdate.Invalidate();
                };
                try
                {
                    if (IsDisposed) return;
                    if (InvokeRequired) BeginInvoke(restore);
                    else restore();
                }
                catch { }
            });
        }

        private void PositionUpToDateNote()
        {
            if (lblUpToDate == null || label8 == null) return;
            Size s = lblUpToDate.GetPreferredSize(Size.Empty);
            // Right-aligns the note with label8's right edge, shifted 6 px right, one pixel below
            // the label, with x clamped at 0.
            lblUpToDate.SetBounds(Math.Max(0, label8.Right - s.Width + 6), label8.Bottom + 1, s.Width, s.Height);
            lblUpToDate.BringToFront();
        }


        /// <summary>
        /// Stores whether the Load Hull button should show, then relays out so Select Hull widens
        /// or narrows to match.
        /// </summary>
        private void ApplyHullButtonLayout(bool sampleMode)
        {
            _showLoadHullButton = sampleMode;
            LayoutAutoFloatControls();
        }

        /// <summary>
        /// Reloads the project and condition combos; this is the handler given to the global
        /// refresh button.
        /// </summary>
        internal void RefreshDataFromDb()
        {
            loadComboBoxes();
        }

        /// <summary>
        /// Reloads the project and load-case combos from the database.
        /// </summary>
        private void loadComboBoxes()
        {
            // Suppress SelectedIndexChanged while the data-bound combos are rebuilt.
            cboxProject.SelectedIndexChanged -= cboxProject_SelectedIndexChanged;
            try
            {

                // Captured before the rebuild so the same load case can be reselected if it still
                // exists in the new list.
                object previousConditionId = cboxConditionType.SelectedValue;
                // DataSource must be cleared first, because WinForms throws when Items is modified
                // on a bound combo.
                cboxProject.DataSource = null;
                cboxProject.Items.Clear();
                List<TorriTra.Objects.csYacht> yachts = TorriTra.DataAccessLayer.repoYacht.GetRecordsToCsYacht();
                cboxProject.DataSource = yachts;
                cboxProject.DisplayMember = "Name";
                cboxProject.ValueMember = "ID";
                // No projects: the condition combo is unbound and the method returns. The finally
                // block still re-attaches the handler.
                if (cboxProject.SelectedValue == null || cboxProject.Items.Count == 0)
                {
                    cboxConditionType.DataSource = null;
                    return;
                }
                int yachtId;
                // A selected value that does not parse as an int also leaves the conditions
                // unbound.
                if (!int.TryParse(cboxProject.SelectedValue.ToString(), out yachtId))
                {
                    cboxConditionType.DataSource = null;
                    return;
                }
                // -1 means no yacht is chosen in config. Example: a stored last id of 7 that
                // exists in the list is used; otherwise the first yacht's id is kept and saved.
                if (csAppConfig.yachtId == -1)
                {
                    // Default to the last yacht the user worked with, falling back to the
                    // first yacht when there is none yet or that yacht is gone.
                    int last = csAppConfig.GetLastYachtId();
                    if (last != -1 && yachts != null && yachts.Any(y => y.Id == last)) yachtId = last;
                    csAppConfig.yachtId = yachtId;
                }
                else if (yachts != null && yachts.Any(y => y.Id == csAppConfig.yachtId)) yachtId = csAppConfig.yachtId;
                else csAppConfig.yachtId = yachtId;
                List<TorriTra.LoadCase> conditions = TorriTra.DataAccessLayer.repoYacht.getLoadCasesByYachtId(csAppConfig.yachtId);
                cboxProject.SelectedValue = yachtId;
                // The project name is taken from the bound item after selection, so it matches the
                // selected yacht.
                csAppConfig.projectName = ((TorriTra.Objects.csYacht)cboxProject.SelectedItem).Name;
                if (conditions == null || conditions.Count == 0)
                {
                    cboxConditionType.DataSource = null;
                    return;
                }
                cboxConditionType.DataSource = conditions;
                cboxConditionType.DisplayMember = "Name";
                cboxConditionType.ValueMember = "ID";
                // SelectedValue is boxed, so the type test also rejects null. The previous case is
                // restored only if it is in the new list; otherwise the binding's default
                // selection stays.
                if (previousConditionId is int)
                {
                    int prevId = (int)previousConditionId;
                    if (conditions.Any(c => c.ID == prevId)) cboxConditionType.SelectedValue = prevId;
                }
            }
            finally
            {
                // Re-attached in finally, so each early return still leaves the handler wired
                // exactly once.
                cboxProject.SelectedIndexChanged += cboxProject_SelectedIndexChanged;
            }
        }

        private void WarnForInchMetric()
        {
            // In inch units the user is told to switch to millimetres, and the exception aborts
            // the calling calculation.
            if (RhinoDoc.ActiveDoc.ModelUnitSystem == UnitSystem.Inches)
            {
                csLogger.msgBox("Please change model unit system to millimeters for calculations!");
                throw new Exception();
            }
        }

        private void SaveCache()
        {
            // Each box's text is converted with ToNumber and stored; the Save call below persists
            // all four together.
            Properties.Settings.Default.formAutoFloatDisplacement = tbDisplacement.Text.ToNumber();
            Properties.Settings.Default.formAutoFloatKG = tbKG.Text.ToNumber();
            Properties.Settings.Default.formAutoFloatLCG = tbLCG.Text.ToNumber();
            Properties.Settings.Default.formAutoFloatFluidDensity = tbDensity.Text.ToNumber();
            Properties.Settings.Default.Save();
        }

        // --- Results staleness: clear on any hydro input change ---

        /// <summary>
        /// Drops the displayed hydrostatic results so a stale table can no longer be read
        /// as a result for the new inputs. Display-only.
        /// </summary>
        private void ClearResults()
        {
            if (lstHydrostatics != null) lstHydrostatics.Items.Clear();
            if (lblResultDraft != null) lblResultDraft.Text = "";
            if (lblResultTrim != null) lblResultTrim.Text = "";
        }

        /// <summary>
        /// Wire every hydro input TextBox (displacement / LCG / KG / density / draft
        /// / trim) so any change instantly clears the stale results.
        /// </summary>
        private void WireResultResetHandlers()
        {
            // Both modes' boxes are wired, so editing a box hidden by the current mode also clears
            // the results.
            tbDisplacement.TextChanged += ResultInput_Changed;
            tbLCG.TextChanged += ResultInput_Changed;
            tbKG.TextChanged += ResultInput_Changed;
            tbDensity.TextChanged += ResultInput_Changed;
            tBoxDraft.TextChanged += ResultInput_Changed;
            tBoxTrim.TextChanged += ResultInput_Changed;
        }

        private void ResultInput_Changed(object sender, EventArgs e)
        {
            ClearResults();
        }
    }
}
