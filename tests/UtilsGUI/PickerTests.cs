/*
 * Tests DirectoryObjectDialog with the computer scope. Run puts the names to pick into an
 * environment variable, adds one scope with the user and group filters, shows the dialog modally
 * and returns it so its Selections can be read. The tests check the fields of a picked account and
 * how the filters and the multi-select flag decide what comes back.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Bridarix.Utils.GUI.DirectoryServices.MemoQ.TSConfiguration.EditionPolicy;
using Xunit;

namespace Tests.UtilsGUI
{
    /// <summary>
    /// The directory object picker through DirectoryObjectDialog, answered by the native
    /// stand-in: it picks the accounts BRIDARIX_PICK names among this machine's users and groups.
    /// Needs libole32.so on LD_LIBRARY_PATH and the X display.
    /// </summary>
    public class PickerTests
    {
        private static DirectoryObjectDialog Run(string pick, bool users, bool groups, bool multi, out DialogResult result)
        {
            // Set before the dialog is shown, because the picking happens during ShowDialog.
            Environment.SetEnvironmentVariable("BRIDARIX_PICK", pick);
            var dialog = new DirectoryObjectDialog { MultiSelect = multi };
            dialog.AddScope(DirectoryScope.Computer, users: users, groups: groups);
            result = dialog.ShowDialog();
            return dialog;
        }

        [Fact]
        public void PicksNamedUserAndGroupWithMultiSelect()
        {
            DialogResult result;
            var dialog = Run("root,users", true, true, true, out result);

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(new[] { "root user", "users group" }, dialog.Selections.Select(s => s.Name + " " + s.Class));
            var root = dialog.Selections[0];
            // The ADS path takes the WinNT form, built from this machine's host name and the
            // account name, and UPN comes back empty here.
            Assert.Equal("WinNT://" + Dns.GetHostName() + "/" + root.Name, root.ADSPath);
            Assert.Equal(DirectoryScope.Computer, root.Scope);
            Assert.Equal("", root.UPN);
            Assert.True(root.AdditionalAttributes.ContainsKey("objectSid"));
        }

        [Theory]
        [InlineData("root,users", true, false, true, "root user")]
        [InlineData("root,users", false, true, true, "root group,users group")]
        [InlineData("users,root", true, true, false, "users group")]
        [InlineData("nosuchaccount", true, true, true, null)]
        [InlineData("", true, true, true, null)]
        public void ScopeFilterAndMultiSelectDecideWhatIsPicked(string pick, bool users, bool groups, bool multi, string expected)
        {
            DialogResult result;
            var dialog = Run(pick, users, groups, multi, out result);

            Assert.Equal(expected == null ? DialogResult.Cancel : DialogResult.OK, result);
            Assert.Equal(expected, dialog.Selections == null ? null : string.Join(",", dialog.Selections.Select(s => s.Name + " " + s.Class)));
        }
    }
}
