/*
 * Tests the licence list of ActivationLicenseListControl on a shown form. A ListActivator supplies
 * the valid and invalid arrays set by each test, and KeyProvider makes the displayed strings
 * predictable: GUI strings come back as their keys and enums by their names. Fill registers the
 * provider with ActivatorRuntime before building the control, shows the form before
 * FillLicenseData and returns the control's first child as the ListView. Rows reads one column
 * across all rows, which lets the tests check the order, sorting by column clicks, the hide
 * settings and the validity and expiry cells.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bridarix.Utils.GUI.Activator;
using MemoQ.Activator.Common;
using Xunit;

namespace Tests.UtilsGUI
{
    /// <summary>
    /// Test provider: every GUI string is its key, products and editions their enum names.
    /// </summary>
    internal class KeyProvider : ActivationProviderBase
    {
        private readonly IActivator activator;

        public KeyProvider(IActivator activator)
        {
            this.activator = activator;
        }

        /// <summary>
        /// Hands back the activator given to the constructor.
        /// </summary>
        public override IActivator Activator { get { return activator; } }
        public override string GetGuiString(string key) { return key; }
        public override string ProductToString(ProductType p) { return p.ToString(); }
        public override string EditionToString(EditionType e) { return e.ToString(); }
    }

    internal class ListActivator : IActivator
    {
        public LicenseInfo[] Valid, Invalid;
        public LicenseInfo[] GetValidLicenses() { return Valid; }
        public LicenseInfo[] GetInvalidLicenses() { return Invalid; }
        /// <summary>
        /// A fixed main product version of 10.0, which the version-based hide setting compares
        /// licences against.
        /// </summary>
        public Version GetMainProductVersion() { return new Version(10, 0); }
    }

    /// <summary>
    /// The licence list through ActivationLicenseListControl on a shown form.
    /// </summary>
    [Collection("Activation")]
    public class ActivationLicenseListTests
    {
        private static LicenseInfo Lic(int major, EditionType edition, DateTime? expiryUtc, string description)
        {
            // Every licence from this helper is for the client product with version major.0.7; the
            // list shows only major.minor, as in "9.0".
            return new LicenseInfo(new LicenseProduct(ProductType.Client), new Version(major, 0, 7), new Edition(edition), expiryUtc, description);
        }

        private static ListView Fill(ListActivator activator, out ActivationLicenseListControl control, out Form form)
        {
            ActivatorRuntime.Init(new KeyProvider(activator));
            control = new ActivationLicenseListControl { Dock = DockStyle.Fill, Activator = activator };
            form = new Form();
            form.Controls.Add(control);
            form.Show();
            control.FillLicenseData();
            // The test reads the list view as the control's first child control.
            return (ListView)control.Controls[0];
        }

        private static string Rows(ListView lv, int column)
        {
            return string.Join(",", lv.Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text));
        }

        [Fact]
        public void ListsValidThenInvalidSortsByColumnClicksAndReturnsTheSelectedLicence()
        {
            var activator = new ListActivator
            {
                Valid = new[] { Lic(9, EditionType.Standard, null, "b"), Lic(8, EditionType.Trial, new DateTime(2035, 1, 1), "c") },
                Invalid = new[] { Lic(10, EditionType.Enterprise, null, "a") },
            };
            ActivationLicenseListControl control;
            Form form;
            ListView lv = Fill(activator, out control, out form);
            using (form)
            {
                // Valid licences come first in their given order, then the invalid ones; column 5
                // holds the description, 1 the version, 2 the edition and 0 the product.
                Assert.Equal("b,c,a", Rows(lv, 5));
                Assert.Equal("9.0,8.0,10.0", Rows(lv, 1));
                Assert.Equal("Standard,Trial,Enterprise", Rows(lv, 2));
                Assert.Equal("Client,Client,Client", Rows(lv, 0));

                // ListView.OnColumnClick is not public, so reflection invokes it to act as a click
                // on a column header.
                var onColumnClick = typeof(ListView).GetMethod("OnColumnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The first click on a column sorts ascending and a second click on the same
                // column reverses it; versions sort by number, so 10.0 comes after 9.0.
                onColumnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(5) });
                Assert.Equal("a,b,c", Rows(lv, 5));
                onColumnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(5) });
                Assert.Equal("c,b,a", Rows(lv, 5));
                onColumnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(1) });
                Assert.Equal("8.0,9.0,10.0", Rows(lv, 1));
                onColumnClick.Invoke(lv, new object[] { new ColumnClickEventArgs(1) });
                Assert.Equal("10.0,9.0,8.0", Rows(lv, 1));

                object sender = null;
                // Captures the sender to check that the control passes on the list view's own
                // selection event.
                control.SelectedIndexChanged += (s, e) => sender = s;
                // After the last sort (10.0, 9.0, 8.0), row 1 is the 9.0 licence, which is
                // Valid[0].
                lv.Items[1].Selected = true;
                Assert.Same(activator.Valid[0], control.GetSelectedLicense());
                Assert.Same(lv, sender);
            }
        }

        [Theory]
        [InlineData("HideDifferentVersion", "same,expired,addin,invalid expired")]
        [InlineData("HideExpired", "same,older,addin,invalid expired")]
        [InlineData("HideAddin", "same,older,expired,invalid expired")]
        public void TheHideSettingsLeaveOutTheirLicences(string setting, string expected)
        {
            // The main product version is 10.0; an invalid licence past its expiry shows as invalid.
            var activator = new ListActivator
            {
                Valid = new[] { Lic(10, EditionType.Standard, null, "same"), Lic(9, EditionType.Standard, null, "older"), Lic(10, EditionType.Standard, DateTime.UtcNow.AddDays(-1), "expired"),
                    new LicenseInfo(new LicenseProduct(ProductType.Addin), new Version(10, 0, 1), new Edition(EditionType.Standard), null, "addin") },
                Invalid = new[] { Lic(10, EditionType.Trial, DateTime.UtcNow.AddDays(-1), "invalid expired") },
            };
            // Same setup as Fill, except that the hide property named by the setting string is set
            // through reflection before the data is filled.
            ActivatorRuntime.Init(new KeyProvider(activator));
            var control = new ActivationLicenseListControl { Activator = activator };
            typeof(ActivationLicenseListControl).GetProperty(setting).SetValue(control, true);
            using (Form form = new Form())
            {
                form.Controls.Add(control);
                form.Show();
                control.FillLicenseData();
                // Each setting removes one licence: the 9.0 one, the valid one past its expiry, or
                // the add-in; the invalid licence stays in every case.
                Assert.Equal(expected, Rows((ListView)control.Controls[0], 5));
            }
        }

        [Theory]
        [InlineData(true, null, "EditionValid", "ExpiryNever")]
        [InlineData(true, 1.0, "EditionValid", null)]
        [InlineData(true, -1.0, "EditionExpired", null)]
        [InlineData(false, 1.0, "EditionInvalid", null)]
        [InlineData(false, null, "EditionInvalid", "ExpiryNever")]
        public void ValidityAndExpiryCells(bool valid, double? daysFromNow, string state, string expiryKey)
        {
            // A positive offset gives a future expiry, a negative one a past expiry, and null no
            // expiry at all.
            DateTime? expiry = daysFromNow.HasValue ? DateTime.UtcNow.AddDays(daysFromNow.Value) : (DateTime?)null;
            LicenseInfo[] lics = { Lic(10, EditionType.Professional, expiry, "x") };
            ActivationLicenseListControl control;
            Form form;
            ListView lv = Fill(valid ? new ListActivator { Valid = lics } : new ListActivator { Invalid = lics }, out control, out form);
            using (form)
            {
                // Column 3 holds the state key: valid and unexpired gives EditionValid, valid but
                // past expiry EditionExpired, and any invalid licence EditionInvalid. Column 4
                // holds ExpiryNever when there is no expiry, otherwise the date in local time as
                // yyyy-MM-dd HH:mm.
                Assert.Equal("Project.ActivationForm." + state, lv.Items[0].SubItems[3].Text);
                Assert.Equal(expiryKey != null ? "Project.ActivationForm." + expiryKey : expiry.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                    lv.Items[0].SubItems[4].Text);
            }
        }
    }
}
