/*
 * Lists the selected yacht's load cases and lets the user add, edit or delete them.
 * RefreshProjectContext runs on Load and from the global refresh button. It sets the project
 * label, enables or disables the list and buttons depending on whether a yacht is selected, and
 * reloads the rows. Add and Edit both go through FocusOpenLoadCaseForm and ShowLoadCaseForm, so
 * only one FormLoadCaseItems is tracked at a time. Closing that form clears the tracked reference
 * and reloads the list. Edit and Delete read the load case ID back from the zero-width first
 * column.
 */
using BrareLin.Logic;
using BrareLin.Logic.Handlers;
using TorriTra;
using DataAccessLayer = TorriTra.DataAccessLayer;
using BrareLin.View.Forms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace BrareLin.View.UserControls
{
    public partial class ucLoadCases : UserControl, IProjectAwareTab
    {
        private int yachtId;

        // Tracks whichever LoadCase form is currently open (Add or Edit). Only one
        // can be open at a time - a new request focuses the existing window instead.
        private FormLoadCaseItems _openLoadCaseForm;

        public ucLoadCases()
        {
            // Must run first, because the layout wiring and the ItemActivate hookup below use
            // controls it creates.
            InitializeComponent();

            // Let the Add / Edit / Delete buttons share the action row's width.
            csResponsiveLayout.WireRowToContainer(groupBox1, 4, 5, new Control[] { btnAddTank, btnEditTank, btnDeleteTank });

            // Double-clicking a load case row opens the editor - same as selecting it and pressing Edit.
            lvLoadCase.ItemActivate += btnEditTank_Click;
        }

        /// <summary>
        /// Rebuilds every row from the repository. The sub-item order (ID, Name, mass, three arms)
        /// matches the designer's columns, and Edit and Delete depend on ID being SubItems[0] and
        /// Name being SubItems[1].
        /// </summary>
        private void loadListView()
        {
            // Reads the yacht from csAppConfig.yachtId, the same global that
            // setVisibilitiesAndEnables checks.
            List<LoadCase> loadCases = DataAccessLayer.repoYacht.getLoadCasesByYachtId(csAppConfig.yachtId);

            // Clearing before refilling keeps repeated reloads from duplicating rows.
            lvLoadCase.Items.Clear();

            foreach (var item in loadCases)
            {
                ListViewItem listViewItem;

                listViewItem = new ListViewItem(item.ID.ToString());
                listViewItem.SubItems.Add(item.Name.ToString());
                listViewItem.SubItems.Add(csLoadCaseUnits.DisplacementTonnes(item).ToString("0.000", CultureInfo.InvariantCulture));
                // The arms are nullable, so a missing arm gives a null cell text rather than a
                // formatted zero. The invariant culture makes 1.5 show as "1.500" whatever the
                // locale's decimal separator.
                listViewItem.SubItems.Add(item.Longitudinal_Arm?.ToString("0.000", CultureInfo.InvariantCulture));
                listViewItem.SubItems.Add(item.Transversal_Arm?.ToString("0.000", CultureInfo.InvariantCulture));
                listViewItem.SubItems.Add(item.Vertical_Arm?.ToString("0.000", CultureInfo.InvariantCulture));
                lvLoadCase.Items.Add(listViewItem);
            }
        }

        private void btnAddTank_Click(object sender, EventArgs e)
        {
            // Guid.Empty is taken to mean no hull has been chosen.
            if (csAppConfig.HullId == System.Guid.Empty)
            {
                MessageBox.Show("Please select a hull before creating a load case.",
                    "Hull Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Blocks creation if any compartment classed as a tank has no geometry definition.
            var undefinedTanks = DataAccessLayer.repoYacht.getCompartmentByYachtId(csAppConfig.yachtId)
                .Where(c => csRoomTypes.IsTank(c))
                .ToList()
                .Where(c => !csRoomTypes.HasGeometryDefinition(c))
                .ToList();

            if (undefinedTanks.Any())
            {
                MessageBox.Show("Some tanks are not defined. Please define them first.",
                    "Undefined Tanks", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Runs after the checks, so the warnings still appear even when a form is already
            // open.
            if (FocusOpenLoadCaseForm()) return;

            // Only the yacht ID is passed here, while Edit also passes a load case ID and name.
            ShowLoadCaseForm(new FormLoadCaseItems(csAppConfig.yachtId));
        }

        // If a LoadCase form (Add or Edit) is already open, bring it to the front and return true.
        private bool FocusOpenLoadCaseForm()
        {
            // The IsDisposed test keeps a stale reference to a disposed form from counting as
            // open.
            if (_openLoadCaseForm != null && !_openLoadCaseForm.IsDisposed)
            {
                _openLoadCaseForm.Activate();
                return true;
            }
            return false;
        }

        // Shows the given LoadCase form as a proper Rhino window (owner + close handler).
        private void ShowLoadCaseForm(FormLoadCaseItems form)
        {
            _openLoadCaseForm = form;
            // Clearing the field lets a new form open, and reloading shows any changes the form
            // saved.
            form.FormClosed += (s, a) =>
            {
                _openLoadCaseForm = null;
                loadListView();
            };
            // Shown modeless with the Rhino owner, so the panel stays usable while the form is
            // open.
            form.Show(BrareLin.Logic.Handlers.csRhinoUi.RhinoOwner);
        }

        private void btnEditTank_Click(object sender, EventArgs e)
        {
            if (csAppConfig.HullId == System.Guid.Empty)
            {
                MessageBox.Show("Please select a hull before creating a load case.",
                    "Hull Not Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (lvLoadCase.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a load case.");
                return;
            }

            // Only the first selected row is used.
            ListViewItem selectedItem = lvLoadCase.SelectedItems[0];

            // "LightShip" is the built-in baseline load case — it cannot be edited.
            if (selectedItem.SubItems[1].Text == "LightShip")
            {
                MessageBox.Show("LightShip load case cannot be edited.");
                return;
            }

            int loadCaseId;
            // The ID comes from the hidden first column written by loadListView.
            if (!int.TryParse(selectedItem.SubItems[0].Text, out loadCaseId))
            {
                MessageBox.Show("Unable to read the selected Load Case ID.");
                return;
            }

            // Fetched again to get its yacht ID and name. A null result means it no longer exists,
            // for example after a delete.
            LoadCase selectedLoadCase = DataAccessLayer.repoLoadCase.GetById(loadCaseId);
            if (selectedLoadCase == null)
            {
                MessageBox.Show("Load case not found.");
                return;
            }

            if (FocusOpenLoadCaseForm()) return;

            ShowLoadCaseForm(new FormLoadCaseItems(selectedLoadCase.YachtID, loadCaseId, selectedLoadCase.Name));
        }

        private void setVisibilitiesAndEnables()
        {
            // -1 means no yacht is selected. Here the label text overrides the project name that
            // RefreshProjectContext has just set.
            if (csAppConfig.yachtId == -1)
            {
                lvLoadCase.Enabled = false;
                groupBox1.Enabled = false;
                lblProjectName.Text = "Not Selected";
                return;
            }

            lvLoadCase.Enabled = true;
            groupBox1.Enabled = true;
        }

        private void ucLoadCases_Load(object sender, EventArgs e)
        {
            RefreshProjectContext();
        }

        /// <summary>
        /// Setting the label first lets setVisibilitiesAndEnables replace it with "Not Selected"
        /// when no yacht is chosen. The list is reloaded in both cases.
        /// </summary>
        public void RefreshProjectContext()
        {
            lblProjectName.Text = csAppConfig.projectName;
            setVisibilitiesAndEnables();
            loadListView();
        }

        private void btnDeleteTank_Click(object sender, EventArgs e)
        {
            if (lvLoadCase.SelectedItems.Count == 0)
            {
                MessageBox.Show("Please select a load case to delete.");
                return;
            }

            ListViewItem selectedItem = lvLoadCase.SelectedItems[0];
            int loadCaseId;
            if (!int.TryParse(selectedItem.SubItems[0].Text, out loadCaseId))
            {
                MessageBox.Show("Unable to read the selected Load Case ID.");
                return;
            }

            // Nothing is deleted unless the user answers Yes.
            var result = MessageBox.Show("Are you sure you want to delete this load case?",
                "Confirm Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (result != DialogResult.Yes)
                return;

            DataAccessLayer.repoLoadCase.DeleteLoadCase(loadCaseId);
            MessageBox.Show("Load case deleted successfully.");
            // Reloads so the deleted row disappears.
            loadListView();
        }

        // Global Refresh: refreshes this tab and the other tabs (see ucAutoFloatTabControl.RunGlobalRefresh).
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            // Disabled during the refresh so it can't be clicked again. The finally block
            // re-enables it even if the refresh throws.
            btnRefresh.Enabled = false;
            try
            {
                ucAutoFloatTabControl.RunGlobalRefresh(RefreshProjectContext);
            }
            finally
            {
                btnRefresh.Enabled = true;
            }
        }
    }
}
