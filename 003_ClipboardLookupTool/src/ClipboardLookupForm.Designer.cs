namespace ClipboardLookupTool
{
    partial class ClipboardLookupForm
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
            this.pnlTop = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnSettings = new System.Windows.Forms.Button();
            this.lblFailedTMs = new System.Windows.Forms.Label();
            this.lvHits = new System.Windows.Forms.ListView();
            this.colMatch = new System.Windows.Forms.ColumnHeader();
            this.colSource = new System.Windows.Forms.ColumnHeader();
            this.colTarget = new System.Windows.Forms.ColumnHeader();
            this.colTMName = new System.Windows.Forms.ColumnHeader();
            this.pnlTop.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlTop
            // 
            this.pnlTop.Controls.Add(this.lblStatus);
            this.pnlTop.Controls.Add(this.btnSettings);
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Padding = new System.Windows.Forms.Padding(4);
            this.pnlTop.Size = new System.Drawing.Size(760, 34);
            this.pnlTop.TabIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoEllipsis = true;
            this.lblStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblStatus.Location = new System.Drawing.Point(4, 4);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(652, 26);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "Copy text to look it up in the checked TMs.";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnSettings
            // 
            this.btnSettings.Dock = System.Windows.Forms.DockStyle.Right;
            this.btnSettings.Location = new System.Drawing.Point(656, 4);
            this.btnSettings.Name = "btnSettings";
            this.btnSettings.Size = new System.Drawing.Size(100, 26);
            this.btnSettings.TabIndex = 0;
            this.btnSettings.Text = "&Settings...";
            this.btnSettings.UseVisualStyleBackColor = true;
            this.btnSettings.Click += new System.EventHandler(this.btnSettings_Click);
            // 
            // lblFailedTMs
            // 
            this.lblFailedTMs.AutoEllipsis = true;
            this.lblFailedTMs.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblFailedTMs.ForeColor = System.Drawing.Color.DarkRed;
            this.lblFailedTMs.Location = new System.Drawing.Point(0, 34);
            this.lblFailedTMs.Name = "lblFailedTMs";
            this.lblFailedTMs.Padding = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblFailedTMs.Size = new System.Drawing.Size(760, 22);
            this.lblFailedTMs.TabIndex = 1;
            this.lblFailedTMs.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblFailedTMs.Visible = false;
            // 
            // lvHits
            // 
            this.lvHits.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colMatch,
            this.colSource,
            this.colTarget,
            this.colTMName});
            this.lvHits.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lvHits.FullRowSelect = true;
            this.lvHits.GridLines = true;
            this.lvHits.HideSelection = false;
            this.lvHits.Location = new System.Drawing.Point(0, 56);
            this.lvHits.MultiSelect = false;
            this.lvHits.Name = "lvHits";
            this.lvHits.Size = new System.Drawing.Size(760, 364);
            this.lvHits.TabIndex = 2;
            this.lvHits.UseCompatibleStateImageBehavior = false;
            this.lvHits.View = System.Windows.Forms.View.Details;
            this.lvHits.DoubleClick += new System.EventHandler(this.lvHits_DoubleClick);
            // 
            // colMatch
            // 
            this.colMatch.Text = "Match";
            this.colMatch.Width = 60;
            // 
            // colSource
            // 
            this.colSource.Text = "Source";
            this.colSource.Width = 270;
            // 
            // colTarget
            // 
            this.colTarget.Text = "Target";
            this.colTarget.Width = 270;
            // 
            // colTMName
            // 
            this.colTMName.Text = "TM";
            this.colTMName.Width = 150;
            // 
            // ClipboardLookupForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(760, 420);
            this.Controls.Add(this.lvHits);
            this.Controls.Add(this.lblFailedTMs);
            this.Controls.Add(this.pnlTop);
            this.Name = "ClipboardLookupForm";
            this.Text = "Clipboard lookup";
            this.pnlTop.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel pnlTop;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnSettings;
        private System.Windows.Forms.Label lblFailedTMs;
        private System.Windows.Forms.ListView lvHits;
        private System.Windows.Forms.ColumnHeader colMatch;
        private System.Windows.Forms.ColumnHeader colSource;
        private System.Windows.Forms.ColumnHeader colTarget;
        private System.Windows.Forms.ColumnHeader colTMName;
    }
}
