// Stand-in for the outside proxy helper (Bridarix.Utils.Net.Proxy): describes a web request, the
// proxy it goes through and, on failure, what came back, as text for the log.
using System;
using System.Net;

namespace Bridarix.Utils.Net.Proxy
{
    public static class ProxyHelper
    {
        public static string GetLogForWebRequest(HttpWebRequest request)
        {
            return request.Method + " " + request.RequestUri + " via " + describeProxy(request);
        }

        public static string GetLogForWebRequestError(HttpWebRequest request, WebException ex)
        {
            string text = GetLogForWebRequest(request) + " failed: " + ex.Status + " " + ex.Message;
            HttpWebResponse response = ex.Response as HttpWebResponse;
            if (response != null)
                text += " (HTTP " + (int)response.StatusCode + " " + response.StatusDescription + ")";
            return text;
        }

        private static string describeProxy(HttpWebRequest request)
        {
            if (request.Proxy == null || request.Proxy.IsBypassed(request.RequestUri))
                return "no proxy";
            Uri proxy = request.Proxy.GetProxy(request.RequestUri);
            return "proxy " + proxy;
        }
    }
}
