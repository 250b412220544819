/*
 * Shows and edits the rooms of the current yacht project. It loads compartment records from the
 * repository into the list view, opens the add and edit forms, deletes and mirrors rooms, previews
 * room solids through display conduits, builds room objects in the active Rhino document and runs
 * tank sounding-table calculations. RefreshProjectContext is the entry point from both the Load
 * event and the global refresh button; on a project switch it clears the hull mesh cache and the
 * conduits before reloading the list. Each list row holds the record id as its text, and every
 * handler parses that text back to an id.
 */
using BrareLin.Logic.Extensions;
using BrareLin.Logic.Handlers;
using BrareLin.View.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using static TorriTra.csEnum;
using BrareLin.Logic.Conduits;
using Rhino.Geometry.Collections;
using Rhino.Render;
using Rhino.Geometry.Morphs;
using RhinoCylinder = Rhino.Geometry.Cylinder;
using RhinoSphere = Rhino.Geometry.Sphere;
using static BrareLin.View.Commands.CmdTankCalibrationVolume;

namespace BrareLin.View.UserControls
{
    public partial class ucTanks : UserControl, IProjectAwareTab
    {
        #region Fields

        /// <summary>
        /// At most one add form is open at a time; the field is set back to null when the form
        /// closes, and IsDisposed is checked as well.
        /// </summary>
        private FormAddTank _addTankForm = null;
        /// <summary>
        /// Tracks the single open edit form in the same way as the add form.
        /// </summary>
        private FormEditTank _editTankForm = null;
        /// <summary>
        /// Closed mesh of the combined hull, reused by GetHullMesh while the hull signature stays
        /// the same. ClearHullMeshCache disposes it, so a caller must not keep a returned mesh
        /// across a cache clear.
        /// </summary>
        private Mesh _cachedHullMesh = null;
        /// <summary>
        /// Hull signature the cached mesh was built for. It is compared with
        /// csAppConfig.HullSignature, and the cache is used only if the mesh is also non-null and
        /// valid.
        /// </summary>
        private string _cachedHullSig = string.Empty;

        #endregion

        /// <summary>The yacht id this tab last loaded data for. The control stays alive while
        /// the project changes, so its Load event fires only once and the load handler must
        /// detect the project switch itself and reload. See RefreshProjectContext.</summary>
        private int _lastLoadedYachtId = int.MinValue;

        /// <summary>
        /// Order matters here: InitializeComponent must run first, because the Tools button copies
        /// btnDeleteTank's size and position and is added to groupBox1.
        /// </summary>
        public ucTanks()
        {
            InitializeComponent();
            // The global refresh callback forces a reload, so the list, the label and the hull
            // cache are rebuilt even when the yacht id has not changed.
            ucAutoFloatTabControl.AddGlobalRefreshButton(
                this,
                () =>
                {
                    ForceReloadOnNextRefresh();
                    RefreshProjectContext();
                });

            // The Tools button has the same size as the Delete button and sits 5 pixels to its
            // right. The responsive layout call below then moves all four buttons.
            _btnTools = new Button
            {
                Text = "Tools ▾",
                Size = btnDeleteTank.Size,
                Location = new System.Drawing.Point(btnDeleteTank.Right + 5, btnDeleteTank.Top),
                UseVisualStyleBackColor = true
            };

            // The drop-down holds one entry, which runs MirrorSelectedTank on the selected list
            // row.
            _toolsMenu = new ContextMenuStrip();
            _toolsMenu.Items.Add("Mirror selected room…", null, (s, e) => MirrorSelectedTank());

            // Opens the menu directly below the button, at its left edge (x = 0, y = button
            // height).
            _btnTools.Click += (s, e) => _toolsMenu.Show(_btnTools, new System.Drawing.Point(0, _btnTools.Height));

            // The button is added to groupBox1 before WireRowToContainer is called with it, which
            // puts all four buttons in the same container.
            groupBox1.Controls.Add(_btnTools);

            // 4 buttons (Add / Edit / Delete / Tools ▾) — distribute them instead of letting
            // the last fall off the right edge, and re-centre with the group box.
            csResponsiveLayout.WireRowToContainer(
                groupBox1,
                4, 5,
                btnAddTank, btnEditTank, btnDeleteTank, _btnTools);

            // Activating a row (double-click or Enter) runs the same handler as the Edit button,
            // so it goes through the same selection and hull checks.
            lvTanks.ItemActivate += btnEditTank_Click;
        }
        /// <summary>
        /// Both fields are created in the constructor and live as long as the control.
        /// </summary>
        private Button _btnTools;
        private ContextMenuStrip _toolsMenu;

        /// <summary>
        /// Resets the signature first and then disposes the mesh. The next GetHullMesh call misses
        /// the cache and meshes the hull again.
        /// </summary>
        private void ClearHullMeshCache()
        {
            _cachedHullSig = string.Empty;
            _cachedHullMesh?.Dispose();
            _cachedHullMesh = null;
        }

        /// <summary>
        /// Returns null when there is no active document or no valid combined hull. The hull Brep
        /// is fetched on every call, even when the cache will be used, so a hull that is removed or
        /// invalid returns null rather than a stale mesh.
        /// </summary>
        private Mesh GetHullMesh()
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;

            var hullBrep = csHullProvider.GetCombinedHull(doc);
            if (hullBrep == null || !hullBrep.IsValid)
                return null;

            // Cache hit: the signature matches and the stored mesh is still valid. The same
            // instance is returned, not a copy.
            if (_cachedHullSig == csAppConfig.HullSignature &&
                _cachedHullMesh != null &&
                _cachedHullMesh.IsValid)
            {
                return _cachedHullMesh;
            }

            // On a miss the mesh is rebuilt. A failed build returns null and leaves the old cache
            // fields as they were.
            var closedMesh = CreateClosedHullMesh(hullBrep, doc);
            if (closedMesh == null || !closedMesh.IsValid)
                return null;

