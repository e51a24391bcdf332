using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Program.Main names its single-instance mutex after this Guid.
[assembly: Guid("36d37374-df75-4222-8ced-6bc56e436c36")]
[assembly: InternalsVisibleTo("Tests")]
