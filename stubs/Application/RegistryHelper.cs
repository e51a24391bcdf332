// Stand-in for the outside registry helper (Bridarix.Utils.RegistryHelper): opens the company's
// key under SOFTWARE.
using Microsoft.Win32;

namespace Bridarix.Utils
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Opens SOFTWARE\Bridarix under the given root (HKEY_LOCAL_MACHINE when null); null when
        /// the key does not exist.
        /// </summary>
        public static RegistryKey OpenSoftwareBridarix(RegistryKey root, bool writable)
        {
            return (root ?? Registry.LocalMachine).OpenSubKey(@"SOFTWARE\Bridarix", writable);
        }
    }
}
