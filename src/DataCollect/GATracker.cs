using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;

namespace Syromex.DataCollect
{
    /// <summary>
    /// Analytics client: sends each event as one Measurement Protocol hit to the collect URL.
    /// </summary>
    public class GATracker
    {
        public static readonly GATracker Instance = new GATracker();

        private static readonly HttpClient httpClient = new HttpClient();

        private static string trackingId;
        private static string applicationId;
        private static string applicationName;
        private static string applicationVersion;
        private static string clientId;
        private static string collectUrl;

        /// <summary>
        /// Keeps the app's values, makes a client id and reads the collect URL from GA_COLLECT_URL,
        /// falling back to the service's own address.
        /// </summary>
        public static void Init(string googleTrackingID, string appId, string appName, string appVersion)
        {
            trackingId = googleTrackingID;
            applicationId = appId;
            applicationName = appName;
            applicationVersion = appVersion;
            clientId = Guid.NewGuid().ToString();
            collectUrl = Environment.GetEnvironmentVariable("GA_COLLECT_URL");
            if (string.IsNullOrEmpty(collectUrl))
            {
                collectUrl = "https://www.google-analytics.com/collect";
            }
        }

        /// <summary>
        /// Posts one event hit; ev is sent only when value has one. Failures are traced, never thrown.
        /// </summary>
        public void TrackEvent(string category, string action, string label, int? value)
        {
            try
            {
                var fields = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("v", "1"),
                    new KeyValuePair<string, string>("tid", trackingId),
                    new KeyValuePair<string, string>("cid", clientId),
                    new KeyValuePair<string, string>("t", "event"),
                    new KeyValuePair<string, string>("ec", category),
                    new KeyValuePair<string, string>("ea", action),
                    new KeyValuePair<string, string>("el", label),
                };
                if (value.HasValue)
                {
                    fields.Add(new KeyValuePair<string, string>("ev", value.Value.ToString(CultureInfo.InvariantCulture)));
                }
                fields.Add(new KeyValuePair<string, string>("an", applicationName));
                fields.Add(new KeyValuePair<string, string>("aid", applicationId));
                fields.Add(new KeyValuePair<string, string>("av", applicationVersion));

                using (var response = httpClient.PostAsync(collectUrl, new FormUrlEncodedContent(fields)).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[TrackEvent]---TrackEvent Exception" + ex.Message);
            }
        }
    }
}
