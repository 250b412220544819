namespace BrareLin.View.UserControls
{
    partial class ucTanks
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnDeleteTank = new System.Windows.Forms.Button();
            this.btnEditTank = new System.Windows.Forms.Button();
            this.btnAddTank = new System.Windows.Forms.Button();
            this.lvTanks = new System.Windows.Forms.ListView();
            this.colID = new System.Windows.Forms.ColumnHeader();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colVolume = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colDefined = new System.Windows.Forms.ColumnHeader();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.lblProject = new System.Windows.Forms.Label();
            this.cboxShowAllBox = new System.Windows.Forms.CheckBox();
            this.btnCreateTanksInModel = new System.Windows.Forms.Button();
            this.btnCreateSelectedTanksInModel = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.tboxHeightInterval = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnCalculateTankSoundingTables = new System.Windows.Forms.Button();
            this.rBtnSelectTanksFromCalculation = new System.Windows.Forms.RadioButton();
            this.rBtnUseHydrostabTanks = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnDeleteTank);
            this.groupBox1.Controls.Add(this.btnEditTank);
            this.groupBox1.Controls.Add(this.btnAddTank);
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Location = new System.Drawing.Point(3, 217);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(291, 52);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Tanks && Compartments";
            // 
            // btnDeleteTank
            // 
            this.btnDeleteTank.Location = new System.Drawing.Point(196, 20);
            this.btnDeleteTank.Name = "btnDeleteTank";
            this.btnDeleteTank.Size = new System.Drawing.Size(89, 23);
            this.btnDeleteTank.TabIndex = 2;
            this.btnDeleteTank.Text = "Delete";
            this.btnDeleteTank.UseVisualStyleBackColor = true;
            this.btnDeleteTank.Click += new System.EventHandler(this.btnDeleteTank_Click);
            // 
            // btnEditTank
            // 
            this.btnEditTank.Location = new System.Drawing.Point(102, 20);
            this.btnEditTank.Name = "btnEditTank";
            this.btnEditTank.Size = new System.Drawing.Size(89, 23);
            this.btnEditTank.TabIndex = 1;
            this.btnEditTank.Text = "Edit";
            this.btnEditTank.UseVisualStyleBackColor = true;
            this.btnEditTank.Click += new System.EventHandler(this.btnEditTank_Click);
            // 
            // btnAddTank
            // 
            this.btnAddTank.Location = new System.Drawing.Point(7, 20);
            this.btnAddTank.Name = "btnAddTank";
            this.btnAddTank.Size = new System.Drawing.Size(89, 23);
            this.btnAddTank.TabIndex = 0;
            this.btnAddTank.Text = "Add";
            this.btnAddTank.UseVisualStyleBackColor = true;
            this.btnAddTank.Click += new System.EventHandler(this.btnAddTank_Click);
            // 
            // lvTanks
            // 
            this.lvTanks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colID,
            this.colName,
            this.colType,
            this.colVolume,
            this.colDefined});
            this.lvTanks.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvTanks.FullRowSelect = true;
            this.lvTanks.HideSelection = false;
            this.lvTanks.Location = new System.Drawing.Point(3, 35);
            this.lvTanks.Name = "lvTanks";
            this.lvTanks.Size = new System.Drawing.Size(291, 178);
            this.lvTanks.TabIndex = 2;
            this.lvTanks.UseCompatibleStateImageBehavior = false;
            this.lvTanks.View = System.Windows.Forms.View.Details;
            this.lvTanks.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lvTanks_MouseClick);
            // 
            // colID
            // 
            this.colID.Text = "ID";
            this.colID.Width = 0;
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 92;
            // 
            // colType
            // 
            this.colType.Text = "Type";
            this.colType.Width = 78;
            // 
            // colVolume
            // 
            this.colVolume.Text = "volume";
            this.colVolume.Width = 62;
            // 
            // colDefined
            // 
            this.colDefined.Text = "Geometry";
            this.colDefined.Width = 80;
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(46, 10);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(10, 13);
            this.lblProjectName.TabIndex = 10;
            this.lblProjectName.Text = "-";
            // 
            // lblProject
            // 
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(6, 10);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.TabIndex = 9;
            this.lblProject.Text = "Project:";
            // 
            // cboxShowAllBox
            // 
            this.cboxShowAllBox.AutoSize = true;
            this.cboxShowAllBox.Location = new System.Drawing.Point(9, 275);
            this.cboxShowAllBox.Name = "cboxShowAllBox";
            this.cboxShowAllBox.Size = new System.Drawing.Size(86, 17);
            this.cboxShowAllBox.TabIndex = 11;
            this.cboxShowAllBox.Text = "Show Tanks";
            this.cboxShowAllBox.UseVisualStyleBackColor = true;
            this.cboxShowAllBox.CheckedChanged += new System.EventHandler(this.cboxShowAllBox_CheckedChanged);
            // 
            // btnCreateTanksInModel
            // 
            this.btnCreateTanksInModel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCreateTanksInModel.Location = new System.Drawing.Point(128, 271);
            this.btnCreateTanksInModel.Name = "btnCreateTanksInModel";
            this.btnCreateTanksInModel.Size = new System.Drawing.Size(163, 24);
            this.btnCreateTanksInModel.TabIndex = 13;
            this.btnCreateTanksInModel.Text = "Create Tanks in Model";
            this.btnCreateTanksInModel.UseVisualStyleBackColor = true;
            this.btnCreateTanksInModel.Click += new System.EventHandler(this.btnCreateTanksInModel_Click);
            // 
            // btnCreateSelectedTanksInModel
            // 
            this.btnCreateSelectedTanksInModel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCreateSelectedTanksInModel.Location = new System.Drawing.Point(128, 299);
            this.btnCreateSelectedTanksInModel.Name = "btnCreateSelectedTanksInModel";
            this.btnCreateSelectedTanksInModel.Size = new System.Drawing.Size(163, 24);
            this.btnCreateSelectedTanksInModel.TabIndex = 14;
            this.btnCreateSelectedTanksInModel.Text = "Create Selected in Model";
            this.btnCreateSelectedTanksInModel.UseVisualStyleBackColor = true;
            this.btnCreateSelectedTanksInModel.Click += new System.EventHandler(this.btnCreateSelectedTanksInModel_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.tboxHeightInterval);
            this.groupBox2.Controls.Add(this.label1);
            this.groupBox2.Controls.Add(this.btnCalculateTankSoundingTables);
            this.groupBox2.Controls.Add(this.rBtnSelectTanksFromCalculation);
            this.groupBox2.Controls.Add(this.rBtnUseHydrostabTanks);
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Location = new System.Drawing.Point(3, 330);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(291, 132);
            this.groupBox2.TabIndex = 12;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Tank Calibrations";
            // 
            // tboxHeightInterval
            // 
            this.tboxHeightInterval.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tboxHeightInterval.Location = new System.Drawing.Point(90, 65);
            this.tboxHeightInterval.Name = "tboxHeightInterval";
            this.tboxHeightInterval.Size = new System.Drawing.Size(115, 20);
            this.tboxHeightInterval.TabIndex = 5;
            this.tboxHeightInterval.Text = "50";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(6, 68);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(78, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Height interval:";
            // 
            // btnCalculateTankSoundingTables
            // 
            this.btnCalculateTankSoundingTables.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCalculateTankSoundingTables.Location = new System.Drawing.Point(24, 93);
            this.btnCalculateTankSoundingTables.Name = "btnCalculateTankSoundingTables";
            this.btnCalculateTankSoundingTables.Size = new System.Drawing.Size(240, 30);
            this.btnCalculateTankSoundingTables.TabIndex = 3;
            this.btnCalculateTankSoundingTables.Text = "Calculate Tank Sounding Tables";
            this.btnCalculateTankSoundingTables.UseVisualStyleBackColor = true;
            this.btnCalculateTankSoundingTables.Click += new System.EventHandler(this.btnCalculateTankSoundingTables_Click);
            // 
            // rBtnSelectTanksFromCalculation
            // 
            this.rBtnSelectTanksFromCalculation.AutoSize = true;
            this.rBtnSelectTanksFromCalculation.Location = new System.Drawing.Point(7, 44);
            this.rBtnSelectTanksFromCalculation.Name = "rBtnSelectTanksFromCalculation";
            this.rBtnSelectTanksFromCalculation.Size = new System.Drawing.Size(161, 17);
            this.rBtnSelectTanksFromCalculation.TabIndex = 1;
            this.rBtnSelectTanksFromCalculation.Text = "Select Tanks For Calculation";
            this.rBtnSelectTanksFromCalculation.UseVisualStyleBackColor = true;
            // 
            // rBtnUseHydrostabTanks
            // 
            this.rBtnUseHydrostabTanks.AutoSize = true;
            this.rBtnUseHydrostabTanks.Checked = true;
            this.rBtnUseHydrostabTanks.Location = new System.Drawing.Point(7, 19);
            this.rBtnUseHydrostabTanks.Name = "rBtnUseHydrostabTanks";
            this.rBtnUseHydrostabTanks.Size = new System.Drawing.Size(124, 17);
            this.rBtnUseHydrostabTanks.TabIndex = 0;
            this.rBtnUseHydrostabTanks.TabStop = true;
            this.rBtnUseHydrostabTanks.Text = "Use Hydrostab tanks";
            this.rBtnUseHydrostabTanks.UseVisualStyleBackColor = true;
            // 
            // ucTanks
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.cboxShowAllBox);
            this.Controls.Add(this.btnCreateTanksInModel);
            this.Controls.Add(this.btnCreateSelectedTanksInModel);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.lblProject);
            this.Controls.Add(this.lvTanks);
            this.Controls.Add(this.groupBox1);
            this.Name = "ucTanks";
            this.Size = new System.Drawing.Size(297, 638);
            this.Load += new System.EventHandler(this.ucTanks_Load);
            this.groupBox1.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnDeleteTank;
        private System.Windows.Forms.Button btnEditTank;
        private System.Windows.Forms.Button btnAddTank;
        private System.Windows.Forms.ListView lvTanks;
        private System.Windows.Forms.ColumnHeader colID;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colVolume;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.Label lblProjectName;
        private System.Windows.Forms.Label lblProject;
        private System.Windows.Forms.CheckBox cboxShowAllBox;
        private System.Windows.Forms.Button btnCreateTanksInModel;
        private System.Windows.Forms.Button btnCreateSelectedTanksInModel;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton rBtnSelectTanksFromCalculation;
        private System.Windows.Forms.RadioButton rBtnUseHydrostabTanks;
        private System.Windows.Forms.Button btnCalculateTankSoundingTables;
        private System.Windows.Forms.TextBox tboxHeightInterval;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ColumnHeader colDefined;
    }
}
