namespace ClipboardLookupTool
{
    partial class MQSearchSettingsControl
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnHelp = new System.Windows.Forms.Button();
            this.tabSettings = new System.Windows.Forms.TabControl();
            this.tbpTMs = new System.Windows.Forms.TabPage();
            this.llSelectAll = new Bridarix.Utils.GUI.CommonControls.LinkLabelEx();
            this.dgrvTMs = new System.Windows.Forms.DataGridView();
            this.colSearch = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.colTMName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPath = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colSourceL = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colTargetL = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cmbTarget = new System.Windows.Forms.ComboBox();
            this.cmbSource = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tbpSettings = new System.Windows.Forms.TabPage();
            this.dgrvTMPenalties = new System.Windows.Forms.DataGridView();
            this.colTM = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPenalty = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cmbTagStrictness = new System.Windows.Forms.ComboBox();
            this.numAlignmentPenalty = new System.Windows.Forms.NumericUpDown();
            this.numMatchRate = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.dataGridViewCheckBoxColumn1 = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn4 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn5 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn6 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabSettings.SuspendLayout();
            this.tbpTMs.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgrvTMs)).BeginInit();
            this.tbpSettings.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgrvTMPenalties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAlignmentPenalty)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMatchRate)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(424, 416);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(504, 416);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnHelp
            // 
            this.btnHelp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnHelp.Location = new System.Drawing.Point(584, 416);
            this.btnHelp.Name = "btnHelp";
            this.btnHelp.Size = new System.Drawing.Size(75, 23);
            this.btnHelp.TabIndex = 2;
            this.btnHelp.Text = "&Help";
            this.btnHelp.UseVisualStyleBackColor = true;
            this.btnHelp.Click += new System.EventHandler(this.btnHelp_Click);
            // 
            // tabSettings
            // 
            this.tabSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabSettings.Controls.Add(this.tbpTMs);
            this.tabSettings.Controls.Add(this.tbpSettings);
            this.tabSettings.Location = new System.Drawing.Point(0, 8);
            this.tabSettings.Name = "tabSettings";
            this.tabSettings.SelectedIndex = 0;
            this.tabSettings.Size = new System.Drawing.Size(660, 400);
            this.tabSettings.TabIndex = 3;
            // 
            // tbpTMs
            // 
            this.tbpTMs.Controls.Add(this.llSelectAll);
            this.tbpTMs.Controls.Add(this.dgrvTMs);
            this.tbpTMs.Controls.Add(this.cmbTarget);
            this.tbpTMs.Controls.Add(this.cmbSource);
            this.tbpTMs.Controls.Add(this.label2);
            this.tbpTMs.Controls.Add(this.label1);
            this.tbpTMs.Location = new System.Drawing.Point(4, 22);
            this.tbpTMs.Name = "tbpTMs";
            this.tbpTMs.Padding = new System.Windows.Forms.Padding(3);
            this.tbpTMs.Size = new System.Drawing.Size(652, 374);
            this.tbpTMs.TabIndex = 0;
            this.tbpTMs.Text = "TMs to search";
            this.tbpTMs.UseVisualStyleBackColor = true;
            // 
            // llSelectAll
            // 
            this.llSelectAll.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.llSelectAll.Font = new System.Drawing.Font("Verdana", 8.25F);
            this.llSelectAll.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
            this.llSelectAll.LinkBehavior = System.Windows.Forms.LinkBehavior.NeverUnderline;
            this.llSelectAll.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(0)))), ((int)(((byte)(192)))));
            this.llSelectAll.Name = "llSelectAll";
            this.llSelectAll.Location = new System.Drawing.Point(8, 349);
            this.llSelectAll.Size = new System.Drawing.Size(196, 13);
            this.llSelectAll.TabIndex = 4;
            this.llSelectAll.TabStop = true;
            this.llSelectAll.Text = "Select all";
            // 
            // dgrvTMs
            // 
            this.dgrvTMs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgrvTMs.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgrvTMs.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgrvTMs.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colSearch,
            this.colTMName,
            this.colPath,
            this.colSourceL,
            this.colTargetL});
            this.dgrvTMs.Location = new System.Drawing.Point(8, 40);
            this.dgrvTMs.Name = "dgrvTMs";
            this.dgrvTMs.RowHeadersVisible = false;
            this.dgrvTMs.Size = new System.Drawing.Size(636, 306);
            this.dgrvTMs.TabIndex = 2;
            this.dgrvTMs.AllowUserToAddRows = false;
            this.dgrvTMs.AllowUserToDeleteRows = false;
            // 
            // colSearch
            // 
            this.colSearch.HeaderText = "Search";
            this.colSearch.Name = "colSearch";
            this.colSearch.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.colSearch.Width = 70;
            // 
            // colTMName
            // 
            this.colTMName.DataPropertyName = "Name";
            this.colTMName.HeaderText = "Name";
            this.colTMName.Name = "colTMName";
            // 
            // colPath
            // 
            this.colPath.DataPropertyName = "URL";
            this.colPath.HeaderText = "Path/URL";
            this.colPath.Name = "colPath";
            // 
            // colSourceL
            // 
            this.colSourceL.DataPropertyName = "Source";
            this.colSourceL.HeaderText = "Source";
            this.colSourceL.Name = "colSourceL";
            // 
            // colTargetL
            // 
            this.colTargetL.DataPropertyName = "Target";
            this.colTargetL.HeaderText = "Target";
            this.colTargetL.Name = "colTargetL";
            // 
            // cmbTarget
            // 
            this.cmbTarget.FormattingEnabled = true;
            this.cmbTarget.Location = new System.Drawing.Point(476, 10);
            this.cmbTarget.Name = "cmbTarget";
            this.cmbTarget.Size = new System.Drawing.Size(148, 21);
            this.cmbTarget.TabIndex = 1;
            // 
            // cmbSource
            // 
            this.cmbSource.FormattingEnabled = true;
            this.cmbSource.Location = new System.Drawing.Point(160, 10);
            this.cmbSource.Name = "cmbSource";
            this.cmbSource.Size = new System.Drawing.Size(148, 21);
            this.cmbSource.TabIndex = 0;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(320, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(155, 17);
            this.label2.TabIndex = 2;
            this.label2.Text = "Target language";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(4, 12);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(155, 17);
            this.label1.TabIndex = 1;
            this.label1.Text = "Source language";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbpSettings
            // 
            this.tbpSettings.Controls.Add(this.dgrvTMPenalties);
            this.tbpSettings.Controls.Add(this.cmbTagStrictness);
            this.tbpSettings.Controls.Add(this.numAlignmentPenalty);
            this.tbpSettings.Controls.Add(this.numMatchRate);
            this.tbpSettings.Controls.Add(this.label6);
            this.tbpSettings.Controls.Add(this.label5);
            this.tbpSettings.Controls.Add(this.label4);
            this.tbpSettings.Controls.Add(this.label3);
            this.tbpSettings.Location = new System.Drawing.Point(4, 22);
            this.tbpSettings.Name = "tbpSettings";
            this.tbpSettings.Padding = new System.Windows.Forms.Padding(3);
            this.tbpSettings.Size = new System.Drawing.Size(652, 374);
            this.tbpSettings.TabIndex = 1;
            this.tbpSettings.Text = "Search settings";
            this.tbpSettings.UseVisualStyleBackColor = true;
            // 
            // dgrvTMPenalties
            // 
            this.dgrvTMPenalties.AllowUserToAddRows = false;
            this.dgrvTMPenalties.AllowUserToDeleteRows = false;
            this.dgrvTMPenalties.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dgrvTMPenalties.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgrvTMPenalties.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgrvTMPenalties.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colTM,
            this.colPenalty});
            this.dgrvTMPenalties.Location = new System.Drawing.Point(8, 116);
            this.dgrvTMPenalties.Name = "dgrvTMPenalties";
            this.dgrvTMPenalties.RowHeadersVisible = false;
            this.dgrvTMPenalties.Size = new System.Drawing.Size(636, 252);
            this.dgrvTMPenalties.TabIndex = 3;
            // 
            // colTM
            // 
            this.colTM.HeaderText = "TM name";
            this.colTM.Name = "colTM";
            // 
            // colPenalty
            // 
            this.colPenalty.HeaderText = "Penalty";
            this.colPenalty.Name = "colPenalty";
            // 
            // cmbTagStrictness
            // 
            this.cmbTagStrictness.FormattingEnabled = true;
            this.cmbTagStrictness.Location = new System.Drawing.Point(236, 62);
            this.cmbTagStrictness.Name = "cmbTagStrictness";
            this.cmbTagStrictness.Size = new System.Drawing.Size(144, 21);
            this.cmbTagStrictness.TabIndex = 2;
            // 
            // numAlignmentPenalty
            // 
            this.numAlignmentPenalty.Location = new System.Drawing.Point(236, 38);
            this.numAlignmentPenalty.Name = "numAlignmentPenalty";
            this.numAlignmentPenalty.Size = new System.Drawing.Size(64, 20);
            this.numAlignmentPenalty.TabIndex = 1;
            // 
            // numMatchRate
            // 
            this.numMatchRate.Location = new System.Drawing.Point(236, 14);
            this.numMatchRate.Name = "numMatchRate";
            this.numMatchRate.Size = new System.Drawing.Size(64, 20);
            this.numMatchRate.TabIndex = 0;
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(8, 96);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(128, 17);
            this.label6.TabIndex = 5;
            this.label6.Text = "TM penalties";
            this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(8, 64);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(224, 17);
            this.label5.TabIndex = 4;
            this.label5.Text = "Inline tag strictness for exact matching";
            this.label5.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(8, 40);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(224, 17);
            this.label4.TabIndex = 3;
            this.label4.Text = "Alignment penalty";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(8, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(224, 17);
            this.label3.TabIndex = 2;
            this.label3.Text = "Minimum match rate to display hits (%)";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // dataGridViewCheckBoxColumn1
            // 
            this.dataGridViewCheckBoxColumn1.HeaderText = "Search";
            this.dataGridViewCheckBoxColumn1.Name = "dataGridViewCheckBoxColumn1";
            this.dataGridViewCheckBoxColumn1.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.dataGridViewCheckBoxColumn1.Width = 70;
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.DataPropertyName = "Name";
            this.dataGridViewTextBoxColumn1.HeaderText = "Name";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.DataPropertyName = "URL";
            this.dataGridViewTextBoxColumn2.HeaderText = "Path/URL";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.DataPropertyName = "Source";
            this.dataGridViewTextBoxColumn3.HeaderText = "Source";
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            // 
            // dataGridViewTextBoxColumn4
            // 
            this.dataGridViewTextBoxColumn4.DataPropertyName = "Target";
            this.dataGridViewTextBoxColumn4.HeaderText = "Target";
            this.dataGridViewTextBoxColumn4.Name = "dataGridViewTextBoxColumn4";
            // 
            // dataGridViewTextBoxColumn5
            // 
            this.dataGridViewTextBoxColumn5.HeaderText = "TM Name";
            this.dataGridViewTextBoxColumn5.Name = "dataGridViewTextBoxColumn5";
            this.dataGridViewTextBoxColumn5.ReadOnly = true;
            // 
            // dataGridViewTextBoxColumn6
            // 
            this.dataGridViewTextBoxColumn6.HeaderText = "Penalty";
            this.dataGridViewTextBoxColumn6.Name = "dataGridViewTextBoxColumn6";
            this.dataGridViewTextBoxColumn6.ReadOnly = true;
            // 
            // MQSearchSettingsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tabSettings);
            this.Controls.Add(this.btnHelp);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Name = "MQSearchSettingsControl";
            this.Size = new System.Drawing.Size(660, 440);
            this.tabSettings.ResumeLayout(false);
            this.tbpTMs.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgrvTMs)).EndInit();
            this.tbpSettings.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgrvTMPenalties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numAlignmentPenalty)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numMatchRate)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnHelp;
        private System.Windows.Forms.TabControl tabSettings;
        private System.Windows.Forms.TabPage tbpTMs;
        private System.Windows.Forms.TabPage tbpSettings;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cmbTarget;
        private System.Windows.Forms.ComboBox cmbSource;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox cmbTagStrictness;
        private System.Windows.Forms.NumericUpDown numAlignmentPenalty;
        private System.Windows.Forms.NumericUpDown numMatchRate;
        private System.Windows.Forms.DataGridView dgrvTMPenalties;
        private System.Windows.Forms.DataGridView dgrvTMs;
        private System.Windows.Forms.DataGridViewCheckBoxColumn colSearch;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTMName;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPath;
        private System.Windows.Forms.DataGridViewTextBoxColumn colSourceL;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTargetL;
        private System.Windows.Forms.DataGridViewCheckBoxColumn dataGridViewCheckBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn5;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn6;
        private Bridarix.Utils.GUI.CommonControls.LinkLabelEx llSelectAll;
        private System.Windows.Forms.DataGridViewTextBoxColumn colTM;
        private System.Windows.Forms.DataGridViewTextBoxColumn colPenalty;
    }
}
