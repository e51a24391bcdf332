using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

// Test classes run one after another: under Mono, WinForms keeps one X11 connection and one list of
// message filters for the whole process, so forms made on parallel test threads see each other's
// messages (an edit box still being built gets PreFilterMessage) and corrupt the X11 heap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: Xunit.TestCollectionOrderer("Tests.CollectionsByName", "Tests")]

namespace Tests
{
    /// <summary>
    /// Collections run in the order of their names, so the lookup tool's (which read what xclip
    /// copies) come before the edit box's: once the box has put its own clipboard format on the
    /// clipboard, Mono asks every later owner for that format too, and xclip answers it with text.
    /// </summary>
    public class CollectionsByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }
}
