using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web;
using Syromex.DrFone.Common.GATracker;
using Xunit;

namespace Trackers.Tests
{
    /// <summary>
    /// The jobs as a host app calls them, through the facade. One class, so the tests that share
    /// the native library's process state run one at a time.
    /// </summary>
    public class GATrackerTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "trackers-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            GATracker.Instance.stop();
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task TrackEventPostsOneHitToTheCollectUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                Environment.SetEnvironmentVariable("GA_COLLECT_URL", "http://127.0.0.1:" + port + "/collect");
                GATracker.Init("UA-9", "app.id", "App", "1.2.3.4", "en", 3001, dir, "brandX");

                var hit = ReceiveHit(listener);
                GATracker.Instance.TrackEvent("cat", "act", "lab", 7);
                NameValueCollection fields = await hit.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("1", fields["v"]);
                Assert.Equal("UA-9", fields["tid"]);
                Assert.False(string.IsNullOrEmpty(fields["cid"]));
                Assert.Equal("event", fields["t"]);
                Assert.Equal("cat", fields["ec"]);
                Assert.Equal("act", fields["ea"]);
                Assert.Equal("lab", fields["el"]);
                Assert.Equal("7", fields["ev"]);
                Assert.Equal("App", fields["an"]);
                Assert.Equal("app.id", fields["aid"]);
                Assert.Equal("1.2.3.4", fields["av"]);

                hit = ReceiveHit(listener);
                GATracker.Instance.TrackEvent("cat", "act", "lab", null);
                fields = await hit.WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("act", fields["ea"]);
                Assert.Null(fields["ev"]);
            }
        }

        private static Task<NameValueCollection> ReceiveHit(HttpListener listener)
        {
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                Assert.Equal("POST", context.Request.HttpMethod);
                Assert.Equal("/collect", context.Request.Url.AbsolutePath);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 200;
                context.Response.Close();
                return HttpUtility.ParseQueryString(body);
            });
        }
    }
}
