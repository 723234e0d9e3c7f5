/*
 * Runs an HttpListener on a free loopback port that answers every request from a handler given the
 * path and query, and notes the request's Cookie header for the tests to check. Serve takes one
 * request, asks for the next at once, then writes the handler's content type and body, or a 404
 * when the body is null. BlockingCollectionOf wraps a BlockingCollection whose Take gives up after
 * ten seconds with a TimeoutException, so a test waiting for a callback fails instead of hanging.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MelvoVia.Tests
{
    /// <summary>
    /// Serves fixed pages from 127.0.0.1 for the tests.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string BaseUrl { get; }
        public string LastCookie { get; private set; }

        public TestServer(Func<string, (string contentType, byte[] body)> handler)
        {
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            listener.BeginGetContext(Serve, handler);
        }

        public static TestServer Html(Func<string, string> pages) =>
            new TestServer(path => ("text/html; charset=utf-8", Encoding.UTF8.GetBytes(pages(path) ?? "")));

        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            // Once Dispose has closed the listener, the pending EndGetContext throws and serving
            // ends here.
            try { context = listener.EndGetContext(result); }
            catch { return; }
            // Asked for again before the handler runs, so the next request can be accepted
            // meanwhile; the handler travels along as AsyncState.
            listener.BeginGetContext(Serve, result.AsyncState);
            // Null when the request carried no cookie.
            LastCookie = context.Request.Headers["Cookie"];
            var (contentType, body) = ((Func<string, (string, byte[])>)result.AsyncState)(context.Request.Url.PathAndQuery);
            context.Response.ContentType = contentType;
            if (body == null)
                context.Response.StatusCode = 404;
            else
                context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and released for the
            // caller.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose() => listener.Close();
    }

    public class BlockingCollectionOf<T>
    {
        private readonly BlockingCollection<T> items = new BlockingCollection<T>();
        public void Add(T item) => items.Add(item);
        public T Take()
        {
            if (!items.TryTake(out T item, TimeSpan.FromSeconds(10)))
                throw new TimeoutException();
            return item;
        }
    }
}
