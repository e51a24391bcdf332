/*
 * Drives the clipboard lookup tool end to end. Each test rebuilds a temporary home with
 * TmHome.Reset and AddTM, then runs the program's entry point, shows a ClipboardLookupForm, or
 * opens a TMSearch directly. Rows and Lookup flatten list items and search hits into
 * "rate|source|target|TM" strings, so a whole result list is checked in one assertion. Pump and
 * XClip keep the Windows Forms message loop running while a test waits, and the clipboard round
 * trip depends on that. The tests share the ClipboardLookupTool collection, so they run one after
 * another against the same settings file and TM root.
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
    /// The clipboard lookup tool (003): start, lookup and the rules TMSearch applies, with TM folders
    /// and settings in a temporary home (TmHome). Needs the X display.
    /// </summary>
    [Collection("ClipboardLookupTool")]
    public class LookupToolTests
    {
        /// <summary>
        /// Each item's sub-item texts are joined with "|". In a ListView the first sub-item is the
        /// item's own text, so the rate with its percent sign leads, as in "100%|Open the
        /// cover.|Öffnen Sie die Abdeckung.|EN-DE".
        /// </summary>
        private static string[] Rows(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
        }

        /// <summary>
        /// Same shape as Rows but taken straight from DoLookup, where MatchRate has no percent
        /// sign, e.g. "100|Good morning.|Guten Morgen!|B".
        /// </summary>
        private static string[] Lookup(TMSearch search, string text)
        {
            return search.DoLookup(text).Select(h => h.MatchRate + "|" + h.SourceText + "|" + h.TargetText + "|" + h.TMName).ToArray();
        }

        /// <summary>
        /// Runs the message loop until done or the time (ms) is up.
        /// </summary>
        private static void Pump(int ms, Func<bool> done)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // done is checked before each round, so a condition that is already true returns at
            // once. Pump(1000, () => false) just runs the loop for the full second.
            while (!done() && DateTime.Now < end)
            {
                // DoEvents lets queued window messages, timers and clipboard requests run on this
                // thread. The short sleep keeps the wait from spinning.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartOpensTheWindowAndNamesTheTMThatFailedToOpen()
        {
            // TM 2 gets a broken entries file, so it fails to open while TM 1 opens.
            TmHome.Reset(TmHome.Checked(1, 2));
            TmHome.AddTM(1, "Good", "en", "de", false, "Hello.", "Hallo.");
            TmHome.AddTM(2, "Broken", "en", "de", false, null);
            string failed = null, shown = null;
            // Main only returns once the window closes, so the checks run from a timer inside its
            // loop and close the form themselves.
            Timer timer = TmHome.WhenOpen("ClipboardLookupForm", form =>
            {
                Label label = TmHome.Find<Label>(form, "lblFailedTMs");
                // failed stays null when the label is hidden, so the assertion also proves the
                // label is shown.
                failed = label.Visible ? label.Text : null;
                // Collects the type names of all open forms. The assertion expects the main window
                // alone.
                shown = string.Join(",", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name));
                form.Close();
            });

            // Program.Main is not public, so it is found and called through reflection.
            typeof(TMSearch).Assembly.GetType("ClipboardLookupTool.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            timer.Dispose();

            Assert.Equal("ClipboardLookupForm", shown);
            Assert.Equal("These TMs could not be opened: Broken", failed);
        }

        [Fact]
        public void CopiedTextIsLookedUpAndADoubleClickedHitGoesToTheClipboardWithoutANewLookup()
        {
            // MinMatchRate 60 is low enough to let the 61% hit from the reverse DE-EN TM into the
            // list.
            TmHome.Reset(TmHome.Checked(1, 2) + "<MinMatchRate>60</MinMatchRate><ActivateForClipboard>false</ActivateForClipboard>");
            TmHome.AddTM(1, "EN-DE", "en", "de", false, "The printer is out of paper.", "Der Drucker hat kein Papier mehr.", "Open the cover.", "Öffnen Sie die Abdeckung.");
            TmHome.AddTM(2, "DE-EN", "de", "en", true, "Der Drucker hat kein Papier.", "The printer has no paper.");
            using (ClipboardLookupForm form = new ClipboardLookupForm())
            {
                form.Show();
                ListView hits = TmHome.Find<ListView>(form, "lvHits");

                // Calls the listener handler directly, so the first lookup needs no real clipboard
                // change.
                form.clipboardListener_DataReady("The printer is out of paper.");
                // The reverse TM's hit shows with its sides swapped: its English target matched
                // the copied text, so the English comes first and the German is what gets copied.
                Assert.Equal(new[] { "100%|The printer is out of paper.|Der Drucker hat kein Papier mehr.|EN-DE", "61%|The printer has no paper.|Der Drucker hat kein Papier.|DE-EN" }, Rows(hits));

                hits.Items[1].Selected = true;
                // OnDoubleClick is protected, so it is raised through reflection as a double click
                // on the selected second row.
                typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hits, new object[] { EventArgs.Empty });
                Label status = TmHome.Find<Label>(form, "lblStatus");
                // Gives the status update and the clipboard write a second of message loop to
                // finish.
                Pump(1000, () => false);
                Assert.Equal("Copied to the clipboard: Der Drucker hat kein Papier.", status.Text);
                // Reading back through xclip proves the real clipboard holds the German side of
                // the reverse hit.
                Assert.Equal("Der Drucker hat kein Papier.", XClip("-o"));

                XClip("-i", "Open the cover.");
                // The wait ends when the list holds exactly one row, meaning the newly copied text
                // replaced the two earlier hits. The wait lasts up to five seconds.
                Pump(5000, () => hits.Items.Count == 1);
                Assert.Equal(new[] { "100%|Open the cover.|Öffnen Sie die Abdeckung.|EN-DE" }, Rows(hits));
                form.Close();
            }
        }

        /// <summary>
        /// Runs xclip with the arguments (and the text on its input, when given) while the message
        /// loop runs, so this process can answer it as the clipboard's owner; returns its output.
        /// </summary>
        private static string XClip(string args, string input = null)
        {
            // Only one stream is redirected. Input is redirected when writing text with -i, and
            // output when reading with -o.
            var start = new System.Diagnostics.ProcessStartInfo("xclip", "-selection clipboard " + args) { UseShellExecute = false, RedirectStandardInput = input != null, RedirectStandardOutput = input == null };
            using (var xclip = System.Diagnostics.Process.Start(start))
            {
                // Starts as an already finished empty result, so a write returns "".
                System.Threading.Tasks.Task<string> output = System.Threading.Tasks.Task.FromResult("");
                if (input == null)
                    output = xclip.StandardOutput.ReadToEndAsync();
                else
                {
                    xclip.StandardInput.Write(input);
                    // Closing input ends the text, so xclip can take it and run on its own.
                    xclip.StandardInput.Close();
                }
                // A plain WaitForExit would stop the message loop that this process needs for
                // answering xclip, so the wait goes through Pump.
                Pump(5000, () => xclip.HasExited);
                // After xclip exits its output has been fully read, so Result returns at once.
                return output.Result;
            }
        }

        [Fact]
        public void PenaltiesGoByTMGuidAndHitsComeBestFirst()
        {
            // The penalty entry was saved before TM 1 was renamed: only its guid counts.
            TmHome.Reset(TmHome.Checked(1, 2) + "<PenaltyList><TMPenalty><TMGuid>" + TmHome.Id(1) + "</TMGuid><TMName>Old name</TMName><Penalty>20</Penalty></TMPenalty></PenaltyList>");
            // Penalty 20 on TM 1 takes its exact match from 100 to 80, so B's equal entry comes
            // first.
            TmHome.AddTM(1, "A", "en", "de", false, "Good morning.", "Guten Morgen.");
            TmHome.AddTM(2, "B", "en", "de", false, "Good morning.", "Guten Morgen!");
            TMSearch search = new TMSearch();
            search.OpenAllUsedTMs();

            Assert.Equal(new[] { "100|Good morning.|Guten Morgen!|B", "80|Good morning.|Guten Morgen.|A" }, Lookup(search, "Good morning."));
            search.CloseAllTMs();
        }

        [Fact]
        public void AfterCloseAllTMsTheNextOpenReportsTheBrokenTMAgainAndOpensTheGoodOne()
        {
            TmHome.Reset(TmHome.Checked(1, 2));
            TmHome.AddTM(1, "Broken", "en", "de", false, null);
            TmHome.AddTM(2, "Good", "en", "de", false, "Yes.", "Ja.");
            TMSearch search = new TMSearch();
            // The exception's message is the broken TM's name.
            Assert.Equal("Broken", Assert.ThrowsAny<Exception>(() => search.OpenAllUsedTMs()).Message);
            // After CloseAllTMs the next OpenAllUsedTMs tries the broken TM again instead of
            // skipping it silently.
            search.CloseAllTMs();

            Assert.Equal("Broken", Assert.ThrowsAny<Exception>(() => search.OpenAllUsedTMs()).Message);

            // Despite the exception, the good TM was opened and answers lookups.
            Assert.Equal(new[] { "100|Yes.|Ja.|Good" }, Lookup(search, "Yes."));
            search.CloseAllTMs();
        }

        [Theory]
        [InlineData("Hello world.", "100|Hello world.|Hallo Welt.|R")]
        [InlineData("Hallo Welt.", "100|Hallo Welt.|Hello world.|N,100|Hallo Welt.|Hello world.|R")]
        public void AReverseLookupTMIsQueriedOnBothSides(string text, string expected)
        {
            // Rate 90 keeps only exact hits. R allows reverse lookup and N does not, so English
            // text hits only R (on its target side). German text hits both TMs on their source
            // side.
            TmHome.Reset(TmHome.Checked(1, 2) + "<MinMatchRate>90</MinMatchRate>");
            TmHome.AddTM(1, "R", "de", "en", true, "Hallo Welt.", "Hello world.");
            TmHome.AddTM(2, "N", "de", "en", false, "Hallo Welt.", "Hello world.");
            TMSearch search = new TMSearch();
            search.OpenAllUsedTMs();

            // Equal rates come in no fixed order.
            Assert.Equal(expected, string.Join(",", Lookup(search, text).OrderBy(h => h, StringComparer.Ordinal)));
            // Each test closes its TMs before the next one deletes the TM root.
            search.CloseAllTMs();
        }

        [Fact]
        public void ATMWithoutFolderIsSkippedSilently()
        {
            TmHome.Reset(TmHome.Checked(1, 2));
            TmHome.AddTM(2, "Local", "en", "de", false, "Yes.", "Ja.");
            // TM 1 is added after TM 2, and a Url line is then appended to its description. The
            // test expects no exception for it and no hit from it.
            TmHome.AddTM(1, "Remote", "en", "de", false, "Yes.", "Jawohl.");
            System.IO.File.AppendAllText(System.IO.Path.Combine(TmHome.TMRoot, "tm1", "description.txt"), "\nUrl=http://localhost/tms/remote");
            TMSearch search = new TMSearch();

            search.OpenAllUsedTMs();

            // AreTMsOpen is true even though one checked TM was left out.
            Assert.True(search.AreTMsOpen);
            Assert.Equal(new[] { "100|Yes.|Ja.|Local" }, Lookup(search, "Yes."));
            search.CloseAllTMs();
        }
    }
}
