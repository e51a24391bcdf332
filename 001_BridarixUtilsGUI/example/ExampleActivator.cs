/*
 * Answers the library with hard-coded licence lists and a fixed main product version; nothing is
 * read or checked. Each call builds new arrays, so a caller that changes one does not affect later
 * calls.
 */
using System;
using MemoQ.Activator.Common;

namespace UtilsGUIExample
{
    /// <summary>
    /// The example's activator: a fixed set of licences, some valid (one of them past its expiry)
    /// and some invalid.
    /// </summary>
    internal class ExampleActivator : IActivator
    {
        /// <summary>
        /// Covers several versions, two products and editions, with one null expiry, which
        /// LicenseListDemo prints as "never", so the list control's Hide settings have entries to
        /// drop.
        /// </summary>
        public LicenseInfo[] GetValidLicenses()
        {
            return new[]
            {
                new LicenseInfo(new LicenseProduct(ProductType.Client), new Version(10, 0, 3), new Edition(EditionType.Professional), null, "Workstation licence"),
                new LicenseInfo(new LicenseProduct(ProductType.Client), new Version(9, 2, 14), new Edition(EditionType.Standard), new DateTime(2035, 6, 30, 12, 0, 0, DateTimeKind.Utc), "Laptop licence"),
                new LicenseInfo(new LicenseProduct(ProductType.Server), new Version(9, 2, 1), new Edition(EditionType.Enterprise), new DateTime(2024, 1, 31, 23, 0, 0, DateTimeKind.Utc), "Team server, subscription ended"),
            };
        }

        public LicenseInfo[] GetInvalidLicenses()
        {
            return new[]
            {
                new LicenseInfo(new LicenseProduct(ProductType.Client), new Version(8, 0, 5), new Edition(EditionType.Trial), new DateTime(2023, 3, 1, 0, 0, 0, DateTimeKind.Utc), "Trial of an older version"),
                new LicenseInfo(new LicenseProduct(ProductType.Addin), new Version(10, 0, 0), new Edition(EditionType.Standard), new DateTime(2036, 1, 1, 0, 0, 0, DateTimeKind.Utc), "Add-in licence for another computer"),
            };
        }

        /// <summary>
        /// Equal to the first valid licence's version; ActivationDemo sends it, without the build
        /// number, as the Version field.
        /// </summary>
        public Version GetMainProductVersion()
        {
            return new Version(10, 0, 3);
        }
    }
}
