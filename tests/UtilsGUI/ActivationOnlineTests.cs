/*
 * Tests online activation. ActivationOnlineControl or ActivationOnlineForm posts the field table
 * to a URL on a local licence server that each test starts, and the outcome is read from the
 * status label and the colour of the progress bar. The server's reply goes through a response
 * delegate, Refusal by default, whose return value is appended to the failure text. Because the
 * request completes asynchronously, Pump keeps the UI thread running until the failure callback
 * fires or the button turns into Close. Other tests check the form-encoded request body and the
 * texts shown for failures before any answer.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Bridarix.Utils.GUI.Activator;
using Stubs.LicenseServer;
using Xunit;

namespace Tests.UtilsGUI
{
    /// <summary>
    /// Online activation against the licence-server stand-in, which always refuses.
    /// </summary>
    [Collection("Activation")]
    public class ActivationOnlineTests
    {
        /// <summary>
        /// Prefix of every GUI key the online activation controls use; since KeyProvider returns
        /// keys unchanged, the expected texts are built from it.
        /// </summary>
        private const string Key = "Project.ActivationOnlineForm.";

        private static string Status(Control root, out Color bar)
        {
            // Finds the controls by name anywhere below root; the bar colour is the back colour of
            // the progress control's first child.
            Control progress = root.Controls.Find("communicationProgressControl", true)[0];
            bar = progress.Controls[0].BackColor;
            return root.Controls.Find("labelStatusVal", true)[0].Text;
        }

        /// <summary>
        /// Pumps the UI thread until done() or 20 s have passed.
        /// </summary>
        private static void Pump(Func<bool> done)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // DoEvents lets pending UI updates run while the test thread waits, and the sleep
            // keeps the loop from spinning.
            while (!done() && sw.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Assert.True(done(), "timed out");
        }

        /// <summary>
        /// The caller's response delegate: the refusal reason becomes the failure text.
        /// </summary>
        private static string Refusal(string responseXml)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(responseXml);
            // Reads the Reason element of the ActivationResponse XML and puts "Refused: " in front
            // of it.
            return "Refused: " + doc.SelectSingleNode("/ActivationResponse/Reason").InnerText;
        }

        /// <summary>
        /// Runs ActivationOnlineControl on a shown form; returns the status text once fd was called.
        /// </summary>
        private static string RunControl(string url, Hashtable fields, out Color bar, ActivationOnlineControl.ProcessActivationResponseDelegate pard = null)
        {
            ActivatorRuntime.Init(new KeyProvider(new ListActivator()));
            bool failed = false;
            using (Form form = new Form())
            {
                var control = new ActivationOnlineControl();
                form.Controls.Add(control);
                // The final callback sets failed, which is what Pump waits for.
                control.Init(url, fields, pard ?? Refusal, null, () => failed = true);
                form.Show();
                control.Start();
                Pump(() => failed);
                return Status(control, out bar);
            }
        }

        [Fact]
        public void FormShowsTheServersRefusalInRedAndOffersClose()
        {
            ActivatorRuntime.Init(new KeyProvider(new ListActivator()));
            using (var server = new LicenseServerStandIn(0, 1, null))
            {
                server.ServeInBackground();
                string reply = null;
                var fields = new Hashtable { { "SerialNumber", "AB12-CD34" } };
                using (var form = new ActivationOnlineForm(server.Url, fields, r => reply = Refusal(r)))
                {
                    form.Show();
                    Button button = (Button)form.Controls.Find("btnCancel", true)[0];
                    // The cancel button's text turning into the Close key marks the end of the
                    // attempt.
                    Pump(() => button.Text == Key + "Button.Close");

                    Color bar;
                    // The failure text is the CommunicationFailed key, a newline, then the
                    // delegate's result, which quotes the serial number sent in the fields.
                    Assert.Equal(Key + "CommunicationFailed\nRefused: No licence can be issued for serial number AB12-CD34.", Status(form, out bar));
                    Assert.Equal(Color.Red, bar);
                    // After the failure, the Close button is also the form's accept button.
                    Assert.Same(button, form.AcceptButton);
                    Assert.Equal("AB12-CD34", server.LastFields["SerialNumber"]);
                }
            }
        }

        [Fact]
        public void AnUnexpectedErrorInTheWorkerIsShownAsAFailure()
        {
            using (var server = new LicenseServerStandIn(0, 1, null))
            {
                server.ServeInBackground();
                Color bar;
                // A delegate that throws still ends in the failure state, with the same
                // CommunicationFailed prefix and a red bar.
                Assert.StartsWith(Key + "CommunicationFailed\n", RunControl(server.Url, new Hashtable(), out bar, r => { throw new FormatException("Bad answer"); }));
                Assert.Equal(Color.Red, bar);
            }
        }

        [Theory]
        [InlineData("Request", "a b+c/=", "Request=a+b%2bc%2f%3d")]
        [InlineData("Name", "J\u00fcrgen & Co", "Name=J%c3%bcrgen+%26+Co")]
        [InlineData(null, null, "")]
        public void BodyIsFormEncodedWithUrlEncodedValues(string key, string value, string body)
        {
            using (var server = new LicenseServerStandIn(0, 1, null))
            {
                server.ServeInBackground();
                var fields = new Hashtable();
                if (key != null)
                    fields[key] = value;
                Color bar;
                RunControl(server.Url, fields, out bar);
                Assert.Equal(body, server.LastBody);
            }
        }

        [Fact]
        public void BodyJoinsAllPairsWithAmpersands()
        {
            using (var server = new LicenseServerStandIn(0, 1, null))
            {
                server.ServeInBackground();
                var fields = new Hashtable { { "A", "1" }, { "B", "2 3" }, { "C", "" } };
                Color bar;
                RunControl(server.Url, fields, out bar);
                // Hashtable order is not fixed, so the pairs are sorted before the comparison; an
                // empty value still gives "C=".
                var pairs = server.LastBody.Split('&');
                Array.Sort(pairs, StringComparer.Ordinal);
                Assert.Equal(new[] { "A=1", "B=2+3", "C=" }, pairs);
            }
        }

        [Fact]
        public void FailuresBeforeAnAnswerShowTheirText()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
            // A server that takes the request and hangs up without an answer.
            var hangUp = new System.Threading.Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                    client.GetStream().Read(new byte[4096], 0, 4096);
                listener.Stop();
            });
            hangUp.Start();

            Color bar;
            // The connection closes without a reply, so the failure is FailReceiveResponse; once
            // the listener has stopped, nothing accepts the connection and the failure is
            // FailSendRequest; an ftp URL gives InvalidUrl.
            Assert.Equal(Key + "CommunicationFailed\n" + Key + "FailReceiveResponse", RunControl("http://" + ep + "/activate", new Hashtable(), out bar));
            Assert.Equal(Color.Red, bar);
            // Waits for the listening thread to finish, so that the port is closed before the next
            // attempt.
            Assert.True(hangUp.Join(5000));
            // The port is closed now: nothing listens.
            Assert.Equal(Key + "CommunicationFailed\n" + Key + "FailSendRequest", RunControl("http://" + ep + "/activate", new Hashtable(), out bar));
            Assert.Equal(Key + "CommunicationFailed\n" + Key + "InvalidUrl", RunControl("ftp://" + ep + "/activate", new Hashtable(), out bar));
        }
    }
}
