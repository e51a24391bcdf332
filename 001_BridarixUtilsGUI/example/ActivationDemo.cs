using System;
using System.Collections;
using System.Xml;
using Bridarix.Utils.GUI.Activator;
using MemoQ.Activator.Common;

namespace UtilsGUIExample
{
    /// <summary>
    /// Opens the library's online activation form against the licence server at the given URL and
    /// turns the server's answer into the text the form shows. The example never accepts an
    /// answer: every answer it gets is reported as a failure.
    /// </summary>
    internal static class ActivationDemo
    {
        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: Example.exe activate URL [SERIAL [NAME]]");
                return 2;
            }
            IActivator activator = ActivatorRuntime.ActivationProvider.Activator;
            Hashtable fields = new Hashtable();
            fields["SerialNumber"] = args.Length > 1 ? args[1] : "0000-0000-0000";
            fields["Name"] = args.Length > 2 ? args[2] : Environment.UserName;
            fields["Version"] = activator.GetMainProductVersion().ToStringNoBuild();

            string answer = null;
            using (ActivationOnlineForm form = new ActivationOnlineForm(args[0], fields, delegate(string response)
                {
                    answer = ReadResponse(response);
                    return answer;
                }))
            {
                form.ShowDialog();
            }
            Console.WriteLine(answer != null ? "Licence server: " + answer : "No answer from the licence server.");
            return answer != null ? 1 : 3;
        }

        /// <summary>
        /// The failure text for the form: the reason of a refusal document, else a text saying
        /// the answer holds no licence.
        /// </summary>
        public static string ReadResponse(string responseXml)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.LoadXml(responseXml);
            }
            catch (XmlException)
            {
                return "The licence server's answer could not be read.";
            }
            XmlNode result = doc.SelectSingleNode("/ActivationResponse/Result");
            XmlNode reason = doc.SelectSingleNode("/ActivationResponse/Reason");
            if (result != null && result.InnerText == "Refused" && reason != null)
                return "The licence server refused the activation: " + reason.InnerText;
            return "The licence server's answer holds no licence.";
        }
    }
}
