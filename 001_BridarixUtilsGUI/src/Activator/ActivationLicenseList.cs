/*
 * Shows the activator's licenses in a sortable details list and lets a host read which one is
 * selected. FillLicenseData rebuilds the rows from the valid licenses followed by the invalid
 * ones, skipping those the Hide... settings filter out. Each row's Tag is the integer key of its
 * license in a dictionary, so GetSelectedLicense maps the selection back to the license object
 * however the rows are sorted. Clicking a column header installs a ListViewItemComparer for that
 * column and direction. Activator must be set and ActivatorRuntime initialized before
 * FillLicenseData runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using MemoQ.Activator.Common;

namespace Bridarix.Utils.GUI.Activator
{
	public class ActivationLicenseListControl : System.Windows.Forms.UserControl
	{
		/// <summary>
		/// Source of the valid and invalid license arrays; set through the write-only Activator
		/// property and used by FillLicenseData without a null check.
		/// </summary>
		private MemoQ.Activator.Common.IActivator activator;
		private System.Windows.Forms.ListView listLicenses;
		private System.Windows.Forms.ColumnHeader columnHeaderEdition;
		private System.Windows.Forms.ColumnHeader columnVersion;
		private System.Windows.Forms.ColumnHeader columnValidty;
		private System.Windows.Forms.ColumnHeader columnExpiry;
		private System.Windows.Forms.ColumnHeader columnDescription;
		private System.Windows.Forms.ColumnHeader columnHeaderProduct;

		public event System.EventHandler SelectedIndexChanged;

		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Maps row keys to licenses; keys run 0, 1, 2... in the order rows were added, counted by
		/// licCount, and both are reset on each refill.
		/// </summary>
		private Dictionary<int, LicenseInfo> licenses = new Dictionary<int,LicenseInfo>();
		private int licCount;
		/// <summary>
		/// Column currently sorted on; -1 means none yet, so the first header click on any column
		/// starts ascending.
		/// </summary>
		private int sortBy = -1;

		/// <summary>
		/// Filters read by isHidden; changing one takes effect on the next FillLicenseData, not on
		/// rows already shown.
		/// </summary>
		private bool hideDifferentVersion = false;
		private bool hideExpired = false;
		private bool hideAddin = false;

		public ActivationLicenseListControl()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		public IActivator Activator
		{
			set { activator = value; }
		}

		[System.ComponentModel.Description("Hides licenses that do not match the current version")]
		[System.ComponentModel.DefaultValue(false)]
		public bool HideDifferentVersion
		{
			get { return hideDifferentVersion; }
			set { hideDifferentVersion = value; }
		}

        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Description("Hides expired licenses")]
		public bool HideExpired
		{
			get { return hideExpired; }
            set { hideExpired = value; }
		}

        [System.ComponentModel.DefaultValue(false)]
        [System.ComponentModel.Description("Hides licenses related to addins")]
		public bool HideAddin
		{
			get { return hideAddin; }
            set { hideAddin = value; }
		}

		/// <summary>
		/// Clears the rows and the key map before refilling, so no old key is left pointing at a
		/// license from an earlier fill; a null array from the activator adds nothing.
		/// </summary>
		public void FillLicenseData()
		{
			listLicenses.Items.Clear();
			licenses.Clear();
			licCount = 0;
            LicenseInfo[] linfos = activator.GetValidLicenses();
            // The main version comes from the runtime provider's activator, not the one set on
            // this control, and is read once in the same no-build form that isHidden compares
            // against.
            string mainVersion = ActivatorRuntime.ActivationProvider.Activator.GetMainProductVersion().ToStringNoBuild();
            if (linfos != null)
            {
                foreach (LicenseInfo lic in linfos)
                {
                    if (!isHidden(lic, true, mainVersion))
                        addLicense(lic, true);
                }
            }
			LicenseInfo[] invalidLics = activator.GetInvalidLicenses();
			if (invalidLics != null)
			{
				foreach (LicenseInfo lic in invalidLics)
				{
					if (!isHidden(lic, false, mainVersion))
						addLicense(lic, false);
				}
			}

			// The Expiry column (index 4) is fitted to its content only when there are rows, then
			// held to at least 90 pixels; content needing 70 pixels ends up 90 wide.
			if (listLicenses.Items.Count > 0)
				listLicenses.Columns[4].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
			if (listLicenses.Columns[4].Width < 90)
				listLicenses.Columns[4].Width = 90;
		}

		/// <summary>
		/// Whether the Hide... settings leave the license out: a version other than the main
		/// product's (as listed, without the build), a valid license that shows as expired, an addin.
		/// </summary>
		private bool isHidden(LicenseInfo lic, bool valid, string mainVersion)
		{
			return (hideDifferentVersion && lic.LicVersion.ToStringNoBuild() != mainVersion)
				|| (hideExpired && valid && lic.LicExpiry.HasValue && lic.LicExpiry.Value <= DateTime.UtcNow)
				|| (hideAddin && lic.LicProduct.ProductType == ProductType.Addin);
		}

		/// <summary>
		/// Registers the license under the next key and adds a row whose cells follow the column
		/// order Product, Version, Edition, Validity, Expiry, Description.
		/// </summary>
		private void addLicense(LicenseInfo lic, bool valid)
		{
			licenses.Add(licCount++, lic);
			string[] entries = new string[8];

            string productString = ActivatorRuntime.ActivationProvider.ProductToString(lic.LicProduct.ProductType);
            // When the provider has no text for the product type, the Product cell stays empty.
            if (productString != null)
            {
                entries[0] = productString;
            }
			
            entries[1] = lic.LicVersion.ToStringNoBuild();
			entries[2] = ActivationLogic.EditionToString(lic.LicEdition);

            // An invalid license reads as invalid whatever its date; a valid one reads as expired
            // only when it has an expiry at or before the current UTC time, so a valid license
            // without expiry always reads as valid.
            if (valid)
            {
                if (!lic.LicExpiry.HasValue ||
                    (lic.LicExpiry.HasValue && lic.LicExpiry.Value > DateTime.UtcNow))
                {
                    entries[3] = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationForm.EditionValid");
                }
                else
                {
                    entries[3] = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationForm.EditionExpired");
                }
            }
            else
            {
                entries[3] = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationForm.EditionInvalid");
            }

			// The cell shows the local-time expiry, while the expired checks compare the UTC
			// value.
			if (!lic.LicExpiry.HasValue)
			{
                entries[4] = ActivatorRuntime.ActivationProvider.GetGuiString("Project.ActivationForm.ExpiryNever");
			}
			else
			{
                entries[4] = ActivationLogic.FormatExpiry(lic.LicExpiryLocal.Value);
			}

			entries[5] = lic.LicDescription;

			ListViewItem item = new ListViewItem(entries);
			// The key just used, i.e. licCount before its increment.
			item.Tag = licCount - 1;
			listLicenses.Items.Add(item);
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Windows.Forms.ListViewItem licItem = new System.Windows.Forms.ListViewItem(new string[] {
            "MemoQ",
            "1.0.0",
            "Demo",
            "Valid",
            "Never",
            "Demo license",
            "server.com"}, -1);
            this.listLicenses = new System.Windows.Forms.ListView();
            this.columnHeaderProduct = new System.Windows.Forms.ColumnHeader();
            this.columnVersion = new System.Windows.Forms.ColumnHeader();
            this.columnHeaderEdition = new System.Windows.Forms.ColumnHeader();
            this.columnValidty = new System.Windows.Forms.ColumnHeader();
            this.columnExpiry = new System.Windows.Forms.ColumnHeader();
            this.columnDescription = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listLicenses
            // 
            this.listLicenses.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeaderProduct,
            this.columnVersion,
            this.columnHeaderEdition,
            this.columnValidty,
            this.columnExpiry,
            this.columnDescription});
            this.listLicenses.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listLicenses.FullRowSelect = true;
            this.listLicenses.HideSelection = false;
            this.listLicenses.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            licItem});
            this.listLicenses.LabelWrap = false;
            this.listLicenses.Location = new System.Drawing.Point(0, 0);
            this.listLicenses.MultiSelect = false;
            this.listLicenses.Name = "listLicenses";
            this.listLicenses.Size = new System.Drawing.Size(743, 124);
            this.listLicenses.TabIndex = 1;
            this.listLicenses.UseCompatibleStateImageBehavior = false;
            this.listLicenses.View = System.Windows.Forms.View.Details;
            this.listLicenses.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listLicenses_ColumnClick);
            this.listLicenses.SelectedIndexChanged += new System.EventHandler(this.listLicenses_SelectedIndexChanged);
            // 
            // columnHeaderProduct
            // 
            this.columnHeaderProduct.Text = "Product";
            this.columnHeaderProduct.Width = 149;
            // 
            // columnVersion
            // 
            this.columnVersion.Text = "Version";
            // 
            // columnHeaderEdition
            // 
            this.columnHeaderEdition.Text = "Edition";
            this.columnHeaderEdition.Width = 90;
            // 
            // columnValidty
            // 
            this.columnValidty.Text = "Validity";
            this.columnValidty.Width = 50;
            // 
            // columnExpiry
            // 
            this.columnExpiry.Text = "Expiry";
            this.columnExpiry.Width = 100;
            // 
            // columnDescription
            // 
            this.columnDescription.Text = "Description";
            this.columnDescription.Width = 250;
            // 
            // ActivationLicenseListControl
            // 
            this.Controls.Add(this.listLicenses);
            this.Name = "ActivationLicenseListControl";
            this.Size = new System.Drawing.Size(743, 124);
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Re-raises the inner list's selection change as this control's own event, passing the
		/// ListView as sender.
		/// </summary>
		private void listLicenses_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (SelectedIndexChanged != null)
				SelectedIndexChanged(sender, e);

		}

		/// <summary>
		/// Returns the license behind the first selected row (MultiSelect is off, so at most one),
		/// or null when nothing is selected or the selected row's Tag is not an int key, such as
		/// the designer's sample row before the first fill.
		/// </summary>
		public LicenseInfo GetSelectedLicense()
		{
			foreach (ListViewItem item in listLicenses.Items)
			{
				try
				{
					if (item.Selected)
						return licenses[(int)item.Tag];
				}
				catch
				{
					return null;
				}
			}
			return null;
		}

		/// <summary>
		/// A click on the current sort column flips the direction (ascending becomes descending,
		/// anything else becomes ascending); a click on another column makes it the sort column,
		/// ascending. Assigning a new comparer makes the ListView re-sort with the column and
		/// direction it carries.
		/// </summary>
		private void listLicenses_ColumnClick(object sender,
			System.Windows.Forms.ColumnClickEventArgs e)
		{
			if (e.Column == sortBy)
			{
				if (listLicenses.Sorting != SortOrder.Ascending)
					listLicenses.Sorting = SortOrder.Ascending;
				else
					listLicenses.Sorting = SortOrder.Descending;
			}
			else
			{
				sortBy = e.Column;
				listLicenses.Sorting = SortOrder.Ascending;
			}
			listLicenses.ListViewItemSorter = new ListViewItemComparer(sortBy, listLicenses.Sorting);
		}
	}

	/// <summary>
	/// Compares two ListView rows by the text of one cell and negates the result for a descending
	/// order.
	/// </summary>
	class ListViewItemComparer : System.Collections.IComparer
	{
		private int col;
		private SortOrder so;

		/// <summary>
		/// Defaults to the first column, ascending.
		/// </summary>
		public ListViewItemComparer()
		{
			col = 0;
			so = SortOrder.Ascending;
		}

		public ListViewItemComparer(int column, SortOrder sortOrder)
		{
			col = column;
			so = sortOrder;
		}

		public int Compare(object x, object y)
		{
			// Column 1 (Version) compares as versions, so "9.0" sorts before "10.0"; the others are a
			// culture-sensitive compare of the cell text, while dated expiry text sorts by time.
			string a = ((ListViewItem)x).SubItems[col].Text, b = ((ListViewItem)y).SubItems[col].Text;
			Version va, vb;
			// If either Version cell fails to parse, for instance a lone number such as "10" that
			// Version.TryParse rejects, that pair falls back to the text compare.
			int result = col == 1 && Version.TryParse(a, out va) && Version.TryParse(b, out vb) ? va.CompareTo(vb) : String.Compare(a, b);
			// Any order other than Descending, including None, keeps the ascending result.
			if (so == SortOrder.Descending)
				return -result;
			else
				return result;

		}
	} 
}
