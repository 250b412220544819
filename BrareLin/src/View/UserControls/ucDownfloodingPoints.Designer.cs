namespace BrareLin.View.UserControls
{
    partial class ucDownfloodingPoints
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.lblProject = new System.Windows.Forms.Label();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.lvPoints = new System.Windows.Forms.ListView();
            this.colID = new System.Windows.Forms.ColumnHeader();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colLcg = new System.Windows.Forms.ColumnHeader();
            this.colTcg = new System.Windows.Forms.ColumnHeader();
            this.colVcg = new System.Windows.Forms.ColumnHeader();
            this.colAngle = new System.Windows.Forms.ColumnHeader();
            this.colSide = new System.Windows.Forms.ColumnHeader();
            this.groupCompute = new System.Windows.Forms.GroupBox();
            this.lblLoadCase = new System.Windows.Forms.Label();
            this.cboLoadCase = new System.Windows.Forms.ComboBox();
            this.lblMaxHeel = new System.Windows.Forms.Label();
            this.tbMaxHeel = new System.Windows.Forms.TextBox();
            this.lblStep = new System.Windows.Forms.Label();
            this.tbStep = new System.Windows.Forms.TextBox();
            this.btnCompute = new System.Windows.Forms.Button();
            this.groupAdd = new System.Windows.Forms.GroupBox();
            this.btnAddClick = new System.Windows.Forms.Button();
            this.btnAddSelect = new System.Windows.Forms.Button();
            this.btnAddCoord = new System.Windows.Forms.Button();
            this.groupPoints = new System.Windows.Forms.GroupBox();
            this.btnShow = new System.Windows.Forms.Button();
            this.btnHide = new System.Windows.Forms.Button();
            this.btnUpdate = new System.Windows.Forms.Button();
            this.btnSync = new System.Windows.Forms.Button();
            this.btnDelete = new System.Windows.Forms.Button();
            this.btnDeleteAll = new System.Windows.Forms.Button();
            this.groupCompute.SuspendLayout();
            this.groupAdd.SuspendLayout();
            this.groupPoints.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblProject
            // 
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(6, 10);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.TabIndex = 0;
            this.lblProject.Text = "Project:";
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(52, 10);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(10, 13);
            this.lblProjectName.TabIndex = 1;
            this.lblProjectName.Text = "-";
            // 
            // lvPoints
            // 
            this.lvPoints.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colID,
            this.colName,
            this.colLcg,
            this.colTcg,
            this.colVcg,
            this.colAngle,
            this.colSide});
            this.lvPoints.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvPoints.FullRowSelect = true;
            this.lvPoints.HideSelection = false;
            this.lvPoints.Location = new System.Drawing.Point(3, 35);
            this.lvPoints.Name = "lvPoints";
            this.lvPoints.Size = new System.Drawing.Size(291, 195);
            this.lvPoints.TabIndex = 2;
            this.lvPoints.UseCompatibleStateImageBehavior = false;
            this.lvPoints.View = System.Windows.Forms.View.Details;
            // 
            // colID
            // 
            this.colID.Text = "ID";
            this.colID.Width = 0;
            // 
            // colName
            // 
            this.colName.Text = "Name";
            this.colName.Width = 78;
            // 
            // colLcg
            // 
            this.colLcg.Text = "LCG";
            this.colLcg.Width = 42;
            // 
            // colTcg
            // 
            this.colTcg.Text = "TCG";
            this.colTcg.Width = 40;
            // 
            // colVcg
            // 
            this.colVcg.Text = "VCG";
            this.colVcg.Width = 40;
            // 
            // colAngle
            // 
            this.colAngle.Text = "Angle°";
            this.colAngle.Width = 48;
            // 
            // colSide
            // 
            this.colSide.Text = "Side";
            this.colSide.Width = 38;
            // 
            // groupCompute
            // 
            this.groupCompute.Controls.Add(this.lblLoadCase);
            this.groupCompute.Controls.Add(this.cboLoadCase);
            this.groupCompute.Controls.Add(this.lblMaxHeel);
            this.groupCompute.Controls.Add(this.tbMaxHeel);
            this.groupCompute.Controls.Add(this.lblStep);
            this.groupCompute.Controls.Add(this.tbStep);
            this.groupCompute.Controls.Add(this.btnCompute);
            this.groupCompute.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupCompute.Location = new System.Drawing.Point(3, 236);
            this.groupCompute.Name = "groupCompute";
            this.groupCompute.Size = new System.Drawing.Size(291, 118);
            this.groupCompute.TabIndex = 3;
            this.groupCompute.TabStop = false;
            this.groupCompute.Text = "Downflooding Calculation";
            // 
            // lblLoadCase
            // 
            this.lblLoadCase.AutoSize = true;
            this.lblLoadCase.Location = new System.Drawing.Point(8, 25);
            this.lblLoadCase.Name = "lblLoadCase";
            this.lblLoadCase.Size = new System.Drawing.Size(58, 13);
            this.lblLoadCase.TabIndex = 0;
            this.lblLoadCase.Text = "Load case:";
            // 
            // cboLoadCase
            // 
            this.cboLoadCase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboLoadCase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboLoadCase.Location = new System.Drawing.Point(72, 21);
            this.cboLoadCase.Name = "cboLoadCase";
            this.cboLoadCase.Size = new System.Drawing.Size(211, 21);
            this.cboLoadCase.TabIndex = 1;
            // 
            // lblMaxHeel
            // 
            this.lblMaxHeel.AutoSize = true;
            this.lblMaxHeel.Location = new System.Drawing.Point(8, 54);
            this.lblMaxHeel.Name = "lblMaxHeel";
            this.lblMaxHeel.Size = new System.Drawing.Size(80, 13);
            this.lblMaxHeel.TabIndex = 2;
            this.lblMaxHeel.Text = "Max heel (deg):";
            // 
            // tbMaxHeel
            // 
            this.tbMaxHeel.Location = new System.Drawing.Point(94, 51);
            this.tbMaxHeel.Name = "tbMaxHeel";
            this.tbMaxHeel.Size = new System.Drawing.Size(48, 20);
            this.tbMaxHeel.TabIndex = 3;
            this.tbMaxHeel.Text = "90";
            // 
            // lblStep
            // 
            this.lblStep.AutoSize = true;
            this.lblStep.Location = new System.Drawing.Point(158, 54);
            this.lblStep.Name = "lblStep";
            this.lblStep.Size = new System.Drawing.Size(60, 13);
            this.lblStep.TabIndex = 4;
            this.lblStep.Text = "Step (deg):";
            // 
            // tbStep
            // 
            this.tbStep.Location = new System.Drawing.Point(224, 51);
            this.tbStep.Name = "tbStep";
            this.tbStep.Size = new System.Drawing.Size(48, 20);
            this.tbStep.TabIndex = 5;
            this.tbStep.Text = "5";
            // 
            // btnCompute
            // 
            this.btnCompute.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCompute.Location = new System.Drawing.Point(8, 82);
            this.btnCompute.Name = "btnCompute";
            this.btnCompute.Size = new System.Drawing.Size(275, 27);
            this.btnCompute.TabIndex = 6;
            this.btnCompute.Text = "Compute Downflooding Angles";
            this.btnCompute.UseVisualStyleBackColor = true;
            this.btnCompute.Click += new System.EventHandler(this.btnCompute_Click);
            // 
            // groupAdd
            // 
            this.groupAdd.Controls.Add(this.btnAddClick);
            this.groupAdd.Controls.Add(this.btnAddSelect);
            this.groupAdd.Controls.Add(this.btnAddCoord);
            this.groupAdd.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupAdd.Location = new System.Drawing.Point(3, 360);
            this.groupAdd.Name = "groupAdd";
            this.groupAdd.Size = new System.Drawing.Size(291, 56);
            this.groupAdd.TabIndex = 4;
            this.groupAdd.TabStop = false;
            this.groupAdd.Text = "Add Downflooding Point";
            // 
            // btnAddClick
            // 
            this.btnAddClick.Location = new System.Drawing.Point(6, 20);
            this.btnAddClick.Name = "btnAddClick";
            this.btnAddClick.Size = new System.Drawing.Size(89, 26);
            this.btnAddClick.TabIndex = 0;
            this.btnAddClick.Text = "Pick in Model";
            this.btnAddClick.UseVisualStyleBackColor = true;
            this.btnAddClick.Click += new System.EventHandler(this.btnAddClick_Click);
            // 
            // btnAddSelect
            // 
            this.btnAddSelect.Location = new System.Drawing.Point(101, 20);
            this.btnAddSelect.Name = "btnAddSelect";
            this.btnAddSelect.Size = new System.Drawing.Size(89, 26);
            this.btnAddSelect.TabIndex = 1;
            this.btnAddSelect.Text = "From Existing";
            this.btnAddSelect.UseVisualStyleBackColor = true;
            this.btnAddSelect.Click += new System.EventHandler(this.btnAddSelect_Click);
            // 
            // btnAddCoord
            // 
            this.btnAddCoord.Location = new System.Drawing.Point(196, 20);
            this.btnAddCoord.Name = "btnAddCoord";
            this.btnAddCoord.Size = new System.Drawing.Size(89, 26);
            this.btnAddCoord.TabIndex = 2;
            this.btnAddCoord.Text = "Coordinates";
            this.btnAddCoord.UseVisualStyleBackColor = true;
            this.btnAddCoord.Click += new System.EventHandler(this.btnAddCoord_Click);
            // 
            // groupPoints
            // 
            this.groupPoints.Controls.Add(this.btnShow);
            this.groupPoints.Controls.Add(this.btnHide);
            this.groupPoints.Controls.Add(this.btnUpdate);
            this.groupPoints.Controls.Add(this.btnSync);
            this.groupPoints.Controls.Add(this.btnDelete);
            this.groupPoints.Controls.Add(this.btnDeleteAll);
            this.groupPoints.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupPoints.Location = new System.Drawing.Point(3, 422);
            this.groupPoints.Name = "groupPoints";
            this.groupPoints.Size = new System.Drawing.Size(291, 110);
            this.groupPoints.TabIndex = 5;
            this.groupPoints.TabStop = false;
            this.groupPoints.Text = "Points";
            // 
            // btnShow
            // 
            this.btnShow.Location = new System.Drawing.Point(6, 20);
            this.btnShow.Name = "btnShow";
            this.btnShow.Size = new System.Drawing.Size(89, 23);
            this.btnShow.TabIndex = 0;
            this.btnShow.Text = "Show Points";
            this.btnShow.UseVisualStyleBackColor = true;
            this.btnShow.Click += new System.EventHandler(this.btnShow_Click);
            // 
            // btnHide
            // 
            this.btnHide.Location = new System.Drawing.Point(101, 20);
            this.btnHide.Name = "btnHide";
            this.btnHide.Size = new System.Drawing.Size(89, 23);
            this.btnHide.TabIndex = 1;
            this.btnHide.Text = "Hide Points";
            this.btnHide.UseVisualStyleBackColor = true;
            this.btnHide.Click += new System.EventHandler(this.btnHide_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Location = new System.Drawing.Point(196, 20);
            this.btnUpdate.Name = "btnUpdate";
            this.btnUpdate.Size = new System.Drawing.Size(89, 23);
            this.btnUpdate.TabIndex = 2;
            this.btnUpdate.Text = "Update Points";
            this.btnUpdate.UseVisualStyleBackColor = true;
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnSync
            // 
            this.btnSync.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSync.Location = new System.Drawing.Point(6, 49);
            this.btnSync.Name = "btnSync";
            this.btnSync.Size = new System.Drawing.Size(279, 23);
            this.btnSync.TabIndex = 3;
            this.btnSync.Text = "Sync Moved Points → DB";
            this.btnSync.UseVisualStyleBackColor = true;
            this.btnSync.Click += new System.EventHandler(this.btnSync_Click);
            // 
            // btnDelete
            // 
            this.btnDelete.Location = new System.Drawing.Point(6, 78);
            this.btnDelete.Name = "btnDelete";
            this.btnDelete.Size = new System.Drawing.Size(137, 23);
            this.btnDelete.TabIndex = 4;
            this.btnDelete.Text = "Delete Selected";
            this.btnDelete.UseVisualStyleBackColor = true;
            this.btnDelete.Click += new System.EventHandler(this.btnDelete_Click);
            // 
            // btnDeleteAll
            // 
            this.btnDeleteAll.Location = new System.Drawing.Point(148, 78);
            this.btnDeleteAll.Name = "btnDeleteAll";
            this.btnDeleteAll.Size = new System.Drawing.Size(137, 23);
            this.btnDeleteAll.TabIndex = 5;
            this.btnDeleteAll.Text = "Delete All";
            this.btnDeleteAll.UseVisualStyleBackColor = true;
            this.btnDeleteAll.Click += new System.EventHandler(this.btnDeleteAll_Click);
            // 
            // ucDownfloodingPoints
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupPoints);
            this.Controls.Add(this.groupAdd);
            this.Controls.Add(this.groupCompute);
            this.Controls.Add(this.lvPoints);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.lblProject);
            this.Name = "ucDownfloodingPoints";
            this.Size = new System.Drawing.Size(297, 638);
            this.Load += new System.EventHandler(this.ucDownfloodingPoints_Load);
            this.groupCompute.ResumeLayout(false);
            this.groupCompute.PerformLayout();
            this.groupAdd.ResumeLayout(false);
            this.groupPoints.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label lblProject;
        private System.Windows.Forms.Label lblProjectName;
        private System.Windows.Forms.ListView lvPoints;
        private System.Windows.Forms.ColumnHeader colID;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colLcg;
        private System.Windows.Forms.ColumnHeader colTcg;
        private System.Windows.Forms.ColumnHeader colVcg;
        private System.Windows.Forms.ColumnHeader colAngle;
        private System.Windows.Forms.ColumnHeader colSide;
        private System.Windows.Forms.GroupBox groupCompute;
        private System.Windows.Forms.Label lblLoadCase;
        private System.Windows.Forms.ComboBox cboLoadCase;
        private System.Windows.Forms.Label lblMaxHeel;
        private System.Windows.Forms.TextBox tbMaxHeel;
        private System.Windows.Forms.Label lblStep;
        private System.Windows.Forms.TextBox tbStep;
        private System.Windows.Forms.Button btnCompute;
        private System.Windows.Forms.GroupBox groupAdd;
        private System.Windows.Forms.Button btnAddClick;
        private System.Windows.Forms.Button btnAddSelect;
        private System.Windows.Forms.Button btnAddCoord;
        private System.Windows.Forms.GroupBox groupPoints;
        private System.Windows.Forms.Button btnShow;
        private System.Windows.Forms.Button btnHide;
        private System.Windows.Forms.Button btnUpdate;
        private System.Windows.Forms.Button btnSync;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnDeleteAll;
    }
}
