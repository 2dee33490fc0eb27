using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace LWP.Tests
{
    /// <summary>
    /// An HttpListener on a free port of this machine that answers at http://localhost:port/ and
    /// http://127.0.0.1:port/ with the test's handler.
    /// </summary>
    sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly int Port;

        public Server(Action<HttpListenerContext> handle)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://localhost:" + Port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = Task.Run(() =>
                    {
                        try { handle(c); }
                        finally { c.Response.Close(); }
                    });
                }
            });
        }

        public string Url(string path)
        {
            return "http://localhost:" + Port + path;
        }

        public static string Body(HttpListenerContext c)
        {
            return new StreamReader(c.Request.InputStream, Encoding.Latin1).ReadToEnd();
        }

        public static void Reply(HttpListenerContext c, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            c.Response.ContentType = "text/html";
            c.Response.OutputStream.Write(data, 0, data.Length);
        }

        public static void Redirect(HttpListenerContext c, string location)
        {
            c.Response.StatusCode = 302;
            c.Response.AddHeader("Location", location);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
