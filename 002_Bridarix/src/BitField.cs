/*
 * Static helpers read and write single bits and bit fields inside ulong, uint, ushort and byte
 * values, with one overload per width. Bit positions count up from the least significant bit, n =
 * 0. A field is given by from, its lowest bit, and len, its width. The setters take the value by
 * ref and change it in place, while the getters return the result.
 */
using System.Linq;

public class BitField
{
    #region flags

    //get a single bit
    public static bool getbit(ulong v, int n)
    {
        // Widens to long and compares the masked bit with the mask itself, so the result is true
        // only when bit n is 1.
        return ((long)v & ((long)1 << n)) == ((long)1 << n);
    }
    //set a single bit, parameter as reference.
    public static void setbit(ref ulong v, int n, bool b)
    {
        // True ORs the bit in; false ANDs with the inverted mask. All other bits keep their
        // values.
        if (b)
            v |= ((ulong)1 << n);
        else
            v &= ~((ulong)1 << n);
    }

    public static bool getbit(uint v, int n)
    {
        return ((long)(v & ((long)1 << n))) == ((long)1 << n);
    }
    //set a single bit, parameter as reference.
    public static void setbit(ref uint v, int n, bool b)
    {
        if (b)
            v |= (uint)((ulong)1 << n);
        else
            v &= (uint)~((long)1 << n);
    }

    public static bool getbit(ushort v, int n)
    {
        return ((ulong)(v & ((ulong)1 << n))) == ((ulong)1 << n);
    }
    //set a single bit, parameter as reference.
    public static void setbit(ref ushort v, int n, bool b)
    {
        if (b)
            v |= (ushort)((ulong)1 << n);
        else
            v &= (ushort)~((long)1 << n);
    }

    public static bool getbit(byte v, int n)
    {
        return ((ulong)(v & ((ulong)1 << n))) == ((ulong)1 << n);
    }
    //set a single bit, parameter as reference.
    public static void setbit(ref byte v, int n, bool b)
    {
        if (b)
            v |= (byte)((ulong)1 << n);
        else
            v &= (byte)~((long)1 << n);
    }
    #endregion

    #region fields

    public static ulong getfield(ulong v, int from, int len)
    {
        // The left shift drops every bit above the field, then the right shift drops the bits
        // below it and moves the field down to bit 0; e.g. v = 0xF0 with from 4 and len 4 gives
        // 0xF.
        return (v << (64 - from - len)) >> (64 - len);
    }

    public static uint getfield(uint v, int from, int len)
    {
        return (v << (32 - from - len)) >> (32 - len);
    }

    public static ushort getfield(ushort v, int from, int len)
    {
        // The inner cast to ushort cuts off the bits that the int-promoted left shift carried past
        // bit 15, so the right shift cannot bring them back.
        return (ushort)((ushort)(v << (16 - from - len)) >> (16 - len));
    }

    public static byte getfield(byte v, int from, int len)
    {
        // The inner byte cast keeps only the low 8 bits of the promoted left shift, as in the
        // ushort version.
        return (byte)((byte)(v << (8 - from - len)) >> (8 - len));
    }

    public static void setfield(ref ulong v, int from, int len, ulong field)
    {
        // The same two shifts move field up to position from and drop its bits beyond len, so an
        // oversized field cannot spill into neighbouring bits. The mask has zeros only over the
        // field.
        field = (field << (64 - len)) >> (64 - from - len);
        var mask = ~(((ulong)0xFFFFFFFFFFFFFFFF << (64 - len)) >> (64 - from - len));
        v = (v & mask) | (field);
    }

    public static void setfield(ref uint v, int from, int len, uint field)
    {
        // Example: from 4, len 4, field 0x1F gives field 0xF0 and mask 0xFFFFFF0F, so v = 0
        // becomes 0xF0 and the fifth bit of field is lost.
        field = (field << (32 - len)) >> (32 - from - len);
        var mask = ~(((uint)0xFFFFFFFF << (32 - len)) >> (32 - from - len));
        v = (v & mask) | (field);
    }

    public static void setfield(ref ushort v, int from, int len, ushort field)
    {
        field = (ushort)((ushort)(field << (16 - len)) >> (16 - from - len));
        // The ushort casts truncate the promoted shifts to 16 bits, as in getfield.
        var mask = (ushort)~((ushort)(0xffff << (16 - len)) >> (16 - from - len));
        v = (ushort)((v & mask) | (field));
    }

    public static void setfield(ref byte v, int from, int len, byte field)
    {
        field = (byte)((byte)(field << (8 - len)) >> (8 - from - len));
        var mask = (byte)~((byte)(0xff << (8 - len)) >> (8 - from - len));
        v = (byte)((v & mask) | (field));
    }
    #endregion
}
