namespace BrareLin.View.UserControls
{
    partial class ucLoadCases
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ucLoadCases));
            this.lvLoadCase = new System.Windows.Forms.ListView();
            this.colID = new System.Windows.Forms.ColumnHeader();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colMassTonne = new System.Windows.Forms.ColumnHeader();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnDeleteTank = new System.Windows.Forms.Button();
            this.btnEditTank = new System.Windows.Forms.Button();
            this.btnAddTank = new System.Windows.Forms.Button();
            this.lblProject = new System.Windows.Forms.Label();
            this.lblProjectName = new System.Windows.Forms.Label();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.colLongitudinalArm = new System.Windows.Forms.ColumnHeader();
            this.colTransversalArm = new System.Windows.Forms.ColumnHeader();
            this.colVerticalArm = new System.Windows.Forms.ColumnHeader();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lvLoadCase
            // 
            this.lvLoadCase.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colID,
            this.colName,
            this.colMassTonne,
            this.colLongitudinalArm,
            this.colTransversalArm,
            this.colVerticalArm});
            this.lvLoadCase.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lvLoadCase.FullRowSelect = true;
            this.lvLoadCase.HideSelection = false;
            this.lvLoadCase.Location = new System.Drawing.Point(3, 35);
            this.lvLoadCase.Name = "lvLoadCase";
            this.lvLoadCase.Size = new System.Drawing.Size(291, 178);
            this.lvLoadCase.TabIndex = 6;
            this.lvLoadCase.UseCompatibleStateImageBehavior = false;
            this.lvLoadCase.View = System.Windows.Forms.View.Details;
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
            // colMassTonne
            // 
            this.colMassTonne.Text = "Mass Tonne";
            this.colMassTonne.Width = 75;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnDeleteTank);
            this.groupBox1.Controls.Add(this.btnEditTank);
            this.groupBox1.Controls.Add(this.btnAddTank);
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Location = new System.Drawing.Point(3, 215);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(291, 52);
            this.groupBox1.TabIndex = 5;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Edit LoadCase";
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
            // lblProject
            // 
            this.lblProject.AutoSize = true;
            this.lblProject.Location = new System.Drawing.Point(6, 10);
            this.lblProject.Name = "lblProject";
            this.lblProject.Size = new System.Drawing.Size(43, 13);
            this.lblProject.TabIndex = 7;
            this.lblProject.Text = "Project:";
            // 
            // lblProjectName
            // 
            this.lblProjectName.AutoSize = true;
            this.lblProjectName.Location = new System.Drawing.Point(46, 10);
            this.lblProjectName.Name = "lblProjectName";
            this.lblProjectName.Size = new System.Drawing.Size(10, 13);
            this.lblProjectName.TabIndex = 8;
            this.lblProjectName.Text = "-";
            // 
            // btnRefresh
            // 
            this.btnRefresh.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnRefresh.BackgroundImage")));
            this.btnRefresh.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefresh.Location = new System.Drawing.Point(262, 3);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(32, 28);
            this.btnRefresh.TabIndex = 20;
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // colLongitudinalArm
            // 
            this.colLongitudinalArm.Text = "Longitudinal Arm";
            this.colLongitudinalArm.Width = 79;
            // 
            // colTransversalArm
            // 
            this.colTransversalArm.Text = "Tranversal Arm";
            // 
            // colVerticalArm
            // 
            this.colVerticalArm.Text = "Vertical Arm";
            // 
            // ucLoadCases
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.lblProjectName);
            this.Controls.Add(this.lblProject);
            this.Controls.Add(this.lvLoadCase);
            this.Controls.Add(this.groupBox1);
            this.Name = "ucLoadCases";
            this.Size = new System.Drawing.Size(297, 638);
            this.Load += new System.EventHandler(this.ucLoadCases_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.ListView lvLoadCase;
        private System.Windows.Forms.ColumnHeader colID;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colMassTonne;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnDeleteTank;
        private System.Windows.Forms.Button btnEditTank;
        private System.Windows.Forms.Button btnAddTank;
        private System.Windows.Forms.Label lblProject;
        private System.Windows.Forms.Label lblProjectName;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.ColumnHeader colLongitudinalArm;
        private System.Windows.Forms.ColumnHeader colTransversalArm;
        private System.Windows.Forms.ColumnHeader colVerticalArm;
    }
}
