/*
 * Provides a dialog for entering a room's data and geometry, checking the entries, computing the
 * room's volume and centroid and storing it. A derived form sets YachtId and Room and then calls
 * ShowRoom, which fills the controls while _loading is set. The Pick button hides the form,
 * collects model objects and keeps the built solid's serialized blob and the source object ids in
 * fields that ReadRoom and Save use later. Preview and Save both run ReadRoom, which returns null
 * after refusing an entry, and then ComputeRoom. Save then adds or updates the row and runs the
 * load case, revision and model object steps; each of those steps is wrapped in its own try, so
 * its failure is only logged. Closing the form switches off the viewport preview.
 */
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using Point = System.Drawing.Point;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// The room editor shared by <see cref="FormAddTank"/> and <see cref="FormEditTank"/>: name,
    /// type (tank or compartment), fluid and density, intact and damaged permeability, and the
    /// room's geometry, either the six box limits (mm) cut out of the hull or a solid picked in
    /// the model. Save computes the room's volume and centroid, writes the row and then keeps
    /// load cases, the revision history and the model object in step, as the Tanks tab's mirror
    /// does.
    /// </summary>
    public abstract class FormTankBase : Form
    {
        #region Fields

        /// <summary>The project the room belongs to.</summary>
        protected int YachtId;

        /// <summary>The stored room when editing; null when adding.</summary>
        protected Compartment Room;

        /// <summary>
        /// InitializeComponent creates and places these controls; the six box-limit boxes, the
        /// radio buttons and btnPick sit in grpGeometry, and the remaining controls sit on the form
        /// itself.
        /// </summary>
        private TextBox tbName;
        private ComboBox cbType;
        private ComboBox cbFluid;
        private TextBox tbDensity;
        private TextBox tbIntactPerm;
        private TextBox tbDamagedPerm;
        private GroupBox grpGeometry;
        private RadioButton rbBox;
        private RadioButton rbSolid;
        private TextBox tbAft;
        private TextBox tbFore;
        private TextBox tbPort;
        private TextBox tbStarboard;
        private TextBox tbBottom;
        private TextBox tbTop;
        private Button btnPick;
        private Label lblSolid;
        private Label lblResult;
        private Button btnPreview;
        private Button btnSave;
        private Button btnClose;

        /// <summary>Serialized solid of a picked-solid room (the stored one when editing).</summary>
        private byte[] _geometryBlob;

        /// <summary>Model objects the solid was built from; tagged with the room id on save.</summary>
        private List<Guid> _pickedIds = new List<Guid>();

        /// <summary>
        /// True while ShowRoom fills the controls; the type and fluid handlers check it, so loading
        /// a room neither resets its permeabilities nor overwrites its stored density with the
        /// fluid list's value.
        /// </summary>
        private bool _loading;

        #endregion

        protected FormTankBase()
        {
            InitializeComponent();
            // A missing or failing icon resource is ignored, and the form opens with the default
            // icon.
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }
            // Whatever solid Pick, Preview or Save put in the viewport preview is switched off
            // whenever the form closes, however it was closed.
            FormClosed += (s, e) => csCompartmentConduitHandler.DisableConduit();
        }

        /// <summary>
        /// Builds the layout in code: data rows step down by 28 pixels from y 12, the geometry
        /// group sits below them at y 184, then come the result label and the buttons. Save is the
        /// AcceptButton and Close the CancelButton, so Enter saves and Esc closes; cbFluid is an
        /// editable drop-down, so a fluid name that is not in the list can be typed in.
        /// </summary>
        private void InitializeComponent()
        {
            this.tbName = new TextBox();
            this.cbType = new ComboBox();
            this.cbFluid = new ComboBox();
            this.tbDensity = new TextBox();
            this.tbIntactPerm = new TextBox();
            this.tbDamagedPerm = new TextBox();
            this.grpGeometry = new GroupBox();
            this.rbBox = new RadioButton();
            this.rbSolid = new RadioButton();
            this.tbAft = new TextBox();
            this.tbFore = new TextBox();
            this.tbPort = new TextBox();
            this.tbStarboard = new TextBox();
            this.tbBottom = new TextBox();
            this.tbTop = new TextBox();
            this.btnPick = new Button();
            this.lblSolid = new Label();
            this.lblResult = new Label();
            this.btnPreview = new Button();
            this.btnSave = new Button();
            this.btnClose = new Button();
            this.grpGeometry.SuspendLayout();
            this.SuspendLayout();
            // 
            // room data rows
            // 
            AddRow(this, "Name:", this.tbName, 12, 220);
            AddRow(this, "Type:", this.cbType, 40, 140);
            this.cbType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbType.Items.AddRange(csRoomTypes.All);
            this.cbType.SelectedIndexChanged += new EventHandler(this.cbType_SelectedIndexChanged);
            AddRow(this, "Fluid:", this.cbFluid, 68, 140);
            this.cbFluid.DropDownStyle = ComboBoxStyle.DropDown;
            this.cbFluid.SelectedIndexChanged += new EventHandler(this.cbFluid_SelectedIndexChanged);
            AddRow(this, "Density (kg/m³):", this.tbDensity, 96, 90);
            AddRow(this, "Intact perm. (%):", this.tbIntactPerm, 124, 90);
            AddRow(this, "Damaged perm. (%):", this.tbDamagedPerm, 152, 90);
            // 
            // grpGeometry
            // 
            this.grpGeometry.Text = "Geometry";
            this.grpGeometry.Location = new Point(12, 184);
            this.grpGeometry.Size = new Size(336, 226);
            this.grpGeometry.Controls.Add(this.rbBox);
            this.grpGeometry.Controls.Add(this.rbSolid);
            this.grpGeometry.Controls.Add(this.btnPick);
            this.grpGeometry.Controls.Add(this.lblSolid);
            this.rbBox.Text = "Box limits (mm), cut out of the hull";
            this.rbBox.Location = new Point(10, 20);
            this.rbBox.AutoSize = true;
            this.rbBox.CheckedChanged += new EventHandler(this.rbGeometry_CheckedChanged);
            AddBoxPair(this.grpGeometry, "Aft:", this.tbAft, "Fore:", this.tbFore, 46);
            AddBoxPair(this.grpGeometry, "Port:", this.tbPort, "Starboard:", this.tbStarboard, 74);
            AddBoxPair(this.grpGeometry, "Bottom:", this.tbBottom, "Top:", this.tbTop, 102);
            this.rbSolid.Text = "Solid picked in the model";
            this.rbSolid.Location = new Point(10, 136);
            this.rbSolid.AutoSize = true;
            this.rbSolid.CheckedChanged += new EventHandler(this.rbGeometry_CheckedChanged);
            this.btnPick.Text = "Pick solid…";
            this.btnPick.Location = new Point(28, 162);
            this.btnPick.Size = new Size(100, 25);
            this.btnPick.UseVisualStyleBackColor = true;
            this.btnPick.Click += new EventHandler(this.btnPick_Click);
            this.lblSolid.Text = "No solid picked.";
            this.lblSolid.Location = new Point(134, 160);
            this.lblSolid.Size = new Size(196, 58);
            this.lblSolid.ForeColor = Color.DimGray;
            // 
            // lblResult
            // 
            this.lblResult.Location = new Point(12, 416);
            this.lblResult.Size = new Size(336, 34);
            this.lblResult.ForeColor = Color.DimGray;
            this.lblResult.Text = "Volume and centroid are computed on Preview and Save.";
            // 
            // buttons
            // 
            this.btnPreview.Text = "Preview";
            this.btnPreview.Location = new Point(12, 456);
            this.btnPreview.Size = new Size(85, 27);
            this.btnPreview.UseVisualStyleBackColor = true;
            this.btnPreview.Click += new EventHandler(this.btnPreview_Click);
            this.btnSave.Text = "Save";
            this.btnSave.Location = new Point(172, 456);
            this.btnSave.Size = new Size(85, 27);
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            this.btnClose.Text = "Close";
            this.btnClose.Location = new Point(263, 456);
            this.btnClose.Size = new Size(85, 27);
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += (s, e) => Close();
            // 
            // FormTankBase
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(360, 495);
            this.Controls.Add(this.grpGeometry);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.btnPreview);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AcceptButton = this.btnSave;
            this.CancelButton = this.btnClose;
            this.grpGeometry.ResumeLayout(false);
            this.grpGeometry.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Puts the label at x 12 and the editor at x 134 on the same row; the label sits 3 pixels
        /// lower so its text lines up with the editor's text.
        /// </summary>
        private static void AddRow(Control parent, string label, Control editor, int y, int width)
        {
            parent.Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), Size = new Size(118, 18) });
            editor.Location = new Point(134, y);
            editor.Size = new Size(width, 22);
            parent.Controls.Add(editor);
        }

        /// <summary>
        /// Lays two labelled boxes on one row of the parent, the left pair at x 28 and 82 and the
        /// right pair at x 170 and 240, each box 76 pixels wide.
        /// </summary>
        private static void AddBoxPair(Control parent, string label1, TextBox tb1, string label2, TextBox tb2, int y)
        {
            parent.Controls.Add(new Label { Text = label1, Location = new Point(28, y + 3), Size = new Size(52, 18) });
            tb1.Location = new Point(82, y);
            tb1.Size = new Size(76, 22);
            parent.Controls.Add(tb1);
            parent.Controls.Add(new Label { Text = label2, Location = new Point(170, y + 3), Size = new Size(68, 18) });
            tb2.Location = new Point(240, y);
            tb2.Size = new Size(76, 22);
            parent.Controls.Add(tb2);
        }

        #region Filling the controls

        /// <summary>
        /// Shows a room in the controls: the stored room when editing, or a new tank with the
        /// default permeabilities when adding.
        /// </summary>
        protected void ShowRoom(Compartment room)
        {
            // Set before any control changes, so the SelectedIndexChanged handlers fired by the
            // assignments below skip their defaulting.
            _loading = true;
            try
            {
                // The list is appended to and never cleared, so each call adds the store's fluid
                // names again.
                foreach (FluidDef f in FluidTypeStore.Load())
                    cbFluid.Items.Add(f.Name);

                // A null room, as when adding, is shown as a tank.
                bool isCompartment = room != null && csRoomTypes.IsCompartment(room);
                tbName.Text = room?.Name ?? string.Empty;
                cbType.SelectedItem = isCompartment ? csRoomTypes.CompartmentType : csRoomTypes.Tank;

                // A stored fluid that is missing from the store is added to the list so the room
                // still shows it; setting Text also covers a name that was typed in.
                string fluid = room?.FluidType;
                if (!string.IsNullOrWhiteSpace(fluid) && !cbFluid.Items.Contains(fluid))
                    cbFluid.Items.Add(fluid);
                cbFluid.Text = fluid ?? string.Empty;
                // A density of 0 or less is shown blank, as for a compartment, which is saved with
                // SpecificGravity 0.
                tbDensity.Text = room != null && room.SpecificGravity > 0 ? N(room.SpecificGravity) : string.Empty;

                // A stored permeability of 0 or less counts as unset and is replaced by the type's
                // default; for example, a compartment stored with 0 shows 95.
                double intact = room != null && room.IntactPermability > 0 ? room.IntactPermability : DefaultPermeability(isCompartment);
                double damaged = room != null && room.DamagedPermability > 0 ? room.DamagedPermability : DefaultPermeability(isCompartment);
                tbIntactPerm.Text = N(intact);
                tbDamagedPerm.Text = N(damaged);

                // When adding, the six limits stay blank, and ReadRoom refuses a box room until
                // all of them are entered.
                if (room != null)
                {
                    tbAft.Text = N(room.Aft);
                    tbFore.Text = N(room.Fore);
                    tbPort.Text = N(room.Port);
                    tbStarboard.Text = N(room.Starboard);
                    tbBottom.Text = N(room.Bottom);
                    tbTop.Text = N(room.Top);
                }

                // A room with stored custom geometry keeps its blob, so saving without picking
                // again writes the same solid back.
                if (room != null && csRoomTypes.HasCustomGeometry(room))
                {
                    _geometryBlob = room.TankGeometry;
                    lblSolid.Text = "Stored solid in use.\nPick again to replace it.";
                    // Checking a radio button raises rbGeometry_CheckedChanged; UpdateEnables runs
                    // again after the finally in any case.
                    rbSolid.Checked = true;
                }
                else
                {
                    rbBox.Checked = true;
                }

                // Only a room with a positive stored volume shows its stored figures; otherwise
                // the placeholder text set in InitializeComponent stays.
                if (room != null && room.Volume > 0)
                    lblResult.Text = DescribeResult(room.Volume, room.LCG, room.TCG, room.VCG);
            }
            finally
            {
                _loading = false;
            }
            // Runs after _loading is cleared, so the enabled states match the loaded type and
            // geometry choice.
            UpdateEnables();
        }

        /// <summary>Default permeability in percent: 95 for a compartment, 98 for a tank.</summary>
        private static double DefaultPermeability(bool isCompartment)
        {
            return isCompartment ? 95.0 : 98.0;
        }

        /// <summary>
        /// Formats with up to three decimals in the user's culture and drops trailing zeros, so 98
        /// shows as "98" and 1025.5 as "1025.5", or "1025,5" where the comma is the decimal
        /// separator.
        /// </summary>
        private static string N(double v)
        {
            return v.ToString("0.###", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Compares the selected item with csRoomTypes.CompartmentType by ordinal string equality;
        /// any other item, and no selection at all, counts as a tank.
        /// </summary>
        private bool IsCompartmentSelected => string.Equals(cbType.SelectedItem as string, csRoomTypes.CompartmentType);

        private void UpdateEnables()
        {
            // A compartment holds no fluid of its own, so its fluid and density are not asked.
            cbFluid.Enabled = !IsCompartmentSelected;
            tbDensity.Enabled = !IsCompartmentSelected;
            // The box limits are editable only for a box room; in solid mode they are filled from
            // the picked solid's bounding box.
            foreach (TextBox tb in new[] { tbAft, tbFore, tbPort, tbStarboard, tbBottom, tbTop })
                tb.Enabled = rbBox.Checked;
            btnPick.Enabled = rbSolid.Checked;
        }

        private void cbType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_loading)
            {
                // Permeabilities still at the other type's default follow the new type.
                bool comp = IsCompartmentSelected;
                // Example: on a switch from tank to compartment, oldDefault is 98, so an intact
                // entry of 98 becomes 95, while a value the user entered, such as 90, stays.
                double oldDefault = DefaultPermeability(!comp);
                if (tbIntactPerm.Text.TryToNumber(out double ip) && ip == oldDefault) tbIntactPerm.Text = N(DefaultPermeability(comp));
                if (tbDamagedPerm.Text.TryToNumber(out double dp) && dp == oldDefault) tbDamagedPerm.Text = N(DefaultPermeability(comp));
            }
            // Runs while loading as well, so the enabled states also follow a type set by
            // ShowRoom.
            UpdateEnables();
        }

        private void cbFluid_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_loading) return;
            // Only choosing from the list raises this event, because typing a name does not. A
            // fluid the store knows fills its density, and an unknown name leaves the density
            // entry as it is.
            double? density = FluidTypeStore.FindDensity(cbFluid.Text);
            if (density.HasValue)
                tbDensity.Text = N(density.Value);
        }

        private void rbGeometry_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnables();
        }

        #endregion

        #region Picking a solid

        /// <summary>
        /// Lets the user pick the surfaces, polysurfaces or meshes that bound the room and builds
        /// one closed solid from them. The box limits are set to the solid's bounding box.
        /// </summary>
        private void btnPick_Click(object sender, EventArgs e)
        {
            // Without an active Rhino document there is nothing to pick in, so the click does
            // nothing.
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (doc == null) return;

            var geometry = new List<GeometryBase>();
            var ids = new List<Guid>();
            // The form steps aside so the viewports can be picked in.
            Hide();
            // The finally shows the form again on every exit, including the early return after a
            // cancelled pick.
            try
            {
                var go = new GetObject();
                go.SetCommandPrompt("Select the closed solid (or the surfaces bounding it) for room \"" + tbName.Text + "\"");
                // Breps, extrusions, surfaces and meshes are accepted as whole objects;
                // GetMultiple(1, 0) asks for at least one object with no upper limit.
                go.GeometryFilter = ObjectType.Brep | ObjectType.Extrusion | ObjectType.Surface | ObjectType.Mesh;
                go.SubObjectSelect = false;
                // Objects already selected before the click are accepted without a new pick.
                go.EnablePreSelect(true, true);
                go.GetMultiple(1, 0);
                // A cancelled or failed pick returns before any field changes, so the previous
                // blob and ids stay in use.
                if (go.CommandResult() != Rhino.Commands.Result.Success) return;

                foreach (ObjRef r in go.Objects())
                {
                    RhinoObject obj = r.Object();
                    // Objects without geometry are skipped, so their ids are not kept for tagging
                    // either.
                    if (obj?.Geometry == null) continue;
                    geometry.Add(obj.Geometry);
                    ids.Add(r.ObjectId);
                }
            }
            finally
            {
                Show();
                BringToFront();
            }

            Brep brep;
            Mesh mesh;
            string error;
            using (csWaitCursor.Show())
            {
                // All picked geometry goes to TryBuildSolid together, which gives back a brep or a
                // mesh; on failure its error text is shown, or a general message when it gives
                // none.
                if (!csTankGeometryStore.TryBuildSolid(geometry, out brep, out mesh, out error))
                {
                    MessageBox.Show(this, error ?? "No closed solid could be built from the selection.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // The brep is preferred, and the mesh is used only when no brep was built.
            GeometryBase solid = (GeometryBase)brep ?? mesh;
            byte[] blob = csTankGeometryStore.Serialize(solid);
            if (blob == null)
            {
                MessageBox.Show(this, "The picked solid could not be stored.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The blob and ids are replaced only after the solid has been built and serialized, so
            // a failed attempt leaves the earlier pick in place.
            _geometryBlob = blob;
            _pickedIds = ids;
            rbSolid.Checked = true;

            // The limits follow the solid, so the room's box stays a sensible outline of it.
            BoundingBox bb = solid.GetBoundingBox(true);
            // Limits are rounded to whole millimetres; for example, a minimum X of 1234.6 becomes
            // 1235.
            tbAft.Text = N(Math.Round(bb.Min.X));
            tbFore.Text = N(Math.Round(bb.Max.X));
            tbPort.Text = N(Math.Round(bb.Min.Y));
            tbStarboard.Text = N(Math.Round(bb.Max.Y));
            tbBottom.Text = N(Math.Round(bb.Min.Z));
            tbTop.Text = N(Math.Round(bb.Max.Z));

            lblSolid.Text = ids.Count + " object(s) picked: " + (brep != null ? "closed polysurface" : "closed mesh") + ".";
            // The viewport preview shows the solid just built, as a polysurface or as a mesh.
            if (brep != null) csCompartmentConduitHandler.UpdateConduitBrep(brep);
            else csCompartmentConduitHandler.UpdateConduit(mesh);
            doc.Views.Redraw();
        }

        #endregion

        #region Building, computing and saving

        /// <summary>
        /// Reads the controls into a new room object (not saved). Returns null, after telling the
        /// user why, when an entry is missing or out of range.
        /// </summary>
        private Compartment ReadRoom()
        {
            // Leading and trailing spaces are dropped, so a name made only of spaces is refused.
            string name = (tbName.Text ?? string.Empty).Trim();
            if (name.Length == 0) return Refuse("Please enter a name.", tbName);

            bool comp = IsCompartmentSelected;
            double density = 0.0;
            // Density is checked only for a tank; a compartment is saved with density 0 and no
            // fluid.
            if (!comp && (!tbDensity.Text.TryToNumber(out density) || density <= 0))
                return Refuse("Please enter the fluid density in kg/m³ (greater than 0).", tbDensity);
            // Permeabilities are percentages in the range (0, 100]: 100 is accepted, while 0 and
            // 100.5 are refused.
            if (!tbIntactPerm.Text.TryToNumber(out double intact) || intact <= 0 || intact > 100)
                return Refuse("Intact permeability must be greater than 0 and at most 100 %.", tbIntactPerm);
            if (!tbDamagedPerm.Text.TryToNumber(out double damaged) || damaged <= 0 || damaged > 100)
                return Refuse("Damaged permeability must be greater than 0 and at most 100 %.", tbDamagedPerm);

            // ID is taken from the stored room when editing and is 0 when adding; btnSave_Click
            // decides between add and update by Room, not by this ID.
            var room = new Compartment
            {
                ID = Room?.ID ?? 0,
                YachtID = YachtId,
                Name = name,
                Type = comp ? csRoomTypes.CompartmentType : csRoomTypes.Tank,
                FluidType = comp ? null : (cbFluid.Text ?? string.Empty).Trim(),
                SpecificGravity = comp ? 0.0 : density,
                IntactPermability = intact,
                DamagedPermability = damaged
            };

            if (rbSolid.Checked)
            {
                // Solid mode needs a blob, either the one loaded by ShowRoom or one from a pick.
                if (_geometryBlob == null || _geometryBlob.Length == 0)
                    return Refuse("Please pick the room's solid in the model first.", btnPick);
                room.TankGeometry = _geometryBlob;
                // The limits are informative here; blank ones are left at 0.
                room.Aft = ReadOptional(tbAft);
                room.Fore = ReadOptional(tbFore);
                room.Port = ReadOptional(tbPort);
                room.Starboard = ReadOptional(tbStarboard);
                room.Bottom = ReadOptional(tbBottom);
                room.Top = ReadOptional(tbTop);
            }
            else
            {
                // Checking stops at the first unreadable entry, and focus then goes to Aft
                // whichever box failed.
                if (!tbAft.Text.TryToNumber(out double aft) || !tbFore.Text.TryToNumber(out double fore) ||
                    !tbPort.Text.TryToNumber(out double port) || !tbStarboard.Text.TryToNumber(out double stb) ||
                    !tbBottom.Text.TryToNumber(out double bottom) || !tbTop.Text.TryToNumber(out double top))
                    return Refuse("Please enter all six box limits in millimetres.", tbAft);
                // Each pair must strictly increase, so a zero-thickness room such as Aft 5000 with
                // Fore 5000 is refused.
                if (aft >= fore) return Refuse("Aft must be less than Fore.", tbAft);
                if (port >= stb) return Refuse("Port must be less than Starboard (port side is negative Y).", tbPort);
                if (bottom >= top) return Refuse("Bottom must be less than Top.", tbBottom);
                room.Aft = aft;
                room.Fore = fore;
                room.Port = port;
                room.Starboard = stb;
                room.Bottom = bottom;
                room.Top = top;
                // Clearing the blob means a room switched from solid to box has its stored solid
                // removed when it is saved.
                room.TankGeometry = null;
            }
            return room;
        }

        private static double ReadOptional(TextBox tb)
        {
            return tb.Text.TryToNumber(out double v) ? v : 0.0;
        }

        /// <summary>
        /// Returns null so that callers can write "return Refuse(...)" in place of a room.
        /// </summary>
        private Compartment Refuse(string message, Control focus)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus?.Focus();
            return null;
        }

        /// <summary>
        /// Builds the room's solid (box ∩ hull, or the picked solid), shows it in the viewport and
        /// sets the room's Volume (m³, the solid's gross volume) and its LCG / TCG / VCG (m, the
        /// centroid of the room half full, as the Tanks tab fills in missing centroids). Returns
        /// false when the solid cannot be built, e.g. a box room without a hull.
        /// </summary>
        private bool ComputeRoom(Compartment room)
        {
            Brep brep;
            Mesh mesh;
            // The solid is built from the room just read, which may be a box or a blob;
            // includeSafetyRoof is true both here and in the fill centroid call below.
            if (!TankVolumeCentroidHandler.TryGetRoomSolid(room, includeSafetyRoof: true, out brep, out mesh)
                || (brep == null && mesh == null))
                return false;

            VolumeMassProperties vmp = brep != null ? VolumeMassProperties.Compute(brep) : VolumeMassProperties.Compute(mesh);
            // A missing or zero volume counts as failure; Abs also turns a negative computed
            // volume into a positive one.
            if (vmp == null || Math.Abs(vmp.Volume) <= 0.0)
                return false;
            // Model units are millimetres: mm³ to m³.
            room.Volume = Math.Abs(vmp.Volume) / 1e9;

            // The 50 % fill centroid is preferred; when it cannot be found, the solid's own
            // centroid is used instead, converted from mm to m in the same way.
            if (TankVolumeCentroidHandler.TryGetFillCentroid(room, 0.5, out Point3d c, includeSafetyRoof: true) && c.IsValid)
            {
                room.LCG = c.X / 1000.0;
                room.TCG = c.Y / 1000.0;
                room.VCG = c.Z / 1000.0;
            }
            else
            {
                room.LCG = vmp.Centroid.X / 1000.0;
                room.TCG = vmp.Centroid.Y / 1000.0;
                room.VCG = vmp.Centroid.Z / 1000.0;
            }

            if (brep != null) csCompartmentConduitHandler.UpdateConduitBrep(brep);
            else csCompartmentConduitHandler.UpdateConduit(mesh);
            // A redraw makes the updated preview visible at once, even while the form has focus.
            RhinoDoc.ActiveDoc?.Views.Redraw();
            return true;
        }

        private static string DescribeResult(double volume, double? lcg, double? tcg, double? vcg)
        {
            // Unknown centroid components show as a dash; for example, volume 1.25 with TCG null
            // gives "Volume 1.250 m³" and "LCG 3.500  TCG –  VCG 0.800 m" for LCG 3.5 and VCG 0.8.
            Func<double?, string> m = v => v.HasValue ? v.Value.ToString("0.000", CultureInfo.CurrentCulture) : "–";
            return "Volume " + volume.ToString("0.000", CultureInfo.CurrentCulture) + " m³\n" +
                   "Centroid at 50 % fill: LCG " + m(lcg) + "  TCG " + m(tcg) + "  VCG " + m(vcg) + " m";
        }

        private void btnPreview_Click(object sender, EventArgs e)
        {
            // Preview computes a throwaway room and saves nothing, but the viewport shows its
            // solid.
            Compartment room = ReadRoom();
            if (room == null) return;
            bool ok;
            using (csWaitCursor.Show())
                ok = ComputeRoom(room);
            // The hint about the hull is given only for a box room, because only a box room is cut
            // from the hull.
            lblResult.Text = ok
                ? DescribeResult(room.Volume, room.LCG, room.TCG, room.VCG)
                : "The room's solid could not be built" + (rbBox.Checked ? " (is a hull selected on the Hydrostatics tab?)." : ".");
        }

        /// <summary>
        /// Saves the room: compute, write the row, refresh the project's load cases when a tank is
        /// involved, record a revision and update the room's model object, then close.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e)
        {
            Compartment room = ReadRoom();
            if (room == null) return;

            // Sample projects and a disabled database are refused before any computing starts.
            if (TorriTra.Objects.csSampleProject.IsSampleYacht(YachtId) || csDbConfig.DatabaseDisabled)
            {
                MessageBox.Show(this, "This project is read-only (sample project or no database), so the room cannot be saved.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            bool computed;
            using (csWaitCursor.Show())
                computed = ComputeRoom(room);
            // When the solid cannot be built, the user may still save; the room then gets Volume 0
            // and null centroids.
            if (!computed)
            {
                var r = MessageBox.Show(this,
                    "The room's solid could not be built" + (rbBox.Checked ? " (no hull selected on the Hydrostatics tab?)" : "") +
                    ", so its volume and centroid are unknown.\n\nSave the room without them?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes) return;
                room.Volume = 0.0;
                room.LCG = null;
                room.TCG = null;
                room.VCG = null;
            }

            // Read from the stored row before CopyInto overwrites its Type, so a tank turned into
            // a compartment still triggers the load case refresh.
            bool wasTank = Room != null && csRoomTypes.IsTank(Room);
            string extra = "";
            try
            {
                using (csWaitCursor.Show())
                {
                    if (Room == null)
                    {
                        // When adding, the new object is used from here on; tagging further down
                        // needs room.ID to be above 0 after this call.
                        repoYacht.AddCompartment(room);
                    }
                    else
                    {
                        // When editing, the stored object is updated in place and used from here
                        // on, so Room holds the saved values and the later calls get that same
                        // instance.
                        CopyInto(room, Room);
                        repoYacht.UpdateCompartment(Room);
                        room = Room;
                    }

                    // Load cases hold tanks only, so they are recomputed when a tank was added,
                    // changed or stopped being a tank.
                    if (csRoomTypes.IsTank(room) || wasTank)
                    {
                        try
                        {
                            // Recomputes every load case of the project; the count it returns is
                            // added to the closing message only when it is above 0.
                            int lcUpdated = LoadCaseTankSync.RecomputeAndPersistAll(YachtId);
                            if (lcUpdated > 0)
                                extra += "\n" + lcUpdated + " load case(s) updated.";
                        }
                        catch (Exception lcEx)
                        {
                            extra += "\nLoad cases could not be updated.";
                            csLogger.debug("[Room] load case refresh failed: " + lcEx.Message);
                        }
                    }

                    try
                    {
                        // A failed snapshot is only logged, and the save still counts as done.
                        repoRevision.CreateWeightSnapshot(YachtId, "update by hydrostab", "HydroStab");
                    }
                    catch (Exception snapEx)
                    {
                        csLogger.debug("[Room] revision snapshot failed: " + snapEx.Message);
                    }

                    // Only an existing model object of the room is updated; new ones are made with
                    // "Create Tanks in Model".
                    try { TankVolumeCentroidHandler.PersistTankObject(room, createIfMissing: false); }
                    catch (Exception poEx)
                    {
                        csLogger.debug("[Room] persist tank object failed: " + poEx.Message);
                    }

                    // Tagging needs a solid room, objects picked while this form was open and a
                    // positive id; a stored solid that was not picked again has no ids, so nothing
                    // is tagged.
                    if (room.TankGeometry != null && _pickedIds.Count > 0 && room.ID > 0)
                        csTankGeometryStore.TagSourceObjects(_pickedIds, room.ID);
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the inner try blocks end up here, such as those from
                // adding, updating or tagging; the form stays open.
                MessageBox.Show(this, "The room could not be saved:\n" + ex.Message, "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The log uses the invariant culture, while the message box below uses the user's
            // culture through DescribeResult.
            csLogger.log("[Room] '" + room.Name + "' saved (volume " +
                room.Volume.ToString("0.###", CultureInfo.InvariantCulture) + " m³).");
            MessageBox.Show(this, "\"" + room.Name + "\" saved." +
                (computed ? "\n" + DescribeResult(room.Volume, room.LCG, room.TCG, room.VCG) : "") + extra,
                "Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Gives ShowDialog callers OK only after a completed save; closing any other way gives
            // a different result.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>Copies the edited values onto the stored room, keeping its id and project.</summary>
        private static void CopyInto(Compartment from, Compartment to)
        {
            // The computed volume and centroid are copied as well, so a save without a solid
            // writes 0 and nulls over the old figures.
            to.Name = from.Name;
            to.Type = from.Type;
            to.FluidType = from.FluidType;
            to.SpecificGravity = from.SpecificGravity;
            to.IntactPermability = from.IntactPermability;
            to.DamagedPermability = from.DamagedPermability;
            to.Aft = from.Aft;
            to.Fore = from.Fore;
            to.Port = from.Port;
            to.Starboard = from.Starboard;
            to.Bottom = from.Bottom;
            to.Top = from.Top;
            to.TankGeometry = from.TankGeometry;
            to.Volume = from.Volume;
            to.LCG = from.LCG;
            to.TCG = from.TCG;
            to.VCG = from.VCG;
        }

        #endregion
    }
}
