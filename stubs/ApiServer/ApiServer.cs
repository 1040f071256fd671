// Stand-in for the iERP server, the HTTP API (.../api.svc/client/{call}/{id}) that the program
// talks to, which cannot be reached from these machines. It is not the server's code: it is
// written from the program's calls, and it serves and keeps plain files in a data folder:
//
//   GET  client/<call>/<id>  answers <data>/<id>/<call>.xml (404 when there is none);
//   POST client/<call>/<id>  keeps the body as <data>/<id>/<call>.xml and answers 200.
//
// An empty id is the data folder itself. A POST to an update...Status call or to
// updateSupplierInvoicePaymentInfo also brings that id's other files up to date: the element
// whose <ID> was posted takes the posted values. setManuallyAskedForRegisterSync also sets the
// answer of getManuallyAskedForRegisterSync. verifyLicenseKey refuses every key.
//
//   mono ApiServer.exe <data folder> [port]     (listens on http://localhost:<port>/)

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ApiServer
{
    public class Server
    {
        const string Wrapped = "<string xmlns=\"http://schemas.microsoft.com/2003/10/Serialization/\">{0}</string>";

        readonly HttpListener listener = new HttpListener();
        readonly string data;

        public Server(string dataFolder, int port)
        {
            data = Path.GetFullPath(dataFolder);
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    Serve(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve(HttpListenerContext context)
        {
            // /api.svc/client/<call>/<id>
            var parts = context.Request.Url.AbsolutePath.Split('/');
            var client = Array.IndexOf(parts, "client");
            var call = client >= 0 && client + 1 < parts.Length ? parts[client + 1] : "";
            var id = client >= 0 && client + 2 < parts.Length ? parts[client + 2] : "";
            var method = context.Request.HttpMethod;
            Console.WriteLine(method + " " + call + " " + id);

            var folder = Path.Combine(data, id);
            var file = Path.Combine(folder, call + ".xml");
            var response = context.Response;
            string answer = "";
            try
            {
                if (call == "verifyLicenseKey")
                {
                    answer = string.Format(Wrapped, "NOTVERIFIED");
                }
                else if (method == "POST")
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(file, body);
                    if ((call.StartsWith("update") && call.EndsWith("Status")) || call == "updateSupplierInvoicePaymentInfo")
                        Update(folder, file, XDocument.Parse(body));
                    if (call == "setManuallyAskedForRegisterSync")
                        File.WriteAllText(Path.Combine(folder, "getManuallyAskedForRegisterSync.xml"),
                            string.Format(Wrapped, XDocument.Parse(body).Descendants().First(e => e.Name.LocalName == "SetSync").Value));
                }
                else if (File.Exists(file))
                {
                    answer = File.ReadAllText(file);
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                response.StatusCode = 500;
                answer = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        // Every element of the posted body that has an <ID> gives its values to the elements
        // with the same <ID> in the id's other files; names are matched without their xmlns.
        static void Update(string folder, string posted, XDocument body)
        {
            var changes = body.Root.Elements().Where(e => Child(e, "ID") != null).ToList();
            foreach (var path in Directory.GetFiles(folder, "*.xml").Where(p => p != posted))
            {
                XDocument doc;
                try { doc = XDocument.Load(path); }
                catch (System.Xml.XmlException) { continue; }
                var changed = false;
                foreach (var change in changes)
                {
                    foreach (var target in doc.Descendants().Where(e => Child(e, "ID") != null && Child(e, "ID").Value == Child(change, "ID").Value).ToList())
                    {
                        foreach (var value in change.Elements())
                        {
                            var field = Child(target, value.Name.LocalName);
                            if (field != null)
                                field.Value = value.Value;
                            else
                                target.Add(new XElement(target.Name.Namespace + value.Name.LocalName, value.Value));
                        }
                        changed = true;
                    }
                }
                if (changed)
                    doc.Save(path);
            }
        }

        static XElement Child(XElement element, string localName)
        {
            return element.Elements().FirstOrDefault(e => e.Name.LocalName == localName);
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: mono ApiServer.exe <data folder> [port]");
                return;
            }
            var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            new Server(args[0], port).Start();
            Console.WriteLine("iERP server stand-in on http://localhost:" + port + "/api.svc/ serving " + Path.GetFullPath(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
