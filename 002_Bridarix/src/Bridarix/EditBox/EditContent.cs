using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Uniscribe;
using MemoQ.CoreStructures;
using Bridarix.Utils;

namespace Bridarix.EditBox
{
	/// <summary>
	/// EditContent represents an 'instance' of the edit box content: the displayed character items,
	/// their formatting, the inline tags and hightlights.
	/// </summary>
	[Serializable]
	public class EditContent : ICloneable, IDiffable
	{
		private StringBuilder _text;
		private Attr[] _attrs;
		private List<InlineObject> _tags;
		private HLObject[] _hls;
        // ReSharper disable once InconsistentNaming
	    internal Guid _ebOrigin = Guid.Empty;

		private static Converter<InlineObject, EbTag> cd;
		
		private static List<bool> _RTLDefault(int len, bool v)
		{
			List<bool> _ = new List<bool>(len);
			for (int i = 0; i < len; i++)
				_.Add(v);
			return _;
		}

		/// <summary> Gets a new empty EditContent. </summary>
		public static EditContent EmptyContent
		{
			get { return new EditContent("", null, null, null); }
		}

		/// <summary>
		/// Constructs a new EditContent instance.
		/// </summary>
		/// <param name="text">Content text.</param>
		/// <param name="attrs">Formatting for each character (items count in text).</param>
		/// <param name="tags">
		/// Tags for the tag objects ('￼' in the text), and their position (EbTag.Pos).
		/// </param>
		/// <param name="hls">
		/// Highlighting for each character (items count in text).
		/// </param>
		public EditContent(String text, Attr[] attrs = null, InlineObject[] tags = null, HLObject[] hls = null)
		{
			_text = new StringBuilder(text);
			if (attrs!=null)
			{
				_attrs = new Attr[attrs.Length];
				// The caller's array is copied, so later changes to it do not reach this content.
				attrs.CopyTo(_attrs, 0);
			}
			else
				_attrs = Attr.DefaultFormatting(_text.Length);
			_tags = ( tags==null ? new List<InlineObject>() : new List<InlineObject>(tags) );
			// _Init can add one placeholder and one Attr per tag, so it must run before _hls is
			// sized from _attrs.
			_Init();

            _hls = new HLObject[_attrs.Length];
			MergeHLInfo(hls);
		}

		/// <summary>
		/// Merges highlighting information to the already existing highlighting.
		/// Works with any list of HLObjects, even of a different length, in which
		/// case it will be merged based on the array indexes.
		/// </summary>
		/// <param name="hls">Hightlights to merge.</param>
		public void MergeHLInfo(HLObject[] hls)
		{
			if (hls != null)
			{
				// Highlights are merged into _hls first, then each character's merged field value
				// is written into its Attr, so the two agree per index. fs is read up to
				// _attrs.Length, so it must hold at least that many values.
				HLObject.MergeHLLists(_hls, hls);
				ulong[] fs = HLObject.ExtractFields(_hls);
				for (int i=0; i<_attrs.Length; i++)
					_attrs[i].Field(Attr.Bits.hl, Attr.Bits.hlLen, fs[i]);
			}
		}

		/// <summary> Gets a deep copy of this instance's data. </summary>
		/// <returns>The copy.</returns>
		public object Clone()
		{			
			StringBuilder text = new StringBuilder(_text.ToString());
			List<Attr> attrs = new List<Attr>(_attrs);
			List<InlineObject> tags = new List<InlineObject>();
			List<HLObject> hls = HLObject.CloneList(HLs);
			foreach (InlineObject t in _tags)
				tags.Add(t.Clone() as InlineObject);
			// The text passed here already holds the placeholders, so _Init leaves the text and
			// the cloned tag positions as they are.
			return new EditContent(text.ToString(), attrs.ToArray(), tags.ToArray(), hls.ToArray())
				{ _ebOrigin = _ebOrigin };
		}

