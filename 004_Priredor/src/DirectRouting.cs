/*
 * Turns a client's direct-routing request into a DirectPlan of apps, company-LAN and PAC settings,
 * which WfpPlan later turns into filters. DirectValidator.Validate checks sizes and nulls first.
 * It then rejects any app that is already routed, denied, unusable, has an unaccepted signature
 * verdict or fails the admin check, so one bad app fails the whole request. DirectPlan's
 * comparison helpers treat null as a default plan and compare string lists as case-insensitive
 * sets, so order and duplicates do not count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using IoPath = System.IO.Path;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Web.Script.Serialization;
using System.Web;
using System.IO;
using System.Collections;
using Microsoft.Win32;

namespace Priredor {
  public sealed class DirectPlan {
    /// <summary>
    /// Caps: AiMax limits the derived AI apps and PacMax the PAC endpoints, while Validate uses
    /// DnsMax as the limit for both requested apps and deny entries.
    /// </summary>
    public const int AiMax = 8;
    public const int PacMax = 4;
    public const int DnsMax = 16;
    public string[] Apps = new string[0];
    public bool CorpLan;
    public List<CorpAdapter> Corp = new List<CorpAdapter>();
    public string[] PacBlock = new string[0];
    public string[] AiApps = new string[0];
    public string[] PacDeny = new string[0];
    public bool OfficeLan = true;
    /// <summary>
    /// CorpMode needs at least one direct app or the company-LAN flag; Active also turns on for PAC
    /// blocking alone, and that is the condition under which WfpPlan adds direct filters.
    /// </summary>
    public bool CorpMode { get { return (Apps != null && Apps.Length > 0) || CorpLan; } }
    public bool Active { get { return CorpMode || (PacBlock != null && PacBlock.Length > 0); } }
    public static bool Same(DirectPlan a, DirectPlan b) {
      // Corp adapters are left out, so plans that differ only in detected adapters compare equal.
      // Example: Apps {"A.exe"} and {"a.exe","A.EXE"} match because the set ignores case and
      // duplicates.
      return (a ?? new DirectPlan()).CorpLan == (b ?? new DirectPlan()).CorpLan && (a ?? new DirectPlan()).OfficeLan == (b ?? new DirectPlan()).OfficeLan && SameSet((a ?? new DirectPlan()).Apps, (b ?? new DirectPlan()).Apps) && SameSet((a ?? new DirectPlan()).PacBlock, (b ?? new DirectPlan()).PacBlock) && SameSet((a ?? new DirectPlan()).PacDeny, (b ?? new DirectPlan()).PacDeny) && SameSet((a ?? new DirectPlan()).AiApps, (b ?? new DirectPlan()).AiApps);
    }
    public static bool EngineChange(DirectPlan a, DirectPlan b) {
      // Narrower than Same: changes to PacDeny and AiApps are ignored, and CorpLan counts only
      // through CorpMode, so flipping CorpLan while Apps is non-empty reports no change.
      return (a ?? new DirectPlan()).CorpMode != (b ?? new DirectPlan()).CorpMode || (a ?? new DirectPlan()).OfficeLan != (b ?? new DirectPlan()).OfficeLan || !SameSet((a ?? new DirectPlan()).Apps, (b ?? new DirectPlan()).Apps) || !SameSet((a ?? new DirectPlan()).PacBlock, (b ?? new DirectPlan()).PacBlock);
    }
    public DirectPlan With(List<CorpAdapter> corp) {
      // Returns a plan carrying the new adapters; the string arrays are shared with this plan, not
      // copied.
      return new DirectPlan { Apps = Apps, CorpLan = CorpLan, Corp = corp ?? new List<CorpAdapter>(), PacBlock = PacBlock, AiApps = AiApps, PacDeny = PacDeny, OfficeLan = OfficeLan };
    }
    private static bool SameSet(string[] a, string[] b) {
      HashSet<string> set = new HashSet<string>(a ?? new string[0], StringComparer.OrdinalIgnoreCase);
      return set.SetEquals(b ?? new string[0]);
    }
    public static string[] AiAppsFrom(IEnumerable<string> apps) {
      return (apps ?? new string[0]).Where(delegate(string a) {
        // Keeps entries that match any ProtectedApps pattern, drops case-insensitive duplicates,
        // then keeps the first AiMax (8) in input order.
        return !string.IsNullOrEmpty(a) && EngineConfig.ProtectedApps.Any(delegate(string p) { return Regex.IsMatch(a, p); });
      }).Distinct(StringComparer.OrdinalIgnoreCase).Take(AiMax).ToArray();
    }
  }
  public static class DirectValidator {
    public static DirectPlan Validate(DirectRequest d, Routing routing, DirectProbe probe = null, Func<string, bool> adminOnly = null) {
      DirectPlan plan = new DirectPlan();
      // A null request yields a default plan, which is inactive.
      if (d == null) return plan;
      string[] rawApps = d.apps ?? new string[0];
      string[] rawBlock = d.pac_block ?? new string[0];
      string[] rawDeny = d.pac_deny ?? new string[0];
      // Any count over its cap, any null entry, or a deny entry longer than 260 characters rejects
      // the whole request before any app is probed.
      if (rawApps.Length > DirectPlan.DnsMax || rawBlock.Length > DirectPlan.PacMax || rawDeny.Length > DirectPlan.DnsMax || rawApps.Concat(rawBlock).Concat(rawDeny).Any(delegate(string x) { return x == null; }) || rawDeny.Any(delegate(string x) { return x.Length > 260; })) throw new ArgumentException("invalid_direct");
      // Each PAC entry goes through CorpNetworks.Endpoint up front; the result is not kept here,
      // and AddDirect calls it again when it builds the block filters.
      foreach (string endpoint in rawBlock) CorpNetworks.Endpoint(endpoint);
      probe = probe ?? DirectProbe.Live();
      adminOnly = adminOnly ?? DirectApps.AdminOnly;
      string[] routed = routing == null || routing.apps == null ? new string[0] : routing.apps;
      List<string> apps = new List<string>();
      foreach (string a in rawApps) {
        // Duplicate apps are skipped by case-insensitive match, so only the first spelling is
        // checked and kept.
        if (apps.Contains(a, StringComparer.OrdinalIgnoreCase)) continue;
        if (routed.Contains(a, StringComparer.OrdinalIgnoreCase) || rawDeny.Contains(a, StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("invalid_direct_app");
        if (!RoutingValidator.UsableApp(a, probe.Exists ?? File.Exists, probe.Reparse)) throw new ArgumentException("invalid_direct_app");
        // Apps already accepted are passed to the check; only the "ok" and "unsigned" verdicts
        // pass.
        string verdict = DirectApps.Check(a, probe, apps);
        if (verdict != "ok" && verdict != "unsigned") throw new ArgumentException("invalid_direct_app");
        bool managed;
        // An exception from the admin check counts as not managed, which rejects the app.
        try { managed = adminOnly(a); } catch { managed = false; }
        if (!managed) throw new ArgumentException("invalid_direct_app");
        apps.Add(a);
      }
      plan.Apps = apps.ToArray();
      plan.CorpLan = d.corp;
      // office_lan defaults to true when the request leaves it null; only an explicit false turns
      // it off.
      plan.OfficeLan = d.office_lan == true || d.office_lan == null;
      // PAC entries are deduplicated case-sensitively, deny entries case-insensitively.
      plan.PacBlock = rawBlock.Distinct().ToArray();
      plan.PacDeny = rawDeny.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
      // AI apps come from the routed apps, not the direct ones, and only for an active plan. For
      // example, a request with no apps, no corp flag and no PAC entries gets none, even if some
      // routed apps match.
      plan.AiApps = plan.Active ? DirectPlan.AiAppsFrom(routed) : new string[0];
      return plan;
    }
  }
}
