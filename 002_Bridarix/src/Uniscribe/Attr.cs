/*
 * Packs per-character formatting and state into one 64-bit word. Every property reads or writes it
 * through BitField at the offsets in Bits. == and Equals compare the whole word, while trackChEq
 * compares only bits 0 to 4. Setters change the struct in place, so they affect only the variable
 * or array element they are called on. The sub and super setters keep those two flags from both
 * being on.
 */
using System;

namespace Uniscribe
{
    [Serializable]
    public struct Attr
    {
        /// <summary>
        /// Start bits and widths of each field. fontKey spans bits 0 to 5, so it covers bold,
        /// italic, underline, sub, super and CJK. The hl range spans bits 33 to 45: non-editable
        /// highlights use 33 to 40 and editable ones use 41 to 45.
        /// </summary>
        internal struct Bits
        {
            public const int font = 0;
            public const int bold = 0;
            public const int italic = 1;
            public const int underline = 2;
            public const int sub = 3;
            public const int super = 4;
            public const int CJK = 5;
            public const int fontWidth = 6;
            public const int sel = 6;
            public const int itemStart = 7;
            public const int replaceable = 8;
            public const int curly1 = 9;
            public const int curly2 = 10;
            public const int deleted = 11;
            public const int inserted = 12;
            public const int CJKBreak = 13;
            public const int CJK_CL = 14;
            public const int CJK_OP = 15;
            public const int Punct = 16;
            public const int BidiStrong = 17;
            public const int RTL = 18;
            public const int RTLForce = 19;
            public const int HebrewMinus = 20;
            public const int temporary = 21;
            public const int IMEAttr = 22;
            public const int IMEAttrlWidth = 3;
            public const int autoPick = 25;
            public const int autoPickActive = 28;
            public const int grhl = 29;
            public const int grhlWidth = 3;
            public const int hlTemp = 32;
            public const int hl = 33;
            public const int hlLen = 13;
            public const int hlNe = 33;
            public const int hlNeLen = 8;
            public const int hlEd = 41;
            public const int hlEdLen = 5;

            public const int last = 45;

            private const byte a1 = 0;
            private const byte a2 = 0;
            private const byte a3 = 0;
            private const byte a4 = 0;
        }

        const uint trackChMask = 31; // bold | italic | underline | sub | super

        ulong field1;

        public static bool operator ==(Attr a1, Attr a2)
        {
            return (a1.field1 == a2.field1);
        }
        public static bool operator !=(Attr a1, Attr a2)
        {
            return (a1.field1 != a2.field1);
        }

        /// <summary>
        /// Two attributes that differ only in sel (bit 6) are equal here but not equal under ==.
        /// </summary>
        public static bool trackChEq(Attr a1, Attr a2)
        {
            return (a1.field1 & Attr.trackChMask) == (a2.field1 & Attr.trackChMask);
        }

        /// <summary>
        /// Unboxes without a type check. A null argument throws NullReferenceException, and any
        /// other type throws InvalidCastException.
        /// </summary>
        public override bool Equals(object o)
        {
            return ((Attr)o).field1 == this.field1;
        }

        public override int GetHashCode()
        {
            // Keeps only the low 32 bits, so attributes that differ only in bits 32 and up share a
            // hash.
            return (int)field1;
        }
        public static Attr Default
        {
            get
            {
                // All bits are zero: no formatting, flags or highlights.
                return new Attr();
            }
        }
        public static Attr DefaultCJK
        {
            get
            {
                Attr res = Default;
                res.CJK = true;
                return res;
            }
        }

        /// <summary>
        /// A length of 0 gives an empty array, and a negative length throws OverflowException.
        /// </summary>
        public static Attr[] DefaultFormatting(int len)
        {
            Attr[] res = new Attr[len];
            for (int i = 0; i < res.Length; ++i)
            {
                res[i] = Default;
            }

            return res;
        }
        /// <summary>
        /// Generic access by bit number, normally taken from Bits.
        /// </summary>
        public bool Bit(int bit)
        {
            return BitField.getbit(field1, bit);
        }

        public void Bit(int bit, bool value)
        {
            BitField.setbit(ref field1, bit, value);
        }

        public ulong Field(int bit, int width)
        {
            return BitField.getfield(field1, bit, width);
        }

