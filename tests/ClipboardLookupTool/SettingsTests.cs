/*
 * Checks the TM search settings control both inside the main window's settings dialog and hosted
 * alone in a plain form. Each test resets the temporary home and adds TM folders. It then drives
 * the control's grids, combo boxes and link through their named child controls, and asserts on the
 * grid contents, the lookup hits or the saved settings file. Select picks a combo entry by its
 * shown text, Names reads the TM column of a grid, and InHost shows the control in a throwaway
 * form for the length of one action.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClipboardLookupTool;
using Xunit;

namespace Tests.LookupTool
{
    /// <summary>
    /// The settings of the clipboard lookup tool (003): MQSearchSettingsControl in the main
    /// window's dialog and on its own, with TMs and settings in a temporary home (TmHome).
    /// </summary>
    [Collection("ClipboardLookupTool")]
    public class SettingsTests
    {
        private static void Select(ComboBox combo, string name)
        {
            // First throws when no item shows that text, so a misspelt language name fails the
            // test at once.
            combo.SelectedIndex = Enumerable.Range(0, combo.Items.Count).First(i => combo.GetItemText(combo.Items[i]) == name);
        }

        private static string[] Names(DataGridView grid)
        {
            // Rows come in the order the filtered grid shows them, which the expected name lists
            // follow.
            return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["colTMName"].Value).ToArray();
        }

        /// <summary>
        /// The control is added and the host shown before the action runs. The using block disposes
        /// the host even when an assertion in the action throws.
        /// </summary>
        private static void InHost(Action<MQSearchSettingsControl> action)
        {
            using (Form host = new Form())
            {
                MQSearchSettingsControl control = new MQSearchSettingsControl();
                host.Controls.Add(control);
                host.Show();
                action(control);
                host.Close();
            }
        }

        [Theory]
        [InlineData(true, "100|A,80|B", "75")]
        [InlineData(false, "100|A,66|A", "50")]
        public void OKSavesAndAppliesTheSettingsAndCancelChangesNothing(bool ok, string expected, string savedRate)
        {
            // Only A is ticked at first. With OK, ticking B, giving it penalty 20 and raising the
            // rate to 75 all apply: B's 100% hit becomes 80, and A's 66% hit for "Good day." falls
            // below 75, giving "100|A,80|B". With Cancel, rate 50 stays and B stays unticked, so
            // A's two hits remain.
            TmHome.Reset(TmHome.Checked(1) + "<MinMatchRate>50</MinMatchRate><ActivateForClipboard>false</ActivateForClipboard>");
            TmHome.AddTM(1, "A", "en", "de", false, "Good morning.", "Guten Morgen.", "Good day.", "Guten Tag.");
            TmHome.AddTM(2, "B", "fr", "de", false, "Good morning.", "Bonjour.");
            using (ClipboardLookupForm form = new ClipboardLookupForm())
            {
                form.Show();
                // The settings dialog is modal, so its edits are made from a timer once a visible
                // form of plain type Form appears. The button press at the end closes it.
                Timer timer = TmHome.WhenOpen("Form", dialog =>
                {
                    DataGridView tms = TmHome.Find<DataGridView>(dialog, "dgrvTMs");
                    // Ticking B first is what gives it a row on the penalties tab below.
                    tms.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colTMName"].Value == "B").Cells["colSearch"].Value = true;
                    // Switches to the penalties tab before its grid is searched.
                    TmHome.Find<TabControl>(dialog, "tabSettings").SelectedIndex = 1;
                    DataGridView penalties = TmHome.Find<DataGridView>(dialog, "dgrvTMPenalties");
                    // The cell holds a byte, so the value is given as (byte)20 and not as an int.
                    penalties.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colTM"].Value == "B").Cells["colPenalty"].Value = (byte)20;
                    TmHome.Find<NumericUpDown>(dialog, "numMatchRate").Value = 75;
                    TmHome.Find<Button>(dialog, ok ? "btnOK" : "btnCancel").PerformClick();
                });
                // PerformClick opens the dialog and returns only after the timer's action has
                // closed it.
                TmHome.Find<Button>(form, "btnSettings").PerformClick();
                timer.Dispose();

                form.clipboardListener_DataReady("Good morning.");
                ListView hits = TmHome.Find<ListView>(form, "lvHits");
                // Trimming the percent sign and taking the TM name from sub-item 3 gives entries
                // like "80|B".
                Assert.Equal(expected, string.Join(",", hits.Items.Cast<ListViewItem>().Select(i => i.Text.TrimEnd('%') + "|" + i.SubItems[3].Text)));
                form.Close();
            }
            // Reload drops the cached settings, so the rate is read from the file. This proves
            // that OK wrote it and Cancel did not.
            TmHome.Reload();
            Assert.Equal(savedRate, TMSearchToolSettings.Instance.MinMatchRate.ToString());
        }

        [Theory]
        [InlineData("All languages", "All languages", "EN-DE,EN-FR,Reverse DE-EN")]
        [InlineData("German", "All languages", "Reverse DE-EN")]
        [InlineData("English", "All languages", "EN-DE,EN-FR,Reverse DE-EN")]
        [InlineData("All languages", "German", "EN-DE,Reverse DE-EN")]
        [InlineData("English", "German", "EN-DE,Reverse DE-EN")]
        [InlineData("English", "French", "EN-FR")]
        [InlineData("German", "French", "")]
        public void TheLanguageFilterNarrowsTheTMListWithReverseLookupTMsBothWays(string source, string target, string expected)
        {
            // No TM is ticked and no filter is saved. A reverse-lookup TM passes the filter in
            // either direction: Reverse DE-EN shows for German source, and also for English to
            // German. EN-FR never shows with a German source.
            TmHome.Reset("");
            TmHome.AddTM(1, "EN-DE", "en", "de", false);
            TmHome.AddTM(2, "Reverse DE-EN", "de", "en", true);
            TmHome.AddTM(3, "EN-FR", "en", "fr", false);
            InHost(control =>
            {
                Select(TmHome.Find<ComboBox>(control, "cmbSource"), source);
                Select(TmHome.Find<ComboBox>(control, "cmbTarget"), target);

                Assert.Equal(expected, string.Join(",", Names(TmHome.Find<DataGridView>(control, "dgrvTMs"))));
            });
        }

        [Fact]
        public void OnReopenTheSavedLanguageFilterNarrowsTheTMList()
        {
            // The saved source code de comes back as the German entry and narrows the list before
            // anything is touched.
            TmHome.Reset("<SourceLangCode>de</SourceLangCode>");
            TmHome.AddTM(1, "EN-DE", "en", "de", false);
            TmHome.AddTM(2, "DE-EN", "de", "en", false);
            InHost(control =>
            {
                Assert.Equal("German", TmHome.Find<ComboBox>(control, "cmbSource").Text);
                Assert.Equal(new[] { "DE-EN" }, Names(TmHome.Find<DataGridView>(control, "dgrvTMs")));
            });
        }

        [Fact]
        public void SelectAllWorksOnTheRowsTheFilterShows()
        {
            // Only EN-DE is ticked, and the German target filter hides the unticked EN-FR. So all
            // shown rows are ticked, and the first click unticks them while the second ticks them
            // again.
            TmHome.Reset(TmHome.Checked(1));
            TmHome.AddTM(1, "EN-DE", "en", "de", false);
            TmHome.AddTM(2, "EN-FR", "en", "fr", false);
            InHost(control =>
            {
                Select(TmHome.Find<ComboBox>(control, "cmbTarget"), "German");
                DataGridView tms = TmHome.Find<DataGridView>(control, "dgrvTMs");
                Control selectAll = TmHome.Find<Control>(control, "llSelectAll");
                // OnClick is protected, so the link is clicked through reflection.
                MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);

                click.Invoke(selectAll, new object[] { EventArgs.Empty });
                Assert.Equal(false, tms.Rows[0].Cells["colSearch"].Value);
                click.Invoke(selectAll, new object[] { EventArgs.Empty });
                Assert.Equal(true, tms.Rows[0].Cells["colSearch"].Value);
            });
        }

        [Fact]
        public void ATMTickedAgainKeepsItsSavedPenalty()
        {
            // TM 1 starts ticked with a saved penalty of 20, which must survive unticking and
            // reticking.
            TmHome.Reset(TmHome.Checked(1) + "<PenaltyList><TMPenalty><TMGuid>" + TmHome.Id(1) + "</TMGuid><TMName>EN-DE</TMName><Penalty>20</Penalty></TMPenalty></PenaltyList>");
            TmHome.AddTM(1, "EN-DE", "en", "de", false);
            InHost(control =>
            {
                DataGridView tms = TmHome.Find<DataGridView>(control, "dgrvTMs");
                DataGridView penalties = TmHome.Find<DataGridView>(control, "dgrvTMPenalties");
                TabControl tabs = TmHome.Find<TabControl>(control, "tabSettings");
                tms.Rows[0].Cells["colSearch"].Value = false;
                tabs.SelectedIndex = 1;
                // Unticking removes the TM's row from the penalties grid.
                Assert.Equal(0, penalties.Rows.Count);
                tabs.SelectedIndex = 0;
                tms.Rows[0].Cells["colSearch"].Value = true;
                tabs.SelectedIndex = 1;

                // Reticking brings the row back with the saved 20, not a fresh 0.
                Assert.Equal((byte)20, penalties.Rows[0].Cells["colPenalty"].Value);
            });
        }

        [Theory]
        [InlineData("150", false)]
        [InlineData("101", false)]
        [InlineData("100", true)]
        [InlineData("0", true)]
        public void APenaltyOutside0To100IsRefusedWithTheWarning(string value, bool accepted)
        {
            // Values 0 and 100 are kept. 101 and 150 make EndEdit return false, show a box
            // captioned Warning, and leave the cell at its old 0.
            TmHome.Reset(TmHome.Checked(1));
            TmHome.AddTM(1, "EN-DE", "en", "de", false);
            InHost(control =>
            {
                TmHome.Find<TabControl>(control, "tabSettings").SelectedIndex = 1;
                DataGridView grid = TmHome.Find<DataGridView>(control, "dgrvTMPenalties");
                grid.CurrentCell = grid.Rows[0].Cells["colPenalty"];
                // Editing starts with the text selected, so setting the editing control's text
                // replaces the cell value.
                grid.BeginEdit(true);
                grid.EditingControl.Text = value;
                string caption = null;
                // The refusal's message box is closed at once, so the test does not block on it.
                Timer timer = TmHome.WhenOpen("MessageBoxForm", box => { caption = box.Text; box.Close(); });

                // EndEdit runs the cell validation and returns whether the value was taken.
                bool ended = grid.EndEdit();
                timer.Dispose();

                Assert.Equal(accepted, ended);
                Assert.Equal(accepted ? null : "Warning", caption);
                Assert.Equal(accepted ? byte.Parse(value) : (byte)0, grid.Rows[0].Cells["colPenalty"].Value);
            });
        }
    }
}
