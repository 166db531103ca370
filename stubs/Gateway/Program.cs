// Stand-in for the tax gateway's SOAP service (GateService), which can't be had here. It answers the four calls
// of the library's proxy (SOAP 1.1, document/literal, bare) and keeps what it receives in memory only.
// Start: mono Gateway.exe https://localhost:48443/   (or an http:// address)
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Gateway
{
    class Program
    {
        const string SoapNamespace = "http://schemas.xmlsoap.org/soap/envelope/";
        const string GateNamespace = "https://bramka.e-deklaracje.mf.gov.pl/xsd";

        class Received
        {
            public byte[] Document;
            public byte[] Attachment;
            public DateTime Time;
        }

        static readonly Dictionary<string, Received> documents = new Dictionary<string, Received>();

        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Gateway stand-in listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    XmlDocument request = new XmlDocument();
                    request.Load(context.Request.InputStream);
                    XmlElement call = (XmlElement)request.GetElementsByTagName("Body", SoapNamespace)[0].FirstChild;
                    Reply(context.Response, 200, Answer(call));
                }
                catch (Exception ex)
                {
                    Reply(context.Response, 500, "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>"
                        + Escape(ex.Message) + "</faultstring></soap:Fault>");
                }
            }
        }

        static string Answer(XmlElement call)
        {
            if (call.NamespaceURI != GateNamespace)
                throw new Exception("Unknown namespace " + call.NamespaceURI);

            switch (call.LocalName)
            {
                case "sendDocument":
                case "sendDocumentWithAttachment":
                case "sendUnsignDocument":
                    Received received = new Received { Document = Bytes(call, "document"), Attachment = Bytes(call, "attachment"), Time = DateTime.UtcNow };
                    if (received.Document == null)
                        throw new Exception("No document");
                    string refId = Guid.NewGuid().ToString("N");
                    lock (documents)
                        documents[refId] = received;
                    return Response(call.LocalName, "refId", refId, 100, "Rozpoczęto przetwarzanie dokumentu");

                case "requestUPO":
                    string asked = call["refId", GateNamespace]?.InnerText ?? "";
                    Received found;
                    lock (documents)
                        documents.TryGetValue(asked, out found);
                    if (found == null)
                        return Response("requestUPO", "upo", "", 300, "Brak dokumentu");
                    return Response("requestUPO", "upo", Upo(asked, found), 200, "Przetwarzanie dokumentu zakończone poprawnie, pobierz UPO");

                default:
                    throw new Exception("Unknown call " + call.LocalName);
            }
        }

        static byte[] Bytes(XmlElement call, string name)
        {
            XmlElement element = call[name, GateNamespace];
            return element == null ? null : Convert.FromBase64String(element.InnerText);
        }

        /// The receipt: the reference id, the time of receipt and the SHA-1 digests of what came.
        static string Upo(string refId, Received received)
        {
            XmlDocument upo = new XmlDocument();
            XmlElement root = upo.CreateElement("UPO");
            upo.AppendChild(root);
            root.AppendChild(upo.CreateElement("NumerReferencyjny")).InnerText = refId;
            root.AppendChild(upo.CreateElement("DataWplyniecia")).InnerText = received.Time.ToString("yyyy-MM-ddTHH:mm:ssZ");
            root.AppendChild(upo.CreateElement("SkrotDokumentu")).InnerText = Digest(received.Document);
            if (received.Attachment != null)
                root.AppendChild(upo.CreateElement("SkrotZalacznika")).InnerText = Digest(received.Attachment);
            return upo.OuterXml;
        }

        static string Digest(byte[] data)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(data));
        }

        static string Response(string call, string firstName, string firstValue, int status, string statusOpis)
        {
            return "<" + call + "Response xmlns=\"" + GateNamespace + "\">"
                + "<" + firstName + ">" + Escape(firstValue) + "</" + firstName + ">"
                + "<status>" + status + "</status>"
                + "<statusOpis>" + Escape(statusOpis) + "</statusOpis>"
                + "</" + call + "Response>";
        }

        static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }

        static void Reply(HttpListenerResponse response, int statusCode, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"" + SoapNamespace + "\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            response.StatusCode = statusCode;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }
    }
}
