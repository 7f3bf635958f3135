using System;
using System.Collections.Generic;
using Syromex.DrFone.Common.GATracker;

namespace Example
{
    /// <summary>
    /// A host app's part: start tracking, send events and extra data, read the client signature.
    /// Collection stops at process exit through the facade's own exit handler.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            string logPath = args.Length > 0 ? args[0] : "logs";

            GATracker.Init("UA-12345-1", "com.example.app", "Example App", "1.2.3.4", "en", 3001, logPath, "brandX");
            GATracker.Instance.TrackEvent("app", "start", "example", 1);
            GATracker.Instance.WSTrackEvent("app", "open", "main window");
            GATracker.Instance.WSTrackEvent("app", "export", new Dictionary<string, string> { { "format", "csv" }, { "rows", "42" } });
            GATracker.Instance.WsTrackAddExtraData("channel", "example");
            Console.WriteLine("ClientSign: " + GATracker.Instance.ClientSign);
        }
    }
}
