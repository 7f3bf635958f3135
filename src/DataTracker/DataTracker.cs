/*
 * Gives one application a tracker object over the static native data-collection helper and
 * supplies the app and machine details the collector needs. The constructor only stores values.
 * InitDataCollect must run first: it starts the collector with the log folder and brand, then
 * sends base info built from the private properties (time zone, IP, OS version, bitness, install
 * time). After that, events and extra key/value data are passed on to the helper, and
 * StopDataCollect ends collection. ClientSign reads a client signature once and caches it. If the
 * first source gives an empty or malformed value, it falls back to a second native source.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Diagnostics;
namespace Syromex.DrFone.Common.DataTracker
{
    /// <summary>
    /// DataTracker
    /// </summary>
    public class DataTracker
    {
        string trackId;
        int pid;
        string appVersion;
        string logPath;
        string brand;
        string appLanguage;

        /// <summary>
        /// Cached signature, filled on the first non-empty ClientSign read and never cleared
        /// afterwards.
        /// </summary>
        string clientSign;

        /// <summary>
        /// DataTracker
        /// </summary>

        public DataTracker(string trackid, int pid, string appVersion, string appLanguage, string logPath, string brand)
        {
            trackId = trackid;
            this.pid = pid;
            this.appVersion = appVersion;
            this.appLanguage = appLanguage;
            this.logPath = logPath;
            this.brand = brand;
        }

        /// <summary>
        /// Init data collect
        /// </summary>
        public void InitDataCollect()
        {
            // The start result is not checked, so base info is sent whether or not the collector
            // started.
            DataTrackerHelper.InitDataCollect(logPath, brand);
            // The OS name is fixed as "Windows" and the OS language is the current culture's
            // three-letter ISO code (for example "eng"). The source and uid arguments take the
            // helper's empty defaults.
            int value = DataTrackerHelper.InitDataBaseInfo(trackId, pid, AppVersion, TimeZone, IpAddress, appLanguage, "Windows", Version, OsBit, System.Globalization.CultureInfo.CurrentCulture.ThreeLetterISOLanguageName, InstallTime);
            // Only success writes a trace line. Any other returned code passes silently.
            if (value == (int)DATA_RET.DATA_SUCESS)
            {
                Trace.WriteLine("InitDataBaseInfo Success");
            }
        }

        /// <summary>
        /// Stop data collect
        /// </summary>
        public void StopDataCollect()
        {
            DataTrackerHelper.StopDataCollect();
        }

        /// <summary>
        /// Data Event Track
        /// </summary>
        public void DataEvent(string type, string action, string label = "", int value = 0)
        {
            DataTrackerHelper.DataEvent(type, action, label, value);
        }

        /// <summary>
        /// add extra info
        /// </summary>
        public void AddExtraData(string key, string value)
        {
            DataTrackerHelper.AddExtraBaseData(key, value);
        }

        /// <summary>
        /// DataEvent(with values)
        /// </summary>
        public void DataEvent(string type, string action, Dictionary<string, string> values)
        {
            // A null or empty dictionary sends the event with an empty label. Otherwise the pairs
            // become a compact JSON object used as the label with value 0, so { "mode": "fast" }
            // is sent as {"mode":"fast"}.
            if (values != null && values.Count > 0)
            {
                string strValues = string.Empty;
                if (values.Count > 0)
                {
                    JObject jsonObj = new JObject();
                    foreach (var item in values)
                    {
                        jsonObj.Add(item.Key, item.Value);
                    }
                    strValues = jsonObj.ToString(Newtonsoft.Json.Formatting.None);
                }
                // Compact JSON for one or more pairs is never empty, so this send happens whenever
                // the dictionary has entries.
                if (!string.IsNullOrEmpty(strValues))
                {
                    DataTrackerHelper.DataEvent(type, action, strValues, 0);
                }
            }else
            {
                DataTrackerHelper.DataEvent(type, action, "", 0);
            }

        }

        private string IpAddress
        {
            get
            {
                try
                {
                    // Reports the first address that the local host name resolves to. Any
                    // resolution failure reports "unknown" instead.
                    return Dns.Resolve(Dns.GetHostName()).AddressList[0].ToString();
                }
                catch
                {
                    return "unknown";
                }



            }
        }

        private int TimeZone
        {
            get
            {
                try
                {
                    // The "%z" format gives the signed hour offset without minutes, such as "+8"
                    // or "-5", which int.TryParse turns into 8 or -5. A +5:30 zone yields "+5", so
                    // the result is 5.
                    string zStr = DateTime.Now.ToString("%z");
                    int timezone = 0;
                    int.TryParse(zStr, out timezone);

                    return timezone;
                }
                catch
                {
                    return 1;
                }
            }
        }

        private string Version
        {
            get
            {
                try
                {
                    // Keeps only major.minor, such as "10.0". Any failure returns an empty string.
                    return Environment.OSVersion.Version.ToString(2);
                }
                catch (Exception)
                { }

                return "";
            }
        }

        private int InstallTime
        {
            get
            {
                try
                {
                    // Uses the current time when the log folder does not exist; otherwise it uses
                    // the folder's creation time.
                    long tick = DateTime.UtcNow.Ticks;
                    if (Directory.Exists(logPath))
                    {
                        DirectoryInfo dir = new DirectoryInfo(logPath);
                        tick = dir.CreationTimeUtc.Ticks;

                    }
                    //1970年1月1日
                    long TICKS_AT_EPOCH = 621355968000000000L;
                    // Subtracting the tick count at 1970-01-01 and dividing by ticks per second
                    // gives Unix seconds. A folder created 1,000,000,000 seconds after 1970 yields
                    // 1000000000, and the int cast holds values up to 2,147,483,647 seconds.
                    return (int)((tick - TICKS_AT_EPOCH) / TimeSpan.TicksPerSecond);
                }
                catch (Exception)
                { }
                return 0;
            }
        }

        private int OsBit
        {
            get
            {
                if (WMM.Common.OSUtils.IsWoW64)
                {
                    return 64;
                }
                else {
                    return 32;
                }
            }
        }

        private string AppVersion
        {
            get {
                string appVersion = "9.0.0";
                try
                {
                    Version ver = new Version(this.appVersion);
                    appVersion = ver.ToString(3);
                }
                catch (System.Exception)
                { }
                return appVersion;
            }
        }

        public string ClientSign
        {
            get
            {
                // The first source is asked only while nothing is cached.
                if (string.IsNullOrEmpty(clientSign))
                {
                    clientSign = DataTrackerHelper.GetClientsign();
                }

                // A result that is empty or contains unexpected characters is replaced by the
                // second source. If that second source is empty too, the next read tries both
                // sources again.
                if (string.IsNullOrEmpty(clientSign) || IsGarbageCheck(clientSign))
                {
                    clientSign = DataTrackerHelper.GetClientSignWin();
                }

                return clientSign;
            }
        }


        /// <summary>
        /// Returns true as soon as any character is outside ASCII letters, digits, '-', '{' and
        /// '}'. "{ab-12}" returns false, "ab 12" returns true because of the space, and an empty
        /// string returns false.
        /// </summary>
        public bool IsGarbageCheck(string guid)
        {
            foreach (var c in guid)
            {
                if (
                  (c >= '0' && c <= '9') ||
                  (c >= 'a' && c <= 'z') ||
                  (c >= 'A' && c <= 'Z') ||
                  c == '-' || c == '{' || c == '}')
                {
                    continue;
                }

                return true;
            }

            return false;
        }
    }
}
