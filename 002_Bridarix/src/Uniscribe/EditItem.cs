/*
 * An undo/redo record of one edit: its position, the caret before and after, and the NewList and
 * OldList item lists. Clone copies both lists item by item through Item.Clone and carries Mark and
 * DisplayText. Text joins the text of the items in NewList.
 */
using System.Collections.Generic;
using Uniscribe;
using System;
using System.Text;
using Bridarix.EditBox;
using System.Windows.Forms;

namespace Uniscribe
{
    internal class EditItem : IUndoRedo, ICloneable
    {
        public string _displayText = "missing name";
        public object Clone()
        {
            // The clone gets fresh lists, so adding to or removing from them leaves this record's
            // lists unchanged.
            EditItem ret = new EditItem(this.Pos, this.CaretBefore, this.CaretAfter, new List<Item>(), new List<Item>());
            OldList.ForEach(item => ret.OldList.Add(item.Clone() as Item));
            NewList.ForEach(item => ret.NewList.Add(item.Clone() as Item));
            ret._mark = this._mark;
            ret._displayText = this._displayText;
            return ret;
        }
        private bool _mark;
        public bool Mark { get { return _mark; } set { _mark = value; } }

        public string DisplayText { get { return _displayText; } set { _displayText = value; } }
        internal int Pos;
        internal int CaretBefore;
        internal int CaretAfter;
        internal List<Item> NewList;
        internal List<Item> OldList;

        internal EditItem(int pos, int caretBefore, int caretAfter, List<Item> newList, List<Item> oldList)
        {
            this.Pos = pos;
            this.CaretBefore = caretBefore;
            this.CaretAfter = caretAfter;
            this.NewList = newList;
            this.OldList = oldList;
        }

        public string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (Item item in NewList)
                {
                    sb.Append(item.Text);
                }
                return sb.ToString();
            }
        }
    }
}
