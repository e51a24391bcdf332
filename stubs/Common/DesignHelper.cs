// Stand-in for the outside helper (Bridarix.Utils.DesignHelper) that tells whether code runs inside
// a forms designer.
using System.ComponentModel;

namespace Bridarix.Utils
{
    public static class DesignHelper
    {
        public static bool IsDesigning()
        {
            return LicenseManager.UsageMode == LicenseUsageMode.Designtime;
        }
    }
}
