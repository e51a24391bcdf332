/*
 * Items are ICloneable so holders can copy them; Text is read-only while Mark and DisplayText can
 * be set.
 */
using System;

namespace Bridarix.EditBox
{
    public interface IUndoRedo: ICloneable
    {
        bool Mark {get; set;}
        string DisplayText {get; set;}
        string Text {get;}
    }
}
