// Stand-in for the outside application constants (MemoQ.Common.AppDefines): the name of the
// folder under the user's application data that holds the client applications' settings.
namespace MemoQ.Common
{
    public static class AppDefines
    {
        public static readonly string ClientAppDirName = "Bridarix";
    }
}
