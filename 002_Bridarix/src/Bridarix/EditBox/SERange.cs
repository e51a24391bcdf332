/*
 * Half-open integer range [Start, End) used as a dictionary key; Contains tests Start <= val <
 * End.
 */
namespace Bridarix.EditBox
{
    public struct SERange
    {
        public int Start;
        public int End;

        public SERange(int start, int end)
        {
            Start = start;
            End = end;
        }

        public bool Contains(int val)
        {
            return val >= Start && val < End;
        }

        public override int GetHashCode()
        {
            return Start * 20611 + End;
        }
    }
}
