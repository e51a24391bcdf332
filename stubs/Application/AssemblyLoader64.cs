// Stand-in for the outside assembly loader (Bridarix.Utils.Application): tells the runtime where
// the product's libraries are, by resolving assemblies it does not find by itself from the program
// folder and the given extra folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Bridarix.Utils.Application
{
    /// <summary>
    /// The products whose libraries the loader knows.
    /// </summary>
    public enum HardWiredProduct
    {
        TranslationMemoryManager
    }

    public static class AssemblyLoader64
    {
        private static readonly List<string> probeDirs = new List<string>();

        public static HardWiredProduct? Product { get; private set; }

        /// <summary>
        /// Registers the resolver for the product; later calls only add folders.
        /// </summary>
        /// <param name="product">The product that is starting.</param>
        /// <param name="probeProgramDir">Whether the program folder is searched.</param>
        /// <param name="extraDirs">Further folders to search; may be null.</param>
        public static void InitForProduct(HardWiredProduct product, bool probeProgramDir, string[] extraDirs)
        {
            lock (probeDirs)
            {
                if (Product == null)
                    AppDomain.CurrentDomain.AssemblyResolve += resolve;
                Product = product;
                if (probeProgramDir)
                    probeDirs.Add(AppDomain.CurrentDomain.BaseDirectory);
                if (extraDirs != null)
                    probeDirs.AddRange(extraDirs);
            }
        }

        private static Assembly resolve(object sender, ResolveEventArgs args)
        {
            string file = new AssemblyName(args.Name).Name + ".dll";
            lock (probeDirs)
            {
                foreach (string dir in probeDirs)
                {
                    string path = Path.Combine(dir, file);
                    if (File.Exists(path))
                        return Assembly.LoadFrom(path);
                }
            }
            return null;
        }
    }
}