		/// <summary>
		/// Appends other content to this one.
		/// NOTE: highlight and RTL, tag state are not taken from other!
		/// </summary>
		/// <param name="other"></param>
		public void Append(EditContent other)
		{
			InlineObject ct;
			foreach (InlineObject t in other._tags)
			{
				ct = (InlineObject)t.Clone();			
				// Offsets use this content's length before the other text is appended, so this
				// loop must run before _text grows. Example: with 4 characters here, a tag of
				// other at 1 lands at 5.
				ct.Pos += _text.Length;
				_tags.Add(ct);
			}
			_text.Append(other._text);
			Attr[] na = new Attr[_attrs.Length + other._attrs.Length];
			_attrs.CopyTo(na, 0);
			int len = _attrs.Length;
			for (int i = 0; i != other._attrs.Length; i++)
				na[i + len] = other._attrs[i];
			_attrs = na;
		}

		/// <summary> Returns a composite of all the text's formatting (attributes) </summary>
		/// <returns>An Attr instance indicating which format information in this editcontent
		/// is common in all the text.</returns>
		public Attr CommonEditFormat
		{
			get 
			{
				Attr r = Attr.Default;
				if (_attrs.Length!=0)
				{
					// All bits set is the identity for AND; each pass keeps only the font key bits
					// shared by every character. Example: 0x6 & 0x3 leaves 0x2. With no
					// characters, Attr.Default is returned.
					uint fk = uint.MaxValue;
					foreach (Attr a in _attrs)
						fk &= a.fontKey;
					r.fontKey = fk;
				}
				return r;
			}
		}
	
		/// <summary> Returns true if this content has no text. </summary>
		public bool Empty { get { return Text.Length == 0; } }

		/// <summary>
		/// The pure text content of this edit content - not including '￼'.
		/// </summary>
		public string Text { get { return _text.ToString(); } }

		/// <summary>
		/// Returns a shortened version of the text content (Text) for debugging purposes only.
		/// </summary>
		public string DebugText { get { return Text.Substring(0, Math.Min(5, Text.Length)); } }

        /// <summary>
        /// Returns the text content (Text) as it will be used for DNS calculations; so placeholders
        /// are displayed as non-breaking spaces.
        /// </summary>
		public string TextForDNS
		{
			get
			{
				StringBuilder sb = new StringBuilder(Text);
				// Each placeholder becomes one no-break space, so the result keeps the same length
				// and indexes as Text.
				for (int i=0; i<sb.Length; i++)
					if (IsPlaceholder(sb[i]))
						sb[i] = '\u00A0';
                return sb.ToString();
			}
		}

        /// <summary>
        /// Returns a string representing this content that is suitable for display in Untranslatables Report.
        /// </summary>
		public string URDisplayText
		{
			get
			{
				StringBuilder sb = new StringBuilder(this.Text);
				// Tags are replaced from the last one backwards so that swapping a one-character
				// placeholder for longer text does not move tags still to be handled; this relies
				// on _tags being ordered by Pos.
				for (int i = _tags.Count - 1; i >= 0; i--)
				{
                    EbTag t = _tags[i] as EbTag;
                    if (t != null)
					{
						sb.Remove(t.Pos, 1);
						sb.Insert(t.Pos, t.URDisplayText);
					}
				}
				return sb.ToString();
			}
		}

        /// <summary>
        /// Returns the 'split' view of the text; i.e. with inline placeholders replaced by spaces.
        /// </summary>
		public string TagSplitText
		{
			get { return Text.Replace('\uFFFC', ' '); }
		}

        /// <summary>
        /// Gets/sets the 'low level' description of character items - formatting, tags, encoding highlighting.
        /// </summary>
		public Attr[] Attrs
		{
			// Returns the live array, not a copy: changes made through it alter this content.
			get { return _attrs; }
			internal set { _attrs = value; }
		}

        /// <summary>
        /// Gets the highlight information structures (HLObject) for this content. 
        /// </summary>
		public HLObject[] HLs
		{
			get { return _hls; }
		}

        /// <summary>
        /// Clears the RTL formatting (fRTLForce) on all character items.
        /// </summary>
		public void ForgetRTLIndication()
		{
			for (int i = 0; i < _attrs.Length; i++)
			{
				// Read, change and write back, so the element in the array itself is updated.
				Attr ea = _attrs[i];
				ea.fRTLForce = false;
				_attrs[i] = ea;
			}
		}

