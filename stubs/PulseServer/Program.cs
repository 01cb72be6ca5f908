// STAND-IN for the Pulse servers, which can't be had here: the Pulse Management Server and the Pulse data service
// (WCF Data Services, Atom/XML as mono's System.Data.Services.Client speaks it), the MainServices.asmx web service
// (SOAP 1.1, AcceptPulse) and the download of files. One small HttpListener program on localhost.
// Usage: mono PulseServer.exe <data.xml> [port, default 12345] [folder of served files, default the data file's folder]
// The data file holds <set name="…" key="…"> elements whose <m:properties> are the rows; posts are written back to it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace PulseServer
{
    static class Program
    {
        static readonly XNamespace A = "http://www.w3.org/2005/Atom";
        static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Tempuri = "http://tempuri.org/";
        static string sDataFile, sFilesFolder;
        static XDocument data;

        static void Main(string[] args)
        {
            sDataFile = Path.GetFullPath(args[0]);
            string sPort = args.Length > 1 ? args[1] : "12345";
            sFilesFolder = args.Length > 2 ? args[2] : Path.GetDirectoryName(sDataFile);
            data = XDocument.Load(sDataFile);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + sPort + "/");
            listener.Start();
            Console.WriteLine("Pulse server stand-in listening on http://localhost:" + sPort + "/ with data " + sDataFile);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try { handle(ctx); }
                catch (Exception ex) { answer(ctx.Response, 500, "text/plain", ex.ToString()); }
            }
        }

        static void handle(HttpListenerContext ctx)
        {
            HttpListenerRequest req = ctx.Request;
            string sPath = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string sLast = sPath.Substring(sPath.LastIndexOf('/') + 1);
            string sBody = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery);
            lock (data)
            {
                if (req.HttpMethod == "POST" && sLast.Equals("MainServices.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    answer(ctx.Response, 200, "text/xml; charset=utf-8", acceptPulse(XDocument.Parse(sBody)));
                    return;
                }
                string sSetName = sLast.Split('(')[0];
                XElement set = data.Root.Elements("set").FirstOrDefault(s => (string)s.Attribute("name") == sSetName);
                string sBase = req.Url.GetLeftPart(UriPartial.Authority) + sPath.Substring(0, sPath.Length - sLast.Length);
                if (set == null)
                {
                    string sFile = Path.Combine(sFilesFolder, sLast);
                    if (req.HttpMethod == "GET" && sLast != "" && File.Exists(sFile))
                        answer(ctx.Response, 200, "application/octet-stream", File.ReadAllBytes(sFile));
                    else
                        answer(ctx.Response, 404, "text/plain", "Not found: " + sPath);
                }
                else if (req.HttpMethod == "POST")
                {
                    XElement row = insert(set, XDocument.Parse(sBody).Descendants(M + "properties").First());
                    data.Save(sDataFile);
                    ctx.Response.AddHeader("Location", sBase + sSetName + "(" + key(set, row) + ")");
                    answer(ctx.Response, 201, "application/atom+xml;type=entry", entry(set, row, sBase).ToString());
                }
                else
                {
                    // Every method other than POST lands here, including PUT, MERGE and DELETE,
                    // and gets the feed back with nothing changed. A WCF Data Services server
                    // would update or delete the entry instead.
                    string sKeyInPath = sLast.Contains("(") ? sLast.Substring(sLast.IndexOf('(') + 1).TrimEnd(')') : "";
                    // Only $filter is read. Other OData query options such as $top, $skip or
                    // $orderby are ignored here, whereas a WCF Data Services server applies them.
                    var rows = set.Elements(M + "properties").Where(r => (sKeyInPath == "" || key(set, r) == sKeyInPath) && matches(set, r, req.QueryString["$filter"]));
                    XElement feed = new XElement(A + "feed", new XAttribute(XNamespace.Xml + "base", sBase),
                        new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                        new XElement(A + "id", sBase + sSetName), new XElement(A + "title", sSetName), new XElement(A + "updated", DateTime.UtcNow.ToString("o")),
                        rows.Select(r => entry(set, r, sBase)));
                    answer(ctx.Response, 200, "application/atom+xml;type=feed", feed.ToString());
                }
            }
        }

        static string key(XElement set, XElement row)
        {
            return (string)row.Element(D + (string)set.Attribute("key"));
        }

        // Stores the posted properties as a new row under the next free key of the set.
        static XElement insert(XElement set, XElement posted)
        {
            XName keyName = D + (string)set.Attribute("key");
            int iNext = set.Elements(M + "properties").Select(r => (int)r.Element(keyName)).DefaultIfEmpty(0).Max() + 1;
            XElement row = new XElement(posted);
            row.Elements(keyName).Remove();
            row.AddFirst(new XElement(keyName, new XAttribute(M + "type", "Edm.Int32"), iNext));
            set.Add(row);
            return row;
        }

        // $filter as mono's client writes it: "Name eq value" terms joined by "and", strings in quotes.
        static bool matches(XElement set, XElement row, string sFilter)
        {
            if (string.IsNullOrEmpty(sFilter)) return true;
            // Only "eq" terms joined by "and" are understood, and they are compared as raw text.
            // OData's "or", "ne", "gt" and functions such as substringof are not handled.
            foreach (string sTerm in sFilter.Split(new[] { " and " }, StringSplitOptions.None))
            {
                string[] parts = sTerm.Trim().Trim('(', ')').Split(new[] { " eq " }, 2, StringSplitOptions.None);
                string sValue = parts[1].Trim();
                if (sValue.StartsWith("'")) sValue = sValue.Substring(1, sValue.Length - 2).Replace("''", "'");
                XElement field = row.Element(D + parts[0].Trim());
                if (field == null || (string)field.Attribute(M + "null") == "true" || field.Value != sValue) return false;
            }
            return true;
        }

        static XElement entry(XElement set, XElement row, string sBase)
        {
            string sId = (string)set.Attribute("name") + "(" + key(set, row) + ")";
            return new XElement(A + "entry", new XAttribute(XNamespace.Xml + "base", sBase),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(A + "id", sBase + sId), new XElement(A + "title"), new XElement(A + "updated", DateTime.UtcNow.ToString("o")),
                new XElement(A + "author", new XElement(A + "name")),
                new XElement(A + "link", new XAttribute("rel", "edit"), new XAttribute("href", sId)),
                new XElement(A + "content", new XAttribute("type", "application/xml"), new XElement(row)));
        }

        // AcceptPulse: stores the pulse as a Pulses row and answers the ClientCommands rows held for that client machine.
        static string acceptPulse(XDocument request)
        {
            XElement call = request.Descendants(Tempuri + "AcceptPulse").First();
            XElement pulses = data.Root.Elements("set").First(s => (string)s.Attribute("name") == "Pulses");
            XElement row = insert(pulses, new XElement(M + "properties", call.Elements().Select(e => new XElement(D + e.Name.LocalName, e.Value))));
            data.Save(sDataFile);
            string sMachine = call.Element(Tempuri + "ClientMachineID").Value;
            int iPending = data.Root.Elements("set").Where(s => (string)s.Attribute("name") == "ClientCommands")
                .SelectMany(s => s.Elements(M + "properties")).Count(r => (string)r.Element(D + "ClientMachineID") == sMachine);
            XElement response = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Tempuri + "AcceptPulseResponse",
                    new XElement(Tempuri + "commandsPending", iPending),
                    new XElement(Tempuri + "sSuccess", "Pulse " + key(pulses, row) + " accepted"))));
            return response.ToString();
        }

        static void answer(HttpListenerResponse res, int iStatus, string sType, string sBody)
        {
            answer(res, iStatus, sType, Encoding.UTF8.GetBytes(sBody));
        }

        static void answer(HttpListenerResponse res, int iStatus, string sType, byte[] body)
        {
            res.StatusCode = iStatus;
            res.ContentType = sType;
            res.AddHeader("DataServiceVersion", "1.0;");
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
            res.Close();
        }
    }
}
