// Stand-in for the licence server that online activation (ActivationOnlineControl) posts to. It
// listens on the loopback address only, on the port it is given (0 = any free port), reads each
// form-encoded request, logs its fields and ALWAYS refuses: HTTP 200 with a refusal document
//   <ActivationResponse><Result>Refused</Result><Reason>...</Reason></ActivationResponse>
// It never answers with a licence, a key or an acceptance. It stops by itself after the number of
// requests it was told to serve, or when disposed.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace Stubs.LicenseServer
{
    public class LicenseServerStandIn : IDisposable
    {
        private readonly TcpListener listener;
        private readonly int maxRequests;
        private readonly TextWriter log;
        private int served;

        /// <summary>
        /// Starts listening on the loopback address at once; maxRequests 0 means no limit.
        /// </summary>
        public LicenseServerStandIn(int port, int maxRequests, TextWriter log)
        {
            this.maxRequests = maxRequests;
            this.log = log ?? TextWriter.Null;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public string Url
        {
            get
            {
                IPEndPoint ep = (IPEndPoint)listener.LocalEndpoint;
                return "http://" + ep.Address + ":" + ep.Port + "/activate";
            }
        }

        /// <summary>
        /// The body of the last request, as received.
        /// </summary>
        public string LastBody { get; private set; }

        /// <summary>
        /// The decoded form fields of the last request.
        /// </summary>
        public NameValueCollection LastFields { get; private set; }

        /// <summary>
        /// Serves requests until the limit is reached or the server is disposed.
        /// </summary>
        public void Serve()
        {
            try
            {
                while (maxRequests == 0 || served < maxRequests)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        client.ReceiveTimeout = 10000;
                        try
                        {
                            serveOne(client.GetStream());
                        }
                        catch (IOException e)
                        {
                            log.WriteLine("Licence server stand-in: request broken off: " + e.Message);
                        }
                    }
                    served++;
                }
            }
            catch (SocketException)
            {
                // Disposed while waiting.
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        public Thread ServeInBackground()
        {
            Thread t = new Thread(Serve);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        private void serveOne(NetworkStream stream)
        {
            string requestLine = readLine(stream);
            int contentLength = 0;
            string line;
            while (!string.IsNullOrEmpty(line = readLine(stream)))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(line.Substring(colon + 1).Trim(), CultureInfo.InvariantCulture);
            }
            byte[] body = new byte[contentLength];
            int read = 0;
            while (read < contentLength)
            {
                int n = stream.Read(body, read, contentLength - read);
                if (n == 0)
                    break;
                read += n;
            }
            LastBody = Encoding.UTF8.GetString(body, 0, read);
            LastFields = System.Web.HttpUtility.ParseQueryString(LastBody, Encoding.UTF8);

            log.WriteLine("Licence server stand-in: " + requestLine);
            foreach (string key in LastFields.AllKeys)
                log.WriteLine("  " + key + " = " + LastFields[key]);
            log.WriteLine("  refused");
            log.Flush();

            byte[] doc = Encoding.UTF8.GetBytes(refusal(LastFields["SerialNumber"]));
            string head = "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + doc.Length + "\r\nConnection: close\r\n\r\n";
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(doc, 0, doc.Length);
            stream.Flush();
        }

        private static string refusal(string serialNumber)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                w.WriteStartElement("ActivationResponse");
                w.WriteElementString("Result", "Refused");
                w.WriteElementString("Reason", serialNumber == null
                    ? "The request names no serial number."
                    : "No licence can be issued for serial number " + serialNumber + ".");
                w.WriteEndElement();
            }
            return sb.ToString();
        }

        private static string readLine(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r')
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}
