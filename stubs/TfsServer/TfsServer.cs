// Stand-in for a Team Foundation Server: serves one project collection, read from an XML file,
// at an HttpListener prefix. GET answers the collection's projects, work item types and fields;
// POST saves a work item into the store folder under the next number.
// Usage: TfsServer <prefix> <collection.xml> <store folder> [user password]
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TfsServer
{
    public static class TfsServer
    {
        public static void Main(string[] args)
        {
            Start(args[0], args[1], args[2], args.Length > 4 ? args[3] : null, args.Length > 4 ? args[4] : null);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves until the returned listener is stopped. With a user, a request without matching Basic credentials gets 401.</summary>
        public static HttpListener Start(string prefix, string collectionFile, string storeFolder, string user, string password)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string authorization = user == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    (int status, string text) = Answer(context.Request, collectionFile, storeFolder, authorization);
                    byte[] body = Encoding.UTF8.GetBytes(text);
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private static (int, string) Answer(HttpListenerRequest request, string collectionFile, string storeFolder, string authorization)
        {
            if (authorization != null && request.Headers["Authorization"] != authorization)
            {
                return (401, "The user name or password is not valid.");
            }
            string collection;
            try
            {
                collection = File.ReadAllText(collectionFile);
            }
            catch (Exception e)
            {
                return (503, e.Message);
            }
            if (request.HttpMethod == "GET")
            {
                return (200, collection);
            }
            XElement item = XElement.Load(request.InputStream);
            // The field rule of every work item type: Title is required.
            if (item.Element("title").Value == "")
            {
                return (400, "The field Title cannot be empty.");
            }
            Directory.CreateDirectory(storeFolder);
            item.Save(Path.Combine(storeFolder, (Directory.GetFiles(storeFolder).Length + 1) + ".xml"));
            return (200, "");
        }
    }
}
