/*
 * Runs the edit box's copy, cut and paste against the system clipboard. In the first test a tagged
 * selection is copied, pasted back at the start and then cut away again. In the second, plain text
 * with a tab and a line break is pasted with and without purging.
 */
using System.Windows.Forms;
using Xunit;

namespace Tests.EditBox
{
    [CollectionDefinition("EditBoxClipboard", DisableParallelization = true)]
    public class EditBoxClipboardCollection
    {
    }

    [Collection("EditBoxClipboard")]
    public class ClipboardTests
    {
        [Fact]
        public void SelectionWithTagsIsCopiedAndPastedBackWithTheTagsAsPlainTextElsewhere()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.TaggedSegment()))
            {
                h.Box.SetSelection(6, 12);
                h.Box.CopyToClipBoard(false);
                // Each tag goes to the clipboard as U+FFFC, so the selection from 6 to 12 reads as
                // marker, Save, marker.
                Assert.Equal("\uFFFCSave\uFFFC", Clipboard.GetText());
                Assert.True(h.Box.CanPasteFromClipboard);

                h.Box.SetCaret(0);
                h.Box.PasteFromClipBoard(false);
                Assert.Equal("<b id=\"1\">Save</b>Press <b id=\"1\">Save</b> now{}", h.Text);
                Assert.True(h.Box.Segment[2].IsFmtBold);

                h.Box.SetSelection(0, 6);
                // Passing true cuts, so the pasted copy at 0 to 6 is removed and the original
                // segment is restored.
                h.Box.CopyToClipBoard(true);
                Assert.Equal("Press <b id=\"1\">Save</b> now{}", h.Text);
            }
        }

        [Fact]
        public void PlainTextPastesWithTabsAndLineBreaksPurgedOnRequest()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("ab")))
            {
                Clipboard.Clear();
                Assert.False(h.Box.CanPasteFromClipboard);
                Clipboard.SetText("x\ty\r\n");
                h.Box.SetCaret(1);
                h.Box.PasteFromClipBoard(true);
                // Purging turns the tab, the CR and the LF each into a space, so the box now reads
                // a, x, space, y, two spaces, b.
                Assert.Equal("ax y  b", h.Text);
                h.Box.PasteFromClipBoard(false);
                Assert.Equal("ax y  x\ty\r\nb", h.Text);
            }
        }
    }
}
