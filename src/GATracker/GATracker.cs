/*
 * Offers one access point that passes calls to two trackers: the Google Analytics tracker from the
 * DataCollect library and the native-backed DataTracker. Init is static and must run before the
 * instance methods. Until then, the null-guarded methods do nothing, while ClientSign needs Init
 * to have created the DataTracker. Both tracker references are static, so calling Init again
 * replaces the DataTracker without stopping the earlier one. The singleton's constructor
 * subscribes to process exit or domain unload, so native collection stops when the hosting domain
 * ends.
 */
using System;
using System.Collections.Generic;
using Syromex.DataCollect;
using Syromex.DrFone.Common.DataTracker;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Syromex.DrFone.Common.GATracker
{
    public class GATracker
    {

        /// <summary>
        /// Created once when the type is first used, which registers the shutdown handler a single
        /// time.
        /// </summary>
        public static readonly GATracker Instance = new GATracker();
        private static DataTracker.DataTracker syromexTracker;

        private static Syromex.DataCollect.GATracker gaTracker;

        public GATracker()
        {
            // The default domain subscribes to process exit, and any other domain subscribes to
            // its own unload.
            if (AppDomain.CurrentDomain.IsDefaultAppDomain())
            {
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(OnProcessExit);
            }
            else
            {
                AppDomain.CurrentDomain.DomainUnload += new EventHandler(OnProcessExit);
            }
        }

        private void OnProcessExit(object sender, EventArgs e)
        {
            stop();
        }

        public void stop()
        {
            if (syromexTracker != null)
            {
                syromexTracker.StopDataCollect();
            }
        }

        public static void Init(string googleTrackingID, string appId, string appName, string appVersion,
            string appLanguage, int pid, string logPath, string brand)
        {
            gaTracker = Syromex.DataCollect.GATracker.Instance;
            Syromex.DataCollect.GATracker.Init(googleTrackingID, appId, appName, appVersion);

            // The Google tracking id is also used as the DataTracker's track id.
            syromexTracker = new DataTracker.DataTracker(googleTrackingID, pid, appVersion, appLanguage, logPath, brand);
            if (syromexTracker != null)
            {
                syromexTracker.InitDataCollect();
            }
        }

        public void TrackEvent(string category, string action, string label, int? value = null)
        {
            if (gaTracker != null)
            {
                gaTracker.TrackEvent(category, action, label, value);
            }

        }

        public void WSTrackEvent(string category, string action, string label, int? value = null)
        {
            if (syromexTracker != null)
            {
                // The caller's value is not forwarded; 0 is always sent.
                syromexTracker.DataEvent(category, action, label, 0);
            }
        }

        public void WSTrackEvent(string category, string action, Dictionary<string, string> values)
        {
            if (syromexTracker != null)
            {
                // The dictionary is sent as a compact JSON label with value 0.
                syromexTracker.DataEvent(category, action, values);
            }
        }

        public string ClientSign
        {
            get
            {
                // There is no null check here, so Init must have run before this is read.
                return syromexTracker.ClientSign;
            }
        }

        public void WsTrackAddExtraData(string key, string value)
        {
            if (syromexTracker != null)
            {
                syromexTracker.AddExtraData(key, value);
            }
        }
    }
}
