// Stand-in for the maker's local web-service host (not to be had): listens on localhost, creates
// the ELRITRA controller that a request's path names with the request's query string, runs its
// DefaultAction() and writes the result back as XML, or as JSON when the caller accepts JSON.
// It serves one request at a time.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using HP.SSF.Common;

namespace HP.SSF.WebService
{
    public static class Host
    {
        private static void Main()
        {
            int port = int.Parse(ConfigurationManager.AppSettings["Port"]);
            Start(port);
            Console.WriteLine("Listening on http://localhost:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string name = context.Request.Url.AbsolutePath.Trim('/') + "Controller";
                Type type = typeof(SolutionsFrameworkService.ELRITRA.Models.ELRITRAController).Assembly.GetTypes()
                    .FirstOrDefault(t => typeof(IController).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                if (type == null)
                {
                    response.StatusCode = 404;
                    Write(response, "text/plain", "No controller " + name);
                    return;
                }
                ConstructorInfo withQuery = type.GetConstructor(new[] { typeof(string), typeof(ICache<ScanResult>), typeof(HttpListenerRequest) });
                var controller = (IController)(withQuery == null
                    ? Activator.CreateInstance(type)
                    : withQuery.Invoke(new object[] { context.Request.Url.Query.TrimStart('?'), null, context.Request }));
                object result = controller.DefaultAction();
                string accept = context.Request.Headers["Accept"] ?? string.Empty;
                if (accept.Contains("json"))
                {
                    Write(response, "application/json", new JavaScriptSerializer().Serialize(result));
                }
                else
                {
                    var xml = new MemoryStream();
                    if (result != null) new XmlSerializer(result.GetType()).Serialize(xml, result);
                    Write(response, "application/xml", xml.ToArray());
                }
            }
            catch (Exception exc)
            {
                response.StatusCode = 500;
                Write(response, "text/plain", (exc.InnerException ?? exc).Message);
            }
        }

        private static void Write(HttpListenerResponse response, string contentType, string body)
        {
            Write(response, contentType, Encoding.UTF8.GetBytes(body));
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] bytes)
        {
            response.ContentType = contentType + "; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
