using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Priredor
{
    /// Preferences carried from one launch to the next: whether the window shows on start,
    /// whether to follow the region's time zone and region, start with Windows, auto-connect,
    /// and a pending resume. Kept in our own AppData.
    public sealed class LaunchPrefs
    {
        /// <summary>
        /// These defaults apply to a fresh install and to any key missing from an older ui.json,
        /// since the serializer only sets fields that are present.
        /// </summary>
        public bool ShowWindow = true, FollowTimezone = true, FollowRegion = true;
        public bool StartWithWindows = true;
        public bool AutoConnect = true;
        public bool ResumeReconnect, ResumeClaude;
        /// The user is abroad: connects go straight to the line (sent as "abroad"). Chrome's own
        /// traffic goes through the line as one of the apps.
        public bool Abroad, ChromeAll;
        /// After a trial ends, move to the free line on its own; the nudge to buy was shown.
        public bool AutoFreeLine = true, TrialEndNudgeDone;
        public long ResumeAt;
        public string SkippedVersion;
        // One-time notice shown after the first background start.
        public bool TrayNoticeShown;

        /// Trial-ended notices already shown, by notice id; the newest 50 are kept.
        public List<string> TrialEndedShown;

        /// The free-line announcement already shown.
        public string FreeLine;

        /// Most recently chosen countries, newest first, unique, at most three. Older prefs
        /// files omit the key, which deserializes to null.
        public List<string> RecentCountries;

        /// One shot: the resume request is cleared and saved, and honoured only when it is
        /// less than 15 minutes old.
        public bool TakeResume(DateTimeOffset now, out bool reconnect, out bool claude)
        {
            reconnect = ResumeReconnect; claude = ResumeClaude;
            var at = ResumeAt;
            if (at == 0) return false;
            // The resume request is cleared and saved before the age check, so a stale request is
            // dropped too. A failed save is ignored, which still gives a one-shot result in
            // memory.
            ResumeReconnect = ResumeClaude = false; ResumeAt = 0;
            try { Save(); } catch { }
            var age = now.ToUnixTimeSeconds() - at;
            // 900 seconds is 15 minutes. A negative age, meaning a clock moved back, is rejected.
            return age >= 0 && age < 900;
        }

        public void NoteCountry(string code)
        {
            if (String.IsNullOrEmpty(code)) return;
            // Moves the code to the front and drops it elsewhere, keeping three. For example, [FR,
            // DE, US] with DE noted gives [DE, FR, US].
            RecentCountries = new[] { code }.Concat((RecentCountries ?? new List<string>()).Where(x => x != code)).Take(3).ToList();
        }

        public bool TrialEndedSeen(string id) { return !String.IsNullOrEmpty(id) && TrialEndedShown != null && TrialEndedShown.Contains(id); }

        public void MarkTrialEnded(string id)
        {
            if (String.IsNullOrEmpty(id)) return;
            // Re-marking an id moves it to the newest end instead of duplicating it. Empty entries
            // are dropped.
            var all = (TrialEndedShown ?? new List<string>()).Where(x => !String.IsNullOrEmpty(x) && x != id).ToList();
            all.Add(id);
            // Keeps the last 50. With 53 entries, the first 3 are skipped.
            TrialEndedShown = all.Skip(Math.Max(0, all.Count - 50)).ToList();
        }

        public static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "ui.json"); } }

        public static LaunchPrefs Load(string path = null)
        {
            try
            {
                var p = new JavaScriptSerializer().Deserialize<LaunchPrefs>(File.ReadAllText(path ?? DefaultPath, Encoding.UTF8));
                // A file holding JSON "null" deserializes to null. That case, and any read or
                // parse failure, falls back to the defaults.
                if (p != null) return p;
            }
            catch { }
            return new LaunchPrefs();
        }

        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }
    }

    /// Start-with-Windows rides the per-user Run key (with --autostart), so UAC never appears.
    public static class AutoStart
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "Priredor";

        public static string Command(string exe) { return "\"" + exe + "\" --autostart"; }

        /// Whether this running copy is the installed one — the only copy worth pointing Run at.
        /// `imagePath` is the service's official binary path when the caller already looked it up.
        public static bool InstalledCopy(string exe, string imagePath)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Priredor");
                // The service's ImagePath overrides the Program Files guess, but only when it is a
                // rooted path to BrinoTra.exe. Surrounding quotes are removed first.
                if (imagePath != null)
                {
                    var official = imagePath.Trim().Trim('"');
                    if (Path.IsPathRooted(official) && String.Equals(Path.GetFileName(official), "BrinoTra.exe", StringComparison.OrdinalIgnoreCase))
                        dir = Path.GetDirectoryName(Path.GetFullPath(official));
                }
                // Compares folders with the trailing backslash removed and case ignored, so
                // "C:\X\" and "c:\x" are equal. Any path error means "not installed".
                return String.Equals(Path.GetDirectoryName(Path.GetFullPath(exe)).TrimEnd('\\'), Path.GetFullPath(dir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static bool InstalledCopy(string exe)
        {
            string official = null;
            try { using (var s = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\BrinoTra")) official = s == null ? null : s.GetValue("ImagePath") as string; }
            catch { }
            return InstalledCopy(exe, official);
        }

        public static void Apply(bool on, string exe)
        {
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key))
            {
                if (k == null) return;
                if (on)
                {
                    // Writes only when the stored command differs, so a repeated Apply leaves the
                    // key untouched.
                    if (k.GetValue(Name) as string != Command(exe)) k.SetValue(Name, Command(exe));
                }
                else if (k.GetValue(Name) != null) k.DeleteValue(Name, false);
            }
        }

        public static readonly int[] RefreshDelays = { 3, 5, 10, 15, 20, 30 };
    }
}
