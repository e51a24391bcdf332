// Stand-in for the outside meta value types (Bridarix.Utils): the general metadata (client,
// project, domain, subject) of a hit or a project, and the score of how well a hit's metadata
// fits the project's.
using System;

namespace Bridarix.Utils
{
    public class GeneralMetaValues
    {
        public string Client;
        public string Project;
        public string Domain;
        public string Subject;
    }

    public static class MetaValueCalculator
    {
        /// <summary>
        /// Counts the fields set in both and equal (ignoring case); 0 when either is null.
        /// </summary>
        public static int CalculateMetaValue(GeneralMetaValues hitMeta, GeneralMetaValues projectMeta)
        {
            if (hitMeta == null || projectMeta == null)
                return 0;
            return same(hitMeta.Client, projectMeta.Client) + same(hitMeta.Project, projectMeta.Project)
                + same(hitMeta.Domain, projectMeta.Domain) + same(hitMeta.Subject, projectMeta.Subject);
        }

        private static int same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }
    }
}