        public void Field(int bit, int width, ulong value)
        {
            BitField.setfield(ref field1, bit, width, value);
        }

        #region Simplified access
        /// <summary>
        /// Bits 0 to 5 as one number, which includes the bold, italic, underline, sub, super and
        /// CJK flags.
        /// </summary>
        public uint fontKey
        {
            get
            {
                return (uint)BitField.getfield(field1, Bits.font, Bits.fontWidth);
            }
            set
            {
                bool oldsub = sub;
                bool oldsuper = super;
                BitField.setfield(ref field1, Bits.font, Bits.fontWidth, value);
                // If the new value turns on both sub and super, only one is kept. A previous
                // sub-only attribute keeps super, so the newly added flag wins. In every other
                // case sub is kept. For example, value 24 (bits 3 and 4) on a sub-only attribute
                // leaves only super on.
                if (sub && super)
                {
                    if (oldsub && !oldsuper)
                        sub = false;
                    else
                        super = false;
                }
            }
        }
        public bool bold
        {
            get
            {
                return BitField.getbit(field1, Bits.bold);
            }
            set
            {
                BitField.setbit(ref field1, Bits.bold, value);
            }
        }
        public bool italic
        {
            get
            {
                return BitField.getbit(field1, Bits.italic);
            }
            set
            {
                BitField.setbit(ref field1, Bits.italic, value);
            }
        }
        public bool underline
        {
            get
            {
                return BitField.getbit(field1, Bits.underline);
            }
            set
            {
                BitField.setbit(ref field1, Bits.underline, value);
            }
        }

        public bool sub
        {
            get
            {
                return BitField.getbit(field1, Bits.sub);
            }
            set
            {
                // Turning sub on clears super; turning it off leaves super alone.
                BitField.setbit(ref field1, Bits.sub, value);
                if (value)
                {
                    BitField.setbit(ref field1, Bits.super, false);
                }
            }
        }

        public bool super
        {
            get
            {
                return BitField.getbit(field1, Bits.super);
            }
            set
            {
                // Turning super on clears sub; turning it off leaves sub alone.
                BitField.setbit(ref field1, Bits.super, value);
                if (value)
                {
                    BitField.setbit(ref field1, Bits.sub, false);
                }
            }
        }

        public bool CJK
        {
            get
            {
                return BitField.getbit(field1, Bits.CJK);
            }
            set
            {
                BitField.setbit(ref field1, Bits.CJK, value);
            }
        }

        public bool sel
        {
            get
            {
                return BitField.getbit(field1, Bits.sel);
            }
            set
            {
                BitField.setbit(ref field1, Bits.sel, value);
            }
        }

        public bool itemStart
        {
            get
            {
                return BitField.getbit(field1, Bits.itemStart);
            }
            set
            {
                BitField.setbit(ref field1, Bits.itemStart, value);
            }
        }
        public bool replaceable
        {
            get
            {
                return BitField.getbit(field1, Bits.replaceable);
            }
            set
            {
                BitField.setbit(ref field1, Bits.replaceable, value);
            }
        }
        public bool curly1
        {
            get
            {
                return BitField.getbit(field1, Bits.curly1);
            }
            set
            {
                BitField.setbit(ref field1, Bits.curly1, value);
            }
        }
        public bool curly2
        {
            get
            {
                return BitField.getbit(field1, Bits.curly2);
            }
            set
            {
                BitField.setbit(ref field1, Bits.curly2, value);
            }
        }
        public bool deleted
        {
            get
            {
                return BitField.getbit(field1, Bits.deleted);
            }
            set
            {
                BitField.setbit(ref field1, Bits.deleted, value);
            }
        }
        public bool inserted
        {
            get
            {
                return BitField.getbit(field1, Bits.inserted);
            }
            set
            {
                BitField.setbit(ref field1, Bits.inserted, value);
            }
        }

