using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Bridarix.EditBox
{
    /// <summary>
    /// The highlights of one character position, by key. Items added by type (AddItem) are keyed
    /// by their boxed type, comments by their Guid. Item types 0-12 map to the attribute bits
    /// 33-45; types 0-7 are non-editable, 8-12 editable, and the lowest type is drawn on top.
    /// </summary>
    [Serializable]
    public class HLObject : Dictionary<object, HLItem>
    {
        private const int typeCount = 13;
        private const int firstEditableType = 8;

        public HLObject()
        {
        }

        protected HLObject(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// One 13-bit mask per position, bit t set when the position has an item of type t. Null
        /// entries give 0; types outside 0-12 set nothing.
        /// </summary>
        public static ulong[] ExtractFields(HLObject[] hls)
        {
            ulong[] fields = new ulong[hls.Length];
            for (int i = 0; i < hls.Length; i++)
            {
                if (hls[i] == null)
                    continue;
                foreach (HLItem item in hls[i].Values)
                {
                    if (item.Type >= 0 && item.Type < typeCount)
                        fields[i] |= 1UL << item.Type;
                }
            }
            return fields;
        }

        /// <summary>
        /// Merges src into target index by index; src entries beyond target's length are dropped.
        /// A null target entry receives a copy of the src entry.
        /// </summary>
        public static void MergeHLLists(IList<HLObject> target, IList<HLObject> src)
        {
            int n = Math.Min(target.Count, src.Count);
            for (int i = 0; i < n; i++)
            {
                if (src[i] == null)
                    continue;
                if (target[i] == null)
                    target[i] = src[i].Clone();
                else
                    target[i].Merge(src[i]);
            }
        }

        /// <summary>
        /// Deep copy of every entry; null entries stay null.
        /// </summary>
        public static List<HLObject> CloneList(IEnumerable<HLObject> list)
        {
            List<HLObject> res = new List<HLObject>();
            foreach (HLObject ho in list)
                res.Add(ho == null ? null : ho.Clone());
            return res;
        }

        /// <summary>
        /// The editable items (types 8-12) present under the same key at every position of
        /// start-end. For an empty range (a caret) the positions on both sides count; at either
        /// end of the list the result is null, as it is when nothing is common.
        /// </summary>
        public static HLObject CommonHLObject(List<HLObject> hls, int start, int end)
        {
            if (start == end)
            {
                if (start == 0 || start >= hls.Count)
                    return null;
                start--;
                end++;
            }
            HLObject common = null;
            for (int i = start; i < end && i < hls.Count; i++)
            {
                if (hls[i] == null)
                    return null;
                if (common == null)
                    common = editableCopy(hls[i]);
                else
                {
                    foreach (object key in common.Keys.ToList())
                    {
                        if (!hls[i].ContainsKey(key))
                            common.Remove(key);
                    }
                }
                if (common.Count == 0)
                    return null;
            }
            return common;
        }

        /// <summary>
        /// Copies of the entries holding only their editable items (types 8-12); null entries
        /// stay null.
        /// </summary>
        public static List<HLObject> RemoveNonEditable(List<HLObject> hls)
        {
            List<HLObject> res = new List<HLObject>(hls.Count);
            foreach (HLObject ho in hls)
                res.Add(ho == null ? null : editableCopy(ho));
            return res;
        }

        private static HLObject editableCopy(HLObject ho)
        {
            HLObject res = new HLObject();
            foreach (KeyValuePair<object, HLItem> kv in ho)
            {
                if (kv.Value.Type >= firstEditableType)
                    res.Add(kv.Key, kv.Value.Clone());
            }
            return res;
        }

        /// <summary>
        /// Re-keys the item under oldKey to newKey with the new type and text. False when oldKey
        /// is not here.
        /// </summary>
        public bool ReplaceGuid(Guid oldKey, Guid newKey, int newType, string newText)
        {
            if (!Remove(oldKey))
                return false;
            this[newKey] = new HLItemText(newType, newText);
            return true;
        }

        /// <summary>
        /// Adds a text item keyed by its type. A second text of the same type joins the first on
        /// a new line, so both show in the tooltip.
        /// </summary>
        public void AddItem(int type, string text)
        {
            HLItem old;
            HLItemText oldText;
            if (TryGetValue(type, out old) && (oldText = old as HLItemText) != null && oldText.Text != text)
                this[type] = new HLItemText(type, oldText.Text + "\r\n" + text);
            else
                this[type] = new HLItemText(type, text);
        }

        /// <summary>
        /// Adds a text list item keyed by its type, replacing one of the same type.
        /// </summary>
        public void AddItem(int type, List<string> texts)
        {
            this[type] = new HLItemTextList(type, texts == null ? new string[0] : texts.ToArray());
        }

        /// <summary>
        /// The texts of the items, lowest type first, one per line; "" if none. Editable items
        /// (marked text, types 8-12) count only when forMarkedText is set.
        /// </summary>
        public string TooltipText(bool forMarkedText)
        {
            List<string> lines = new List<string>();
            foreach (HLItem item in Values.OrderBy(v => v.Type))
            {
                if (!forMarkedText && item.Type >= firstEditableType)
                    continue;
                HLItemText t = item as HLItemText;
                HLItemTextList l = item as HLItemTextList;
                if (t != null && !string.IsNullOrEmpty(t.Text))
                    lines.Add(t.Text);
                else if (l != null)
                    lines.AddRange(l.List.Where(s => !string.IsNullOrEmpty(s)));
            }
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// The Guid key of the comment drawn on top (lowest type), Guid.Empty if there is none.
        /// </summary>
        public Guid TopMostCommentGuid()
        {
            Guid res = Guid.Empty;
            int top = int.MaxValue;
            foreach (KeyValuePair<object, HLItem> kv in this)
            {
                if (kv.Key is Guid && kv.Value.Type < top)
                {
                    res = (Guid)kv.Key;
                    top = kv.Value.Type;
                }
            }
            return res;
        }

        /// <summary>
        /// Adds copies of other's items whose keys are not here yet; null adds nothing.
        /// </summary>
        public void Merge(HLObject other)
        {
            if (other == null)
                return;
            foreach (KeyValuePair<object, HLItem> kv in other)
            {
                if (!ContainsKey(kv.Key))
                    Add(kv.Key, kv.Value.Clone());
            }
        }

        public HLObject Clone()
        {
            HLObject res = new HLObject();
            foreach (KeyValuePair<object, HLItem> kv in this)
                res.Add(kv.Key, kv.Value.Clone());
            return res;
        }
    }

    /// <summary>
    /// One highlight at a position; Type is its highlight index (0-12 for HLObject lists, the
    /// grammar field value for grammar marks).
    /// </summary>
    [Serializable]
    public abstract class HLItem
    {
        public readonly int Type;

        protected HLItem(int type)
        {
            Type = type;
        }

        public abstract HLItem Clone();
    }

    [Serializable]
    public class HLItemText : HLItem
    {
        public readonly string Text;

        public HLItemText(int type, string text)
            : base(type)
        {
            Text = text;
        }

        public override HLItem Clone()
        {
            return new HLItemText(Type, Text);
        }
    }

    [Serializable]
    public class HLItemTextList : HLItem
    {
        public readonly string[] List;

        public HLItemTextList(int type, string[] list)
            : base(type)
        {
            List = list;
        }

        public override HLItem Clone()
        {
            return new HLItemTextList(Type, (string[])List.Clone());
        }
    }
}
