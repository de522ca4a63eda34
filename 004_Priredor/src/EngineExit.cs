/*
 * Turns a tunnel engine's exit state and captured stderr into short status codes, and maps a
 * numeric start error to a component status code. Clean removes ANSI escape sequences and control
 * characters, then keeps at most the last six non-blank lines, each cut to 300 characters. Reason
 * expects that cleaned text and picks one line from it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Priredor {
public static class EngineExit {
    static readonly Regex Ansi = new Regex(@"\x1B\[[0-9;]*[A-Za-z]",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks run in order: an engine that has not exited is only "not ready", and a denial message
    /// wins over the silent case, so denied output never reports as silent.
    /// </summary>
    public static string Code(bool exited, string stderr, bool logEmpty) {
        if (!exited) return "tun_not_ready";
        string c = Clean(stderr);
        if (c.IndexOf("Access is denied", StringComparison.OrdinalIgnoreCase) >= 0
            || c.Contains("拒绝访问")) return "tun_not_ready_denied";
        // Silent needs both blank cleaned stderr and an empty log; either one alone falls through
        // to the generic exited code.
        if (c.Trim().Length == 0 && logEmpty) return "tun_not_ready_silent";
        return "tun_not_ready_exited";
    }
    public static string Clean(string raw) {
        if (string.IsNullOrEmpty(raw)) return "";
        // Splitting only on '\n' is enough because a trailing '\r' is below space and is dropped
        // by the character filter.
        string[] lines = Ansi.Replace(raw, "").Split('\n');
        var kept = new List<string>();
        foreach (string l in lines) {
            string t = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(l,
                c => c >= ' ' || c == '\t'))).Trim();
            if (t.Length > 0) kept.Add(t);
        }
        int from = Math.Max(0, kept.Count - 6);
        return string.Join("\n", System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Skip(kept, from),
            l => l.Length > 300 ? l.Substring(0, 300) : l));
    }
    // Last fatal-looking line; falls back to the last ERROR, then to the last
    // (already cleaned) line.
    public static string Reason(string clean) {
        string[] lines = (clean ?? "").Split('\n');
        string r = System.Linq.Enumerable.LastOrDefault(lines,
            l => l.IndexOf("FATAL", StringComparison.Ordinal) >= 0);
        if (r == null) r = System.Linq.Enumerable.LastOrDefault(lines,
            l => l.IndexOf("ERROR", StringComparison.Ordinal) >= 0)
            ?? System.Linq.Enumerable.LastOrDefault(lines);
        return r ?? "";
    }
    public static string StartFailure(int error) {
        // Any code not listed, including 4, maps to the generic start failure.
        switch(error){case 2:case 3:return"component_missing";
            case 225:case 226:return"component_quarantined";
            case 5:return"component_start_denied";
            case 4551:return"component_blocked_sac";
            case 4:default:return"component_start_failed";}
    }
}
}
