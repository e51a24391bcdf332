// Stand-in for the outside StringPair (Bridarix.Utils): an autocorrect rule, S1 the typed text and
// S2 its replacement.
namespace Bridarix.Utils
{
    public class StringPair
    {
        public readonly string S1;
        public readonly string S2;

        public StringPair(string s1, string s2)
        {
            S1 = s1;
            S2 = s2;
        }
    }
}