        /// <summary>
        /// Clears the Italic, Bold, Underlined formatting on all character items.
        /// </summary>
        public void ForgetBasicFormatting()
		{
			for (int i = 0; i < _attrs.Length; i++)
			{
				Attr ea = _attrs[i];
				ea.bold = false;
				ea.italic = false;
				ea.underline = false;
				_attrs[i] = ea;
			}
		}

        /// <summary>
        /// Clears the sub/super formatting on all character items.
        /// </summary>
		public void ForgetSubSuperFormatting()
		{
			for (int i = 0; i < _attrs.Length; i++)
			{
				Attr ea = _attrs[i];
				ea.sub = false;
				ea.super = false;
				_attrs[i] = ea;
			}
		}

        /// <summary>
        /// Returns an array of the inline tags in this content.
        /// </summary>
		public InlineObject[] Tags
		{
			// The list is copied, but the tag objects are shared with this content.
			get { return _tags.ToArray(); }
		}

        /// <summary>
        /// Returns true if the input character is a placeholder, so an inline tag occupies it in the text.
        /// </summary>
        /// <param name="c">Character to evaluate.</param>
        /// <returns>True if it's an inline tag placeholder.</returns>
		public static bool IsPlaceholder(char c) { return c == '\uFFFC'; }

        /// <summary>
        /// Returns the tag data (InlineTag) at the specified character position.
        /// Returns null if no inline tag is found there.
        /// NOTE THAT WE NEVER RETURN TAG GROUPS!
        /// </summary>
		public InlineTag GetTagAt(int pos)
		{
			// pos must be a valid index into the text. A null entry in the tag list ends the
			// search with null.
			if (this._text[pos] != '\uFFFC') return null;
            List<EbTag> tags = _tags.ConvertAll<EbTag>(e => (EbTag)e);
			foreach (EbTag tg in tags)
			{
				if (tg == null) return null;
				if (tg.Pos == pos) return tg.TagData == null ? null : tg.TagData;
			}
			return null;
		}

        /// <summary>
        /// Converts any Hangul Jamo characters into their assembled 'form'.
        /// </summary>
		public void ComposeHangul()
		{
			if (!Hangul.HasJamo(_text.ToString())) return;
			List<Attr> NA = new List<Attr>(_attrs);
			List<int> moves = new List<int>();
			// moves is read as one entry per original character: its index after composing, or -1
			// where the character is absorbed.
			_text = new StringBuilder(Hangul.Compose(_text.ToString(), moves));
			// Walks backwards so RemoveAt does not shift indexes still to be checked.
			for (int i=NA.Count-1; i>=0; i--)
				if (moves[i]==-1) NA.RemoveAt(i);
			_attrs = NA.ToArray();
			for (int i=0; i<_tags.Count; i++)
			{
				InlineObject it = _tags[i];
				it.Pos = moves[it.Pos];
				_tags[i] = it;
			}
		}

        /// <summary>
        /// Number of character items in this content.
        /// </summary>
        /// <remarks>
        /// As displayed, an tag object is a single character item, even if it holds
        /// a large amount of structured data.
        /// </remarks>
		public int Length
		{
			get { return _text.Length; }
		}

        /// <summary>
        /// Compares this content to another one.
        /// Used for track change purposes - so typically one of the contents is the
        /// existing translation and the other one is edited by the user.
        /// </summary>
        /// <param name="ix">Number of the char in this text</param>
        /// <param name="other">The other document to compare against (type EditContent)</param>
        /// <param name="otherIX">Comparison index.</param>
        /// <returns>True if the two are equal at the specificed index.</returns>
        public bool DEqual(int ix, IDiffable other, int otherIX)
		{
			EditContent mo = other as EditContent;
			// Equal means the same character, the same formatting under Attr.trackChEq and, for
			// placeholders, tag data equal at the RP level; two placeholders both without tag data
			// count as equal.
			if (this._text[ix] != mo._text[otherIX]) return false;
			if (!Attr.trackChEq(this._attrs[ix], mo._attrs[otherIX])) return false;
			if (IsPlaceholder(this._text[ix]))
			{
				EbTag mt = null;
				EbTag ot = null;
				foreach (InlineObject et in _tags)
					if (et.Pos == ix) { mt = et as EbTag; break; }
				foreach (InlineObject et in mo._tags)
					if (et.Pos == otherIX) { ot = et as EbTag; break; }
				if (mt.TagData == null && ot.TagData != null) return false;
				if (mt.TagData != null && ot.TagData == null) return false;
				if (mt.TagData != null && ot.TagData != null &&
					!InlineTag.Equals(mt.TagData, ot.TagData, InlineTag.AttributeComparisonLevel.RP))
					return false;
			}
			return true;
		}

