/*
 * Lets the user define damage cases as a grid with one row per floodable room and one check-box
 * column per case, then solve stability for chosen load and damage conditions and list the
 * results. LoadRoomsAndCases fills the shared lists _rooms and _cases. RecomputeAffected compares
 * each case's stored run stamp with the current rooms, and BuildMatrix turns all of this into grid
 * rows and columns. Grid ticks change the DamageCase objects in memory and set _dirty; nothing
 * reaches the database until Save calls repoDamageCase.SaveAll. Calculation goes through
 * RequireCalcPreconditions, CreateRunner and DamageStabilityRunner.Run. Each result is added to
 * _results and lvResults in step, and RecordRun stores the run stamp so later room edits mark that
 * case out of date.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using Rhino;
using Rhino.Geometry;

namespace BrareLin.View.UserControls
{
    /// <summary>
    /// The HydroStab tab for doing damage stability: a matrix giving each
    /// tank/compartment a column per damage case (✓ = that room floods in
    /// that case), plus the run controls and the results list.
    /// </summary>
    public class ucDamageStability : UserControl, IProjectAwareTab
    {
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Builds three group boxes stacked top to bottom (matrix at y 35, run controls at 264,
        /// results at 467) and wires the button Click handlers and the Load event. Layout stays
        /// suspended, and the grid stays inside BeginInit/EndInit, until every property is set.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblProject = new System.Windows.Forms.Label();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.groupMatrix = new System.Windows.Forms.GroupBox();
            this.gridMatrix = new System.Windows.Forms.DataGridView();
            this.btnAddCase = new System.Windows.Forms.Button();
            this.btnRenameCase = new System.Windows.Forms.Button();
            this.btnDeleteCase = new System.Windows.Forms.Button();
            this.btnSaveMatrix = new System.Windows.Forms.Button();
            this.groupRun = new System.Windows.Forms.GroupBox();
            this.lblLoadCase = new System.Windows.Forms.Label();
            this.cboLoadCase = new System.Windows.Forms.ComboBox();
            this.lblCase = new System.Windows.Forms.Label();
            this.cboDamageCase = new System.Windows.Forms.ComboBox();
            this.lblLpp = new System.Windows.Forms.Label();
            this.tbLpp = new System.Windows.Forms.TextBox();
            this.lblHeelTo = new System.Windows.Forms.Label();
            this.tbHeelTo = new System.Windows.Forms.TextBox();
            this.lblStep = new System.Windows.Forms.Label();
            this.tbStep = new System.Windows.Forms.TextBox();
            this.chkFreeToTrim = new System.Windows.Forms.CheckBox();
            this.chkPreview = new System.Windows.Forms.CheckBox();
            this.btnCalculate = new System.Windows.Forms.Button();
            this.btnCalculateAll = new System.Windows.Forms.Button();
            this.btnShowRooms = new System.Windows.Forms.Button();
            this.groupResults = new System.Windows.Forms.GroupBox();
            this.lvResults = new System.Windows.Forms.ListView();
            this.colCondition = new System.Windows.Forms.ColumnHeader();
            this.colHeel = new System.Windows.Forms.ColumnHeader();
            this.colDraft = new System.Windows.Forms.ColumnHeader();
            this.colTrim = new System.Windows.Forms.ColumnHeader();
            this.colGMt = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.btnDetails = new System.Windows.Forms.Button();
            this.btnBooklet = new System.Windows.Forms.Button();
            this.groupMatrix.SuspendLayout();
            this.groupRun.SuspendLayout();
            this.groupResults.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridMatrix)).BeginInit();
            this.SuspendLayout();
            //
            // lblProject
            //
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(6, 10);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.Text = "Project:";
            //
            // lblProjectName
            //
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(55, 10);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(70, 13);
            this.lblProjectName.Text = "Not Selected";
            //
            // groupMatrix
            //
            this.groupMatrix.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.groupMatrix.Controls.Add(this.gridMatrix);
            this.groupMatrix.Controls.Add(this.btnAddCase);
            this.groupMatrix.Controls.Add(this.btnRenameCase);
            this.groupMatrix.Controls.Add(this.btnDeleteCase);
            this.groupMatrix.Controls.Add(this.btnSaveMatrix);
            this.groupMatrix.Location = new System.Drawing.Point(3, 35);
            this.groupMatrix.Name = "groupMatrix";
            this.groupMatrix.Size = new System.Drawing.Size(297, 225);
            this.groupMatrix.TabStop = false;
            this.groupMatrix.Text = "Damage definition";
            //
            // gridMatrix
            //
            this.gridMatrix.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.gridMatrix.AllowUserToAddRows = false;
            this.gridMatrix.AllowUserToDeleteRows = false;
            this.gridMatrix.AllowUserToResizeRows = false;
            this.gridMatrix.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridMatrix.EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnEnter;
            this.gridMatrix.Location = new System.Drawing.Point(6, 19);
            this.gridMatrix.MultiSelect = false;
            this.gridMatrix.Name = "gridMatrix";
            this.gridMatrix.RowHeadersVisible = false;
            this.gridMatrix.Size = new System.Drawing.Size(285, 172);
            this.gridMatrix.TabIndex = 0;
            //
            // btnAddCase
            //
            this.btnAddCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnAddCase.Location = new System.Drawing.Point(6, 196);
            this.btnAddCase.Name = "btnAddCase";
            this.btnAddCase.Size = new System.Drawing.Size(66, 23);
            this.btnAddCase.TabIndex = 1;
            this.btnAddCase.Text = "Add case";
            this.btnAddCase.UseVisualStyleBackColor = true;
            this.btnAddCase.Click += new System.EventHandler(this.btnAddCase_Click);
            //
            // btnRenameCase
            //
            this.btnRenameCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnRenameCase.Location = new System.Drawing.Point(75, 196);
            this.btnRenameCase.Name = "btnRenameCase";
            this.btnRenameCase.Size = new System.Drawing.Size(66, 23);
            this.btnRenameCase.TabIndex = 2;
            this.btnRenameCase.Text = "Rename";
            this.btnRenameCase.UseVisualStyleBackColor = true;
            this.btnRenameCase.Click += new System.EventHandler(this.btnRenameCase_Click);
            //
            // btnDeleteCase
            //
            this.btnDeleteCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDeleteCase.Location = new System.Drawing.Point(144, 196);
            this.btnDeleteCase.Name = "btnDeleteCase";
            this.btnDeleteCase.Size = new System.Drawing.Size(66, 23);
            this.btnDeleteCase.TabIndex = 3;
            this.btnDeleteCase.Text = "Delete";
            this.btnDeleteCase.UseVisualStyleBackColor = true;
            this.btnDeleteCase.Click += new System.EventHandler(this.btnDeleteCase_Click);
            //
            // btnSaveMatrix
            //
            this.btnSaveMatrix.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSaveMatrix.Location = new System.Drawing.Point(225, 196);
            this.btnSaveMatrix.Name = "btnSaveMatrix";
            this.btnSaveMatrix.Size = new System.Drawing.Size(66, 23);
            this.btnSaveMatrix.TabIndex = 4;
            this.btnSaveMatrix.Text = "Save";
            this.btnSaveMatrix.UseVisualStyleBackColor = true;
            this.btnSaveMatrix.Click += new System.EventHandler(this.btnSaveMatrix_Click);
            //
            // groupRun
            //
            this.groupRun.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.groupRun.Controls.Add(this.lblLoadCase);
            this.groupRun.Controls.Add(this.cboLoadCase);
            this.groupRun.Controls.Add(this.lblCase);
            this.groupRun.Controls.Add(this.cboDamageCase);
            this.groupRun.Controls.Add(this.lblLpp);
            this.groupRun.Controls.Add(this.tbLpp);
            this.groupRun.Controls.Add(this.lblHeelTo);
            this.groupRun.Controls.Add(this.tbHeelTo);
            this.groupRun.Controls.Add(this.lblStep);
            this.groupRun.Controls.Add(this.tbStep);
            this.groupRun.Controls.Add(this.chkFreeToTrim);
            this.groupRun.Controls.Add(this.chkPreview);
            this.groupRun.Controls.Add(this.btnCalculate);
            this.groupRun.Controls.Add(this.btnCalculateAll);
            this.groupRun.Controls.Add(this.btnShowRooms);
            this.groupRun.Location = new System.Drawing.Point(3, 264);
            this.groupRun.Name = "groupRun";
            this.groupRun.Size = new System.Drawing.Size(297, 199);
            this.groupRun.TabStop = false;
            this.groupRun.Text = "Calculate";
            //
            // lblLoadCase
            //
            this.lblLoadCase.AutoSize = true;
            this.lblLoadCase.Location = new System.Drawing.Point(6, 25);
            this.lblLoadCase.Name = "lblLoadCase";
            this.lblLoadCase.Size = new System.Drawing.Size(59, 13);
            this.lblLoadCase.Text = "Load case:";
            //
            // cboLoadCase
            //
            this.cboLoadCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cboLoadCase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLoadCase.Location = new System.Drawing.Point(95, 22);
            this.cboLoadCase.Name = "cboLoadCase";
            this.cboLoadCase.Size = new System.Drawing.Size(196, 21);
            this.cboLoadCase.TabIndex = 0;
            //
            // lblCase
            //
            this.lblCase.AutoSize = true;
            this.lblCase.Location = new System.Drawing.Point(6, 52);
            this.lblCase.Name = "lblCase";
            this.lblCase.Size = new System.Drawing.Size(78, 13);
            this.lblCase.Text = "Damage case:";
            //
            // cboDamageCase
            //
            this.cboDamageCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.cboDamageCase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDamageCase.Location = new System.Drawing.Point(95, 49);
            this.cboDamageCase.Name = "cboDamageCase";
            this.cboDamageCase.Size = new System.Drawing.Size(196, 21);
            this.cboDamageCase.TabIndex = 1;
            //
            // lblLpp
            //
            this.lblLpp.AutoSize = true;
            this.lblLpp.Location = new System.Drawing.Point(6, 80);
            this.lblLpp.Name = "lblLpp";
            this.lblLpp.Size = new System.Drawing.Size(48, 13);
            this.lblLpp.Text = "Lpp (m):";
            //
            // tbLpp
            //
            this.tbLpp.Location = new System.Drawing.Point(95, 77);
            this.tbLpp.Name = "tbLpp";
            this.tbLpp.Size = new System.Drawing.Size(78, 20);
            this.tbLpp.TabIndex = 2;
            //
            // lblHeelTo
            //
            this.lblHeelTo.AutoSize = true;
            this.lblHeelTo.Location = new System.Drawing.Point(6, 107);
            this.lblHeelTo.Name = "lblHeelTo";
            this.lblHeelTo.Size = new System.Drawing.Size(66, 13);
            this.lblHeelTo.Text = "Heel to (deg):";
            //
            // tbHeelTo
            //
            this.tbHeelTo.Location = new System.Drawing.Point(95, 104);
            this.tbHeelTo.Name = "tbHeelTo";
            this.tbHeelTo.Size = new System.Drawing.Size(48, 20);
            this.tbHeelTo.TabIndex = 3;
            this.tbHeelTo.Text = "60";
            //
            // lblStep
            //
            this.lblStep.AutoSize = true;
            this.lblStep.Location = new System.Drawing.Point(152, 107);
            this.lblStep.Name = "lblStep";
            this.lblStep.Size = new System.Drawing.Size(56, 13);
            this.lblStep.Text = "Step (deg):";
            //
            // tbStep
            //
            this.tbStep.Location = new System.Drawing.Point(214, 104);
            this.tbStep.Name = "tbStep";
            this.tbStep.Size = new System.Drawing.Size(48, 20);
            this.tbStep.TabIndex = 4;
            this.tbStep.Text = "5";
            //
            // chkFreeToTrim
            //
            this.chkFreeToTrim.AutoSize = true;
            this.chkFreeToTrim.Checked = true;
            this.chkFreeToTrim.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkFreeToTrim.Location = new System.Drawing.Point(9, 131);
            this.chkFreeToTrim.Name = "chkFreeToTrim";
            this.chkFreeToTrim.Size = new System.Drawing.Size(85, 17);
            this.chkFreeToTrim.TabIndex = 5;
            this.chkFreeToTrim.Text = "Free to trim";
            this.chkFreeToTrim.UseVisualStyleBackColor = true;
            //
            // chkPreview
            //
            this.chkPreview.AutoSize = true;
            this.chkPreview.Checked = true;
            this.chkPreview.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkPreview.Location = new System.Drawing.Point(110, 131);
            this.chkPreview.Name = "chkPreview";
            this.chkPreview.Size = new System.Drawing.Size(120, 17);
            this.chkPreview.TabIndex = 6;
            this.chkPreview.Text = "Show preview";
            this.chkPreview.UseVisualStyleBackColor = true;
            //
            // btnCalculate
            //
            this.btnCalculate.Location = new System.Drawing.Point(9, 158);
            this.btnCalculate.Name = "btnCalculate";
            this.btnCalculate.Size = new System.Drawing.Size(88, 30);
            this.btnCalculate.TabIndex = 7;
            this.btnCalculate.Text = "Calculate";
            this.btnCalculate.UseVisualStyleBackColor = true;
            this.btnCalculate.Click += new System.EventHandler(this.btnCalculate_Click);
            //
            // btnCalculateAll
            //
            this.btnCalculateAll.Location = new System.Drawing.Point(103, 158);
            this.btnCalculateAll.Name = "btnCalculateAll";
            this.btnCalculateAll.Size = new System.Drawing.Size(88, 30);
            this.btnCalculateAll.TabIndex = 8;
            this.btnCalculateAll.Text = "Calculate all";
            this.btnCalculateAll.UseVisualStyleBackColor = true;
            this.btnCalculateAll.Click += new System.EventHandler(this.btnCalculateAll_Click);
            //
            // btnShowRooms
            //
            this.btnShowRooms.Location = new System.Drawing.Point(197, 158);
            this.btnShowRooms.Name = "btnShowRooms";
            this.btnShowRooms.Size = new System.Drawing.Size(88, 30);
            this.btnShowRooms.TabIndex = 9;
            this.btnShowRooms.Text = "Show flooded";
            this.btnShowRooms.UseVisualStyleBackColor = true;
            this.btnShowRooms.Click += new System.EventHandler(this.btnShowRooms_Click);
            //
            // groupResults
            //
            this.groupResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                       | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupResults.Controls.Add(this.lvResults);
            this.groupResults.Controls.Add(this.btnDetails);
            this.groupResults.Controls.Add(this.btnBooklet);
            this.groupResults.Location = new System.Drawing.Point(3, 467);
            this.groupResults.Name = "groupResults";
            this.groupResults.Size = new System.Drawing.Size(297, 200);
            this.groupResults.TabStop = false;
            this.groupResults.Text = "Results";
            //
            // lvResults
            //
            this.lvResults.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                                                                     | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.lvResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colCondition,
            this.colHeel,
            this.colDraft,
            this.colTrim,
            this.colGMt,
            this.colStatus});
            this.lvResults.FullRowSelect = true;
            this.lvResults.HideSelection = false;
            this.lvResults.Location = new System.Drawing.Point(6, 19);
            this.lvResults.MultiSelect = false;
            this.lvResults.Name = "lvResults";
            this.lvResults.Size = new System.Drawing.Size(285, 152);
            this.lvResults.TabIndex = 0;
            this.lvResults.UseCompatibleStateImageBehavior = false;
            this.lvResults.View = System.Windows.Forms.View.Details;
            //
            // colCondition
            //
            this.colCondition.Text = "Condition";
            this.colCondition.Width = 118;
            //
            // colHeel
            //
            this.colHeel.Text = "Heel";
            this.colHeel.Width = 40;
            //
            // colDraft
            //
            this.colDraft.Text = "Draft";
            this.colDraft.Width = 42;
            //
            // colTrim
            //
            this.colTrim.Text = "Trim";
            this.colTrim.Width = 42;
            //
            // colGMt
            //
            this.colGMt.Text = "GMt";
            this.colGMt.Width = 42;
            //
            // colStatus
            //
            this.colStatus.Text = "Status";
            this.colStatus.Width = 54;
            //
            // btnDetails
            //
            this.btnDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnDetails.Location = new System.Drawing.Point(6, 177);
            this.btnDetails.Name = "btnDetails";
            this.btnDetails.Size = new System.Drawing.Size(110, 25);
            this.btnDetails.TabIndex = 1;
            this.btnDetails.Text = "Details / GZ curve";
            this.btnDetails.UseVisualStyleBackColor = true;
            this.btnDetails.Click += new System.EventHandler(this.btnDetails_Click);
            //
            // btnBooklet
            //
            this.btnBooklet.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBooklet.Location = new System.Drawing.Point(181, 177);
            this.btnBooklet.Name = "btnBooklet";
            this.btnBooklet.Size = new System.Drawing.Size(110, 25);
            this.btnBooklet.TabIndex = 2;
            this.btnBooklet.Text = "Booklet PDF…";
            this.btnBooklet.UseVisualStyleBackColor = true;
            this.btnBooklet.Click += new System.EventHandler(this.btnBooklet_Click);
            //
            // ucDamageStability
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblProject);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.groupMatrix);
            this.Controls.Add(this.groupRun);
            this.Controls.Add(this.groupResults);
            this.Name = "ucDamageStability";
            this.Size = new System.Drawing.Size(303, 672);
            this.Load += new System.EventHandler(this.ucDamageStability_Load);
            ((System.ComponentModel.ISupportInitialize)(this.gridMatrix)).EndInit();
            this.groupMatrix.ResumeLayout(false);
            this.groupRun.ResumeLayout(false);
            this.groupResults.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        // Matrix columns that are not damage cases.
        private const string RoomIdColumn = "__roomId";
        /// <summary>
        /// Damage-case columns are named "case_" plus the case ID, so these fixed names cannot
        /// collide with them; BuildMatrix looks cells up by these names.
        /// </summary>
        private const string RoomColumn = "__room";
        private const string TypeColumn = "__type";
        private const string PermColumn = "__perm";

        /// <summary>
        /// Floodable rooms with tanks first, then compartments, each group sorted by name; one
        /// matrix row per room, in this order.
        /// </summary>
        private List<Compartment> _rooms = new List<Compartment>();
        /// <summary>
        /// The working copy of the damage cases that the matrix edits. Adding, renaming, deleting
        /// and ticking change only this list until Save hands it to SaveAll.
        /// </summary>
        private List<DamageCase> _cases = new List<DamageCase>();
        /// <summary>
        /// Also the DataSource of cboLoadCase, so the combo's SelectedItem is one of these LoadCase
        /// objects.
        /// </summary>
        private List<LoadCase> _loadCases = new List<LoadCase>();
        /// <summary>
        /// Kept in the same order as lvResults.Items; both are appended and cleared together, which
        /// AddResult relies on when it removes a row by index.
        /// </summary>
        private readonly List<DamageRunResult> _results = new List<DamageRunResult>();
        // DamageCase ID -> the rooms whose definition changed since that case was last calculated
        private readonly Dictionary<int, List<string>> _affected = new Dictionary<int, List<string>>();

        /// <summary>
        /// Set while BuildMatrix fills the grid, so that writing initial check values does not go
        /// back into the cases or mark the matrix dirty.
        /// </summary>
        private bool _suppressGridEvents;
        /// <summary>
        /// True when the matrix has edits that are not saved; shown as " *" in the group title and
        /// checked before a calculation.
        /// </summary>
        private bool _dirty;

        public ucDamageStability()
        {
            // Controls must exist before the layout helpers and event hooks below refer to them.
            InitializeComponent();
            ucAutoFloatTabControl.AddGlobalRefreshButton(this, RefreshProjectContext);

            csResponsiveLayout.WireRowToContainer(groupRun, 6, 5, btnCalculate, btnCalculateAll, btnShowRooms);
            csResponsiveLayout.WireRowToContainer(groupMatrix, 3, 5, btnAddCase, btnRenameCase, btnDeleteCase, btnSaveMatrix);

            gridMatrix.CellValueChanged += GridMatrix_CellValueChanged;
            // A check-box cell normally commits its value only when the cell loses focus.
            // Committing as soon as it turns dirty makes CellValueChanged fire on every tick.
            gridMatrix.CurrentCellDirtyStateChanged += (s, e) => { if (gridMatrix.IsCurrentCellDirty) gridMatrix.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            // Double-clicking a result row does the same as the Details button.
            lvResults.DoubleClick += (s, e) => btnDetails_Click(s, e);
            lvResults.ShowItemToolTips = true;
        }

        #region gui

        /// <summary>
        /// Shows the current project, enables the groups when a project is
        /// selected and re-reads all tables from the DB.
        /// </summary>
        public void RefreshProjectContext()
        {
            lblProjectName.Text = string.IsNullOrEmpty(csAppConfig.projectName) ? "Not Selected" : csAppConfig.projectName;

            // A yachtId of -1 means no project. The groups are disabled, but ReloadAll still runs
            // and the loaders then leave every list empty.
            bool has = csAppConfig.yachtId != -1;
            groupMatrix.Enabled = has;
            groupRun.Enabled = has;
            groupResults.Enabled = has;

            ReloadAll();
        }

        private void ucDamageStability_Load(object sender, EventArgs e)
        {
            RefreshProjectContext();
        }

        /// <summary>
        /// Re-read compartments, load cases and damage cases from the DB and
        /// rebuild everything that depends on them.
        /// </summary>
        private void ReloadAll()
        {
            // Rooms, cases and the out-of-date map must be loaded before BuildMatrix and the
            // combos read them.
            LoadRoomsAndCases();

            BuildMatrix();
            LoadLoadCaseCombo();
            LoadDamageCaseCombo();
            // Only fills an empty Lpp box, so a value the user typed survives a refresh.
            SeedLppIfEmpty();

            // Old results may belong to another project, so they are dropped. The matrix now
            // matches the DB, so it is no longer dirty.
            _results.Clear();
            lvResults.Items.Clear();
            _dirty = false;
        }

        #endregion

        #region data load

        private void LoadRoomsAndCases()
        {
            // Reset before the early return so no rows or columns from a previous project survive
            // when no project is selected.
            _rooms = new List<Compartment>();
            _cases = new List<DamageCase>();

            if (csAppConfig.yachtId == -1) return;

            try
            {
                // The sort key is 0 for tanks and 1 for compartments, so all tanks come first,
                // then each group is sorted by name ignoring case.
                _rooms = csRoomTypes.FloodableRooms(repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId))
                    .OrderBy(r => csRoomTypes.IsCompartment(r) ? 1 : 0)
                    .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (Exception ex)
            {
                // On failure _rooms stays empty and the error goes only to the log, so the matrix
                // hint then asks for compartments.
                csLogger.log("[Damage] Could not read rooms: " + ex.Message);
            }

            try
            {
                // Sorting by ID keeps the column order stable and puts the case with the highest
                // ID, which btnAddCase just created, at the right.
                _cases = repoDamageCase.GetByYachtId(csAppConfig.yachtId).OrderBy(c => c.ID).ToList();
            }
            catch (Exception ex)
            {
                csLogger.log("[Damage] Could not read damage cases: " + ex.Message);
            }

            // Runs after both lists are loaded, because each stamp is compared against the rooms
            // as just read.
            RecomputeAffected();
        }

        /// <summary>
        /// Work out, for every case that has been calculated, which rooms have
        /// been changed since that calculation.
        /// Recomputed on every reload, so the ⚠ marks always reflect the
        /// rooms as they are now, not as they were at the last run.
        /// </summary>
        private void RecomputeAffected()
        {
            _affected.Clear();
            foreach (DamageCase dc in _cases)
            {
                // Cases that were never calculated have no stamp and are never flagged as out of
                // date.
                if (dc == null) continue;
                if (string.IsNullOrEmpty(dc.LastRunStamp)) continue;

                // Builds a fresh stamp from the current rooms and asks for the differences from
                // the stored one. Only non-empty lists are kept, so _affected.Count is the number
                // of out-of-date cases.
                List<string> changed = DamageCaseStamp.Changes(dc.LastRunStamp, DamageCaseStamp.For(dc, _rooms), _rooms);
                if (changed.Count > 0) _affected[dc.ID] = changed;
            }
        }

        /// <summary>
        /// The tooltip shown on a damage-case column header: when the case was
        /// last calculated, the exact rule set and assumptions used, and - if a
        /// room has been edited since - which rooms no longer match that run.
        /// </summary>
        private string CaseTooltip(DamageCase dc)
        {
            // With no case there is no tooltip.
            if (dc == null) return null;

            if (!dc.LastRunAt.HasValue) return dc.Name + "\nNot calculated yet.";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // The invariant culture keeps the date format the same whatever the user's locale.
            sb.Append(dc.Name).Append("\nLast calculated: ").Append(dc.LastRunAt.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));

            if (!string.IsNullOrEmpty(dc.LastRunAssumptions))
                sb.Append("\nRule set and assumptions used:\n").Append(dc.LastRunAssumptions);

            List<string> changed;
            // The out-of-date section appears only for cases that RecomputeAffected flagged.
            if (_affected.TryGetValue(dc.ID, out changed))
            {
                sb.Append("\n\nThe result is OUT OF DATE — since it was calculated:");
                foreach (string c in changed) sb.Append("\n  • ").Append(c);
                sb.Append("\nRecalculate this case.");
            }

            return sb.ToString();
        }

        private void BuildMatrix()
        {
            // Reset in the finally block, so an exception while building cannot leave grid events
            // switched off for good.
            _suppressGridEvents = true;
            try
            {
                // End any edit in progress before the grid is thrown away: a
                // check box left in edit mode keeps a reference to the row it
                // belongs to, and ticking a new case would then write into it.
                gridMatrix.CancelEdit();
                // Clearing the current cell before removing columns keeps the grid from holding a
                // cell that no longer exists.
                gridMatrix.CurrentCell = null;
                gridMatrix.Columns.Clear();
                gridMatrix.Rows.Clear();

                // Hidden; the room ID that the handlers use is read from row.Tag, not from this
                // column.
                gridMatrix.Columns.Add(new DataGridViewTextBoxColumn {
                    Name = RoomIdColumn, HeaderText = "ID", Visible = false });
                gridMatrix.Columns.Add(new DataGridViewTextBoxColumn {
                    Name = RoomColumn, HeaderText = "Room", ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 140, FillWeight = 100f });
                gridMatrix.Columns.Add(new DataGridViewTextBoxColumn {
                    Name = TypeColumn, HeaderText = "Type", ReadOnly = true, Width = 40 });
                gridMatrix.Columns.Add(new DataGridViewTextBoxColumn {
                    Name = PermColumn, HeaderText = "Perm %", ReadOnly = true, Width = 46,
                    DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight } });

                foreach (DamageCase dc in _cases)
                {
                    // A flagged case gets a "⚠ " prefix and a wider column so the longer header
                    // fits.
                    bool changed = _affected.ContainsKey(dc.ID);
                    // The column Tag holds the case ID as an int. The four fixed columns have no
                    // Tag, which is how the handlers tell case columns apart from them.
                    DataGridViewCheckBoxColumn col = new DataGridViewCheckBoxColumn {
                        Name = "case_" + dc.ID.ToString(CultureInfo.InvariantCulture),
                        HeaderText = (changed ? "⚠ " : "") + dc.Name,
                        Width = changed ? 74 : 62,
                        Tag = dc.ID,
                        SortMode = DataGridViewColumnSortMode.NotSortable };
                    // Shows when the case was last calculated and, if it is out of date, which
                    // rooms changed.
                    col.HeaderCell.ToolTipText = CaseTooltip(dc);
                    gridMatrix.Columns.Add(col);
                }

                foreach (Compartment c in _rooms)
                {
                    // row.Tag gets the room ID, read back as an int in
                    // GridMatrix_CellValueChanged.
                    int ri = gridMatrix.Rows.Add();
                    DataGridViewRow row = gridMatrix.Rows[ri];
                    row.Tag = c.ID;
                    row.Cells[RoomIdColumn].Value = c.ID;
                    row.Cells[RoomColumn].Value = c.Name;
                    row.Cells[RoomColumn].ToolTipText = c.Name;
                    row.Cells[TypeColumn].Value = csRoomTypes.IsCompartment(c) ? "Comp." : "Tank";
                    // The damaged permeability fraction is shown as a percentage with one decimal,
                    // for example 0.95 becomes "95.0".
                    row.Cells[PermColumn].Value = (csRoomTypes.DamagedPermeabilityFraction(c) * 100).ToStr(1);

                    // Compartments get brown text so they stand out from tanks.
                    if (csRoomTypes.IsCompartment(c)) row.DefaultCellStyle.ForeColor = Color.FromArgb(150, 60, 30);

                    foreach (DamageCase dc in _cases)
                    {
                        string colName = "case_" + dc.ID.ToString(CultureInfo.InvariantCulture);
                        // Each check box starts from the case's own flooded list.
                        row.Cells[colName].Value = dc.Floods(c.ID);
                    }
                }

                // The title is updated here because room and case counts may have changed.
                UpdateMatrixHint();
            }
            finally
            {
                _suppressGridEvents = false;
            }
        }

        private void UpdateMatrixHint()
        {
            // The group title acts as a status line. For example, 12 rooms, 3 cases, 1 flagged and
            // unsaved edits give "Damage definition — 12 room(s), 3 case(s) — ⚠ 1 out of date *".
            if (_rooms.Count == 0)
                groupMatrix.Text = "Damage definition — define compartments on the Tanks tab first";
            else if (_cases.Count == 0)
                groupMatrix.Text = "Damage definition — add a damage case to start";
            else
                groupMatrix.Text = string.Format("Damage definition — {0} room(s), {1} case(s)", _rooms.Count, _cases.Count) +
                    (_affected.Count > 0 ? string.Format(" — ⚠ {0} out of date", _affected.Count) : "") + (_dirty ? " *" : "");
        }

        private void GridMatrix_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Header cells have index -1, and the changes BuildMatrix makes while filling the grid
            // are ignored.
            if (_suppressGridEvents || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // Only damage-case columns carry an int Tag; the fixed columns are read-only anyway.
            if (!(gridMatrix.Columns[e.ColumnIndex].Tag is int)) return;
            if (!(gridMatrix.Rows[e.RowIndex].Tag is int)) return;

            // Columns and rows are found through their Tags, not their positions, so sorting or
            // reordering would not change which case or room is updated.
            int caseId = (int)gridMatrix.Columns[e.ColumnIndex].Tag;
            int roomId = (int)gridMatrix.Rows[e.RowIndex].Tag;

            DamageCase dc = _cases.FirstOrDefault(c => c.ID == caseId);
            if (dc == null) return;

            // A null or non-bool cell value counts as not flooded.
            bool flooded = gridMatrix.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is bool && (bool)gridMatrix.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            // Changes only the in-memory case; the tick is saved when Save runs.
            dc.SetFlooded(roomId, flooded);
            _dirty = true;
            UpdateMatrixHint();
        }

        #endregion

        #region matrix editing

        private void btnAddCase_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            // Prompt returns null on Cancel or on a blank name, and either ends the command.
            string name = Prompt("New damage case", "Name:", repoDamageCase.NextDefaultName(_cases));
            if (name == null) return;

            DamageCase dc = new DamageCase { YachtID = csAppConfig.yachtId, Name = name.Trim(), FloodedRoomIds = new List<int>() };
            // New IDs are one more than the largest in use, or 1 if there are none; for example,
            // IDs 1, 2 and 5 give 6. The ID is set here, before the case is ever saved.
            dc.ID = _cases.Count == 0 ? 1 : _cases.Max(c => c.ID) + 1;
            _cases.Add(dc);
            _dirty = true;

            // The matrix is rebuilt to add the column. The combo reload keeps the old selection,
            // so the new case, which is last, is then selected by hand.
            BuildMatrix();
            LoadDamageCaseCombo();
            cboDamageCase.SelectedIndex = cboDamageCase.Items.Count - 1;
        }

        private void btnRenameCase_Click(object sender, EventArgs e)
        {
            // The case is the one whose column holds the current cell; a cell in a fixed column
            // gives null.
            DamageCase dc = SelectedMatrixCase();
            if (dc == null) { csLogger.msgBox("Click a cell in the damage case column you want to rename."); return; }

            string name = Prompt("Rename damage case", "Name:", dc.Name);
            if (name == null) return;

            dc.Name = name.Trim();
            _dirty = true;
            BuildMatrix();
            LoadDamageCaseCombo();
        }

        private void btnDeleteCase_Click(object sender, EventArgs e)
        {
            DamageCase dc = SelectedMatrixCase();
            if (dc == null) { csLogger.msgBox("Click a cell in the damage case column you want to delete."); return; }

            if (!csLogger.confirm("Delete damage case '" + dc.Name + "'?")) return;

            // Removed from memory only; the database changes only when Save passes the remaining
            // list to SaveAll.
            _cases.RemoveAll(c => c.ID == dc.ID);
            _dirty = true;
            BuildMatrix();
            LoadDamageCaseCombo();
        }

        private void btnSaveMatrix_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            try
            {
                int saved;
                // The wait cursor is disposed as soon as SaveAll returns or throws.
                using (csWaitCursor.Show())
                    saved = repoDamageCase.SaveAll(csAppConfig.yachtId, _cases);

                // Zero saved counts as failure only if there was something to save; saving an
                // empty list of cases is accepted. On failure _dirty stays set.
                if (saved <= 0 && _cases.Count > 0) { csLogger.msgBox("The damage definition could not be saved. This project may be the read-only sample, or the database is disabled."); return; }

                _dirty = false;
                UpdateMatrixHint();
                csLogger.msgBox(string.Format("{0} damage case(s) saved.", saved));
            }
            catch (Exception ex)
            {
                csLogger.msgBox("Damage cases could not be saved:\n" + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when no cell is current, when the current cell is in a fixed column, or
        /// when the ID matches no case.
        /// </summary>
        private DamageCase SelectedMatrixCase()
        {
            if (gridMatrix.CurrentCell == null) return null;
            if (!(gridMatrix.Columns[gridMatrix.CurrentCell.ColumnIndex].Tag is int)) return null;
            int caseId = (int)gridMatrix.Columns[gridMatrix.CurrentCell.ColumnIndex].Tag;
            return _cases.FirstOrDefault(c => c.ID == caseId);
        }

        #endregion

        #region run

        private void LoadLoadCaseCombo()
        {
            // The DataSource is released before the list is replaced; with no project or no load
            // cases it stays null and the combo stays empty.
            cboLoadCase.DataSource = null;
            _loadCases = new List<LoadCase>();

            if (csAppConfig.yachtId == -1) return;

            // A null from the repository is treated as no load cases.
            try { _loadCases = repoYacht.getLoadCasesByYachtId(csAppConfig.yachtId) ?? new List<LoadCase>(); }
            catch (Exception ex) { csLogger.log("[Damage] Could not read load cases: " + ex.Message); }

            if (_loadCases.Count > 0)
            {
                cboLoadCase.DataSource = _loadCases;
                cboLoadCase.DisplayMember = "Name";
                cboLoadCase.ValueMember = "ID";
            }
        }

        /// <summary>
        /// The damage-case dropdown: "Intact" first, then every damage case.
        /// The previously selected case stays selected if it still exists.
        /// </summary>
        private void LoadDamageCaseCombo()
        {
            // Kept before Clear, because clearing the items drops the selection.
            object keep = cboDamageCase.SelectedItem;
            cboDamageCase.Items.Clear();
            // The first entry always stands for the intact condition, with no case.
            cboDamageCase.Items.Add(new CaseChoice(null));
            foreach (DamageCase dc in _cases) cboDamageCase.Items.Add(new CaseChoice(dc));

            int restore = 0;
            CaseChoice previous = keep as CaseChoice;
            // Matched by case ID, because every CaseChoice object is new after the reload. If the
            // intact entry was selected, or the case was deleted, index 0 is used.
            if (previous != null && previous.Case != null)
            {
                int want = previous.Case.ID;
                for (int i = 0; i < cboDamageCase.Items.Count; i++)
                {
                    CaseChoice c = cboDamageCase.Items[i] as CaseChoice;
                    if (c == null) continue;
                    if (c.Case != null && c.Case.ID == want) { restore = i; break; }
                }
            }
            cboDamageCase.SelectedIndex = restore;
        }

        private bool RequireProject()
        {
            if (csAppConfig.yachtId == -1) { csLogger.msgBox("Please select a project on the Hydrostatics tab first."); return false; }
            return true;
        }

        private bool RequireCalcPreconditions()
        {
            // Checks are done in order and the first failure shows its message and stops the
            // calculation.
            if (!RequireProject()) return false;

            // Any unit other than millimetres is rejected here. Lengths are taken to be in
            // millimetres, as SuggestLpp assumes.
            if (RhinoDoc.ActiveDoc != null && RhinoDoc.ActiveDoc.ModelUnitSystem != Rhino.UnitSystem.Millimeters)
            { csLogger.msgBox("Please change the model unit system to millimetres for calculations."); return false; }

            // An empty Guid means no hull has been selected.
            if (csAppConfig.HullId == Guid.Empty) { csLogger.msgBox("Please select a hull on the Hydrostatics tab first."); return false; }

            // The hull validator can ask the user and cancel the run.
            if (!csHullValidator.ConfirmBeforeCalc(null)) return false;

            // If the user declines, or if the save fails, the calculation still goes ahead, using
            // the unsaved DamageCase objects in memory.
            if (_dirty && csLogger.confirm("The damage definition has unsaved changes. Save them before calculating?"))
                btnSaveMatrix_Click(null, EventArgs.Empty);

            return true;
        }

        private DamageStabilityRunner CreateRunner()
        {
            // Fluid density comes from the shared settings; a value of zero or less falls back to
            // 1025.0.
            double rho = Properties.Settings.Default.formAutoFloatFluidDensity;
            if (rho <= 0) rho = 1025.0;

            // Lpp comes from the user or, failing that, a rough guess from the
            // hull extents.
            DamageStabilityRunner runner = new DamageStabilityRunner(csAppConfig.yachtId, rho, ReadLpp());

            double heelTo;
            // Unreadable or non-positive input falls back to the defaults; for example, "abc" or
            // "-5" for heel gives 60 degrees.
            if (!tbHeelTo.Text.TryToNumber(out heelTo) || heelTo <= 0) heelTo = 60.0;

            double step;
            if (!tbStep.Text.TryToNumber(out step) || step <= 0) step = 5.0;

            // Heel always runs from 0 up to the typed limit in the typed step.
            runner.HeelFromDeg = 0.0;
            runner.HeelToDeg = heelTo;
            runner.HeelStepDeg = step;
            runner.DirectionSign = 0.0;
            // Unticking "Free to trim" holds trim at FixedTrimM, which is zero here.
            runner.TrimMode = chkFreeToTrim.Checked ? GZTrimMode.FreeToTrim : GZTrimMode.FixedTrim;
            runner.FixedTrimM = 0.0;
            runner.ShowPreview = chkPreview.Checked;

            return runner;
        }

        private double ReadLpp()
        {
            double v;
            // A positive typed value is used as it is. Otherwise the hull guess is used and
            // written back to the box so the user sees the value that was used; a guess of 0
            // leaves the box empty and passes 0 to the runner.
            if (tbLpp.Text.TryToNumber(out v) && v > 0) return v;

            double guess = SuggestLpp();
            tbLpp.Text = guess > 0 ? guess.ToStr(3) : string.Empty;
            return guess;
        }

        private void SeedLppIfEmpty()
        {
            // Any non-blank text, even text that is not a number, is left alone here; ReadLpp
            // deals with it when a calculation runs.
            if (!string.IsNullOrWhiteSpace(tbLpp.Text)) return;
            double guess = SuggestLpp();
            if (guess > 0) tbLpp.Text = guess.ToStr(3);
        }

        private double SuggestLpp()
        {
            try
            {
                Brep hull = csHullProvider.GetCombinedHull(RhinoDoc.ActiveDoc);
                if (hull != null)
                {
                    // Passing true asks for an accurate bounding box. For example, a hull whose X
                    // extent ends at 12500 mm gives 12.5 m; a negative maximum is clamped, so the
                    // guess becomes 0, meaning no guess.
                    BoundingBox bb = hull.GetBoundingBox(true);
                    // A crude guess: the hull's furthest extent in X, from mm to m.
                    return Math.Max(bb.Max.X, 0.0) / 1000.0;
                }
            }
            catch (Exception ex)
            {
                // Any failure only writes a debug line and gives 0.
                csLogger.debug("[Damage] SuggestLpp: " + ex.Message);
            }
            return 0.0;
        }

        private void btnCalculate_Click(object sender, EventArgs e)
        {
            if (!RequireCalcPreconditions()) return;

            // cboLoadCase is bound to _loadCases, so its selected item is a LoadCase, or null when
            // the list is empty.
            LoadCase lc = cboLoadCase.SelectedItem as LoadCase;
            if (lc == null) { csLogger.msgBox("Select a load case to float the vessel at."); return; }

            CaseChoice choice = cboDamageCase.SelectedItem as CaseChoice;
            // The intact entry has no case, so dc is null and the runner solves the intact
            // condition.
            DamageCase dc = choice == null ? null : choice.Case;

            // A case with no rooms ticked would only repeat the intact result, so it is refused.
            if (dc != null && dc.IsIntact)
            {
                csLogger.msgBox("Damage case '" + dc.Name + "' has no rooms ticked, so it is identical to the intact condition. Tick the rooms that flood in the matrix above.");
                return;
            }

            // The runner and the progress display are disposed after the run, even if it throws.
            using (DamageStabilityRunner runner = CreateRunner())
            using (csCalcProgress progress = new csCalcProgress("Damage stability"))
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    DamageRunResult res = runner.Run(lc, dc, m => progress.Text(m));
                    // With replace on, running the same condition again replaces its row instead
                    // of adding another one.
                    AddResult(res, true);
                    // The run is recorded before the details window opens; RecordRun ignores runs
                    // that failed.
                    RecordRun(dc, res);

                    if (!res.Ok)
                        csLogger.msgBox(res.Error ?? "The damage calculation produced no result.");
                    else
                        ShowDetails(res);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        private void btnCalculateAll_Click(object sender, EventArgs e)
        {
            if (!RequireCalcPreconditions()) return;

            // Batch runs need at least one load case, whereas a single run only needs the selected
            // one.
            if (_loadCases.Count == 0) { csLogger.msgBox("No load cases found. Create one on the Loadcases tab first."); return; }

            // Cases with no rooms ticked are skipped, as in a single run.
            List<DamageCase> cases = _cases.Where(c => !c.IsIntact).ToList();
            if (cases.Count == 0) { csLogger.msgBox("No damage case has any room ticked yet."); return; }

            // For example, 2 load cases and 3 damage cases give 2 × (3 + 1) = 8 conditions.
            int total = _loadCases.Count * (cases.Count + 1);//+1 = the intact condition per loadcase

            if (!csLogger.confirm(string.Format("This will solve {0} condition(s) ", total) +
                                  string.Format("({0} load case(s) × {1} damage case(s) + intact).\n\n", _loadCases.Count, cases.Count) +
                                  "Press Esc during the run to cancel. Continue?"))
                return;

            using (DamageStabilityRunner runner = CreateRunner())
            using (csCalcProgress progress = new csCalcProgress("Damage stability (all conditions)"))
            {
                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // A batch run never opens live preview windows.
                    runner.ShowPreview = false;

                    // A batch replaces the whole results list instead of merging with earlier
                    // rows.
                    _results.Clear();
                    lvResults.Items.Clear();

                    int done = 0;
                    foreach (LoadCase lc in _loadCases)
                    {
                        // The intact condition first, then every damage case.
                        DamageRunResult intact = runner.Run(lc, null, m => progress.Text(m));
                        // The intact run is added but not recorded, since there is no case to
                        // stamp.
                        AddResult(intact, false);
                        // Progress moves on after every condition, counting up to total.
                        progress.Phase(0, 100, ++done, total);

                        foreach (DamageCase dc in cases)
                        {
                            DamageRunResult res = runner.Run(lc, dc, m => progress.Text(m));
                            AddResult(res, false);
                            // The matrix refresh is turned off here, so the grid is not rebuilt
                            // after every run.
                            RecordRun(dc, res, false);
                            progress.Phase(0, 100, ++done, total);
                        }
                    }

                    // The per-case matrix refresh was skipped during the batch -
                    // refresh the matrix once at the end.
                    RecomputeAffected();
                    // One rebuild at the end shows the new stamps and clears the ⚠ marks.
                    BuildMatrix();

                    // Only an explicit fail is counted; results with no verdict (null) and runs
                    // that errored are not counted as fails.
                    int failed = _results.Count(r => r.OverallPass == false);
                    int errors = _results.Count(r => !r.Ok);
                    csLogger.msgBox(string.Format("{0} condition(s) solved.\n", _results.Count) +
                                    string.Format("{0} fail at least one criterion.\n", failed) +
                                    (errors > 0 ? string.Format("{0} could not be solved — see the command line.", errors) : ""));
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Remember that a damage case was last calculated now, with the damage
        /// geometry as it then was — so the matrix can flag it if a room
        /// is edited afterwards. A failure to save is only logged (the run still
        /// happened and its result is still shown).
        /// </summary>
        private void RecordRun(DamageCase dc, DamageRunResult res, bool refreshMatrix = true)
        {
            // Only successful runs that carry assumptions are recorded, so a failed run leaves the
            // earlier stamp in place.
            if (dc == null || res == null || !res.Ok || res.Assumptions == null) return;

            dc.LastRunAt = res.Assumptions.RunAt;
            dc.LastRunStamp = res.Assumptions.RoomStamp;
            dc.LastRunAssumptions = res.Assumptions.OneLine;

            // If the DB write fails, the stamp still stays on the in-memory case, so for this
            // session the case looks up to date.
            try { repoDamageCase.StampRun(csAppConfig.yachtId, dc.ID, dc.LastRunAt.Value, dc.LastRunStamp, dc.LastRunAssumptions); }
            catch (Exception ex) { csLogger.log("[Damage] Run record could not be saved: " + ex.Message); }

            // Batch runs skip this and rebuild the matrix once when they finish.
            if (!refreshMatrix) return;
            RecomputeAffected();
            BuildMatrix();
        }

        /// <summary>
        /// Add a row for one run. When asked, a re-run with the same title
        /// replaces its row instead of piling up duplicates.
        /// </summary>
        private void AddResult(DamageRunResult res, bool replaceSameTitle)
        {
            // A null result adds no row.
            if (res == null) return;

            if (replaceSameTitle)
            {
                // Matched by Title. The list-view row at the same index is the matching one,
                // because both lists are filled and cleared together; the bounds check guards
                // against the two getting out of step.
                int at = _results.FindIndex(r => r.Title == res.Title);
                if (at >= 0)
                {
                    _results.RemoveAt(at);
                    if (at < lvResults.Items.Count) lvResults.Items.RemoveAt(at);
                }
            }

            _results.Add(res);

            // Shown as "load case / Intact" or "load case / damage case".
            ListViewItem item = new ListViewItem(res.IsIntact ? res.LoadCaseName + " / Intact" : res.LoadCaseName + " / " + res.DamageCaseName);
            if (res.Ok)
            {
                DamageStabilitySolver.Particulars p = res.Particulars;
                item.SubItems.Add(p.HeelDeg.ToStr(1));
                item.SubItems.Add(p.DraftAmidships.ToStr(3));
                item.SubItems.Add(p.TrimM.ToStr(3));
                item.SubItems.Add(p.GMt.ToStr(3));
                // A null verdict is shown as "—" and keeps the default row colour.
                bool? pass = res.OverallPass;
                item.SubItems.Add(pass == null ? "—" : (pass.Value ? "Pass" : "Fail"));
                if (pass == false) item.ForeColor = Color.Firebrick;
                else if (pass == true) item.ForeColor = Color.DarkGreen;
            }
            else
            {
                // Four placeholders keep "Error" in the Status column, the sixth.
                item.SubItems.Add("-");
                item.SubItems.Add("-");
                item.SubItems.Add("-");
                item.SubItems.Add("-");
                item.SubItems.Add("Error");
                item.ForeColor = Color.Firebrick;
                item.ToolTipText = res.Error;
            }
            // Hover row: all the assumptions the case result carries.
            if (res.Ok && res.Assumptions != null) item.ToolTipText = res.Assumptions.OneLine;
            // The result object is kept on the row so that Details can open it.
            item.Tag = res;
            lvResults.Items.Add(item);
        }

        private void btnDetails_Click(object sender, EventArgs e)
        {
            // The list allows only one selection, so the first selected item is the only one.
            if (lvResults.SelectedItems.Count == 0) { csLogger.msgBox("Select a result row first."); return; }

            DamageRunResult res = lvResults.SelectedItems[0].Tag as DamageRunResult;
            if (res == null) return;

            // A failed run has no curve to show, so its error is shown instead.
            if (!res.Ok) { csLogger.msgBox(res.Error); return; }

            ShowDetails(res);
        }

        /// <summary>
        /// Opens the condition's results in the GZ results window.
        /// </summary>
        private void ShowDetails(DamageRunResult res)
        {
            // Nothing opens for a missing result or one with no particulars.
            if (res == null || res.Particulars == null) return;

            Logic.Handlers.GZReportInputs inputs = DamageReportBuilder.BuildReportInputs(res);

            // The window is modal, is owned by the Rhino main window, and is disposed when it
            // closes.
            using (FormGZResults frm = new FormGZResults(res.Angles, res.Gz, res.Criteria, res.InitialGMt, inputs))
            {
                frm.Text = res.Title;
                frm.ShowDialog(csRhinoUi.RhinoOwner);
            }
        }

        private void btnShowRooms_Click(object sender, EventArgs e)
        {
            if (!RequireProject()) return;

            CaseChoice choice = cboDamageCase.SelectedItem as CaseChoice;
            DamageCase dc = choice == null ? null : choice.Case;

            // Choosing the intact condition, or a case with no rooms, also clears any flooded-room
            // display already shown.
            if (dc == null || dc.IsIntact) { csCompartmentConduitHandler.DisableAllTankConduit(); csLogger.msgBox("The intact condition floods nothing — there is nothing to show."); return; }

            if (csAppConfig.HullId == Guid.Empty) { csLogger.msgBox("Please select a hull on the Hydrostatics tab first."); return; }

            List<Brep> overlays = new List<Brep>();
            List<Mesh> meshOverlays = new List<Mesh>();
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // A null FloodedRoomIds list is treated as empty. IDs that are not among the
                // loaded floodable rooms are skipped.
                foreach (int id in dc.FloodedRoomIds ?? new List<int>())
                {
                    Compartment c = _rooms.FirstOrDefault(r => r.ID == id);
                    if (c == null) continue;
                    Brep solid; Mesh meshSolid;
                    // Rooms that give no solid are skipped. A Brep is preferred, and a mesh is
                    // used only when there is no Brep.
                    if (!TankVolumeCentroidHandler.TryGetRoomSolid(c, true, out solid, out meshSolid)) continue;
                    if (solid != null) overlays.Add(solid);
                    else if (meshSolid != null) meshOverlays.Add(meshSolid);
                }
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }

            if (overlays.Count == 0 && meshOverlays.Count == 0)
            {
                csLogger.msgBox("None of the rooms in this case produced geometry. Check their definitions on the Tanks tab.");
                return;
            }

            // If every room gave a Brep, the Breps are shown directly. Otherwise all of them are
            // turned into meshes so that one mesh display can show them together.
            if (meshOverlays.Count == 0)
            {
                csCompartmentConduitHandler.ShowMultiple(overlays, null);
            }
            else
            {
                List<Mesh> allMeshes = new List<Mesh>(meshOverlays);
                foreach (Brep brep in overlays)
                {
                    Mesh meshed = TankVolumeCentroidHandler.BrepToWeldedMesh(brep);
                    // Breps that do not mesh into a valid mesh are left out.
                    if (meshed != null && meshed.IsValid) allMeshes.Add(meshed);
                }

                // Feature edges are taken from each mesh and drawn with the meshes as outlines.
                List<Line> edges = new List<Line>();
                foreach (Mesh mesh in allMeshes)
                    edges.AddRange(Logic.Conduits.csAllTankConduit.ExtractFeatureEdges(mesh, 30.0));

                csCompartmentConduitHandler.ShowMultipleMeshes(allMeshes, edges, true);
            }
            // Redraws the views so the overlay appears at once; nothing is done when there is no
            // active document.
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void btnBooklet_Click(object sender, EventArgs e)
        {
            // Only successful results go into the booklet; rows that errored are left out.
            List<DamageRunResult> done = _results.Where(r => r.Ok).ToList();
            if (done.Count == 0) { csLogger.msgBox("Calculate at least one condition first."); return; }

            using (SaveFileDialog sfd = new SaveFileDialog { Filter = "PDF file (*.pdf)|*.pdf", FileName = "Damage Stability Booklet.pdf" })
            {
                // Cancelling the file dialog writes nothing.
                if (sfd.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return;

                Cursor.Current = Cursors.WaitCursor;
                try
                {
                    // The booklet also receives the rooms and the in-memory cases, including any
                    // unsaved edits.
                    DamageReportBuilder.BuildBooklet(sfd.FileName, done, _rooms, _cases);
                    csLogger.msgBoxFileWritten("Damage stability booklet written to:\n" + sfd.FileName, sfd.FileName);
                }
                catch (Exception ex)
                {
                    csLogger.msgBox("The booklet could not be written:\n" + ex.Message);
                }
                finally
                {
                    Cursor.Current = Cursors.Default;
                }
            }
        }

        /// <summary>An entry in the damage-case dropdown; no case means intact.</summary>
        private sealed class CaseChoice
        {
            public DamageCase Case { get; }
            public CaseChoice(DamageCase c) { Case = c; }
            /// <summary>
            /// The combo box displays this text for each entry.
            /// </summary>
            public override string ToString() { return Case == null ? "Intact (reference)" : Case.Name; }
        }

        /// <summary>A small input box for entering a damage case name.</summary>
        private static string Prompt(string title, string label, string initial)
        {
            // The form and its controls are disposed when the using block ends.
            using (Form f = new Form())
            {
                f.Text = title;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MinimizeBox = false;
                f.MaximizeBox = false;
                f.ClientSize = new Size(300, 100);

                Label lbl = new Label { Text = label, Left = 10, Top = 14, Width = 60, AutoSize = true };
                TextBox tb = new TextBox { Left = 75, Top = 11, Width = 210, Text = initial ?? "" };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 129, Top = 55, Width = 75 };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 210, Top = 55, Width = 75 };
                f.Controls.AddRange(new Control[] { lbl, tb, ok, cancel });
                f.AcceptButton = ok;
                f.CancelButton = cancel;
                // Selecting the text lets typing replace the suggested name at once.
                tb.SelectAll();

                // Cancel, Esc or closing the window all give null.
                if (f.ShowDialog(csRhinoUi.RhinoOwner) != DialogResult.OK) return null;
                string s = tb.Text == null ? null : tb.Text.Trim();
                // A name that is only spaces also gives null, which callers treat as cancel.
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }

        #endregion

        /// <summary>
        /// Disposes the designer container if there is one, then lets the base class dispose the
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer controls

        /// <summary>
        /// Controls created and laid out in InitializeComponent.
        /// </summary>
        private Label lblProject;
        private Label lblProjectName;
        private GroupBox groupMatrix;
        private DataGridView gridMatrix;
        private Button btnAddCase;
        private Button btnRenameCase;
        private Button btnDeleteCase;
        private Button btnSaveMatrix;
        private GroupBox groupRun;
        private Label lblLoadCase;
        private ComboBox cboLoadCase;
        private Label lblCase;
        private ComboBox cboDamageCase;
        private Label lblLpp;
        private TextBox tbLpp;
        private Label lblHeelTo;
        private TextBox tbHeelTo;
        private Label lblStep;
        private TextBox tbStep;
        private CheckBox chkFreeToTrim;
        private CheckBox chkPreview;
        private Button btnCalculate;
        private Button btnCalculateAll;
        private Button btnShowRooms;
        private GroupBox groupResults;
        private ListView lvResults;
        private ColumnHeader colCondition;
        private ColumnHeader colHeel;
        private ColumnHeader colDraft;
        private ColumnHeader colTrim;
        private ColumnHeader colGMt;
        private ColumnHeader colStatus;
        private Button btnDetails;
        private Button btnBooklet;

        #endregion
    }
}
