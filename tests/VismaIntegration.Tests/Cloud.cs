using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace VismaIntegration.Tests
{
    // Starts the iERP server stand-in on a free loopback port, on a data folder of its own,
    // and points the program at it. Lays out what the server serves and reads what it kept.
    public class Cloud : IDisposable
    {
        /// <summary>
        /// Each Cloud gets a fresh folder under the temp path, so one test's kept files never show
        /// up in another's.
        /// </summary>
        public readonly string Data = Company.NewFolder();
        readonly ApiServer.Server server;

        public Cloud()
        {
            // Binding port 0 makes the system pick a free loopback port. The probe is stopped at
            // once so the server can listen on that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new ApiServer.Server(Data, port);
            server.Start();
            // Program.apiUrl is static: from here on every call the program makes goes to this
            // server. The trailing slash matters because calls append "client/<call>/<id>".
            Program.apiUrl = "http://localhost:" + port + "/api.svc/";
        }

        public void Serve(string id, string call, string xml)
        {
            Directory.CreateDirectory(Path.Combine(Data, id));
            File.WriteAllText(Path.Combine(Data, id, call + ".xml"), xml);
        }

        // The elements named so in what the server holds as <id>/<call>.xml, xmlns aside.
        public XElement[] Kept(string id, string call, string element)
        {
            // Throws when the server kept no such file.
            return XDocument.Load(Path.Combine(Data, id, call + ".xml")).Descendants().Where(e => e.Name.LocalName == element).ToArray();
        }

        public static string Value(XElement element, string child)
        {
            return element.Elements().Where(e => e.Name.LocalName == child).Select(e => e.Value).FirstOrDefault();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }
}
