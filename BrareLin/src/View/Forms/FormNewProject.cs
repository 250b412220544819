using BrareLin.Logic.Handlers;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TorriTra;
using TorriTra.DataAccessLayer;
using TorriTra.Objects;

namespace BrareLin.View.Forms
{
    /// <summary>
    /// Creates a new Valvivel Weight project (a Yacht row): name, yacht and hull type, hull and
    /// superstructure material, and optionally the company's default weight items. The project
    /// gets its LightShip load case from the repository. On OK, <see cref="NewYachtId"/> holds
    /// the new project's id.
    /// </summary>
    public class FormNewProject : Form
    {
        /// <summary>Id of the created project; -1 until a project has been created.</summary>
        public int NewYachtId { get; private set; } = -1;

        private readonly TextBox _tbName = new TextBox();
        private readonly ComboBox _cbYachtType = new ComboBox();
        private readonly ComboBox _cbHullType = new ComboBox();
        private readonly ComboBox _cbHullMaterial = new ComboBox();
        private readonly ComboBox _cbSsMaterial = new ComboBox();
        private readonly CheckBox _chkDefaults = new CheckBox();

        public FormNewProject()
        {
            Text = "New Project";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 250);
            TopMost = true;
            try { Icon = BrareLin.Properties.Resources.Logo5_icon; } catch { }

            AddRow("Project name:", _tbName, 15);
            AddRow("Yacht type:", _cbYachtType, 45);
            AddRow("Hull type:", _cbHullType, 75);
            AddRow("Hull material:", _cbHullMaterial, 105);
            AddRow("Superstructure:", _cbSsMaterial, 135);

            _chkDefaults.Text = "Add the default weight items";
            _chkDefaults.Location = new Point(118, 167);
            _chkDefaults.AutoSize = true;
            _chkDefaults.Checked = true;
            Controls.Add(_chkDefaults);

            var btnOk = new Button
            {
                Text = "Create",
                DialogResult = DialogResult.OK,
                Location = new Point(152, 210),
                Size = new Size(85, 27)
            };
            btnOk.Click += BtnOk_Click;
            var btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(243, 210),
                Size = new Size(85, 27)
            };
            Controls.Add(btnOk);
            Controls.Add(btnCancel);
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            FillLists();
        }

        private void AddRow(string label, Control editor, int y)
        {
            Controls.Add(new Label { Text = label, Location = new Point(12, y + 3), Size = new Size(100, 18) });
            editor.Location = new Point(118, y);
            editor.Size = new Size(210, 22);
            if (editor is ComboBox cb)
                cb.DropDownStyle = ComboBoxStyle.DropDownList;
            Controls.Add(editor);
        }

        /// <summary>
        /// Fills the type and material lists from the repository. A material list that cannot be
        /// read stays empty; the repository then picks a fallback material itself.
        /// </summary>
        private void FillLists()
        {
            foreach (string t in repoYacht.GetYachtTypes()) _cbYachtType.Items.Add(t);
            foreach (string t in repoYacht.GetHullTypes()) _cbHullType.Items.Add(t);
            if (_cbYachtType.Items.Count > 0) _cbYachtType.SelectedIndex = 0;
            if (_cbHullType.Items.Count > 0) _cbHullType.SelectedIndex = 0;

            List<csMaterial> materials = null;
            try
            {
                materials = repoYacht.GetMaterials();
            }
            catch (Exception ex)
            {
                csLogger.log("Materials could not be read: " + ex.Message);
            }
            BindMaterials(_cbHullMaterial, materials);
            BindMaterials(_cbSsMaterial, materials);
        }

        private static void BindMaterials(ComboBox cb, List<csMaterial> materials)
        {
            // Each combo gets its own list, so the two selections are independent.
            cb.DisplayMember = "Name";
            cb.ValueMember = "Id";
            cb.DataSource = materials == null ? new List<csMaterial>() : new List<csMaterial>(materials);
        }

        /// <summary>
        /// Creates the project. A duplicate name or a failed insert keeps the dialog open with a
        /// message; only a created project closes it with OK.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            string name = (_tbName.Text ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                Refuse("Please enter a project name.", MessageBoxIcon.Warning);
                return;
            }

            var yacht = new Yacht
            {
                Name = name,
                YachtType = _cbYachtType.SelectedItem as string,
                HullType = _cbHullType.SelectedItem as string,
                HullMaterialID = (_cbHullMaterial.SelectedItem as csMaterial)?.Id ?? 0,
                SSMaterialID = (_cbSsMaterial.SelectedItem as csMaterial)?.Id ?? 0
            };

            csEnum.DatabaseResult result;
            int newId;
            string error;
            try
            {
                using (csWaitCursor.Show())
                    result = repoYacht.CreateProject(yacht, _chkDefaults.Checked, out newId, out error);
            }
            catch (Exception ex)
            {
                Refuse("The project could not be created:\n" + ex.Message, MessageBoxIcon.Error);
                return;
            }

            switch (result)
            {
                case csEnum.DatabaseResult.Success:
                    NewYachtId = newId;
                    csLogger.log("[Project] '" + name + "' created (id " + newId + ").");
                    return;
                case csEnum.DatabaseResult.AlreadyExists:
                    Refuse("A project named \"" + name + "\" already exists. Please choose another name.", MessageBoxIcon.Warning);
                    return;
                default:
                    Refuse("The project could not be created:\n" + error, MessageBoxIcon.Error);
                    return;
            }
        }

        private void Refuse(string message, MessageBoxIcon icon)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, icon);
            // Keeps the dialog open despite the OK button's own DialogResult.
            DialogResult = DialogResult.None;
        }
    }
}
