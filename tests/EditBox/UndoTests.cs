/*
 * Checks undo and redo in the edit box through the IUndoRedo items it reports with
 * UndoRedoChanged. Each typed character yields an item, items can be undone one at a time or as a
 * list, and undoing the deletion of a block with tags brings back both the text and the tags.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Bridarix.EditBox;
using Xunit;

namespace Tests.EditBox
{
    public class UndoTests
    {
        [Fact]
        public void TypedCharactersAreUndoneAndRedoneThroughTheirUndoItems()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("hello world")))
            {
                List<IUndoRedo> items = new List<IUndoRedo>();
                h.Box.UndoRedoChanged += items.Add;
                h.Box.SetCaret(5);
                h.Type("ab");

                // One item per character; only the first starts an undo step.
                Assert.Equal(new[] { true, false }, items.ConvertAll(i => i.Mark));
                // The last item's DisplayText describes the whole typed run, not only its own
                // character.
                Assert.Equal("Type: \"ab\"", items[1].DisplayText);
                // Undoing only the second item takes back "b" alone.
                h.Box.Undo(items[1]);
                Assert.Equal("helloa world", h.Text);
                h.Box.Redo(items[1]);
                // Undoing the list takes back both characters and puts the insertion point back at
                // 5; redoing it restores them with the insertion point after them at 7.
                h.Box.Undo(items);
                Assert.Equal("hello world", h.Text);
                Assert.Equal(5, h.Box.InsPos);
                h.Box.Redo(items);
                Assert.Equal("helloab world", h.Text);
                Assert.Equal(7, h.Box.InsPos);
            }
        }

        [Fact]
        public void UndoOfADeletedBlockBringsItsTagsBack()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.TaggedSegment()))
            {
                string before = h.Text;
                List<IUndoRedo> items = new List<IUndoRedo>();
                h.Box.UndoRedoChanged += items.Add;
                h.Box.SetSelection(5, 12);
                h.Keys(Keys.Delete);
                Assert.Equal("Press now{}", h.Text);

                // Deleting 5 to 12 yields a single undo item, which Assert.Single both checks and
                // passes on to Undo.
                h.Box.Undo(Assert.Single(items));
                Assert.Equal(before, h.Text);
            }
        }
    }
}