            _cachedHullSig = csAppConfig.HullSignature;
            _cachedHullMesh = closedMesh;
            return _cachedHullMesh;
        }
        /// <summary>
        /// Turns the hull Brep into one joined, welded mesh. It works on a duplicate, so the
        /// caller's Brep is never capped or changed. A mesh that is still open after cleanup is
        /// logged but returned anyway.
        /// </summary>
        private Mesh CreateClosedHullMesh(Brep brep, RhinoDoc doc)
        {
            if (brep == null || doc == null)
            {
                csLogger.debug("CreateClosedHullMesh: brep/doc null");
                return null;
            }

            Brep workBrep = brep.DuplicateBrep();
            if (workBrep == null)
            {
                csLogger.debug("CreateClosedHullMesh: DuplicateBrep failed");
                return null;
            }

            if (!workBrep.IsSolid)
            {
                csLogger.debug("CreateClosedHullMesh: brep is not solid, trying CapPlanarHoles");
                // The capping tolerance is five times the model's absolute tolerance. For example,
                // 0.01 gives 0.05, so small gaps at planar openings can still close.
                Brep capped = workBrep.CapPlanarHoles(doc.ModelAbsoluteTolerance * 5.0);
                if (capped != null)
                {
                    workBrep = capped;
                    csLogger.debug("CreateClosedHullMesh: CapPlanarHoles returned a brep");
                }
                else
                {
                    csLogger.debug("CreateClosedHullMesh: CapPlanarHoles failed, continuing with original brep");
                }
            }

            // The FastRenderMesh settings are adjusted here: no jagged seams, and planar faces
            // meshed simply.
            MeshingParameters mp = MeshingParameters.FastRenderMesh;
            mp.JaggedSeams = false;
            mp.SimplePlanes = true;

            Mesh[] parts = Mesh.CreateFromBrep(workBrep, mp);
            if (parts == null || parts.Length == 0)
            {
                csLogger.debug("CreateClosedHullMesh: Mesh.CreateFromBrep returned null/empty");
                return null;
            }

            // Parts that are null, invalid or have no faces are skipped. If every part is skipped,
            // the face-count check below returns null.
            Mesh joined = new Mesh();
            foreach (Mesh part in parts)
            {
                if (part != null && part.IsValid && part.Faces.Count > 0)
                    joined.Append(part);
            }

            if (joined.Faces.Count == 0)
            {
                csLogger.debug("CreateClosedHullMesh: joined mesh has 0 faces");
                return null;
            }

            // Cleanup sequence used throughout this file: merge coincident vertices, weld with a
            // π-radian angle tolerance so every crease is welded, make normals consistent,
            // recompute them, then drop unused elements.
            joined.Vertices.CombineIdentical(true, true);
            joined.Weld(Math.PI);
            joined.UnifyNormals();
            joined.Normals.ComputeNormals();
            joined.Compact();

            if (!joined.IsValid)
            {
                csLogger.debug("CreateClosedHullMesh: joined mesh invalid after cleanup");
                return null;
            }

            // The Boolean intersection later expects a closed mesh. An open result is only logged
            // here, so failures caused by it show up at the intersection step.
            if (!joined.IsClosed)
            {
                csLogger.debug("CreateClosedHullMesh: warning - mesh is not closed");
            }

            csLogger.debug("CreateClosedHullMesh: success, face count = " + joined.Faces.Count);
            return joined;
        }
        /// <summary>
        /// Builds a closed box mesh for a tank's axis-aligned limits, with the same cleanup as the
        /// hull mesh. Unlike the hull path, it does not filter parts by validity or face count.
        /// </summary>
        private Mesh CreateBoxMesh(BoundingBox bbox)
        {
            if (!bbox.IsValid)
                return null;

            Brep box = new Box(bbox).ToBrep();
            if (box == null)
                return null;

            Mesh[] parts = Mesh.CreateFromBrep(box, MeshingParameters.FastRenderMesh);
            if (parts == null || parts.Length == 0)
                return null;

            Mesh joined = new Mesh();
            foreach (Mesh m in parts)
            {
                if (m != null)
                    joined.Append(m);
            }

            joined.Vertices.CombineIdentical(true, true);
            joined.Weld(Math.PI);
            joined.UnifyNormals();
            joined.Normals.ComputeNormals();
            joined.Compact();

            return joined;
        }
        /// <summary>
        /// Cuts a tank's six-plane box out of the hull mesh. This gives the tank volume bounded by
        /// the hull, which the sounding-table calculation uses.
        /// </summary>
        private Mesh CreateTankHullIntersectionMesh(Compartment tank)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return null;

            var hullMesh = GetHullMesh();
            if (hullMesh == null || !hullMesh.IsValid)
            {
                // Called once per tank by the sounding-table loop, so a missing hull can show this
                // message once for each tank.
                MessageBox.Show("Please select a valid hull first.");
                return null;
            }

            // Min/Max makes the box independent of how the limits are ordered. For example, Aft =
            // 5000 and Fore = 2000 give x1 = 2000 and x2 = 5000.
            double x1 = Math.Min(tank.Aft, tank.Fore);
            double x2 = Math.Max(tank.Aft, tank.Fore);
            double y1 = Math.Min(tank.Port, tank.Starboard);
            double y2 = Math.Max(tank.Port, tank.Starboard);
            double z1 = Math.Min(tank.Bottom, tank.Top);
            double z2 = Math.Max(tank.Bottom, tank.Top);

            var tankBox = new BoundingBox(
                new Point3d(x1, y1, z1),
                new Point3d(x2, y2, z2));

            // A box where two opposite limits are equal (for example Top == Bottom) can still be a
            // valid BoundingBox. Degenerate boxes are then rejected by the mesh validity checks.
            if (!tankBox.IsValid)
                return null;

            Mesh tankMesh = CreateBoxMesh(tankBox);
            if (tankMesh == null || !tankMesh.IsValid)
                return null;

            // An exception from the Boolean operation is shown to the user and turned into a null
            // result, so the calling loop just moves on to the next tank.
            Mesh[] intersections = null;
            try
            {
                intersections = Mesh.CreateBooleanIntersection(
                    new Mesh[] { hullMesh },
                    new Mesh[] { tankMesh });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Mesh intersection failed:\n" + ex.Message);
                return null;
            }

            if (intersections == null || intersections.Length == 0)
                return null;

            // Each intersection piece is cleaned on its own copy, then the joined result is
            // cleaned again. This welds seams between pieces that share vertices.
            Mesh joined = new Mesh();

            foreach (Mesh m in intersections)
            {
                if (m == null || !m.IsValid || m.Faces.Count == 0)
                    continue;

                Mesh clean = m.DuplicateMesh();
                clean.Vertices.CombineIdentical(true, true);
                clean.Weld(Math.PI);
                clean.UnifyNormals();
                clean.Normals.ComputeNormals();
                clean.Compact();

                joined.Append(clean);
            }

            if (!joined.IsValid || joined.Faces.Count == 0)
                return null;

