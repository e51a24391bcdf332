// Stand-in for the outside activator library (MemoQ.Activator.Common): the licence records a
// program's activator hands out, and the activator interface the licence list reads them from.
using System;

namespace MemoQ.Activator.Common
{
    public enum ProductType
    {
        Client,
        Server,
        Addin
    }

    public enum EditionType
    {
        Trial,
        Standard,
        Professional,
        Enterprise
    }

    public class Edition
    {
        public Edition(EditionType editionType)
        {
            EditionType = editionType;
        }

        public EditionType EditionType { get; private set; }
    }

    public class LicenseProduct
    {
        public LicenseProduct(ProductType productType)
        {
            ProductType = productType;
        }

        public ProductType ProductType { get; private set; }
    }

    /// <summary>
    /// One licence. The expiry is kept in UTC; null means it never expires.
    /// </summary>
    public class LicenseInfo
    {
        public LicenseInfo(LicenseProduct product, Version version, Edition edition, DateTime? expiryUtc, string description)
        {
            LicProduct = product;
            LicVersion = version;
            LicEdition = edition;
            LicExpiry = expiryUtc.HasValue ? DateTime.SpecifyKind(expiryUtc.Value, DateTimeKind.Utc) : (DateTime?)null;
            LicDescription = description;
        }

        public LicenseProduct LicProduct { get; private set; }
        public Version LicVersion { get; private set; }
        public Edition LicEdition { get; private set; }
        public DateTime? LicExpiry { get; private set; }
        public string LicDescription { get; private set; }

        public DateTime? LicExpiryLocal
        {
            get { return LicExpiry.HasValue ? LicExpiry.Value.ToLocalTime() : (DateTime?)null; }
        }
    }

    /// <summary>
    /// A program's activator: the licences it holds, split into valid and invalid ones.
    /// </summary>
    public interface IActivator
    {
        LicenseInfo[] GetValidLicenses();
        LicenseInfo[] GetInvalidLicenses();
        Version GetMainProductVersion();
    }

    public static class VersionExtensions
    {
        /// <summary>
        /// Major and minor number only, e.g. "9.2".
        /// </summary>
        public static string ToStringNoBuild(this Version v)
        {
            return v.ToString(2);
        }
    }
}
