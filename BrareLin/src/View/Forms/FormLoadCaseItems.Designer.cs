namespace BrareLin.View.Forms
{
    partial class FormLoadCaseItems
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.dgvLoadCase = new System.Windows.Forms.DataGridView();
            this.colID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colItemName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colQuantity = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUnitMassTonne = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTotalMassTone = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colUnitVolume = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTotalVolume = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colLongitudinalArm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTransversalArm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colVerticalArm = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTotalFsmTonne = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colFsmType = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.btnAddLoad = new System.Windows.Forms.Button();
            this.btnMoveUp = new System.Windows.Forms.Button();
            this.btnMoveDown = new System.Windows.Forms.Button();
            this.btnSave = new System.Windows.Forms.Button();
            this.tboxName = new System.Windows.Forms.TextBox();
            this.lblName = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgvLoadCase)).BeginInit();
            this.SuspendLayout();
            //
            // groupBox1
            //
            this.groupBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                                                                          | System.Windows.Forms.AnchorStyles.Left
                                                                          | System.Windows.Forms.AnchorStyles.Right;
            this.groupBox1.Controls.Add(this.dgvLoadCase);
            this.groupBox1.Location = new System.Drawing.Point(0, 32);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(1150, 376);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "LoadCase";
            //
            // dgvLoadCase
            //
            this.dgvLoadCase.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgvLoadCase.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colID,
            this.colItemName,
            this.colQuantity,
            this.colUnitMassTonne,
            this.colTotalMassTone,
            this.colUnitVolume,
            this.colTotalVolume,
            this.colLongitudinalArm,
            this.colTransversalArm,
            this.colVerticalArm,
            this.colTotalFsmTonne,
            this.colFsmType});
            this.dgvLoadCase.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dgvLoadCase.Location = new System.Drawing.Point(3, 16);
            this.dgvLoadCase.Name = "dgvLoadCase";
            this.dgvLoadCase.Size = new System.Drawing.Size(1144, 357);
            this.dgvLoadCase.TabIndex = 0;
            this.dgvLoadCase.CellBeginEdit += new System.Windows.Forms.DataGridViewCellCancelEventHandler(this.dgvLoadCase_CellBeginEdit);
            this.dgvLoadCase.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgvLoadCase_CellEndEdit);
            this.dgvLoadCase.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.dgvLoadCase_CellFormatting);
            this.dgvLoadCase.CellParsing += new System.Windows.Forms.DataGridViewCellParsingEventHandler(this.dgvLoadCase_CellParsing);
            //
            // colID
            //
            this.colID.HeaderText = "ID";
            this.colID.Name = "colID";
            this.colID.Visible = false;
            //
            // colItemName
            //
            this.colItemName.HeaderText = "Item Name";
            this.colItemName.Name = "colItemName";
            //
            // colQuantity
            //
            this.colQuantity.HeaderText = "Quantity";
            this.colQuantity.Name = "colQuantity";
            //
            // colUnitMassTonne
            //
            this.colUnitMassTonne.HeaderText = "Unit Mass Tone";
            this.colUnitMassTonne.Name = "colUnitMassTonne";
            //
            // colTotalMassTone
            //
            this.colTotalMassTone.HeaderText = "Total Mass Tonne";
            this.colTotalMassTone.Name = "colTotalMassTone";
            //
            // colUnitVolume
            //
            this.colUnitVolume.HeaderText = "Unite Volume m^3";
            this.colUnitVolume.Name = "colUnitVolume";
            //
            // colTotalVolume
            //
            this.colTotalVolume.HeaderText = "Total Volume m^3";
            this.colTotalVolume.Name = "colTotalVolume";
            //
            // colLongitudinalArm
            //
            this.colLongitudinalArm.HeaderText = "Longitudinal Arm";
            this.colLongitudinalArm.Name = "colLongitudinalArm";
            //
            // colTransversalArm
            //
            this.colTransversalArm.HeaderText = "Transversal Arm";
            this.colTransversalArm.Name = "colTransversalArm";
            //
            // colVerticalArm
            //
            this.colVerticalArm.HeaderText = "Vertical Arm";
            this.colVerticalArm.Name = "colVerticalArm";
            //
            // colTotalFsmTonne
            //
            this.colTotalFsmTonne.HeaderText = "Total FSM Tonne";
            this.colTotalFsmTonne.Name = "colTotalFsmTonne";
            //
            // colFsmType
            //
            this.colFsmType.HeaderText = "FSM Type";
            this.colFsmType.Name = "colFsmType";
            this.colFsmType.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.colFsmType.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            //
            // btnAddLoad
            //
            this.btnAddLoad.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnAddLoad.Location = new System.Drawing.Point(3, 411);
            this.btnAddLoad.Name = "btnAddLoad";
            this.btnAddLoad.Size = new System.Drawing.Size(75, 23);
            this.btnAddLoad.TabIndex = 1;
            this.btnAddLoad.Text = "Add Load";
            this.btnAddLoad.UseVisualStyleBackColor = true;
            this.btnAddLoad.Click += new System.EventHandler(this.btnAddLoad_Click);
            //
            // btnMoveUp
            //
            this.btnMoveUp.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnMoveUp.Location = new System.Drawing.Point(84, 411);
            this.btnMoveUp.Name = "btnMoveUp";
            this.btnMoveUp.Size = new System.Drawing.Size(55, 23);
            this.btnMoveUp.TabIndex = 5;
            this.btnMoveUp.Text = "▲ Up";
            this.btnMoveUp.UseVisualStyleBackColor = true;
            this.btnMoveUp.Click += new System.EventHandler(this.btnMoveUp_Click);
            //
            // btnMoveDown
            //
            this.btnMoveDown.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.btnMoveDown.Location = new System.Drawing.Point(145, 411);
            this.btnMoveDown.Name = "btnMoveDown";
            this.btnMoveDown.Size = new System.Drawing.Size(65, 23);
            this.btnMoveDown.TabIndex = 6;
            this.btnMoveDown.Text = "▼ Down";
            this.btnMoveDown.UseVisualStyleBackColor = true;
            this.btnMoveDown.Click += new System.EventHandler(this.btnMoveDown_Click);
            //
            // btnSave
            //
            this.btnSave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.btnSave.Location = new System.Drawing.Point(1075, 411);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            //
            // tboxName
            //
            this.tboxName.Location = new System.Drawing.Point(56, 8);
            this.tboxName.Name = "tboxName";
            this.tboxName.Size = new System.Drawing.Size(179, 20);
            this.tboxName.TabIndex = 3;
            //
            // lblName
            //
            this.lblName.AutoSize = true;
            this.lblName.Location = new System.Drawing.Point(12, 11);
            this.lblName.Name = "lblName";
            this.lblName.Size = new System.Drawing.Size(38, 13);
            this.lblName.TabIndex = 4;
            this.lblName.Text = "Name:";
            //
            // FormLoadCaseItems
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1162, 437);
            this.Controls.Add(this.lblName);
            this.Controls.Add(this.tboxName);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnMoveUp);
            this.Controls.Add(this.btnMoveDown);
            this.Controls.Add(this.btnAddLoad);
            this.Controls.Add(this.groupBox1);
            this.Name = "FormLoadCaseItems";
            this.Text = "Load Case";
            this.groupBox1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgvLoadCase)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.DataGridView dgvLoadCase;
        private System.Windows.Forms.Button btnAddLoad;
        private System.Windows.Forms.Button btnMoveUp;
        private System.Windows.Forms.Button btnMoveDown;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.DataGridViewTextBoxColumn colID;
        private System.Windows.Forms.DataGridViewTextBoxColumn colItemName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colQuantity;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUnitMassTonne;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTotalMassTone;
        private System.Windows.Forms.DataGridViewTextBoxColumn colUnitVolume;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTotalVolume;
        private System.Windows.Forms.DataGridViewTextBoxColumn colLongitudinalArm;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTransversalArm;
        private System.Windows.Forms.DataGridViewTextBoxColumn colVerticalArm;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTotalFsmTonne;
        private System.Windows.Forms.DataGridViewComboBoxColumn colFsmType;
        private System.Windows.Forms.TextBox tboxName;
        private System.Windows.Forms.Label lblName;
    }
}
