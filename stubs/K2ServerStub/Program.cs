// STAND-IN, not the real servers: the K2 server's local web API (K2_ServerAPI) and the remote configuration
// server (REST API and SOAP web service) in one small program on 127.0.0.1, speaking the protocol of
// shared/DESIGN.md. The remote server is the licence server: after checking the token that it issued and
// decrypting the request, it always refuses (Verified="False").

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Linq;
using K2Service;

namespace K2ServerStub
{
    class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ns = "http://www.belmevia.it/M4GOConfigurations/";
        static readonly HashSet<string> m_Tokens = new HashSet<string>();

        static void Main(string[] args)
        {
            string Root = "http://127.0.0.1:" + args[0] + "/";
            HttpListener Listener = new HttpListener();
            Listener.Prefixes.Add(Root);
            Listener.Start();
            Console.WriteLine("Listening on " + Root);

            while (true)
            {
                HttpListenerContext Context = Listener.GetContext();
                string Path = Context.Request.Url.AbsolutePath;
                string Body = new StreamReader(Context.Request.InputStream).ReadToEnd();
                int Status = 200;
                string ContentType = "text/plain";
                string Answer;

                if (Path.EndsWith("/K2_ServerAPI/api/LocalConfig/configuration"))
                {
                    ContentType = "application/json";
                    Answer = "{\"remoteapi\": \"" + Root + "\", \"remotews\": \"" + Root + "RemoteConfig.asmx\"}";
                }
                else if (Path == "/api/RemoteConfig/token")
                {
                    Answer = NewToken();
                }
                else if (Path.StartsWith("/api/RemoteConfig/"))
                {
                    // the body is a JSON string holding the url-encoded request
                    XElement Refusal = Refuse(HttpUtility.UrlDecode(Body.Trim().Trim('"')), Context.Request.QueryString["Token"]);
                    Status = (Refusal == null) ? 400 : 200;
                    Answer = (Refusal == null) ? "" : HttpUtility.UrlEncode(Refusal.ToString());
                }
                else if (Path == "/RemoteConfig.asmx")
                {
                    ContentType = "text/xml; charset=utf-8";
                    XElement Call = XDocument.Parse(Body).Root.Element(Soap + "Body").Elements().First();
                    XElement Result = null;
                    if (Call.Name == Ns + "GetToken")
                    {
                        Result = new XElement("Token", new XAttribute("token", NewToken()));
                    }
                    else if (Call.Name == Ns + "VerifyConfiguration")
                    {
                        Result = Refuse((string)Call.Element(Ns + "Request"), (string)Call.Element(Ns + "Token"));
                    }

                    XElement Content;
                    if (Result == null)
                    {
                        Status = 500;
                        Content = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Bad request or token"));
                    }
                    else
                    {
                        Content = new XElement(Ns + (Call.Name.LocalName + "Response"), new XElement(Ns + (Call.Name.LocalName + "Result"), Result));
                    }
                    Answer = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", Content)).ToString();
                }
                else
                {
                    Status = 404;
                    Answer = "";
                }

                byte[] Bytes = Encoding.UTF8.GetBytes(Answer);
                Context.Response.StatusCode = Status;
                Context.Response.ContentType = ContentType;
                Context.Response.ContentLength64 = Bytes.Length;
                Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
                Context.Response.Close();
            }
        }

        static string NewToken()
        {
            string Token = Guid.NewGuid().ToString();
            m_Tokens.Add(Token);
            return Token;
        }

        // the refusal, encrypted as the answer element, or null for a token never issued or a request that can't be decrypted
        static XElement Refuse(string Request, string Token)
        {
            if (Token == null || !m_Tokens.Contains(Token))
            {
                return null;
            }
            string Key = Token.Replace("-", "");
            try
            {
                XElement.Parse(Crypt.DecryptString(Request, Key));
            }
            catch (Exception)
            {
                return null;
            }
            return new XElement("Configuration", Crypt.EncryptString(new XElement("Configuration", new XAttribute("Verified", "False")).ToString(), Key));
        }
    }
}
