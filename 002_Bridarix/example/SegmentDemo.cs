/*
 * Builds an English or Hebrew segment with SegmentBuilder, converts it to edit content and loads
 * it into a box configured by CreateBox, then prints the segment through Describe when it is
 * loaded and when the form closes. EditingDemo reuses CreateBox and Describe for its own box.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Bridarix.Utils;
using MemoQ.CoreStructures;

namespace Bridarix.EditBox.Example
{
    /// <summary>
    /// Loads a segment with text and inline tags into an edit box on a form, and prints the box's
    /// segment when the form closes.
    /// </summary>
    static class SegmentDemo
    {
        public static int Run(bool rtl)
        {
            Application.EnableVisualStyles();

            // One flag picks the segment, the box's language and the direction passed to
            // SetContent, so they always agree.
            Segment segment = rtl ? HebrewSegment() : EnglishSegment();
            Console.WriteLine("Loaded:  " + Describe(segment));

            IEditBox box = CreateBox(new Language(rtl ? "heb-IL" : "eng-US"), segment, rtl, 400);
            Control control = (Control)box;
            control.Location = new Point(10, 10);

            Form form = new Form();
            form.Text = "Edit box";
            form.ClientSize = new Size(420, 120);
            form.Controls.Add(control);
            Button close = new Button();
            close.Text = "Close";
            close.Location = new Point(335, 85);
            close.Click += (s, e) => form.Close();
            form.Controls.Add(close);
            // Focus is requested on Shown, once the box is on screen.
            form.Shown += (s, e) => box.SetFocus();
            // FormClosing runs while the box still exists, so its edited segment can still be
            // read.
            form.FormClosing += (s, e) => Console.WriteLine("Edited:  " + Describe(box.Segment));
            Application.Run(form);
            return 0;
        }

        /// <summary>
        /// Makes a box as a caller does: graphics provider, appearance options, tag texts, sizes,
        /// then the content.
        /// </summary>
        public static IEditBox CreateBox(Language language, Segment segment, bool rtl, int width)
        {
            // CreateBox sets the font, colours, tag text handler, maximum height and size before
            // SetContent.
            IEditBox box = EditBoxFactory.Create(language);
            box.GraphicsProvider = new ExampleGraphicsProvider(new Font("DejaVu Sans", 11f));
            box.AppearanceOptions = new ExampleAppearanceOptions();
            box.TagText += TagText;
            box.MaxHeight = 100;
            box.SetSize(width, 40);
            // The segment is converted to the box's content model by SegmentConverter; rtl sets
            // the direction the content is laid out in.
            box.SetContent(SegmentConverter.Segment2Content(segment), rtl);
            return box;
        }

        /// <summary>
        /// "Press &lt;b&gt;Save&lt;/b&gt; now{}" style: text, inline tags as written, structural
        /// tags as {}.
        /// </summary>
        public static string Describe(Segment segment)
        {
            StringBuilder sb = new StringBuilder();
            // Each position is either a plain character from StoredText or a marker standing for a
            // tag. Structural tags are printed as {} and inline tags through their own string
            // form, so the English segment prints its text, both b tags where they stand, and {}
            // at the end.
            for (int i = 0; i < segment.Text.Length; i++)
            {
                FormattedChar fc = segment[i];
                if (!fc.IsMarker)
                    sb.Append(segment.Text.StoredText[i]);
                else if (fc.IsStructuralTag)
                    sb.Append("{}");
                else
                    sb.Append(segment.GetInlineTagAtPos(i));
            }
            return sb.ToString();
        }

        private static Segment EnglishSegment()
        {
            SegmentBuilder b = new SegmentBuilder();
            b.AppendString("Press ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", new[] { new AttrValPair("class", "key", true) }), false, false, false, false, false);
            // The four letters go in one by one through AppendChar, each with the same format
            // value, instead of through AppendString.
            foreach (char c in "Save")
                b.AppendChar(c, 0x01);
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(" to keep the changes.");
            // Only the English segment ends with a structural tag, which Describe prints as {}.
            b.AppendStructuralTag(false, false, false, false, false);
            // Called after every character and tag has been appended and before ToSegment, in both
            // builders.
            b.BackPropFormatsToTags();
            return b.ToSegment();
        }

        private static Segment HebrewSegment()
        {
            SegmentBuilder b = new SegmentBuilder();
            // Hebrew letters are written as escapes; the digits and period that follow give the
            // right-to-left box mixed-direction text.
            b.AppendString("\u05E9\u05DC\u05D5\u05DD ");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Opening, "b", null), false, false, false, false, false);
            b.AppendString("\u05E2\u05D5\u05DC\u05DD");
            b.AppendInlineTag(new InlineTag(InlineTagTypes.Closing, "b", null), false, false, false, false, false);
            b.AppendString(" 123.");
            b.BackPropFormatsToTags();
            return b.ToSegment();
        }

        private static string TagText(InlineTag tag, InlineTagShowState state, out bool special)
        {
            special = false;
            // special is always false; the Text state shows the whole tag's string form, and every
            // other state shows only the tag name.
            return state == InlineTagShowState.Text ? tag.ToString() : tag.Name;
        }
    }

    /// <summary>
    /// The caller's drawing settings: one font, non-printable characters hidden, tags by name.
    /// </summary>
    class ExampleGraphicsProvider : IGraphicsProvider
    {
        public ExampleGraphicsProvider(Font baseFont)
        {
            BaseFont = baseFont;
        }

        public bool ShowNonPrintable => false;
        public InlineTagShowState InlineTagShowState => InlineTagShowState.KeepKnown;
        public Font BaseFont { get; private set; }
        /// <summary>
        /// The CJK face is the base font's own family, so CJK characters get no separate font.
        /// </summary>
        public string CJKFontFace => BaseFont.FontFamily.Name;
    }

    /// <summary>
    /// The caller's colours: black on white; Transparent leaves the box's own default.
    /// </summary>
    class ExampleAppearanceOptions : IAppearanceOptions
    {
        public Color GetColor(EditBoxColors ebColor)
        {
            // Only Background0 and Text get colours; every other colour returns Transparent.
            switch (ebColor)
            {
                case EditBoxColors.Background0:
                    return Color.White;
                case EditBoxColors.Text:
                    return Color.Black;
                default:
                    return Color.Transparent;
            }
        }
    }
}
