/*
 * Part of the Twitter API stand-in: a loopback HTTP listener on a free port that hands each
 * request to a handler on its own thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TwitterStandIn
{
    public sealed class HttpHost : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        public string Url { get; }

        public HttpHost(Action<HttpListenerContext> handle, int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = $"http://127.0.0.1:{port}";
            Listener.Prefixes.Add(Url + "/");
            Listener.Start();
            new Thread(() =>
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = Listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { handle(context); }
                        catch (Exception e)
                        {
                            try { context.Response.StatusCode = 500; Write(context, e.Message); } catch { }
                        }
                        finally { try { context.Response.Close(); } catch { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public static void Write(HttpListenerContext context, string body, string contentType = "application/json")
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => Listener.Close();
    }
}
