// Stand-in for the outside marker attribute (Bridarix.Utils) on classes whose texts
// ControlLocalizer sets.
using System;

namespace Bridarix.Utils
{
    [AttributeUsage(AttributeTargets.Class)]
    public class MemoQLocalizedAttribute : Attribute
    {
    }
}
