/*
 * Exercises the tracking facade as a host app would, checking two outputs: hits posted to a local
 * HTTP listener, and lines written to data_api.log in a per-test temp folder. Each test calls
 * Init, then the facade's methods, then reads back what was sent or written. Dispose calls stop,
 * so the next Init in the same process starts fresh. Native client-sign behaviour is also checked
 * directly on the DataTracker type, including a copy loaded so that its native calls fail.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Threading.Tasks;
using System.Web;
using Syromex.DrFone.Common.GATracker;
using NativeTracker = Syromex.DrFone.Common.DataTracker.DataTracker;
using Xunit;

namespace Trackers.Tests
{
    /// <summary>
    /// The jobs as a host app calls them, through the facade. One class, so the tests that share
    /// the native library's process state run one at a time.
    /// </summary>
    public class GATrackerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder: a new Guid in "N" form is 32 hex digits with no
        /// hyphens, so tests never read each other's logs.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "trackers-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Runs before the folder is deleted, so a tracker left running by a test stops first
            // and the next test's Init is not affected by it.
            GATracker.Instance.stop();
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task TrackEventPostsOneHitToTheCollectUrl()
        {
            // Binding to port 0 lets the OS pick a free port. The probe is then stopped so
            // HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Set before Init, because the test expects Init to read the collect URL then.
                Environment.SetEnvironmentVariable("GA_COLLECT_URL", "http://127.0.0.1:" + port + "/collect");
                GATracker.Init("UA-9", "app.id", "App", "1.2.3.4", "en", 3001, dir, "brandX");

                // Started before TrackEvent so a server is already accepting and answering the
                // POST, even if TrackEvent waits for the reply.
                var hit = ReceiveHit(listener);
                GATracker.Instance.TrackEvent("cat", "act", "lab", 7);
                // The 10-second limit turns a hit that never arrives into a failure instead of a
                // hang.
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
                // With a null value, the hit must carry no ev field at all, rather than an empty
                // one.
                Assert.Null(fields["ev"]);
            }
        }

        [Fact]
        public void InitWritesInitAndBaseInfo()
        {
            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");

            string[] lines = Log();
            Assert.Equal("init\tbrandX", lines[0]);
            string[] baseInfo = lines[1].Split('\t');
            Assert.Equal(14, baseInfo.Length);
            Assert.Equal(new[] { "base", "UA-1", "3001", "1.2.3" }, baseInfo.Take(4));
            Assert.Equal(new[] { "en", "Windows" }, baseInfo.Skip(6).Take(2));
            Assert.Equal(Environment.Is64BitOperatingSystem ? "64" : "32", baseInfo[9]);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.InRange(long.Parse(baseInfo[11]), now - 60, now + 60);
        }

        [Fact]
        public void WSTrackEventWritesLabelOrValuesAndZero()
        {
            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");

            GATracker.Instance.WSTrackEvent("c", "a", "lab", 5);
            GATracker.Instance.WSTrackEvent("c", "a", new Dictionary<string, string> { { "a", "1" }, { "b", "2" } });
            GATracker.Instance.WSTrackEvent("c", "a", new Dictionary<string, string>());

            // The label overload is expected to write the label and then 0, not the value 5. A
            // dictionary is written as a JSON object in insertion order, and an empty dictionary
            // leaves the field empty.
            Assert.Equal(new[] { "event\tc\ta\tlab\t0", "event\tc\ta\t{\"a\":\"1\",\"b\":\"2\"}\t0", "event\tc\ta\t\t0" }, Log().Skip(2));
        }

        [Fact]
        public void WsTrackAddExtraDataWritesExt()
        {
            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");

            GATracker.Instance.WsTrackAddExtraData("k", "v");

            Assert.Equal("ext\tk\tv", Log()[2]);
        }

        [Fact]
        public void ClientSignIsTheNativeOneElseTheMachineOne()
        {
            // /etc/machine-id holds 32 hex digits. They are upper-cased and grouped 8-4-4-4-12
            // inside braces, like a GUID, to build the expected fallback sign.
            string id = File.ReadAllText("/etc/machine-id").Trim().ToUpperInvariant();
            string machineSign = "{" + id.Substring(0, 8) + "-" + id.Substring(8, 4) + "-" + id.Substring(12, 4) + "-" + id.Substring(16, 4) + "-" + id.Substring(20, 12) + "}";

            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");
            Assert.Equal(File.ReadAllText(Path.Combine(dir, "clientsign")), GATracker.Instance.ClientSign);
            GATracker.Instance.stop();

            // The file is overwritten with "{AB-12}!", and the test expects the next Init to
            // ignore its content and return the machine-derived sign.
            File.WriteAllText(Path.Combine(dir, "clientsign"), "{AB-12}!");
            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");
            Assert.Equal(machineSign, GATracker.Instance.ClientSign);
            GATracker.Instance.stop();

            var tracker = new NativeTracker("UA-1", 3001, "1.2.3.4", "en", dir, "brandX");
            Assert.Equal(machineSign, tracker.ClientSign);
            // A sign with a non-ASCII character counts as garbage, while a plain braced value and
            // the empty string do not.
            Assert.True(tracker.IsGarbageCheck("{AB-12}\u00e9"));
            Assert.False(tracker.IsGarbageCheck("{AB-12}"));
            Assert.False(tracker.IsGarbageCheck(""));
        }

        [Fact]
        public void ClientSignFreesItsBufferWhenTheNativeCallFails()
        {
            // The type is loaded a second time in its own load context, so it is a different Type
            // from NativeTracker and must be reached through reflection.
            Type type = new LibrariesMissingContext().LoadFromAssemblyPath(typeof(NativeTracker).Assembly.Location).GetType(typeof(NativeTracker).FullName);
            object tracker = Activator.CreateInstance(type, "UA-1", 3001, "1.2.3.4", "en", dir, "brandX");
            PropertyInfo clientSign = type.GetProperty("ClientSign");
            // An empty string is the expected result when the native call cannot run.
            Assert.Equal("", clientSign.GetValue(tracker));

            // Each failing access would otherwise lose a 1024-byte buffer, about 50 MB in all.
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            // Baseline taken after a full, compacting collection, so only growth caused by the
            // loop is measured.
            long before = Environment.WorkingSet;
            for (int i = 0; i < 50000; i++)
            {
                clientSign.GetValue(tracker);
            }
            GC.Collect(2, GCCollectionMode.Aggressive, true, true);
            // 25 << 20 is 26,214,400 bytes, about half of the 51,200,000 bytes that 50,000 lost
            // 1024-byte buffers would take.
            Assert.InRange(Environment.WorkingSet - before, long.MinValue, 25 << 20);
        }

        [Fact]
        public void StopWritesStopAndALaterInitStartsAgain()
        {
            GATracker.Init("UA-1", "app", "App", "1.2.3.4", "en", 3001, dir, "brandX");

            GATracker.Instance.stop();
            Assert.Equal("stop", Log().Last());

            GATracker.Init("UA-1", "app", "App", "1.2", "en", 3001, dir, "brandX");
            string[] lines = Log();
            Assert.Equal(new[] { "init", "base", "stop", "init", "base" }, lines.Select(line => line.Split('\t')[0]));
            // A two-part version "1.2" is expected to appear as "9.0.0" in the new base line.
            Assert.Equal("9.0.0", lines[4].Split('\t')[3]);
        }

        /// <summary>
        /// Loads the tracker again with both native libraries bound to the host program, which
        /// holds neither one's entry points.
        /// </summary>
        private class LibrariesMissingContext : AssemblyLoadContext
        {
            protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
            {
                // Every native library name resolves to the test host itself, so each entry-point
                // lookup fails.
                return NativeLibrary.GetMainProgramHandle();
            }
        }

        private string[] Log()
        {
            return File.ReadAllLines(Path.Combine(dir, "data_api.log"));
        }

        private static Task<NameValueCollection> ReceiveHit(HttpListener listener)
        {
            return Task.Run(() =>
            {
                // Blocks until one request arrives. Assertion failures inside this task surface
                // when the test awaits it.
                HttpListenerContext context = listener.GetContext();
                Assert.Equal("POST", context.Request.HttpMethod);
                Assert.Equal("/collect", context.Request.Url.AbsolutePath);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.StatusCode = 200;
                // Closing the response completes the client's POST with status 200.
                context.Response.Close();
                // The body is form-encoded, so it parses like a query string into field names and
                // values.
                return HttpUtility.ParseQueryString(body);
            });
        }
    }
}
