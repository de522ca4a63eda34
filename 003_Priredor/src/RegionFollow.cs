/*
 * Switches the user's geo, regional format and location consent to match a line's country, and
 * undoes it later. On the first Apply, the current geo, locale name, Control Panel\International
 * values and location consent are saved as JSON at DefaultPath. Apply then writes the target
 * state. Restore writes the saved values back where they differ, then deletes the file. The file's
 * presence is the only shared state: Pending reads it, and later Apply calls skip the snapshot, so
 * the state from before the first switch is what gets restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor {
    // Makes Windows' region, regional format and location permission follow the line's country,
    // and puts back what the user had before.
    public static class RegionFollow {
        /// <summary>
        /// Per-user location consent value. SetLocation writes only "Allow" or "Deny" here, or
        /// deletes the value.
        /// </summary>
        const string LocationKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";
        /// <summary>
        /// This flag is OR'd into every LCTYPE, so GetLocaleInfoEx returns the locale's own
        /// defaults rather than the user's customisations.
        /// </summary>
        const uint LocaleNoUserOverride = 0x80000000;
        /// <summary>
        /// These three constants broadcast WM_SETTINGCHANGE to all top-level windows while skipping
        /// hung ones.
        /// </summary>
        const int HwndBroadcast = 0xFFFF;
        const uint WmSettingChange = 0x001A;
        const uint SmtoAbortIfHung = 0x0002;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetUserGeoName(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetUserDefaultGeoName(StringBuilder name, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int GetLocaleInfoEx(string locale, uint type, StringBuilder data, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern int LocaleNameToLCID(string name, uint flags);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessageTimeout(IntPtr window, uint message, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);

        /// <summary>
        /// Per-user file whose existence means a restore is outstanding.
        /// </summary>
        public static string DefaultPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "region.json"); }
        }

        /// <summary>
        /// Upper-casing makes lookup case-insensitive. For example, "jp" gives ja-JP. A null or
        /// unlisted country falls back to en-US.
        /// </summary>
        public static string LocaleFor(string country) {
            string locale;
            return country != null && Locales.TryGetValue(country.ToUpperInvariant(), out locale) ? locale : "en-US";
        }

        /// <summary>
        /// For example, "ja-JP" gives "ja-JP,ja,en-US,en", while "en-GB" gives "en-GB,en". A tag
        /// without '-', such as "fr", gives "fr,fr,en-US,en".
        /// </summary>
        public static string AcceptLanguage(string locale) {
            var language = locale.Split('-')[0];
            return language == "en" ? locale + ",en" : locale + "," + language + ",en-US,en";
        }

        public static string CurrentGeo() {
            try {
                // The buffer holds 16 chars. A positive return means success; failure or a
                // P/Invoke error gives null.
                var name = new StringBuilder(16);
                return GetUserDefaultGeoName(name, name.Capacity) > 0 ? name.ToString() : null;
            } catch { return null; }
        }

        /// <summary>
        /// Reads the LocaleName value that WriteIntl also writes, so Apply and Restore compare
        /// against what was last stored.
        /// </summary>
        public static string CurrentCulture() {
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International")) {
                    return key == null ? null : key.GetValue("LocaleName") as string;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Captures only the IntlValues names plus Locale and LocaleName. Absent values are left
        /// out, so a restore rewrites the ones captured and does not delete any.
        /// </summary>
        static Dictionary<string, string> CurrentIntl() {
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Control Panel\International")) {
                    if (key == null) return null;
                    var values = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var item in IntlValues) {
                        var value = key.GetValue(item.Item1) as string;
                        if (value != null) values[item.Item1] = value;
                    }
                    foreach (var name in new[] { "Locale", "LocaleName" }) {
                        var value = key.GetValue(name) as string;
                        if (value != null) values[name] = value;
                    }
                    return values;
                }
            } catch { return null; }
        }

        // The registry values Windows keeps under Control Panel\International, read from the locale's
        // own defaults rather than the user's overrides.
        internal static Dictionary<string, string> IntlFor(string name) {
            // The result is all or nothing. Any failed lookup, including one longer than the
            // 128-char buffer, or an LCID of 0, returns null, so a partial set is never written.
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var item in IntlValues) {
                var data = new StringBuilder(128);
                if (GetLocaleInfoEx(name, item.Item2 | LocaleNoUserOverride, data, data.Capacity) <= 0) return null;
                values[item.Item1] = data.ToString();
            }
            var lcid = LocaleNameToLCID(name, 0);
            if (lcid == 0) return null;
            // The LCID is stored as eight uppercase hex digits, e.g. 0x409 becomes "00000409".
            values["Locale"] = lcid.ToString("X8", CultureInfo.InvariantCulture);
            values["LocaleName"] = name;
            return values;
        }

        static void SetCulture(string name) {
            // The name must look like a culture tag such as "en-US" or "zh-HK". Anything else, or
            // a locale Windows cannot describe, leaves the settings alone.
            if (name == null || !CultureName.IsMatch(name)) return;
            var values = IntlFor(name);
            if (values == null) return;
            WriteIntl(values);
        }

        static void WriteIntl(Dictionary<string, string> values) {
            try {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Control Panel\International")) {
                    // Every value is written as REG_SZ. An exception partway through stops the
                    // loop, leaves the earlier values written and skips the notifications.
                    foreach (var pair in values) key.SetValue(pair.Key, pair.Value, RegistryValueKind.String);
                }
                // ClearCachedData refreshes only this process's culture objects; other programs
                // rely on the broadcast below.
                CultureInfo.CurrentCulture.ClearCachedData();
                IntPtr result;
                // Each window gets up to 5 seconds, and hung ones are skipped.
                SendMessageTimeout((IntPtr)HwndBroadcast, WmSettingChange, IntPtr.Zero, "intl", SmtoAbortIfHung, 5000, out result);
            } catch { }
        }

        static void SetGeo(string name) {
            if (name == null || !Country.IsMatch(name)) return;
            // The result is ignored; callers confirm success by rereading CurrentGeo.
            try { SetUserGeoName(name); } catch { }
        }

        // The first call saves what the user had; later calls only switch.
        public static void Apply(string country, string path = null) {
            // The country is upper-cased before the check, and an invalid country returns before
            // any file or setting is touched.
            country = (country ?? "").ToUpperInvariant();
            if (!Country.IsMatch(country)) return;
            path = path ?? DefaultPath;
            if (!File.Exists(path)) {
                // LocationSaved = true records that Location was captured, even when it is null
                // because no consent value existed.
                var saved = new Saved { Geo = CurrentGeo(), Culture = CurrentCulture(), Intl = CurrentIntl(), Location = CurrentLocation(), LocationSaved = true };
                // If neither geo nor culture can be read, nothing is saved and nothing is changed.
                if (saved.Geo == null && saved.Culture == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(saved), Encoding.UTF8);
            }
            var locale = LocaleFor(country);
            // The culture is only written when it differs, which avoids a needless broadcast.
            if (!string.Equals(CurrentCulture(), locale, StringComparison.OrdinalIgnoreCase)) SetCulture(locale);
            // There are up to four SetGeo attempts, each followed by a 1.5 s wait, stopping once
            // CurrentGeo reads back the country. The worst case is about 6 seconds, and the loop
            // ends even without a match.
            for (var attempt = 0; attempt < 4 && CurrentGeo() != country; attempt++) {
                SetGeo(country);
                Thread.Sleep(1500);
            }
            // Location consent is set to Deny for every country.
            if (CurrentLocation() != "Deny") SetLocation("Deny");
        }

        public static void Restore(string path = null) {
            path = path ?? DefaultPath;
            if (!File.Exists(path)) return;
            Saved saved = null;
            // A file that cannot be read or parsed leaves saved null. Nothing is restored, but the
            // file is still deleted below.
            try { saved = new JavaScriptSerializer().Deserialize<Saved>(File.ReadAllText(path, Encoding.UTF8)); } catch { }
            if (saved != null) {
                if (saved.Culture != null && !string.Equals(CurrentCulture(), saved.Culture, StringComparison.OrdinalIgnoreCase)) {
                    // The full Intl snapshot is preferred. Falling back to SetCulture rebuilds the
                    // values from locale defaults, without the user's earlier customisations.
                    if (saved.Intl != null && saved.Intl.Count > 0) WriteIntl(saved.Intl);
                    else SetCulture(saved.Culture);
                }
                if (saved.Geo != null) {
                    // This uses the same four-try, 1.5 s retry as Apply.
                    for (var attempt = 0; attempt < 4 && CurrentGeo() != saved.Geo; attempt++) {
                        SetGeo(saved.Geo);
                        Thread.Sleep(1500);
                    }
                }
                // Deserialisation leaves LocationSaved false when the field is missing, which
                // keeps a null Location from deleting consent. When the flag is true, a null
                // Location deletes the value, returning it to absent.
                if (saved.LocationSaved && CurrentLocation() != saved.Location) SetLocation(saved.Location);
            }
            // The file is removed even if some restores failed, so Pending turns false either way.
            try { File.Delete(path); } catch { }
        }

        public static bool Pending(string path = null) {
            return File.Exists(path ?? DefaultPath);
        }

        public static string CurrentLocation() {
            try {
                using (var key = Registry.CurrentUser.OpenSubKey(LocationKey)) {
                    return key == null ? null : key.GetValue("Value") as string;
                }
            } catch { return null; }
        }

        /// <summary>
        /// Null deletes the value. Any string other than "Allow" or "Deny" is ignored, so an
        /// unexpected saved value is never written back.
        /// </summary>
        static void SetLocation(string value) {
            try {
                using (var key = Registry.CurrentUser.CreateSubKey(LocationKey)) {
                    if (value == null) key.DeleteValue("Value", false);
                    else if (value == "Allow" || value == "Deny") key.SetValue("Value", value, RegistryValueKind.String);
                }
            } catch { }
        }

        /// <summary>
        /// Keys are two uppercase letters compared ordinally, which is why LocaleFor upper-cases
        /// first. Adding an entry here is enough for Apply to use that locale.
        /// </summary>
        static readonly Dictionary<string, string> Locales = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "US", "en-US" }, { "JP", "ja-JP" }, { "MY", "en-MY" }, { "SG", "en-SG" }, { "GB", "en-GB" }, { "CA", "en-CA" },
            { "AU", "en-AU" }, { "NZ", "en-NZ" }, { "IE", "en-IE" }, { "HK", "zh-HK" }, { "TW", "zh-TW" }, { "KR", "ko-KR" },
            { "DE", "de-DE" }, { "FR", "fr-FR" }, { "NL", "nl-NL" }, { "BD", "en-US" }, { "IN", "en-IN" }, { "PH", "en-PH" },
        };

        /// <summary>
        /// \z rejects a trailing newline, which $ would let through.
        /// </summary>
        static readonly Regex Country = new Regex(@"^[A-Z]{2}\z");
        static readonly Regex CultureName = new Regex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8}){0,3}\z");

        /// <summary>
        /// Each registry value name is paired with the LCTYPE passed to GetLocaleInfoEx.
        /// CurrentIntl and IntlFor both walk this list, so an entry added here is both saved and
        /// written.
        /// </summary>
        internal static readonly Tuple<string, uint>[] IntlValues = {
            Tuple.Create("sLanguage", 3u),
            Tuple.Create("sCountry", 6u),
            Tuple.Create("s1159", 40u),
            Tuple.Create("s2359", 41u),
            Tuple.Create("sCurrency", 20u),
            Tuple.Create("sDate", 29u),
            Tuple.Create("sDecimal", 14u),
            Tuple.Create("sGrouping", 16u),
            Tuple.Create("sList", 12u),
            Tuple.Create("sLongDate", 32u),
            Tuple.Create("sMonDecimalSep", 22u),
            Tuple.Create("sMonGrouping", 24u),
            Tuple.Create("sMonThousandSep", 23u),
            Tuple.Create("sNativeDigits", 19u),
            Tuple.Create("sNegativeSign", 81u),
            Tuple.Create("sPositiveSign", 80u),
            Tuple.Create("sShortDate", 31u),
            Tuple.Create("sThousand", 15u),
            Tuple.Create("sTime", 30u),
            Tuple.Create("sTimeFormat", 4099u),
            Tuple.Create("sShortTime", 121u),
            Tuple.Create("sYearMonth", 4102u),
            Tuple.Create("iCalendarType", 4105u),
            Tuple.Create("iCountry", 5u),
            Tuple.Create("iCurrDigits", 25u),
            Tuple.Create("iCurrency", 27u),
            Tuple.Create("iDate", 33u),
            Tuple.Create("iDigits", 17u),
            Tuple.Create("NumShape", 4116u),
            Tuple.Create("iFirstDayOfWeek", 4108u),
            Tuple.Create("iFirstWeekOfYear", 4109u),
            Tuple.Create("iLZero", 18u),
            Tuple.Create("iMeasure", 13u),
            Tuple.Create("iNegCurr", 28u),
            Tuple.Create("iNegNumber", 4112u),
            Tuple.Create("iPaperSize", 4106u),
            Tuple.Create("iTime", 35u),
            Tuple.Create("iTimePrefix", 4101u),
            Tuple.Create("iTLZero", 37u),
        };

        /// <summary>
        /// The JSON shape of the saved file. JavaScriptSerializer fills its public fields, and
        /// fields missing from the file keep their defaults.
        /// </summary>
        public sealed class Saved {
            public string Geo;
            public string Culture;
            public Dictionary<string, string> Intl;
            public string Location;
            public bool LocationSaved;
        }
    }
}
