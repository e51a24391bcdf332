/*
 * Builds edit boxes through the factory the way a caller does, shows them on a form, and checks
 * them. The checks cover segments with inline and structural tags surviving load, typing and
 * deletion; caret and selection moves by key in left-to-right and right-to-left text; overwrite
 * mode; and the font a placed tag takes in EditContent. EditBoxHost owns the box and its form. It
 * feeds characters through the window procedure, feeds keys straight to the box's inner key
 * handler, and writes the segment back out as text for comparison. GraphicsProvider and Appearance
 * give every host box the same font and colours.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Bridarix.EditBox;
using Bridarix.Utils;
using MemoQ.CoreStructures;
using Uniscribe;
using Xunit;

namespace Tests.EditBox
{
    /// <summary>
    /// Makes an edit box the way a caller does (EditBoxFactory, graphics provider, appearance,
    /// sizes, SetContent) on a shown form, and drives it with the key messages the box handles.
    /// </summary>
    internal sealed class EditBoxHost : IDisposable
    {
        private const int WM_CHAR = 0x0102;

        public readonly IEditBox Box;
        /// <summary>
        /// The form holds the box as a child control, so disposing the form in Dispose also
        /// disposes the box.
        /// </summary>
        private readonly Form _form = new Form();

        public EditBoxHost(Segment segment, bool rtl = false)
        {
            // The rtl flag chooses both the Hebrew language here and the right-to-left argument to
            // SetContent, so the two always agree.
            Box = EditBoxFactory.Create(new Language(rtl ? "heb-IL" : "eng-US"));
            Box.GraphicsProvider = new GraphicsProvider();
            Box.AppearanceOptions = new Appearance();
            Box.MaxHeight = 100;
            Box.SetSize(300, 30);
            // Segment2Content turns the segment into the EditContent the box takes.
            Box.SetContent(SegmentConverter.Segment2Content(segment), rtl);
            _form.Controls.Add((Control)Box);
            _form.Show();
        }

        /// <summary>
        /// Types text through WM_CHAR, as the window receives it.
        /// </summary>
        public void Type(string text)
        {
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (char c in text)
            {
                Message m = Message.Create(((Control)Box).Handle, WM_CHAR, (IntPtr)c, IntPtr.Zero);
                // Control.WndProc is invoked by reflection once per character, with the character
                // code in wParam, as a real WM_CHAR arrives.
                wndProc.Invoke(Box, new object[] { m });
            }
        }

        /// <summary>
        /// Presses keys (with modifiers) through the box's key handler, which WM_KEYDOWN reaches
        /// with the modifiers held at the time.
        /// </summary>
        public void Keys(params Keys[] keys)
        {
            // This reads the private _core field and calls its OnKeyDown directly, so no window
            // message is involved. KeyEventArgs takes the modifiers from the Keys value itself, as
            // in Keys.Control | Keys.Back.
            object core = Box.GetType().GetField("_core", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Box);
            MethodInfo onKeyDown = core.GetType().GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Keys k in keys)
                onKeyDown.Invoke(core, new object[] { new KeyEventArgs(k) });
        }

        /// <summary>
        /// The box's segment as text with inline tags written out and structural tags as {}.
        /// </summary>
        public string Text
        {
            get { return Describe(Box.Segment); }
        }

        public static string Describe(Segment s)
        {
            StringBuilder sb = new StringBuilder();
            // Walks the stored text one position at a time. An ordinary character is copied as is.
            // A marker becomes {} when it is a structural tag, or otherwise the inline tag's
            // ToString, such as <b id="1">, so each tag fills exactly one position.
            for (int i = 0; i < s.Text.Length; i++)
                if (!s[i].IsMarker)
                    sb.Append(s.Text.StoredText[i]);
                else
                    sb.Append(s[i].IsStructuralTag ? "{}" : s.GetInlineTagAtPos(i).ToString());
            return sb.ToString();
        }

        /// <summary>
        /// "Press " &lt;b&gt; bold "Save" &lt;/b&gt; " now" {structural}.
        /// </summary>
        public static Segment TaggedSegment()
        {
            // Offsets that the tests rely on: Press and its space at 0 to 5, the opening tag at 6,
            // Save at 7 to 10, the closing tag at 11, space and now at 12 to 15, and the
            // structural tag at 16.
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Press ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", new[] { new AttrValPair("id", "1", true) }), false, false, false, false, false);
            foreach (char c in "Save")
                b.AppendChar(c, 0x01);
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(" now");
            b.AppendStructuralTag(false, false, false, false, false);
            b.BackPropFormatsToTags();
            return b.ToSegment();
        }

        public static Segment Plain(string text)
        {
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString(text);
            return b.ToSegment();
        }

        public void Dispose()
        {
            _form.Dispose();
        }

    }

    /// <summary>
    /// What a caller hands in to every test box: the font and the colours.
    /// </summary>
    internal class GraphicsProvider : IGraphicsProvider
    {
        public bool ShowNonPrintable => false;
        public InlineTagShowState InlineTagShowState => InlineTagShowState.KeepKnown;
        public Font BaseFont { get; } = new Font("DejaVu Sans", 11f);
        public string CJKFontFace => "DejaVu Sans";
    }

    internal class Appearance : IAppearanceOptions
    {
        public Color GetColor(EditBoxColors ebColor)
        {
            // Only Text and Background0 get real colours; every other EditBoxColors value comes
            // back transparent.
            return ebColor == EditBoxColors.Text ? Color.Black : ebColor == EditBoxColors.Background0 ? Color.White : Color.Transparent;
        }
    }

    public class EditBoxTests
    {
        [Fact]
        public void SegmentWithTagsLoadsAndReadsBack()
        {
            Segment seg = EditBoxHost.TaggedSegment();
            using (EditBoxHost h = new EditBoxHost(seg))
            {
                Segment back = h.Box.Segment;
                Assert.Equal("Press <b id=\"1\">Save</b> now{}", h.Text);
                Assert.Equal(seg.Text.StoredText, back.Text.StoredText);
                // Position 7 is the S of Save, inside the bold tag, while position 0 is the P of
                // Press, outside it.
                Assert.True(back[7].IsFmtBold && !back[0].IsFmtBold);
                Assert.Equal(seg.GetInlineTagAtPos(6), back.GetInlineTagAtPos(6));
            }
        }

        [Fact]
        public void TypingAndDeletingKeepTags()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.TaggedSegment()))
            {
                h.Type("Do ");
                Assert.Equal("Do Press <b id=\"1\">Save</b> now{}", h.Text);
                // The caret sits just after the three typed characters.
                Assert.Equal(3, h.Box.InsPos);
                // Tracing the keys: Back removes the typed space, leaving DoPress with the caret
                // at 2. The two Deletes then remove P and r, which gives Doess.
                h.Keys(Keys.Back, Keys.Delete, Keys.Delete);
                Assert.Equal("Doess <b id=\"1\">Save</b> now{}", h.Text);
                // Ctrl+Back takes the word before the caret.
                h.Keys(Keys.End, Keys.Left, Keys.Control | Keys.Back);
                // End puts the caret after the structural tag and Left steps back before it, so
                // the word removed is now while its leading space stays.
                Assert.Equal("Doess <b id=\"1\">Save</b> {}", h.Text);
            }
        }

        /// <summary>
        /// The left-to-right text is One two xy, with One at 0 to 2, two at 4 to 6, xy at 8 and 9,
        /// and length 10. A plain Right after a selection collapses it to its end (2,2), Left at
        /// offset 0 stays at 0, and Ctrl+Shift+Right selects through the following space (0 to 4).
        /// </summary>
        [Theory]
        [InlineData(false, new[] { Keys.End }, 10, 10)]
        [InlineData(false, new[] { Keys.End, Keys.Home }, 0, 0)]
        [InlineData(false, new[] { Keys.Right, Keys.Right, Keys.Left }, 1, 1)]
        [InlineData(false, new[] { Keys.Left }, 0, 0)]
        [InlineData(false, new[] { Keys.Right, Keys.Shift | Keys.Right, Keys.Shift | Keys.Right }, 1, 3)]
        [InlineData(false, new[] { Keys.End, Keys.Shift | Keys.Home }, 0, 10)]
        [InlineData(false, new[] { Keys.Control | Keys.Shift | Keys.Right }, 0, 4)]
        [InlineData(false, new[] { Keys.Shift | Keys.Right, Keys.Shift | Keys.Right, Keys.Right }, 2, 2)]
        // Right to left: Left moves to the next character in logical order.
        [InlineData(true, new[] { Keys.Left, Keys.Left, Keys.Right }, 1, 1)]
        [InlineData(true, new[] { Keys.Shift | Keys.Left, Keys.Shift | Keys.Left }, 0, 2)]
        public void CaretAndSelectionByKeys(bool rtl, Keys[] keys, int selStart, int selEnd)
        {
            // The right-to-left text has its space at offset 4. In the cases using it, Left, Left,
            // Right ends at logical 1, and two Shift+Left select logical 0 to 2.
            string text = rtl ? "\u05E9\u05DC\u05D5\u05DD \u05E2\u05D5\u05DC\u05DD" : "One two xy";
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain(text), rtl))
            {
                h.Keys(keys);
                Assert.Equal(selStart, h.Box.SelStart);
                Assert.Equal(selEnd, h.Box.SelEnd);
            }
        }

        [Fact]
        public void OverwriteReplacesASelectionAloneAndOtherwiseTheNextCharacter()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("abcdef")))
            {
                // With 1 to 3 selected, X replaces only bc. With no selection left, Y then
                // overwrites the next character, d.
                h.Box.Overwrite = true;
                h.Box.SetSelection(1, 3);
                h.Type("X");
                Assert.Equal("aXdef", h.Text);
                h.Type("Y");
                Assert.Equal("aXYef", h.Text);
            }
        }

        [Fact]
        public void APlacedTagTakesTheFontOfTheCharacterBeforeIt()
        {
            Attr[] attrs = new Attr[4];
            // Attrs has one entry per character of abcd, and only c and d, at 2 and 3, get fontKey
            // 1.
            attrs[2].fontKey = attrs[3].fontKey = 1;
            // Tag offsets refer to the plain text, so the tags at 0 and 3 become markers at 0 and
            // 4 of the result.
            InlineObject[] tags = { new EbTag(0, new InlineTag(InlineTagTypes.Empty, "a", null)), new EbTag(3, new InlineTag(InlineTagTypes.Empty, "b", null)) };

            EditContent content = new EditContent("abcd", attrs, tags, null);

            Assert.Equal("\uFFFCabc\uFFFCd", content.Text);
            // The marker at 4 follows c, which has fontKey 1, and it takes that key.
            Assert.Equal(1u, content.Attrs[4].fontKey);
        }

        [Fact]
        public void SelectionIsReplacedByTypingAndRightToLeftTextStaysLogical()
        {
            using (EditBoxHost h = new EditBoxHost(EditBoxHost.Plain("\u05E9\u05DC\u05D5\u05DD 12"), true))
            {
                // Two Shift+Left select logical 0 to 2. The typed letter replaces both characters,
                // and after End the next letter lands after 12 in logical order.
                h.Keys(Keys.Shift | Keys.Left, Keys.Shift | Keys.Left);
                h.Type("\u05D0");
                h.Keys(Keys.End);
                h.Type("\u05D1");
                Assert.Equal("\u05D0\u05D5\u05DD 12\u05D1", h.Text);
            }
        }
    }
}