            joined.Vertices.CombineIdentical(true, true);
            joined.Weld(Math.PI);
            joined.UnifyNormals();
            joined.Normals.ComputeNormals();
            joined.Compact();

            return joined;
        }

        /// <summary>
        /// Confirms before continuing without a selected hull. A room defined by its six planes
        /// is cut out of the hull and needs one; a room whose solid is picked in the model does not.
        /// </summary>
        private static bool ConfirmWithoutHull(string action)
        {
            // With a hull present there is nothing to confirm. Without one the user decides,
            // because a room with a picked solid can still be handled.
            if (csHullProvider.HasHull())
                return true;

            var r = MessageBox.Show(
                "No hull is selected on the Hydrostatics tab.\n\n" +
                "A room defined by its six planes needs one — it is the hull those planes are " +
                "cut out of. A room whose solid you pick in the model does not.\n\n" +
                "Continue to " + action + "?",
                "No hull selected",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            // Closing the dialog or choosing No counts as cancel.
            return r == DialogResult.Yes;
        }

        private void btnAddTank_Click(object sender, EventArgs e)
        {
            // The hull check runs before the form is created, so cancelling leaves any form that
            // is already open untouched.
            if (!ConfirmWithoutHull("add a room"))
                return;

            // The form is passed the yacht id that is current when it opens. A project switch
            // while it is open does not update it.
            if (_addTankForm == null || _addTankForm.IsDisposed)
            {
                _addTankForm = new FormAddTank(csAppConfig.yachtId);
                _addTankForm.TopMost = true;

                // When the form closes, the list is reloaded and the hull cache is cleared, so
                // room edits made in the form are picked up on the next hull-based calculation.
                _addTankForm.FormClosed += (s, args) =>
                {
                    _addTankForm = null;
                    loadListView();
                    ClearHullMeshCache();
                };

                _addTankForm.Show();
            }
            else
            {
                _addTankForm.BringToFront();
                _addTankForm.Focus();
            }
        }
        /// <summary>
        /// Rebuilds every row from the repository. The sub-item order (Name, Type, Volume,
        /// Geometry) must match the column order in the designer, which puts the zero-width ID
        /// column first.
        /// </summary>
        private void loadListView()
        {
            var tanks = repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId);

            lvTanks.Items.Clear();

            foreach (var tank in tanks)
            {
                // The id goes in the row text, under the zero-width ID column. All other handlers
                // read it back from item.Text.
                var lvi = new ListViewItem(tank.ID.ToString());
                lvi.SubItems.Add(tank.Name);
                // Type tells a tank from a watertight compartment.
                lvi.SubItems.Add(csRoomTypes.Display(tank));
                // The volume is formatted with two decimals using invariant culture. For example,
                // 12.3456 is shown as "12.35" with a dot on every locale.
                lvi.SubItems.Add(tank.Volume.ToString("0.00", CultureInfo.InvariantCulture));
                // Shows which definition drives the room: a picked solid wins over the
                // six-plane box.
                lvi.SubItems.Add(
                    csRoomTypes.HasCustomGeometry(tank)   ? "Picked solid" :
                    csRoomTypes.HasBoxDefinition(tank)    ? "Box" :
                    "Not defined");
                // Compartments get a brown text colour so they stand out from tanks in the list.
                if (csRoomTypes.IsCompartment(tank))
                {
                    lvi.ForeColor = Color.FromArgb(150, 60, 30);
                }

                lvTanks.Items.Add(lvi);
            }
        }

        /// <summary>
        /// A yacht id of -1 means no project. The tank-calibration group box is not touched in
        /// either branch.
        /// </summary>
        private void setVisibilitiesAndEnables()
        {
            if (csAppConfig.yachtId == -1)
            {
                lvTanks.Enabled = false;
                groupBox1.Enabled = false;
                cboxShowAllBox.Enabled = false;
                btnCreateTanksInModel.Enabled = false;
                btnCreateSelectedTanksInModel.Enabled = false;
                // RefreshProjectContext sets the label to the project name before calling this
                // method, so with no project "Not Selected" replaces it.
                lblProjectName.Text = "Not Selected";
            }
            else
            {
                lvTanks.Enabled = true;
                groupBox1.Enabled = true;
                cboxShowAllBox.Enabled = true;
                btnCreateTanksInModel.Enabled = true;
                btnCreateSelectedTanksInModel.Enabled = true;
            }
        }

        /// <summary>
        /// Mirrors the selected room about the centreline (Y → −Y).
        ///
        /// The Port/Starboard limits are reflected and swapped, and a room defined by a picked
        /// solid gets that solid reflected. Volume and LCG/VCG are carried over and TCG is
        /// negated, which assumes a hull symmetric about the centreline; editing the new room
        /// recomputes them from its geometry.
        /// </summary>
        private void MirrorSelectedTank()
        {
            // The room is read again from the repository by id, so the copy is built from the
            // stored record and not from what the list shows.
            if (csAppConfig.yachtId == -1)
            {
                MessageBox.Show("Please select a project first.", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (lvTanks.SelectedItems.Count != 1)
            {
                MessageBox.Show("Please select exactly one room to mirror.", "Warning",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var item = lvTanks.SelectedItems[0];
            // A row whose text is not an id is ignored without a message.
            if (!int.TryParse(item.Text, out int id))
                return;

            var original = repoYacht.GetCompartmentByTankId(id);
            if (original == null)
            {
                MessageBox.Show("Room record could not be found.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!csRoomTypes.HasGeometryDefinition(original))
            {
                MessageBox.Show(
                    "This room has no geometry yet (neither the six planes nor a picked solid) " +
                    "— define it first, then mirror.",
                    "Warning",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // An empty, whitespace or cancelled name stops the mirror. The suggested name comes
            // from the side-marker swap in SuggestMirrorName.
            string newName = PromptForMirrorName(SuggestMirrorName(original.Name));
            if (string.IsNullOrWhiteSpace(newName))
                return;
            newName = newName.Trim();

            /* A duplicate name is a warning, not a block: a genuinely asymmetric room can
               legitimately have both. */
            try
            {
                // The name check trims both sides and ignores case, so " Fuel Port" matches "fuel
                // port".
                var existing = repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId);
                if (existing != null
                    && existing.Any(c => string.Equals(c.Name?.Trim(), newName,
                                                       StringComparison.OrdinalIgnoreCase))
                    && MessageBox.Show($"A room named \"{newName}\" already exists. Add anyway?",
                                       "Duplicate name", MessageBoxButtons.YesNo,
                                       MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }
            catch { /* name check is advisory — never blocks the mirror */ }

            // A room defined only by the box keeps a null blob. Its mirrored geometry comes only
            // from the swapped Port/Starboard limits.
            byte[] mirroredBlob = null;
            if (csRoomTypes.HasCustomGeometry(original))
            {
                mirroredBlob = MirrorGeometryBlob(original.TankGeometry);
                if (mirroredBlob == null)
                {
                    MessageBox.Show("The room's picked solid could not be mirrored (stored geometry " +
                                    "unreadable).", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }

            // Fields not listed here keep their defaults, including the ID, which AddCompartment
            // assigns.
            var mirrored = new Compartment
            {
                YachtID    = original.YachtID,
                Name       = newName,
                Type       = original.Type,
                IntactPermability  = original.IntactPermability,
                DamagedPermability = original.DamagedPermability,
                SpecificGravity    = original.SpecificGravity,
                FluidType = original.FluidType,
                Aft       = original.Aft,
                Fore      = original.Fore,
                // Reflected about Y=0 the port and starboard limits swap roles.
                Port      = -original.Starboard,
                Starboard = -original.Port,
                Top       = original.Top,
                Bottom    = original.Bottom,
                TankGeometry = mirroredBlob,
                Volume     = original.Volume,
                LCG        = original.LCG,
                TCG        = original.TCG.HasValue ? (double?)(-original.TCG.Value) : null,
                VCG        = original.VCG,
            };

            // An exception from AddCompartment goes to the outer catch and nothing is saved.
            // Failures after the save are logged and the new room stays.
            try
            {
                string extra = "";
                using (csWaitCursor.Show())
                {
                    // The room is saved before the load cases are refreshed, so the refresh can
                    // see it.
                    repoYacht.AddCompartment(mirrored);

                    /* Only a tank is referenced by load cases, so only a tank triggers the
                       load-case refresh. */
                    if (csRoomTypes.IsTank(mirrored))
                    {
                        // Refreshes the load cases so the mirrored room is usable immediately.
                        try
                        {
                            // A positive count is added to the success message. Zero adds nothing.
                            int lcUpdated = LoadCaseTankSync.RecomputeAndPersistAll(mirrored.YachtID);
                            if (lcUpdated > 0)
                                extra = $"\n{lcUpdated} load case(s) updated.";
                        }
                        catch (Exception lcEx)
                        {
                            extra = "\nLoad cases could not be updated.";
                            csLogger.debug("[Mirror] load case refresh failed: " + lcEx.Message);
                        }
                    }

                    // A failure here does not undo the room that was just saved.
                    try
                    {
                        repoRevision.CreateWeightSnapshot(
                            mirrored.YachtID, "update by hydrostab", "HydroStab");
                    }
                    catch (Exception snapEx)
                    {
                        csLogger.debug("[Mirror] revision snapshot failed: " + snapEx.Message);
                    }

                    // createIfMissing is false, so this only updates a model object that already
                    // exists for the room and does not add a new one.
                    try { TankVolumeCentroidHandler.PersistTankObject(mirrored, createIfMissing: false); }
                    catch (Exception poEx)
                    {
                        csLogger.debug("[Mirror] persist tank object failed: " + poEx.Message);
                    }
                }

                // The list is reloaded and the hull cache cleared after the wait cursor's using
                // block has ended, just before the summary message.
                loadListView();
                ClearHullMeshCache();

                MessageBox.Show(
                    $"\"{original.Name}\" mirrored to \"{mirrored.Name}\".\n" +
                    "Volume and centroid were carried over with TCG negated (symmetric hull " +
                    "assumed) — edit the new room to recompute them from its geometry." + extra,
                    "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Mirror failed:\n{ex.Message}", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reflects a stored room solid blob about the Y=0 centreline, returning a new blob.
        /// A reflection inverts orientation, so a solid Brep that comes out inward-facing is
        /// flipped, and a closed mesh whose signed volume turns negative is flipped as well.
        /// </summary>
        private static byte[] MirrorGeometryBlob(byte[] blob)
        {
            // TryGetSolid yields either a Brep or a mesh. If both are set, the Brep is used.
            if (!csTankGeometryStore.TryGetSolid(blob, out Brep brep, out Mesh mesh))
                return null;

            // Reflection through the world ZX plane (Y → −Y).
            Transform xform = Transform.Mirror(Plane.WorldZX);

            if (brep != null)
            {
                // Transforms a duplicate, so the stored original geometry is never changed.
                Brep mirrored = brep.DuplicateBrep();
                if (!mirrored.Transform(xform) || !mirrored.IsValid)
                    return null;

                // A mirror reverses orientation, so a closed Brep can end up with its normals
                // pointing inward. Flipping it restores outward normals.
                if (mirrored.IsSolid && mirrored.SolidOrientation == BrepSolidOrientation.Inward)
                    mirrored.Flip();

                return csTankGeometryStore.Serialize(mirrored);
            }

            if (mesh != null)
            {
                Mesh mirrored = mesh.DuplicateMesh();
                if (!mirrored.Transform(xform) || !mirrored.IsValid)
                    return null;

                try
                {
                    // A negative signed volume on a closed mesh means its faces point inward after
                    // the mirror. Flipping them makes the volume positive again.
                    if (mirrored.IsClosed && mirrored.Volume() < 0)
                        mirrored.Flip(true, true, true);
                }
                catch { /* a mesh whose volume cannot be read is left as mirrored */ }

                return csTankGeometryStore.Serialize(mirrored);
            }

            return null;
        }

        /// <summary>Port ↔ Stb swap for compartment and tank names. Falls back to
        /// "Mirror" appended when the name carries no recognisable side marker.</summary>
        private static string SuggestMirrorName(string name)
        {
            // A blank name gets a fixed fallback instead of being swapped.
            if (string.IsNullOrWhiteSpace(name))
                return "Mirrored room";

            // Only the end of the trimmed name is tested. The first pair that matches wins.
            name = name.Trim();

            // Longest tokens first so "Starboard" wins over the shorter markers.
            var swaps = new[]
            {
                new[] { "starboard", "Port" },
                new[] { "port", "Stb" },
                new[] { "stb", "Port" },
                new[] { "sb", "P" },
                new[] { " p", " Sb" },
                new[] { " s", " P" },
            };

            // Traces: "WB Starboard" → "WB Port", "FO Port" → "FO Stb", "FO Stb" → "FO Port",
            // "Tank 3 Sb" → "Tank 3 P", "Tank 3 p" → "Tank 3 Sb". The match ignores case, but the
            // replacement always has the casing shown in the table.
            foreach (var pair in swaps)
            {
                if (name.EndsWith(pair[0], StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - pair[0].Length) + pair[1];
            }

            // For example, "Bilge" becomes "Bilge Mirror".
            return name + " Mirror";
        }

        /// <summary>
        /// Builds a small modal name prompt in code. It returns the typed text on OK, or null on
        /// Cancel or when closed.
        /// </summary>
        private static string PromptForMirrorName(string suggested)
        {
            using (var form = new Form())
            {
                form.Text            = "Mirror Room";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox     = false;
                form.MaximizeBox     = false;
                form.ShowInTaskbar   = false;
                form.StartPosition   = FormStartPosition.CenterParent;
                form.ClientSize      = new System.Drawing.Size(340, 96);

                var lbl = new Label
                {
                    Text     = "Name of the mirrored room:",
                    Location = new System.Drawing.Point(12, 10),
                    AutoSize = true
                };
                var txt = new TextBox
                {
                    Text     = suggested ?? "",
                    Location = new System.Drawing.Point(12, 32),
                    Width    = 316
                };
                var btnOk = new Button
                {
                    Text         = "OK",
                    DialogResult = DialogResult.OK,
                    Location     = new System.Drawing.Point(172, 62),
                    Width        = 75
                };
                var btnCancel = new Button
                {
                    Text         = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location     = new System.Drawing.Point(253, 62),
                    Width        = 75
                };

                form.Controls.AddRange(new Control[] { lbl, txt, btnOk, btnCancel });
                // Enter presses OK and Escape presses Cancel, because each button's DialogResult
                // closes the dialog with that value.
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;
                // The suggested text is selected, so typing replaces it.
                txt.SelectAll();

                // The dialog is modal to the Rhino main window. The using block disposes it after
                // the text has been read.
                return form.ShowDialog(csRhinoUi.RhinoOwner) == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// Load fires once per control instance. Later project changes come in through
        /// RefreshProjectContext.
        /// </summary>
        private void ucTanks_Load(object sender, EventArgs e)
        {
            RefreshProjectContext();
        }

        /// <summary>Forces a full reload (labels, list, and — for the new project — the hull
        /// cache) on the next <see cref="RefreshProjectContext"/>.</summary>
        internal void ForceReloadOnNextRefresh() => _lastLoadedYachtId = int.MinValue;

        /// <summary>
        /// Brings the Tanks list and project label in line with the current yacht id.
        /// This tab keeps its state across project switches, so this detects the switch and
        /// reloads. The caches and conduits are reset only on a real switch.
        /// </summary>
        public void RefreshProjectContext()
        {
            // The comparison happens before the field is updated, so changed is true on the first
            // call and after ForceReloadOnNextRefresh, unless the current yacht id is
            // int.MinValue.
            bool changed = _lastLoadedYachtId != csAppConfig.yachtId;
            _lastLoadedYachtId = csAppConfig.yachtId;

            // The label and the enabled states are updated on every call, even without a project
            // switch.
            lblProjectName.Text = csAppConfig.projectName;
            setVisibilitiesAndEnables();

            if (changed)
            {
                // Hull + tank meshes are per project; the old project's show-all conduits are
                // stale either way.
                ClearHullMeshCache();

                // Unchecking clears the conduits through the CheckedChanged handler.
                if (cboxShowAllBox.Checked)
                    cboxShowAllBox.Checked = false;
                else
                    csCompartmentConduitHandler.Clear();

                // Centroids are filled in only on a real switch to an actual project, not on every
                // refresh.
                if (csAppConfig.yachtId != -1)
                    EnsureTankCentroids();
            }

            loadListView();
        }

        /// <summary>
        /// Computes and persists LCG/TCG/VCG for tanks that have none yet, so the tank
        /// load grid opens with a ready centre of gravity. Existing values are never
        /// overwritten.
        /// </summary>
        private void EnsureTankCentroids()
        {
            // Only floodable rooms are considered, using the same filter as Create Tanks in Model.
            var tanks = csRoomTypes.FloodableRooms(
                repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId));

            // A zero counts as missing, the same as null. The early return avoids the wait cursor
            // and any writes when every floodable room has all three values.
            if (!tanks.Any(t => !t.LCG.HasValue || t.LCG == 0 ||
                                !t.TCG.HasValue || t.TCG == 0 ||
                                !t.VCG.HasValue || t.VCG == 0))
                return; // every tank already has a centroid — store reads only

            // The wait cursor is set directly, not by a using block. Per-tank exceptions are
            // caught inside the loop, so the reset after the loop still runs for them.
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            // A tank missing only some values passes the early check but is skipped here. For
            // example, LCG = 3.2, TCG = 0, VCG = null is left as is.
            foreach (var t in tanks)
            {
                // Only a tank with no centroid value at all is computed.
                if (!((!t.LCG.HasValue || t.LCG == 0) &&
                      (!t.TCG.HasValue || t.TCG == 0) &&
                      (!t.VCG.HasValue || t.VCG == 0)))
                    continue;

                // The second argument, 0.5, is passed straight through. A false result or an
                // invalid point skips the tank without saving anything.
                try
                {
                    // Geometry only; nothing is added to the document here.
                    if (!TankVolumeCentroidHandler.TryGetFillCentroid(t, 0.5, out var centroid, includeSafetyRoof: true))
                        continue;
                    if (!centroid.IsValid)
                        continue;

                    // The centroid point is in millimetres; LCG/TCG/VCG are stored in metres.
                    t.LCG = centroid.X / 1000.0;
                    // Units are converted by dividing by 1000. For example, a centroid of (12500,
                    // -800, 1450) mm is stored as LCG 12.5, TCG -0.8 and VCG 1.45 m.
                    t.TCG = centroid.Y / 1000.0;
                    t.VCG = centroid.Z / 1000.0;

                    // Each tank is saved as soon as it has been computed, so a failure later in
                    // the loop keeps the tanks already updated.
                    repoYacht.UpdateCompartment(t);
                }
                catch
                {
                    // Ignore per-tank failures; the tab still works without preloaded COG.
                }
            }
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
        }
        /// <summary>
        /// Removes the model objects for one room and redraws. The delete handler calls it for each
        /// id before the rows are deleted.
        /// </summary>
        private void DeleteExistingTankObject(int tankId)
        {
            // Removes the model objects belonging to this tank.
            TankVolumeCentroidHandler.DeleteTankObjects(tankId);

            var doc = RhinoDoc.ActiveDoc;
            doc?.Views.Redraw();
        }

        /// <summary>
        /// Confirms deletion of the selected rooms, removes their model objects, then the DB rows.
        /// </summary>
        private void btnDeleteTank_Click(object sender, EventArgs e)
        {
            // The delete handler asks up to three questions (confirm, load cases, damage cases)
            // before it changes anything. Each can cancel the whole delete.
            if (lvTanks.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select at least one tank to delete.", "Warning",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Collect all ids first, then do the rhino object + DB work inside a using so the
            // cursor restores on every exit path. Confirmation MessageBox stays outside so it's
            // not blocked by the wait cursor.
            var tankIds = new List<int>();
            // Rows whose text does not parse are left out, so the count in the confirmation is the
            // number of ids actually collected.
            foreach (ListViewItem item in lvTanks.SelectedItems)
            {
                if (int.TryParse(item.Text, out int id))
                    tankIds.Add(id);
            }

            if (MessageBox.Show(
                $"Are you sure you want to delete {tankIds.Count} selected tank(s)?",
                "Confirm Delete",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Rooms that are in a load case must come out of it too, which changes the load
            // case's displacement and centre of gravity — so ask first.
            bool removeFromLoadCases = false;
            // Each usage entry is a pair. Entries are grouped by Item2, and the distinct Item1
            // values of each group are listed in parentheses after it.
            var usage = repoYacht.GetCompartmentLoadCaseUsage(tankIds);
            if (usage.Count > 0)
            {
                string named = string.Join("\n",
                    usage.GroupBy(u => u.Item2).OrderBy(g => g.Key)
                         .Select(g => "  • " + g.Key + "  (" +
                                      string.Join(", ", g.Select(x => x.Item1).Distinct()) + ")"));

                var r = MessageBox.Show(
                    "These rooms are still used by the following load cases:\n\n" + named +
                    "\n\nDeleting them will also remove those entries from the load cases, which " +
                    "changes their displacement and centre of gravity.\n\n" +
                    "Remove the entries and delete the rooms?",
                    "Rooms in use",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                    return;

                // This flag is passed to DeleteCompartments. When no room is in a load case it
                // stays false and no question is asked.
                removeFromLoadCases = true;
            }

            // Damage cases hold a room list, so a deleted room must be removed from them and
            // their results go out of date. Ask first, naming the affected cases.
            var caseUsage = new List<string>();
            // If reading damage-case usage fails, the error is logged and the delete continues as
            // if no damage case used the rooms.
            try
            {
                foreach (int roomId in tankIds)
                    caseUsage.AddRange(repoDamageCase.CasesUsingRoom(csAppConfig.yachtId, roomId));
                // Duplicate case names, from one case using several of the rooms, are removed and
                // the names sorted.
                caseUsage = caseUsage.Distinct().OrderBy(n => n).ToList();
            }
            catch (Exception caseEx)
            {
                csLogger.log("Damage case usage could not be read: " + caseEx.Message);
            }

            if (caseUsage.Count > 0)
            {
                var r = MessageBox.Show(
                    "These rooms flood in the following damage cases:\n\n  • " +
                    string.Join("\n  • ", caseUsage) +
                    "\n\nThey will be removed from those cases, and any result already calculated " +
                    "for them stops being valid — the cases are marked on the Damage Stability tab " +
                    "so they can be recalculated.\n\nDelete the rooms anyway?",
                    "Rooms used by damage cases",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (r != DialogResult.Yes)
                    return;
            }

            try
            {
                DatabaseResult result;
                string errorMessage;

                // The model objects are removed before the database rows, inside the wait cursor's
                // using block, so the cursor is restored even if DeleteCompartments throws.
                using (csWaitCursor.Show())
                {
                    foreach (int tankId in tankIds)
                        DeleteExistingTankObject(tankId);

                    result = repoYacht.DeleteCompartments(tankIds, out errorMessage,
                                                          removeFromLoadCases);
                }

                // Damage-case cleanup, load-case recompute and the snapshot run only after a
                // successful delete. Each has its own try/catch, so one failure does not stop the
                // others.
                if (result == DatabaseResult.Success)
                {
                    try
                    {
                        foreach (int tankId in tankIds)
                            repoDamageCase.RemoveRoomFromAllCases(csAppConfig.yachtId, tankId);
                    }
                    catch (Exception caseEx)
                    {
                        csLogger.log("Damage cases could not be cleaned up after room delete: " + caseEx.Message);
                    }

                    string extra = "";
                    if (caseUsage.Count > 0)
                        extra += "\n\nThese damage cases lost a room and are now out of date — " +
                                 "recalculate them on the Damage Stability tab:\n  • " +
                                 string.Join("\n  • ", caseUsage);

                    // Recompute the load cases so they no longer include the deleted rooms.
                    try
                    {
                        // All load cases are recomputed after every successful delete, not just
                        // when rooms were removed from load cases. The extra message names the
                        // affected cases only when they were.
                        using (csWaitCursor.Show())
                            LoadCaseTankSync.RecomputeAndPersistAll(csAppConfig.yachtId);

                        if (removeFromLoadCases)
                            extra += "\n\nAll load cases were recalculated automatically, including:\n  • " +
                                     string.Join("\n  • ",
                                         usage.Select(u => u.Item2).Distinct().OrderBy(n => n));
                    }
                    catch (Exception recalcEx)
                    {
                        csLogger.log("Load case auto-refresh after room delete failed: " + recalcEx.Message);

                        if (removeFromLoadCases)
                            extra += "\n\nThese load cases could not be recalculated automatically. " +
                                     "Reopen and save them so their displacement and centre of gravity " +
                                     "are updated:\n  • " +
                                     string.Join("\n  • ",
                                         usage.Select(u => u.Item2).Distinct().OrderBy(n => n));
                    }
                    try
                    {
                        repoRevision.CreateWeightSnapshot(
                            csAppConfig.yachtId, "update by hydrostab", "HydroStab");
                    }
                    catch (Exception snEx)
                    {
                        csLogger.log("Revision snapshot after room delete failed: " + snEx.Message);
                    }

                    MessageBox.Show(
                        $"{tankIds.Count} room(s) deleted successfully." + extra, "Deleted",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (result == DatabaseResult.GeneralError_NotHandled)
                {
                    // A database error text containing "REFERENCE constraint" means a foreign-key
                    // conflict, and gets a message explaining that other records still point to
                    // the rooms. Any other text is shown as is.
                    string msg = !string.IsNullOrEmpty(errorMessage) &&
                                 errorMessage.IndexOf("REFERENCE constraint",
                                     StringComparison.OrdinalIgnoreCase) >= 0
                        ? "These rooms are still referenced by other records (load cases, " +
                          "revisions or snapshots) and cannot be deleted yet.\n\n" +
                          "Remove them from those records first, then delete the rooms.\n\n" +
                          "Details:\n" + errorMessage
                        : $"Error deleting tanks:\n{errorMessage}";
                    MessageBox.Show(msg, "Delete Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The list is reloaded after every database result. Results other than Success and
                // GeneralError_NotHandled show no message.
                loadListView();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting tanks:\n{ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnEditTank_Click(object sender, EventArgs e)
        {
            if (lvTanks.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a tank to edit.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!ConfirmWithoutHull("edit this room"))
                return;

            // Only the first selected row is edited. If an edit form is already open, it is
            // brought forward and this id is not used.
            int tankId = int.Parse(lvTanks.SelectedItems[0].Text);

            if (_editTankForm == null || _editTankForm.IsDisposed)
            {
                // The form is given the id alone and loads the record itself. On close the list
                // and the hull cache are refreshed, as with the add form.
                _editTankForm = new FormEditTank(tankId);
                _editTankForm.TopMost = true;

                _editTankForm.FormClosed += (s, args) =>
                {
                    _editTankForm = null;
                    loadListView();
                    ClearHullMeshCache();
                };

                _editTankForm.Show();
            }
            else
            {
                _editTankForm.BringToFront();
                _editTankForm.Focus();
            }
        }

        /// <summary>
        /// Any click with a selection previews the first selected room. The record is read from the
        /// repository on each click.
        /// </summary>
        private void lvTanks_MouseClick(object sender, MouseEventArgs e)
        {
            if (lvTanks.SelectedItems.Count == 0)
                return;

            if (!int.TryParse(lvTanks.SelectedItems[0].Text, out int tankId))
                return;

            var tank = repoYacht.GetCompartmentByTankId(tankId);
            if (tank == null)
            {
                MessageBox.Show("Tank record could not be found.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Prefer the room's solid Brep for the preview; otherwise fall back to its mesh.
            if (TankVolumeCentroidHandler.TryGetRoomSolid(tank, includeSafetyRoof: true,
                    out var previewBrep, out var previewMesh)
                && previewBrep != null)
            {
                // A solid Brep is drawn as a Brep preview. Otherwise the mesh out value is passed
                // on, whatever TryGetRoomSolid set it to.
                csCompartmentConduitHandler.UpdateConduitBrep(previewBrep);
            }
            else
            {
                csCompartmentConduitHandler.UpdateConduit(previewMesh);
            }
        }

        private void cboxShowAllBox_CheckedChanged(object sender, EventArgs e)
        {
            // Unchecking, including the unchecks done by this handler and by
            // RefreshProjectContext, always clears the conduits.
            if (!cboxShowAllBox.Checked)
            {
                csCompartmentConduitHandler.Clear();
                return;
            }

            // A custom-geometry room needs no hull: its solid was picked in this model.
            if (!csHullProvider.HasHull())
            {
                // Without a hull the box is allowed if at least one room has a picked solid.
                // Box-only rooms are then skipped by the loop below wherever TryGetRoomSolid fails
                // for them.
                var allTanks = repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId);
                if (allTanks == null || !allTanks.Any(csRoomTypes.HasCustomGeometry))
                {
                    MessageBox.Show("Please select a hull on the Hydrostatics tab first.",
                                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Setting Checked to false runs this handler again, which clears the conduits
                    // and returns.
                    cboxShowAllBox.Checked = false;
                    return;
                }
            }

            var roomBreps = new List<Brep>();
            var meshes = new List<Mesh>();

            // The rooms drawn are the rows currently in the list, each read again from the
            // repository.
            foreach (ListViewItem item in lvTanks.Items)
            {
                if (!int.TryParse(item.Text, out int tankId))
                    continue;

                var tank = repoYacht.GetCompartmentByTankId(tankId);
                if (tank == null)
                    continue;

                if (TankVolumeCentroidHandler.TryGetRoomSolid(tank, includeSafetyRoof: true, out var roomBrep, out var roomMesh))
                {
                    if (roomBrep != null && roomBrep.IsValid)
                    {
                        roomBreps.Add(roomBrep);
                    }
                    else if (roomMesh != null && roomMesh.IsValid)
                    {
                        meshes.Add(roomMesh);
                    }
                }
            }

            // All rooms are drawn at once, Breps and meshes in separate lists. Rooms for which no
            // solid could be built are simply not drawn.
            csCompartmentConduitHandler.ShowMultiple(roomBreps, meshes);
        }

        private void btnCreateTanksInModel_Click(object sender, EventArgs e)
        {
            // Every floodable room, tanks and compartments alike.
            var allTanks = csRoomTypes.FloodableRooms(
                repoYacht.GetCompartmentRecordsByYachtId(csAppConfig.yachtId));

            // Without a hull only rooms with a custom geometry can be built.
            if (!csHullProvider.HasHull())
            {
                // Without a hull, box-only rooms are dropped. If none are left, the user is told
                // to pick a hull instead of seeing an empty result.
                allTanks = allTanks.Where(csRoomTypes.HasCustomGeometry).ToList();
                if (allTanks.Count == 0)
                {
                    MessageBox.Show("Please select a hull on the Hydrostatics tab first.",
                                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Reached with no rooms only when a hull exists, because the no-hull branch has
            // already returned on an empty list.
            if (allTanks.Count == 0)
            {
                MessageBox.Show("No tanks or compartments found for this project.",
                    "Nothing to Create", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            CreateRoomsInModel(allTanks, "Create Tanks in Model");
        }
        /// <summary>
        /// Selected rows are loaded one by one. Rows whose id does not parse or whose record is
        /// missing are dropped without a message.
        /// </summary>
        private void btnCreateSelectedTanksInModel_Click(object sender, EventArgs e)
        {
            if (lvTanks.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select at least one tank in the list.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedTanks = new List<Compartment>();

            foreach (ListViewItem item in lvTanks.SelectedItems)
            {
                if (int.TryParse(item.Text, out int tankId))
                {
                    var tank = repoYacht.GetCompartmentByTankId(tankId);
                    if (tank != null)
                        selectedTanks.Add(tank);
                }
            }

            if (!csHullProvider.HasHull())
            {
                selectedTanks = selectedTanks.Where(csRoomTypes.HasCustomGeometry).ToList();
                if (selectedTanks.Count == 0)
                {
                    MessageBox.Show("Please select a hull on the Hydrostatics tab first.",
                                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // If every selected record is missing while a hull exists, the empty list is handled
            // by CreateRoomsInModel's own check.
            CreateRoomsInModel(selectedTanks, "Create Selected in Model");
        }

        /// <summary>
        /// Persists each room into the model on the tanks / compartments layers.
        /// One undo record covers the whole batch; the number created is reported at the end.
        /// </summary>
        private void CreateRoomsInModel(List<Compartment> rooms, string title)
        {
            // A null or empty list only shows a message. The buttons are disabled only after the
            // checks pass.
            if (rooms == null || rooms.Count == 0)
            {
                MessageBox.Show("No tanks or compartments to create.", title,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // Both create buttons are disabled for the batch. The finally block turns them back on
            // through setVisibilitiesAndEnables, based on the current project.
            btnCreateTanksInModel.Enabled = false;
            btnCreateSelectedTanksInModel.Enabled = false;
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
            RhinoApp.WriteLine("[HydroStab] Creating " + rooms.Count + " room(s) in the model...");

            // All rooms go into one undo record, so one Undo removes the whole batch. The record
            // is closed only if BeginUndoRecord returned a non-zero serial number.
            uint undoRecord = doc.BeginUndoRecord(title);
            int created = 0;
            try
            {
                for (int i = 0; i < rooms.Count; i++)
                {
                    // createIfMissing is true, so new model objects are added here.
                    // includeSafetyRoof is false, unlike the preview and centroid paths, which
                    // pass true.
                    if (TankVolumeCentroidHandler.PersistTankObject(rooms[i],
                                                               createIfMissing: true,
                                                               logResult: true,
                                                               includeSafetyRoof: false))
                    {
                        created++;
                    }
                    // Keep Rhino responsive over the whole batch.
                    RhinoApp.Wait();
                }
            }
            finally
            {
                // The finally block ends the undo record, redraws and restores the cursor even if
                // persisting a room throws. In that case the summary message is not shown.
                if (undoRecord > 0)
                    doc.EndUndoRecord(undoRecord);
                doc.Views.Redraw();
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                setVisibilitiesAndEnables();
            }

            // Reports created and attempted counts, for example "3/5 room(s)". The icon is a
            // warning only when nothing was created.
            MessageBox.Show(
                created + "/" + rooms.Count + " room(s) created in the model on the " +
                "Tanks / Compartments layers.",
                title,
                MessageBoxButtons.OK,
                created > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The sounding-table calculation needs a hull in both modes, so the hull is checked before
        /// the interval.
        /// </summary>
        private void btnCalculateTankSoundingTables_Click(object sender, EventArgs e)
        {
            if (!csHullProvider.HasHull())
            {
                MessageBox.Show("Please select a hull on the Hydrostatics tab first.",
                    "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // TryToNumber parses the text, and zero or negative values are rejected. The default
            // interval in the designer is 50.
            if (!tboxHeightInterval.Text.TryToNumber(out double heightInterval) || heightInterval <= 0)
            {
                MessageBox.Show("Please enter a valid height interval.",
                    "Invalid Value", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
                return;

            // The preview conduit is turned off and the views redrawn in the finally block, on
            // every exit including the early returns below.
            var conduit = new TankCalcPreviewConduit { Enabled = true };
            try
            {
                if (rBtnUseHydrostabTanks.Checked)
                {
                    // The tanks come from a separate repository query and are filtered to tanks,
                    // so compartments never get sounding tables here.
                    var tanksRoomData = repoYacht.GetTanksByProjectId(csAppConfig.yachtId)?
                        .Where(csRoomTypes.IsTank)
                        .ToList();

                    if (tanksRoomData == null || tanksRoomData.Count == 0)
                    {
                        MessageBox.Show("No tanks found for this project",
                            "No Tanks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    var tankMeshes = new List<(string Name, Mesh Mesh)>();

                    // Each tank is cut out of the cached hull mesh. Tanks whose intersection fails
                    // are left out without a message, and the rest are still calculated.
                    foreach (var tank in tanksRoomData)
                    {
                        var mesh = CreateTankHullIntersectionMesh(tank);
                        if (mesh != null && mesh.IsValid)
                            tankMeshes.Add((tank.Name, mesh));
                    }

                    if (tankMeshes.Count == 0)
                    {
                        MessageBox.Show("No valid tank geometry found.");
                        return;
                    }

                    // The progress callback updates the conduit parts every time but redraws only
                    // on even frames (2, 4, 6, …). This halves the redraw count and still lets
                    // Rhino process events.
                    int frame = 0;
                    var result = TankSoundingCalculator.CalculateTankSoundingTablesFromMeshes(
                        doc,
                        tankMeshes,
                        heightInterval,
                        out var results,
                        parts =>
                        {
                            conduit.SetParts(parts);
                            if (++frame % 2 == 0)
                            {
                                doc.Views.Redraw();
                                RhinoApp.Wait();
                            }
                        });
                    doc.Views.Redraw();

                    if (result != Result.Success)
                    {
                        MessageBox.Show("Tank calculation failed.");
                        return;
                    }

                    // The results form is modeless and owned by the Rhino main window, so it stays
                    // open after this handler returns.
                    var form = new TankVolumesForm(results);
                    form.Show(new RhinoWin32Window(RhinoApp.MainWindowHandle()));
                }
                else
                {
                    // The other mode runs the calculation with RunMode.Interactive and no meshes
                    // built here, so the preview conduit is enabled but is never given any parts.
                    var result = TankSoundingCalculator.CalculateTankSoundingTables(doc, RunMode.Interactive, heightInterval, out var results);

                    if (result != Result.Success)
                    {
                        MessageBox.Show("Tank calculation failed.");
                        return;
                    }

                    var form = new TankVolumesForm(results);
                    form.Show(new RhinoWin32Window(RhinoApp.MainWindowHandle()));
                }
            }
            finally
            {
                conduit.Enabled = false;
                doc.Views.Redraw();
            }
        }
    }
}
