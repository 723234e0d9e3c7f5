/*
 * Starts an HttpCommandDispatcher on a free local port and checks, over real HTTP, that a page
 * registered by name is served. It also checks that a GET query and a POST body both reach the
 * callback as decoded name/value pairs, handed over through a BlockingCollectionOf whose Take
 * waits for them. Stop runs in finally, so the listener is released even when an assertion fails.
 */
using System.Collections.Specialized;
using System.Net;
using System.Threading;
using MelvoVia.HttpServer;
using Xunit;

namespace MelvoVia.Tests
{
    public class HttpServerTests
    {
        [Fact]
        public void ServesRegisteredPageAndHandsGetQueryAndPostBodyToCallBack()
        {
            int port = TestServer.FreePort();
            var received = new BlockingCollectionOf<NameValueCollection>();
            var dispatcher = new HttpCommandDispatcher(q => received.Add(q));
            dispatcher.SetHtmlResponse("startpage", () => "<html>start</html>");
            dispatcher.Start($"http://localhost:{port}/");
            try
            {
                using (var client = new WebClient())
                {
                    Assert.Equal("<html>start</html>", client.DownloadString($"http://localhost:{port}/startpage"));

                    // %20 must arrive decoded as a space.
                    client.DownloadString($"http://localhost:{port}/dummy.gif?command=openproject&parameter=a%20b");
                    var get = received.Take();
                    Assert.Equal("openproject", get["command"]);
                    Assert.Equal("a b", get["parameter"]);

                    // UploadString sends a POST; %2F must arrive decoded as "/".
                    client.UploadString($"http://localhost:{port}/", "command=click&parameter=%2Fhtml");
                    var post = received.Take();
                    Assert.Equal("click", post["command"]);
                    Assert.Equal("/html", post["parameter"]);
                }
            }
            finally
            {
                dispatcher.Stop();
            }
        }
    }
}
