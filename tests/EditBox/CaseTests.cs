/*
 * Checks case toggling in the edit box and the language-aware Case rules behind it. The tests
 * cover cycling the word at the caret, a German ß turning into SS next to an inline tag, tracking
 * mode with the caret at the end, and direct Case.Toggled calls for several languages.
 */
using System.Drawing;
using System.Windows.Forms;
using Bridarix.EditBox;
using Bridarix.Utils;
using MemoQ.CoreStructures;
using Xunit;

namespace Tests.EditBox
{
    public class CaseTests
    {
        [Fact]
        public void ToggleCaseCyclesTheWordAtTheCaretThroughItsCasesAndBack()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("hello world")))
            {
                h.Box.SetCaret(2);
                string seen = "";
                // Three toggles from "hello" give Hello, then HELLO, then hello again, and the
                // caret stays at 2.
                for (int i = 0; i < 3; i++)
                {
                    h.Box.ToggleCase();
                    seen += h.Text + "|";
                }
                // nocaps and wordcaps equal other variants and are skipped.
                Assert.Equal("Hello world|HELLO world|hello world|", seen);
                Assert.Equal(2, h.Box.InsPos);
            }
        }

        [Fact]
        public void GermanSharpSBecomesSSInCapitalsAndTheTagAfterItMovesWhereverTheSelectionStarts()
        {
            IEditBox box = EditBoxFactory.Create(new Language("ger-DE"));
            box.GraphicsProvider = new GraphicsProvider();
            box.AppearanceOptions = new Appearance();
            box.MaxHeight = 100;
            box.SetSize(300, 30);
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Das Maß");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Empty, "x", null), false, false, false, false, false);
            b.AppendString(" gut");
            box.SetContent(SegmentConverter.Segment2Content(b.ToSegment()), false);
            using (Form f = new Form())
            {
                f.Controls.Add((Control)box);
                f.Show();
                // Positions 4 to 8 cover "Maß" and the tag, which takes one position.
                box.SetSelection(4, 8);
                box.ToggleCase();
                Assert.Equal("Das maß<x/> gut", EditBoxHost.Describe(box.Segment));
                box.ToggleCase();
                // ß becomes SS, which is one character longer, so the tag moves right and the
                // selection end goes from 8 to 9.
                Assert.Equal("Das MASS<x/> gut", EditBoxHost.Describe(box.Segment));
                Assert.Equal(9, box.SelEnd);
            }
        }

        [Fact]
        public void ToggleCaseWithTrackingAndTheCaretAtTheEndChangesTheLastWord()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("hello world")))
            {
                h.Box.SetTrackingBase(h.Box.Content, false);
                h.Box.SetCaret(11);
                // The caret at 11 is after the last letter, yet the word before it, world, is the
                // one that changes.
                h.Box.ToggleCase();
                Assert.Equal("hello World", h.Text);
            }
        }

        [Theory]
        [InlineData("ger-DE", "straße", Case.State.allcaps, "STRASSE")]
        [InlineData("gre-GR", "ΟΔΟΣ ΟΔΟΣ. ΣΑΣ, ΕΣΥΣ\uFFFC", Case.State.nocaps, "οδος οδος. σας, εσυς\uFFFC")]
        [InlineData("gre", "άλφα ΰ", Case.State.allcaps, "ΑΛΦΑ Ϋ")]
        [InlineData("tur-TR", "istanbul", Case.State.allcaps, "İSTANBUL")]
        [InlineData("eng-US", "  hello WORLD", Case.State.firstcap, "  Hello world")]
        [InlineData("eng-US", "hello WORLD", Case.State.wordcaps, "Hello World")]
        public void CaseRulesFollowTheLanguage(string language, string text, Case.State state, string expected)
        {
            // The language picks the rules: German ß becomes SS, Turkish i becomes a dotted
            // capital İ, and Greek capitals drop the tonos. firstcap skips the leading spaces and
            // lowers the rest of the text.
            Assert.Equal(expected, new Case(new Language(language)).Toggled(text, state));
        }
    }
}
