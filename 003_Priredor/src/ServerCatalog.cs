using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>
    /// One line from the server catalogue as the client holds it.
    /// </summary>
    public sealed class ServerLine
    {
        public string Id, Name, Kind, Region, Exit, Note;
        public bool Available, FallbackShared;
        public int? Online;
        public int Capacity;
        public bool Full;
        public bool Locked;
        public int? OnlineComputers, OnlinePhones;
        public LineSpeed Speed;
        /// <summary>
        /// Throws when Region is null.
        /// </summary>
        public string Country { get { return Region.ToUpperInvariant(); } }
        /// <summary>
        /// A shallow copy: Speed is shared with the original.
        /// </summary>
        public ServerLine Copy() { return (ServerLine)MemberwiseClone(); }
        // The gateway's time zone, or empty.
        public string Timezone = "";
        // An upgrade notice from the catalogue, or empty for none.
        public string Upgrade = "";
    }

    public sealed class LineSpeed
    {
        public string Level;
        public int Kbps, Ms;

        public static LineSpeed Parse(object raw)
        {
            Dictionary<string, object> d = raw as Dictionary<string, object>;
            if (d == null) return null;
            object level, kbps, ms;
            // Any level outside fast, medium and slow rejects the whole record.
            if (!d.TryGetValue("level", out level) || !(level is string) || Array.IndexOf(new string[] { "fast", "medium", "slow" }, (string)level) < 0) return null;
            // Values are required to be int as the serializer gives them; kbps must be 1 to
            // 10,000,000 and ms 1 to 60,000, otherwise null.
            if (!d.TryGetValue("kbps", out kbps) || !(kbps is int) || (int)kbps < 1 || (int)kbps > 10000000
                || !d.TryGetValue("ms", out ms) || !(ms is int) || (int)ms < 1 || (int)ms > 60000) return null;
            return new LineSpeed { Level = (string)level, Kbps = (int)kbps, Ms = (int)ms };
        }
        // The bandwidth as a person reads it — under ten to one decimal place, ten and over
        // to whole. Always a point, not the culture's choice: a speed of "8,4M" in a culture
        // that writes decimals with a comma reads as 84 Mbps, not 8.4.
        public static string Rate(int kbps)
        {
            // 9,950 kbps gives "10.0M", while 10,000 and over are truncated to whole: 12,999 gives
            // "12M".
            return kbps >= 10000 ? (kbps / 1000) + "M" : (kbps / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "M";
        }
        public string Text
        {
            get { return "速度 " + (Level == "fast" ? "快" : Level == "medium" ? "中" : "慢") + " " + Rate(Kbps); }
        }
        public LatencyTone Tone
        {
            get { return Level == "fast" ? LatencyTone.Good : Level == "medium" ? LatencyTone.Medium : LatencyTone.High; }
        }
        public override bool Equals(object o)
        {
            LineSpeed s = o as LineSpeed;
            return s != null && s.Level == Level && s.Kbps == Kbps && s.Ms == Ms;
        }
        /// <summary>
        /// Agrees with Equals, which compares Level, Kbps and Ms.
        /// </summary>
        public override int GetHashCode() { return (Level ?? "").GetHashCode() ^ Kbps ^ Ms; }
    }

    public static class Countries
    {
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "jp", "日本" }, { "us", "美国" }, { "sg", "新加坡" }, { "hk", "中国香港" },
            { "tw", "中国台湾" }, { "kr", "韩国" }, { "gb", "英国" }, { "de", "德国" },
            { "fr", "法国" }, { "nl", "荷兰" }, { "ca", "加拿大" }, { "au", "澳大利亚" },
            { "in", "印度" }, { "bd", "孟加拉国" }, { "th", "泰国" }, { "my", "马来西亚" },
            { "vn", "越南" }, { "ph", "菲律宾" }, { "id", "印度尼西亚" }, { "tr", "土耳其" },
        };
        public static string Name(string region)
        {
            string n;
            // Keys are lower case and the lookup is ordinal, so "JP" is not found and comes back
            // as "JP".
            return region != null && Names.TryGetValue(region, out n) ? n : (region ?? "").ToUpperInvariant();
        }
        public static string Flag(string code)
        {
            string c = (code ?? "").ToLowerInvariant();
            // Anything but two ASCII letters gets the globe.
            if (c.Length != 2 || System.Linq.Enumerable.Any(c, (char x) => x < 'a' || x > 'z')) return "🌐";
            // 127462 is U+1F1E6, regional indicator A; two indicators show as a flag, e.g. "jp"
            // gives U+1F1EF U+1F1F5.
            return char.ConvertFromUtf32(127462 + c[0] - 'a') + char.ConvertFromUtf32(127462 + c[1] - 'a');
        }
    }

    // The downlink rate recorded for this device, with when it was recorded.
    public sealed class Downlink
    {
        // The bounds a recorded rate is held to, in Mbps.
        public const int Min = 20, Max = 200;
        /// <summary>
        /// A new measurement is due after seven days; a record is used for thirty.
        /// </summary>
        private const long Every = 7 * 24 * 3600, Keep = 30 * 24 * 3600;
        public int Mbps;
        public long At;
        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "downlink.json"); }
        }
        private static Downlink Load(string path)
        {
            try { return new JavaScriptSerializer().Deserialize<Downlink>(File.ReadAllText(path ?? DefaultPath, System.Text.Encoding.UTF8)); }
            catch { return null; }
        }
        // The recorded rate, held to Min and Max, while the record is less than thirty days
        // old; otherwise none.
        public static int? Rate(DateTimeOffset now, string path = null)
        {
            Downlink d = Load(path);
            long age = d == null ? -1 : now.ToUnixTimeSeconds() - d.At;
            // A record dated in the future, or with no positive rate, is treated as none.
            if (d == null || d.Mbps <= 0 || age < 0 || age >= Keep) return null;
            // A recorded 250 reads as 200, and 10 as 20.
            return Math.Min(Math.Max(d.Mbps, Min), Max);
        }
        public static bool Due(DateTimeOffset now, string path = null)
        {
            Downlink d = Load(path);
            long age = d == null ? -1 : now.ToUnixTimeSeconds() - d.At;
            // No readable record, or one dated in the future, makes a measurement due at once.
            return d == null || age < 0 || age >= Every;
        }
        public static void Save(int mbps, DateTimeOffset now, string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Unlike LatencyRecord.Save, write failures are not caught here and reach the caller.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(new Downlink { Mbps = mbps, At = now.ToUnixTimeSeconds() }), System.Text.Encoding.UTF8);
        }
    }

    // The latencies last measured, in milliseconds, kept on disk for a day.
    public sealed class LatencyRecord
    {
        /// <summary>
        /// Kept for a day; under five minutes old counts as fresh.
        /// </summary>
        public const long Keep = 24 * 3600, Fresh = 5 * 60;
        public long At;
        public Dictionary<string, int> Ms = new Dictionary<string, int>();
        public static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "latency.json"); }
        }
        public static LatencyRecord Load(string path = null)
        {
            try
            {
                LatencyRecord r = new JavaScriptSerializer().Deserialize<LatencyRecord>(File.ReadAllText(path ?? DefaultPath, System.Text.Encoding.UTF8));
                // A file without an Ms map counts as no record.
                return r != null && r.Ms != null ? r : null;
            }
            catch { return null; }
        }
        public void Save(string path = null)
        {
            try
            {
                path = path ?? DefaultPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), System.Text.Encoding.UTF8);
            }
            catch { }
        }
        // The recorded latencies while they are less than a day old, with how old they are
        // when connected or once they are no longer fresh.
        public Dictionary<string, int> Shown(DateTimeOffset now, bool connected, out string age)
        {
            long elapsed = now.ToUnixTimeSeconds() - At;
            age = null;
            // A record dated in the future counts as absent.
            if (elapsed < 0 || elapsed >= Keep || Ms == null || Ms.Count == 0) return null;
            // While connected the age is always shown; a fresh record seen while disconnected
            // shows none.
            if (connected || elapsed >= Fresh) age = Age(elapsed);
            return Ms;
        }
        public static string Age(long seconds)
        {
            // Whole units, rounded down: 59 s is "just now", 119 s is 1 minute, 7,199 s is 1 hour.
            return seconds < 60 ? "刚刚" : seconds < 3600 ? (seconds / 60) + " 分钟前" : (seconds / 3600) + " 小时前";
        }
    }
}