        /// <summary>
        /// Creates a new EditContent instance that is the composite of two other contents
        /// with track change formatting (inserted/deleted, hightlight.)
        /// </summary>
        /// <param name="oldC">Original content.</param>
        /// <param name="newC">New content.</param>
        /// <param name="adjustToWords">If true, this function should shift around insertions and deletions so they
        /// would align better with word boundaries, i.e. with what a translator would expect if trying to follow the
        /// track change indication.</param>
        /// <returns>The track change composite.</returns>
        public static EditContent CreateTracked(EditContent oldC, EditContent newC, bool adjustToWords)
		{
            Diff.Item[] log = Diff.DiffDiffable(oldC, newC);
			// The result starts as a copy of the old content. Each inserted run from newC goes
			// right after its deleted run, and deleted characters stay in, flagged deleted.
			// Example: old "ab", new "ax" gives "abx" with b deleted and x inserted.
			EditContent rv = oldC.Clone() as EditContent;
			int tagIX = newC._tags.Count - 1;
			List<Attr> aa = new List<Attr>(rv._attrs);
			List<Attr> ba = new List<Attr>(newC._attrs);
			// Items are applied from last to first so text inserted for one item does not move the
			// StartA of items still to come.
			for (int li = log.Length - 1; li >= 0; li--)
			{
                Diff.Item lg = log[li];

                #region adjust to words

				// Marks every old index inside any deletion, so the walk back to a word start can
				// cross separators that were themselves deleted.
				bool[] deleteOrChangedInOldA = new bool[oldC.Length];
                foreach (Diff.Item lll in log)
                    for (int i = 0; i < lll.deletedA; i++)
						deleteOrChangedInOldA[lll.StartA + i] = true;
				int startInOldA = lg.StartA, endInOldA = lg.StartA + lg.deletedA;
				// Widens to the start of the word; a change at the very end of the old text is not
				// widened backwards.
				while (startInOldA > 0 && startInOldA != oldC._text.Length
					&& (!Char.IsSeparator(oldC._text[startInOldA - 1])
					|| deleteOrChangedInOldA[startInOldA - 1]))
					startInOldA--;
				// Widens to the end of the word, unless the character before endInOldA is already
				// a separator.
				if (endInOldA > 0 && !Char.IsSeparator(oldC._text[endInOldA - 1]))
					while (endInOldA < oldC.Length && !Char.IsSeparator(oldC._text[endInOldA]))
						endInOldA++;
				int startLogIX = li;
				// Earlier items that start inside the widened range are folded into this one.
				while (startLogIX > 0 && log[startLogIX-1].StartA >= startInOldA)
					startLogIX--;

                Diff.Item twoWordsLog = log[startLogIX];
				if (adjustToWords)
				{
					// Widening applies only when items were folded, a separator is deleted or
					// inserted, or the item both deletes and inserts; a pure insertion or deletion
					// inside one word stays as it is.
					bool alsoShorten = startLogIX < li;
					if (!alsoShorten)
						for (int i = 0; i < lg.deletedA; i++)
							if (Char.IsSeparator(oldC._text[lg.StartA + i]))
							{
								alsoShorten = true;
								break;
							}
					if (!alsoShorten)
						for (int i = 0; i < lg.insertedB; i++)
							if (Char.IsSeparator(newC._text[lg.StartB + i]))
							{
								alsoShorten = true;
								break;
							}
					if (!alsoShorten)
						alsoShorten = lg.deletedA != 0 && lg.insertedB != 0;
					if (alsoShorten)
					{
						// The new-side start is mapped from startInOldA through twoWordsLog,
						// taking the text between them as unchanged. Example: old "cat sat", new
						// "cut sat", item (StartA 1, deletedA 1, StartB 1, insertedB 1) becomes
						// (0, 3, 0, 3), giving "catcut sat" with "cat" deleted and "cut" inserted.
						lg.insertedB = lg.StartB + lg.insertedB + (endInOldA - lg.StartA - lg.deletedA)
							- (twoWordsLog.StartB - (twoWordsLog.StartA - startInOldA));
						lg.StartB = twoWordsLog.StartB - (twoWordsLog.StartA - startInOldA);
						lg.StartA = startInOldA;
						lg.deletedA = endInOldA - startInOldA;
						// Skips the folded items; the loop's decrement then moves past them.
						li = startLogIX;
					}
				}

                #endregion

                #region insert tag items at this point

				int eoe = lg.StartA + lg.deletedA;
				int j = rv._tags.Count - 1;
				// Old tags at or after the end of the deleted run move right by the inserted
				// length. This and the walk below rely on both tag lists being ordered by Pos.
				for (; j >= 0 && rv._tags[j].Pos >= eoe; j--)
				{
					InlineObject igt = rv._tags[j];
					igt.Pos += lg.insertedB;
				}
				for (; tagIX >= 0 && newC._tags[tagIX].Pos >= lg.StartB; tagIX--)
				{
					// Only newC tags inside the inserted run are copied in, their position mapped
					// from newC to the run's place after the deleted text.
					if (newC._tags[tagIX].Pos < lg.StartB + lg.insertedB)
					{
						rv._tags.Insert(j + 1, (InlineObject)(newC._tags[tagIX].Clone()));
						rv._tags[j + 1].Pos = lg.StartA + lg.deletedA + rv._tags[j + 1].Pos - lg.StartB;
					}
				}

                #endregion

                #region adjust text itself

				rv._text.Insert(lg.StartA + lg.deletedA, newC.Text.Substring(lg.StartB, lg.insertedB));

				aa.InsertRange(lg.StartA + lg.deletedA, ba.GetRange(lg.StartB, lg.insertedB));

                #region apply highlight formatting

				for (int i = 0; i < lg.deletedA; i++)
				{
					Attr f = aa[lg.StartA + i];
					f.deleted = true;
					aa[lg.StartA + i] = f;
				}
				for (int i = 0; i < lg.insertedB; i++)
				{
					Attr f = aa[lg.StartA + lg.deletedA + i];
					f.inserted = true;
					aa[lg.StartA + lg.deletedA + i] = f;
				}

                #endregion

                #endregion
            }
			
			#region correct highlights

			List<HLObject> __hls = new List<HLObject>();
			int z = 0;
			// Every character not flagged deleted matches, in order, one character of newC, so z
			// walks newC and takes the editable flag and highlight from there; deleted characters
			// get an empty highlight.
			for (int i = 0; i < aa.Count; i++)
			{
				if (aa[i].deleted)
					__hls.Add(new HLObject());
				else
				{
					Attr chf = aa[i];
					Attr chf2 = ba[z];
					chf.HLEditable = chf2.HLEditable;
					aa[i] = chf;
					__hls.Add(newC._hls[z]);
					z++;
				}
			}

			#endregion

			rv._attrs = aa.ToArray();
			rv._hls = __hls.ToArray();
            return rv;
        }

        #region Init (runs only once for each new instance)

        private void _Init()
		{
			// A single placeholder in the text is taken to mean that all tags are already placed.
			bool hasStrings = this._text.ToString().IndexOf('\uFFFC') != -1;
			if (hasStrings)
			{
                // NOTE: Tags will come 'pre-placed' as chars in the text, if this is
                // used from the XML deserialization.
                // We do not really 'need' to do anything with them now.
			}
			else
			{
				List<Attr> NA = new List<Attr>(_attrs);
				for (int i=0; i<_tags.Count; i++)
				{
					_text.Insert(_tags[i].Pos, '\uFFFC');
					// The inserted item gets default formatting except for the font key, which is the
					// character's before it.
					Attr da = Attr.Default;
					if (NA.Count > 0) da.fontKey = _tags[i].Pos == 0 ? NA[0].fontKey : NA[_tags[i].Pos - 1].fontKey;
					NA.Insert(_tags[i].Pos, da);
					_attrs = NA.ToArray();
					for (int j=0; j<_tags.Count; j++)
						if (j != i)
							if (_tags[j].Pos >= _tags[i].Pos) _tags[j].Pos += 1;
				}
			}
		}

        #endregion
    }
}