        public bool temporary
        {
            get
            {
                return BitField.getbit(field1, Bits.temporary);
            }
            set
            {
                BitField.setbit(ref field1, Bits.temporary, value);
            }
        }
        /// <summary>
        /// Values 0 to 4 fit the 3-bit autoPick field at bits 25 to 27.
        /// </summary>
        public enum interval
        {
            none = 0,
            open = 1,
            close = 2,
            middle = 3,
            standalone = 4
        }
        public interval autoPick
        {
            get
            {
                return (interval)BitField.getfield(field1, Attr.Bits.autoPick, 3);
            }
            set
            {
                BitField.setfield(ref field1, Attr.Bits.autoPick, 3, (uint)value);
            }
        }
        public bool autoPickActive
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.autoPickActive);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.autoPickActive, value);
            }
        }
        /// <summary>
        /// Three bits, 29 to 31, so it holds values 0 to 7.
        /// </summary>
        public uint grhl
        {
            get
            {
                return (uint)BitField.getfield(field1, Attr.Bits.grhl, Attr.Bits.grhlWidth);
            }
            set
            {
                BitField.setfield(ref field1, Attr.Bits.grhl, Attr.Bits.grhlWidth, value);
            }
        }

        /// <summary>
        /// Codes stored in the 3-bit IMEAttr field at bits 22 to 24.
        /// </summary>
        public struct IMEAttrs
        {
            public const uint NONE = 0;
            public const uint INPUT = 1;
            public const uint TARGET_CONVERTED = 2;
            public const uint CONVERTED = 3;
            public const uint TARGET_NOTCONVERTED = 4;
            public const uint INPUT_ERROR = 5;
            public const uint FIXEDCONVERTED = 6;
        }

        public uint IMEAttr
        {
            get
            {
                return (uint)BitField.getfield(field1, Attr.Bits.IMEAttr, Attr.Bits.IMEAttrlWidth);
            }
            set
            {
                BitField.setfield(ref field1, Attr.Bits.IMEAttr, Attr.Bits.IMEAttrlWidth, value);
            }
        }

        /// <summary>
        /// Index 0 is bit 33. Indexes 0 to 7 fall in the non-editable part and 8 to 12 in the
        /// editable part.
        /// </summary>
        public bool getHL(int hlix)
        {
            return BitField.getbit(field1, Attr.Bits.hl + hlix);
        }
        public void setHL(int hlix, bool value)
        {
            BitField.setbit(ref field1, Attr.Bits.hl + hlix, value);
        }
        public bool HLTemp
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.hlTemp);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.hlTemp, value);
            }
        }
        /// <summary>
        /// Reads the same 5-bit field (bits 41 to 45) as editableHighlights, so a value of 1 means
        /// getHL(8) is true.
        /// </summary>
        public ulong HLEditable
        {
            get
            {
                return BitField.getfield(field1, Bits.hlEd, Bits.hlEdLen);
            }
            set
            {
                BitField.setfield(ref field1, Bits.hlEd, Bits.hlEdLen, value);
            }
        }
        public ulong editableHighlights
        {
            get
            {
                return Field(Bits.hlEd, Bits.hlEdLen);
            }
            set
            {
                Field(Bits.hlEd, Bits.hlEdLen, value);
            }
        }
        /// <summary>
        /// Bit i of this value matches getHL(i) for i from 0 to 7.
        /// </summary>
        public ulong nonEditableHighlights
        {
            get
            {
                return Field(Bits.hlNe, Bits.hlNeLen);
            }
            set
            {
                Field(Bits.hlNe, Bits.hlNeLen, value);
            }
        }

        /// <summary>
        /// The single-bit flags from here down occupy bits 13 to 20 in the order listed in Bits.
        /// </summary>
        public bool fCJKBreak
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.CJKBreak);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.CJKBreak, value);
            }
        }

        public bool fCJK_CL
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.CJK_CL);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.CJK_CL, value);
            }
        }


        public bool fCJK_OP
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.CJK_OP);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.CJK_OP, value);
            }
        }

        public bool fPunct
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.Punct);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.Punct, value);
            }
        }
        public bool fBidiStrong
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.BidiStrong);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.BidiStrong, value);
            }
        }
        public bool fRTL
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.RTL);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.RTL, value);
            }
        }
        public bool fRTLForce
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.RTLForce);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.RTLForce, value);
            }
        }
        public bool fHebrewMinus
        {
            get
            {
                return BitField.getbit(field1, Attr.Bits.HebrewMinus);
            }
            set
            {
                BitField.setbit(ref field1, Attr.Bits.HebrewMinus, value);
            }
        }
        #endregion //access

    }

}
