// A stand-in for the licence server, for tests and tries on this machine only. It listens on the
// URL prefix given as its one argument and refuses every request, GET or POST: each answer is
// <rsp stat="fail"><err code="…" msg="…"/></rsp>, whose message names the method and each
// parameter with the value received. It never answers that a license is valid, active, genuine
// or activated.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;

namespace LicenseServerStub
{
    public class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = Listen(args[0]);
            Console.WriteLine("The stand-in licence server listens on " + args[0]);
            Serve(listener);
        }

        public static HttpListener Listen(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            return listener;
        }

        public static void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // The client writes method, data and apikey in the query, for a POST too.
                string url = context.Request.RawUrl;
                int start = url.IndexOf('?');
                NameValueCollection query = HttpUtility.ParseQueryString(start < 0 ? string.Empty : url.Substring(start + 1));

                XmlDocument response = new XmlDocument();
                response.LoadXml("<rsp stat=\"fail\"><err/></rsp>");
                string[] refusal = Refuse(query["method"], query["data"], query["apikey"]);
                response.DocumentElement["err"].SetAttribute("code", refusal[0]);
                response.DocumentElement["err"].SetAttribute("msg", refusal[1]);

                byte[] body = Encoding.UTF8.GetBytes(response.OuterXml);
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static string[] Refuse(string method, string data, string apiKey)
        {
            if (string.IsNullOrEmpty(method))
            {
                return new[] { "100", "The request names no method" };
            }

            XmlDocument parameters = new XmlDocument();
            parameters.XmlResolver = null;
            try
            {
                parameters.LoadXml(data ?? string.Empty);
            }
            catch (XmlException ex)
            {
                return new[] { "101", "The data of " + method + " is not well-formed XML: " + ex.Message };
            }

            StringBuilder message = new StringBuilder(method + " is refused by the stand-in server:");
            foreach (XmlNode parameter in parameters.DocumentElement.ChildNodes)
            {
                message.Append(" " + parameter.Name + "=\"" + parameter.InnerText + "\"");
            }
            message.Append(" apikey=\"" + apiKey + "\"");
            return new[] { "102", message.ToString() };
        }
    }
}
