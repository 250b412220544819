/*
 * Builds the Hydrostatics tab's controls and loads a project's stored hull into the active Rhino
 * document. InitializeComponent creates the controls, nests them in group boxes and attaches the
 * click and change handlers. btnLoadHull_Click reads the stored bytes, deserializes them into
 * pairs of geometry and attributes, and removes the hull loaded earlier. It then adds each Brep,
 * Mesh or Extrusion tagged with the yacht id, and records the new object ids as the active hull.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BrareLin.Logic.Handlers;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using TorriTra.DataAccessLayer;

namespace BrareLin.View.UserControls
{
    public partial class ucAutoFloat
    {
        /// <summary>
        /// Creates the controls, parents them and wires their handlers. Positions and sizes are
        /// set at run time by LayoutAutoFloatControls; the project combo and the weight check box
        /// are wired in code.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            groupBox1 = new GroupBox { Text = "Hydrostatics" };
            groupBox2 = new GroupBox { Text = "Mode", Height = 48 };
            groupBoxProjectWeight = new GroupBox { Text = "Project" };
            groupBoxConditionWeight = new GroupBox { Text = "Load Case" };
            pictureBox1 = new PictureBox { Size = new Size(48, 48), SizeMode = PictureBoxSizeMode.Zoom };
            label8 = new Label { AutoSize = true };
            rBtnDisplacement = new RadioButton { Text = "Displacement", Location = new System.Drawing.Point(10, 20), Size = new Size(110, 20) };
            rBtnDraft = new RadioButton { Text = "Draft", Location = new System.Drawing.Point(125, 20), Size = new Size(70, 20) };
            cboxBringFromWeight = new CheckBox { Text = "From project", Location = new System.Drawing.Point(200, 20), Size = new Size(130, 20) };
            cboxProject = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            btnNewProject = new Button { Text = "New" };
            cboxConditionType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            lblDisplacement = new Label { Text = "Displacement (t)" };
            lblLcg = new Label { Text = "LCG (m)" };
            lblKg = new Label { Text = "KG (m)" };
            lblFluidDensity = new Label { Text = "Fluid density (kg/m³)" };
            lblDraftZ = new Label { Text = "Waterline Z (mm)" };
            lblTrimAngle = new Label { Text = "Trim (°)" };
            tbDisplacement = new TextBox { Text = Properties.Settings.Default.formAutoFloatDisplacement.ToString() };
            tbLCG = new TextBox { Text = Properties.Settings.Default.formAutoFloatLCG.ToString() };
            tbKG = new TextBox { Text = Properties.Settings.Default.formAutoFloatKG.ToString() };
            tbDensity = new TextBox { Text = Properties.Settings.Default.formAutoFloatFluidDensity.ToString() };
            tBoxDraft = new TextBox();
            tBoxTrim = new TextBox();
            btnSelectHull = new Button { Text = "Select Hull" };
            btnLoadHull = new Button { Text = "Load Hull" };
            btnCalculateUpright = new Button { Text = "Upright" };
            btnTrimmedFloat = new Button { Text = "Trimmed Float" };
            btnCalculate = new Button { Text = "Calculate" };
            label1 = new Label { Text = "Draft (mm)" };
            label2 = new Label { Text = "Trim (°)" };
            lblResultDraft = new Label();
            lblResultTrim = new Label();
            BtnShowGZ = new Button { Text = "GZ Curve" };
            btnCrossArea = new Button { Text = "Areas Curve" };
            btnLimitKG = new Button { Text = "Limiting KG" };
            lstHydrostatics = new ListBox { IntegralHeight = false };
            btnCopyTable = new Button { Text = "Copy" };
            btnExportCsv = new Button { Text = "Export CSV" };

            groupBox2.Controls.AddRange(new Control[] { rBtnDisplacement, rBtnDraft, cboxBringFromWeight });
            groupBoxProjectWeight.Controls.AddRange(new Control[] { cboxProject, btnNewProject });
            groupBoxConditionWeight.Controls.Add(cboxConditionType);
            groupBox1.Controls.AddRange(new Control[]
            {
                label8, pictureBox1, groupBox2, groupBoxProjectWeight, groupBoxConditionWeight,
                lblDisplacement, tbDisplacement, lblLcg, tbLCG, lblDraftZ, tBoxDraft, lblTrimAngle, tBoxTrim,
                lblKg, tbKG, lblFluidDensity, tbDensity, btnSelectHull, btnLoadHull,
                btnCalculateUpright, btnTrimmedFloat, btnCalculate, label1, lblResultDraft, label2, lblResultTrim,
                BtnShowGZ, btnCrossArea, btnLimitKG, lstHydrostatics, btnCopyTable, btnExportCsv
            });
            Controls.Add(groupBox1);

            rBtnDisplacement.CheckedChanged += rBtn_CheckedChanged;
            rBtnDraft.CheckedChanged += rBtn_CheckedChanged;
            cboxConditionType.SelectedIndexChanged += cboxConditionType_SelectedIndexChanged;
            btnNewProject.Click += btnNewProject_Click;
            btnSelectHull.Click += btnSelectHull_Click;
            btnLoadHull.Click += btnLoadHull_Click;
            btnCalculateUpright.Click += btnCalculate_Click;
            btnTrimmedFloat.Click += btnTrimmedFloat_Click;
            btnCalculate.Click += btnCalculate_Click_1;
            BtnShowGZ.Click += BtnShowGZ_Click;
            btnCrossArea.Click += btnCrossArea_Click;
            btnLimitKG.Click += BtnLimitKG_Click;
            btnCopyTable.Click += btnCopyTable_Click;
            btnExportCsv.Click += btnExportCsv_Click;
            Name = "ucAutoFloat";
            Size = new Size(420, 760);
        }

        /// <summary>
        /// Brings the project's stored hull (the database blob, or the sample's hull bytes) into the
        /// document, tagged so that a later load or project switch can remove it, and makes it the
        /// active hull.
        /// </summary>
        private void btnLoadHull_Click(object sender, EventArgs e)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            byte[] bytes = repoYacht.getObjectData(csAppConfig.yachtId);
            // A missing document and an absent or empty blob give the same message, and nothing is
            // changed.
            if (doc == null || bytes == null || bytes.Length == 0)
            {
                MessageBox.Show("This project has no stored hull.", "Load Hull", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Bytes that deserialize to another type give null from the as cast and are
                // reported as unreadable below.
                cachedDict = csSerializeHandler.DeserializeFromBytes(bytes) as Dictionary<GeometryBase, ObjectAttributes>;
            }
            catch (Exception ex)
            {
                csLogger.log("Load Hull: stored hull could not be read: " + ex.Message);
                cachedDict = null;
            }
            if (cachedDict == null || cachedDict.Count == 0)
            {
                MessageBox.Show("The stored hull could not be read.", "Load Hull", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The old hull is removed only after the new data has been read, so an unreadable blob
            // leaves the current hull in place.
            DeletePreviouslyLoadedHull(doc);
            var ids = new List<Guid>();
            foreach (var pair in cachedDict)
            {
                // The tag is written on a duplicate, so the cached dictionary's attributes stay
                // untouched; null attributes get a fresh set.
                ObjectAttributes attributes = pair.Value?.Duplicate() ?? new ObjectAttributes();
                attributes.SetUserString(LoadedHullTag, csAppConfig.yachtId.ToString());
                // Any other geometry type gives Guid.Empty and is skipped.
                Guid id = pair.Key is Brep brep ? doc.Objects.AddBrep(brep, attributes)
                    : pair.Key is Mesh mesh ? doc.Objects.AddMesh(mesh, attributes)
                    : pair.Key is Extrusion extrusion ? doc.Objects.AddExtrusion(extrusion, attributes)
                    : Guid.Empty;
                if (id != Guid.Empty) ids.Add(id);
            }
            // When nothing was added, the hull settings and buttons are left as they were.
            if (ids.Count == 0) return;

            csAppConfig.HullIds = ids;
            csHullProvider.InvalidateCache();
            lastHullId = csAppConfig.HullId;
            csAppConfig.hullSelected = true;
            doc.Views.Redraw();
            csLogger.debug($"Load Hull: {ids.Count} hull object(s) loaded for yachtId {csAppConfig.yachtId}.");
            RefreshHullButtons();
        }
    }
}
