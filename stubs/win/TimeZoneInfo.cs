// Stand-in for System.TimeZoneInfo, compiled only off Windows where a program reads Windows zone
// ids: Mono's zones are the Linux ones ("Etc/UTC"), which Windows ids never match, and no child
// process can change them. The stand-in Windows' zone is what tzutil.exe (stubs/bin) set:
// <WINSTATE>/timezone (default UTC); the zones it knows are UTC and those in <WINSTATE>/timezones.
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace System {
    public sealed class TimeZoneInfo {
        public string Id { get; }
        TimeZoneInfo(string id) { Id = id; }
        static string State(string file) => Path.Combine(ServiceProcess.ServiceController.State, file);
        public static TimeZoneInfo Local => new TimeZoneInfo(File.Exists(State("timezone")) ? File.ReadAllText(State("timezone")).Trim() : "UTC");
        public static void ClearCachedData() { }
        public static ReadOnlyCollection<TimeZoneInfo> GetSystemTimeZones() =>
            new[] { "UTC" }.Concat(File.Exists(State("timezones")) ? File.ReadAllLines(State("timezones")) : new string[0])
                .Where(l => l.Length > 0).Distinct().Select(id => new TimeZoneInfo(id)).ToList().AsReadOnly();
    }
}
