// Stand-in for the reporting REST service (the separate server that renders and prints
// documents), which can't be had here. It answers GET <prefix>/Rest/GetVersion with its version and
// GET <prefix>/Rest/<function>?XmlIn=<request xml> with an XML naming the function and echoing the
// request's <Document> elements. Every answer is a WCF-serialized string (DataContractSerializer),
// the form the library's GetWCFOutputString unwraps:
// <string xmlns="http://schemas.microsoft.com/2003/10/Serialization/">&lt;...&gt;</string>.
// It prints nothing and renders nothing. Run on its own: mono ReportingServiceStandIn.exe <port>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Xml;

namespace ReportingServiceStandIn
{
    public sealed class RestServer : IDisposable
    {
        public const string Version = "1.0.0";

        private readonly HttpListener listener = new HttpListener();
        private Thread loop;

        /// <summary>Listens on 127.0.0.1:port; port 0 picks a free port.</summary>
        public RestServer(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            BaseAddress = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseAddress);
        }

        public int Port { get; private set; }

        /// <summary>"http://127.0.0.1:PORT/", the value for a request's SRSServiceAddress.</summary>
        public string BaseAddress { get; private set; }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Serve) { IsBackground = true, Name = "ReportingServiceStandIn" };
            loop.Start();
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (Exception) { }
            if (loop != null) loop.Join(2000);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; } // closed
                try { Handle(context); }
                catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            // RawUrl is the request target as sent: "/…/Rest/<function>?XmlIn=…", percent-escaped by
            // the client where it had to (WebClient escapes <, >, spaces and quotes).
            string raw = context.Request.RawUrl;
            int q = raw.IndexOf('?');
            string path = q < 0 ? raw : raw.Substring(0, q);
            string query = q < 0 ? "" : raw.Substring(q + 1);
            string[] segments = path.Trim('/').Split('/');
            if (segments.Length < 2 || !segments[segments.Length - 2].Equals("Rest", StringComparison.OrdinalIgnoreCase))
            {
                Reply(context, 404, "No such resource: " + path, false);
                return;
            }
            string function = Uri.UnescapeDataString(segments[segments.Length - 1]);
            if (function.Equals("GetVersion", StringComparison.OrdinalIgnoreCase))
            {
                Reply(context, 200, Version, true);
                return;
            }
            if (function.Length == 0)
            {
                Reply(context, 404, "No function named", false);
                return;
            }

            // Query parameters are read like any HTTP query (split on '&', '+' is a space, %XX decoded):
            // an unencoded request holding '&' (an entity such as &amp;) arrives cut short there and
            // a '+' arrives as a space, as they would at the real service.
            string xmlIn = null;
            foreach (string pair in query.Split('&'))
            {
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                if (name.Equals("XmlIn", StringComparison.OrdinalIgnoreCase))
                {
                    xmlIn = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            }
            if (string.IsNullOrEmpty(xmlIn))
            {
                Reply(context, 400, "Missing XmlIn", false);
                return;
            }

            var request = new XmlDocument();
            try { request.LoadXml(xmlIn); }
            catch (XmlException ex)
            {
                Reply(context, 400, "XmlIn is not XML: " + ex.Message, false);
                return;
            }
            Reply(context, 200, Answer(function, request), true);
        }

        /// <summary>The answer to a function call: the function's name, the request's root element
        /// name and a copy of every element named Document in the request.</summary>
        public static string Answer(string function, XmlDocument request)
        {
            var answer = new XmlDocument();
            XmlElement root = answer.CreateElement("DocumentPrintResult");
            answer.AppendChild(root);
            root.AppendChild(answer.CreateElement("Function")).InnerText = function;
            root.AppendChild(answer.CreateElement("RequestRoot")).InnerText = request.DocumentElement.Name;
            XmlElement documents = answer.CreateElement("Documents");
            root.AppendChild(documents);
            int count = 0;
            foreach (XmlNode node in request.GetElementsByTagName("*"))
            {
                if (node.LocalName.Equals("Document", StringComparison.OrdinalIgnoreCase))
                {
                    documents.AppendChild(answer.ImportNode(node, true));
                    count++;
                }
            }
            documents.SetAttribute("Count", count.ToString());
            return answer.OuterXml;
        }

        /// <summary>The text as WCF's DataContractSerializer writes a string, without an XML
        /// declaration: &lt;string xmlns="http://schemas.microsoft.com/2003/10/Serialization/"&gt;…&lt;/string&gt;.</summary>
        public static string WcfString(string text)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(string)).WriteObject(stream, text);
                return new UTF8Encoding(false).GetString(stream.ToArray());
            }
        }

        private static void Reply(HttpListenerContext context, int status, string text, bool wcf)
        {
            byte[] body = new UTF8Encoding(false).GetBytes(wcf ? WcfString(text) : text);
            HttpListenerResponse response = context.Response;
            response.StatusCode = status;
            response.ContentType = (wcf ? "application/xml" : "text/plain") + "; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        public static void Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono ReportingServiceStandIn.exe <port>");
                Environment.Exit(2);
                return;
            }
            var server = new RestServer(port);
            server.Start();
            Console.WriteLine("Reporting service stand-in listening on " + server.BaseAddress);
            Thread.Sleep(Timeout.Infinite); // until killed; no stdin needed
        }
    }
}
