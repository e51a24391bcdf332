// Stand-in for the outside web helper (Bridarix.Utils.HttpUtility): URL-encodes form values the way
// the framework's System.Web.HttpUtility does (UTF-8, space as "+").
namespace Bridarix.Utils
{
    public static class HttpUtility
    {
        public static string UrlEncode(string s)
        {
            return System.Web.HttpUtility.UrlEncode(s);
        }
    }
}
