/*
 * Pauses or removes software products that ProxyFinder detects, and journals each change as JSON
 * under Dir so it can be undone later. Scan reports what is present, plus earlier clean records
 * that can still be restored; in machine scope it also issues a token that Clean must present
 * within TokenMinutes. Pause stops services and processes and switches off the user's proxy,
 * logging steps to paused.json for Resume. Clean goes further, running uninstallers, moving
 * folders into a per-record backup folder and deleting autostart entries, with steps logged to
 * records.json for Restore. Each step is saved before the change it describes, and undo replays
 * steps in reverse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace Priredor {
    public sealed class ProxyCleaner {
        public enum Scope { Machine, User }
        /// <summary>
        /// Every public operation that reads or writes the journals holds this lock, so pause,
        /// resume, clean and restore never interleave on one instance.
        /// </summary>
        readonly object gate = new object();
        readonly IProxyHost host;
        /// <summary>
        /// Read returns null for a missing file, which Load treats as an empty journal; Read, Write
        /// and Log are public so they can be replaced.
        /// </summary>
        public Func<string, string> Read = p => File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : null;
        public Action<string, string> Write = (p, t) => File.WriteAllText(p, t, Encoding.UTF8);
        public Action<string> Log = l => { };
        /// <summary>
        /// Upper bound, in one-second polls, on how long Uninstall waits for files to disappear
        /// after the uninstaller exits; UninstallMs instead limits the uninstaller process itself.
        /// </summary>
        public int UninstallWaitSeconds = 120;
        public const int UninstallMs = 120000;
        public const int TokenMinutes = 10;
        public const int KeepDays = 90;
        public const string NsisArgs = "/S";
        public const string InnoArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";
        public string Dir { get { return dir; } }
        readonly string dir;
        readonly Scope scope;
        /// <summary>
        /// Last token handed out by Scan in machine scope and when it was made; Clean compares
        /// against both and then clears the token.
        /// </summary>
        string token; DateTime tokenAt;
        /// <summary>
        /// Program paths gathered during one Resume call from "kill" steps; Resume returns them and
        /// empties the list before it finishes.
        /// </summary>
        readonly List<string> relaunch = new List<string>();

        public ProxyCleaner(IProxyHost host, string dir, Scope scope) {
            this.host = host; this.dir = dir; this.scope = scope;
        }
        string RecordsPath { get { return Path.Combine(dir, "records.json"); } }
        string PausedPath { get { return Path.Combine(dir, "paused.json"); } }
        /// <summary>
        /// 4 &lt;&lt; 20 allows JSON text of up to 4,194,304 characters; a fresh serializer is
        /// built for each call.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 4 << 20, RecursionLimit = 16 }; }
        /// <summary>
        /// Returns an empty journal when the file is missing, the JSON parses to null or has no
        /// records list, or deserializing throws anything other than an IO or access error; those
        /// two errors propagate to the caller.
        /// </summary>
        ProxyRecordFile Load(string path) {
            try {
                var json = Read(path);
                if (json == null) return new ProxyRecordFile();
                var f = Json().Deserialize<ProxyRecordFile>(json);
                return f != null && f.records != null ? f : new ProxyRecordFile();
            } catch (Exception e) when (!(e is IOException || e is UnauthorizedAccessException)) { return new ProxyRecordFile(); }
        }
        /// <summary>
        /// Creates Dir first because the first save may come before any folder exists, then
        /// overwrites the whole file with the serialized journal.
        /// </summary>
        void Save(string path, ProxyRecordFile f) { Directory.CreateDirectory(dir); Write(path, Json().Serialize(f)); }
        /// <summary>
        /// Rejects null or empty lists, more than 32 ids, any id ProxyFinder.Product does not know,
        /// and duplicates, all with the same "unknown_product" message.
        /// </summary>
        static void Check(string[] ids) {
            if (ids == null || ids.Length == 0 || ids.Length > 32 || ids.Any(id => ProxyFinder.Product(id) == null) || ids.Distinct().Count() != ids.Length)
                throw new ArgumentException("unknown_product");
        }
        /// <summary>
        /// Builds the record name from the current time and the product id; if that name is already
        /// taken, it appends -2, -3 and so on until it is free. Two cleans of one id within the
        /// same second therefore give names ending in id and id-2.
        /// </summary>
        string Stamp(string id, ProxyRecordFile f) {
            var a = host.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + id;
            var r = a;
            for (var i = 2; f.records.Any(x => x.record == r); i++) r = a + "-" + i.ToString(CultureInfo.InvariantCulture);
            return r;
        }
        /// <summary>
        /// Timestamp with its UTC offset. Because every field has a fixed width, ordinal string
        /// sorts on it follow time order when the offsets match.
        /// </summary>
        string At() { return host.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Found products come first; stored records that are neither restored nor blocked from
        /// restore are then added, newest first, only for ids not already listed. These added items
        /// show zero parts and no running or present flag, so the caller still sees cleans that can
        /// be undone.
        /// </summary>
        public ProxyResult Scan(string sid) {
            lock (gate) {
                var found = ProxyFinder.Scan(host, sid);
                var paused = Load(PausedPath).records;
                var records = Prune(Load(RecordsPath)).records;
                var items = new List<ProxyFoundItem>();
                foreach (var f in found) items.Add(Item(f, paused, records));
                // Restorable(x) == null is the restorable case, so records whose uninstall ran or
                // whose backups are all gone are left out.
                foreach (var r in records.Where(x => x.restored == null && Restorable(x) == null).OrderByDescending(x => x.at, StringComparer.Ordinal)) {
                    if (items.Any(i => i.id == r.id)) continue;
                    items.Add(new ProxyFoundItem {
                        id = r.id, parts = Parts(null), paused = paused.Any(x => x.id == r.id),
                        cleared = r.at, unverified = new string[0]
                    });
                }
                // A new 16-byte random token, written as 32 hex characters, replaces any earlier
                // one on each machine-scope scan. User scope never gets a token.
                if (scope == Scope.Machine) {
                    var bytes = new byte[16];
                    using (var g = RandomNumberGenerator.Create()) g.GetBytes(bytes);
                    token = string.Concat(bytes.Select(x => x.ToString("x2")));
                    tokenAt = host.Now;
                }
                return new ProxyResult { found = items.ToArray(), token = scope == Scope.Machine ? token : null };
            }
        }
        /// <summary>
        /// The key set is fixed. "daemons", "helpers" and "agents" are always 0, and a null finding
        /// (a record with nothing installed) gives 0 or false for every key.
        /// </summary>
        static Dictionary<string, object> Parts(ProxyFound f) {
            return new Dictionary<string, object> {
                { "apps", f == null ? 0 : f.Folders.Count + f.Learned.Count },
                { "daemons", 0 }, { "helpers", 0 }, { "agents", 0 },
                { "processes", f == null ? 0 : f.Fronts.Count + f.Cores.Count },
                { "vpn", f != null && f.Nics.Any(n => n.Up && n.DefaultRoute) },
                { "services", f == null ? 0 : f.Services.Count },
                { "adapters", f == null ? 0 : f.Nics.Count(n => n.Up) },
                { "autostart", f == null ? 0 : f.Runs.Count + f.Tasks.Count },
                { "proxy", f != null && f.Proxy }
            };
        }
        /// <summary>
        /// cleared is the time of the newest unrestored record for this product, or null when it
        /// was never cleaned or every clean was restored.
        /// </summary>
        static ProxyFoundItem Item(ProxyFound f, List<ProxyRecord> paused, List<ProxyRecord> records) {
            var prior = records.Where(r => r.id == f.Product.Id && r.restored == null).OrderByDescending(r => r.at, StringComparer.Ordinal).FirstOrDefault();
            return new ProxyFoundItem {
                id = f.Product.Id, running = f.Running, present = true, parts = Parts(f),
                paused = paused.Any(x => x.id == f.Product.Id),
                cleared = prior != null ? prior.at : null, unverified = f.Hits.ToArray()
            };
        }

        /// <summary>
        /// Ids are validated before the scope check and before the lock, so bad input fails the
        /// same way in either scope.
        /// </summary>
        public ProxyResult Pause(string[] ids, string sid) {
            Check(ids);
            if (scope != Scope.Machine) throw new InvalidOperationException("machine_only");
            lock (gate) {
                var state = Load(PausedPath);
                var paused = new List<string>();
                var left = new List<ProxyLeft>();
                var snap = ProxyFinder.Snapshot.Take(host, sid);
                foreach (var id in ids) {
                    var found = ProxyFinder.Find(host, ProxyFinder.Product(id), sid, snap);
                    var rec = state.records.FirstOrDefault(r => r.id == id);
                    // A product that is already paused reuses its existing record, so the start
                    // types saved the first time are kept and not overwritten by the now-disabled
                    // state.
                    if (rec == null) { rec = new ProxyRecord { record = id, id = id, op = "pause", at = At(), user = sid }; state.records.Add(rec); }
                    // Saved before Halt so the record exists on disk even if Halt is cut short;
                    // Halt saves again after each step it adds.
                    Save(PausedPath, state);
                    Halt(found, rec, true, () => Save(PausedPath, state));
                    var remaining = Remaining(found);
                    if (remaining > 0) left.Add(new ProxyLeft { id = id, reason = "in_use" }); else paused.Add(id);
                    // A record with no steps has nothing for Resume to undo, so it is dropped
                    // rather than left to mark the product as paused.
                    if (rec.steps.Count == 0) state.records.Remove(rec);
                    Save(PausedPath, state);
                    Log("proxies pause " + id + (remaining > 0 ? " left in_use" : " ok"));
                }
                return new ProxyResult { paused = paused.ToArray(), left = left.ToArray() };
            }
        }

        /// <summary>
        /// forResume selects the step kind: "service" steps (with running state) are undone by
        /// Resume, "service_start_type" steps by Restore. Each step is added and saved before the
        /// change it records, so a crash still leaves the original value on disk.
        /// </summary>
        void Halt(ProxyFound f, ProxyRecord rec, bool forResume, Action saved) {
            var kind = forResume ? "service" : "service_start_type";
            foreach (var svc in f.Services) {
                var start = svc.Start;
                // A service already at start value 4, which is what this method sets, gets no
                // step, because recording it would make undo write back the disabled state. A
                // service already recorded under this kind is also skipped, which keeps the
                // first-known original value.
                if (!rec.steps.Any(s => s.kind == kind && s.name == svc.Name) && start != 4) {
                    rec.steps.Add(new ProxyStep { kind = forResume ? "service" : "service_start_type", name = svc.Name, was = ProxyFinder.StartName(start) ?? "Manual", running = svc.Running });
                    saved();
                }
                // Each service is disabled and then stopped in separate tries, so a failure on one
                // does not stop the others or the process kills below.
                try { if (start != 4) host.SetStart(svc.Name, 4); } catch (Exception e) { Log("proxies service " + svc.Name + " not disabled " + e.GetType().Name); }
                try { if (svc.Running) host.StopService(svc.Name); } catch (Exception e) { Log("proxies service " + svc.Name + " not stopped " + e.GetType().Name); }
            }
            if (forResume) {
                foreach (var front in f.Fronts) {
                    // Front-end paths are kept only for a pause, so Resume can offer to relaunch
                    // them; one step per path, compared without case.
                    if (!rec.steps.Any(s => s.kind == "kill" && Same(s.from, front.Path))) {
                        rec.steps.Add(new ProxyStep { kind = "kill", name = front.Name, from = front.Path });
                        saved();
                    }
                }
            }
            // At most two kill passes. Each pass rescans the system, so processes restarted by
            // something else during the first pass get a second attempt; anything still alive is
            // counted later by Remaining.
            for (var i = 0; i < 2; i++) {
                var live = Live(f);
                if (live.Count == 0) break;
                foreach (var p in live) { try { host.Kill(p); } catch { } }
            }
            // Only the detected user's proxy settings are touched. The old settings are recorded
            // in full, then the proxy is disabled and the PAC address cleared, while the server
            // string is kept.
            if (f.Proxy && f.Sid != null) {
                try {
                    var inet = host.Internet(f.Sid);
                    if (ProxyFinder.InetOn(inet)) {
                        rec.steps.Add(new ProxyStep { kind = "proxy", hive = f.Sid, proxy = inet });
                        saved();
                        host.SetInternet(f.Sid, new ProxyInet { enable = 0, server = inet.server, pac = null });
                    }
                } catch (Exception e) { Log("proxies proxy not switched off " + e.GetType().Name); }
            }
        }
        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Rescans from a fresh snapshot each time, so the count reflects processes alive now, not
        /// at the time f was found.
        /// </summary>
        List<ProxyProc> Live(ProxyFound f) {
            var again = ProxyFinder.Find(host, f.Product, f.Sid, ProxyFinder.Snapshot.Take(host, f.Sid));
            return again.Fronts.Concat(again.Cores).ToList();
        }
        int Remaining(ProxyFound f) { return Live(f).Count; }

        public ProxyResult Resume() { return Resume(null); }
        /// <summary>
        /// only limits the run to one product id; the public overload passes null, which resumes
        /// every paused record.
        /// </summary>
        ProxyResult Resume(string only) {
            if (scope != Scope.Machine) throw new InvalidOperationException("machine_only");
            lock (gate) {
                var state = Load(PausedPath);
                var resumed = new List<string>();
                var left = new List<ProxyLeft>();
                foreach (var rec in state.records.Where(r => only == null || r.id == only).ToList()) {
                    var product = ProxyFinder.Product(rec.id);
                    var ok = true;
                    // Steps are undone in reverse order of recording. A copy is iterated because
                    // steps are removed from the record as they complete.
                    foreach (var step in rec.steps.ToList().Reverse<ProxyStep>().ToList()) {
                        var refused = false;
                        try {
                            if (product == null) throw new InvalidOperationException("refused");
                            if (step.kind == "proxy") {
                                var now = host.Internet(step.hive);
                                // The proxy is restored only in the hive of the user who paused
                                // and only while it is still off, so settings the user turned on
                                // since the pause are not overwritten.
                                if (step.hive == rec.user && !ProxyFinder.InetOn(now)) host.SetInternet(step.hive, step.proxy);
                            } else if (step.kind == "service") {
                                if (!ProxyFinder.ServiceName(product, step.name)) throw new InvalidOperationException("refused");
                                if (host.Services().Any(x => Same(x.Name, step.name))) {
                                    // refused stays true only while SetStart runs. If SetStart
                                    // throws, the step is kept for a later Resume. Any other
                                    // failure, such as a name check or StartService error, still
                                    // drops the step but marks the record as not ok.
                                    refused = true;
                                    var start = ProxyFinder.StartType(step.was);
                                    if (start >= 0) host.SetStart(step.name, start);
                                    refused = false;
                                    if (step.running) host.StartService(step.name);
                                }
                            } else if (step.kind == "kill") {
                                // The killed program is offered for relaunch only if
                                // ProxyFinder.LaunchOk approves the path for this user; duplicate
                                // paths are skipped without regard to case.
                                if (ProxyFinder.LaunchOk(host, rec.id, step.from, rec.user) && !relaunch.Contains(step.from, StringComparer.OrdinalIgnoreCase)) relaunch.Add(step.from);
                            }
                        } catch (Exception e) { ok = false; Log("proxies resume " + rec.id + " step " + step.kind + " " + e.GetType().Name); }
                        // When the product is no longer known, every step throws, and all of them
                        // are discarded so the record can empty out. The journal is saved after
                        // each removal so an interrupted resume does not repeat finished steps.
                        if (!refused || product == null) { rec.steps.Remove(step); Save(PausedPath, state); }
                    }
                    if (rec.steps.Count == 0) state.records.Remove(rec);
                    Save(PausedPath, state);
                    if (ok) resumed.Add(rec.id); else left.Add(new ProxyLeft { id = rec.id, reason = "refused" });
                    Log("proxies resume " + rec.id + (ok ? " ok" : " left"));
                }
                // With nothing left paused, the file is deleted; a failure to delete is ignored
                // because an empty journal reads the same as a missing one.
                try { if (state.records.Count == 0 && File.Exists(PausedPath)) File.Delete(PausedPath); } catch { }
                var relaunched = relaunch.ToArray();
                relaunch.Clear();
                return new ProxyResult { resumed = resumed.ToArray(), relaunch = relaunched, left = left.ToArray() };
            }
        }
        /// <summary>
        /// True while any paused record remains, including ones whose earlier resume left steps
        /// behind.
        /// </summary>
        public bool PausedAny() { lock (gate) return Load(PausedPath).records.Count > 0; }

        public ProxyResult Clean(string[] ids, string scanToken, string sid) {
            Check(ids);
            lock (gate) {
                // In machine scope, Clean needs the token from the latest Scan, an exact
                // case-sensitive match, and at most TokenMinutes (10) minutes since that scan;
                // otherwise nothing is changed.
                if (scope == Scope.Machine && (token == null || scanToken == null || !string.Equals(token, scanToken, StringComparison.Ordinal) || (host.Now - tokenAt).TotalMinutes > TokenMinutes))
                    throw new InvalidOperationException("scan_required");
                var file = Prune(Load(RecordsPath));
                var cleaned = new List<ProxyCleaned>();
                var left = new List<ProxyLeft>();
                var ask = new List<ProxyAsk>();
                foreach (var id in ids) {
                    var product = ProxyFinder.Product(id);
                    var found = ProxyFinder.Find(host, product, sid, ProxyFinder.Snapshot.Take(host, sid));
                    // Each id gets a new record with a unique name, even if the product was
                    // cleaned before. The record is added to the file only on its first save.
                    var rec = new ProxyRecord { record = Stamp(id, file), id = id, op = "clean", at = At(), user = sid };
                    // Handed to the clean helpers, which call it after each new step; Persist adds
                    // the record on first use and rewrites records.json every time.
                    Action saved = () => Persist(file, rec);
                    var left0 = scope == Scope.Machine ? CleanMachine(found, rec, ask, saved) : CleanUser(found, rec, ask, saved);
                    // A product with steps is reported with its record name. One with no steps is
                    // reported as cleaned without a record only when it has no left reason and no
                    // pending ask.
                    if (rec.steps.Count > 0) {
                        Persist(file, rec);
                        cleaned.Add(new ProxyCleaned { id = id, record = rec.record });
                    } else if (left0 == null && !ask.Any(a => a.id == id)) cleaned.Add(new ProxyCleaned { id = id, record = null });
                    if (left0 != null) left.Add(new ProxyLeft { id = id, reason = left0 });
                    Log("proxies clean " + id + (left0 != null ? " left " + left0 : " ok"));
                }
                // Clearing the token means each Scan authorizes one Clean; a second Clean needs a
                // new Scan.
                if (scope == Scope.Machine) token = null;
                return new ProxyResult { cleaned = cleaned.ToArray(), left = left.ToArray(), ask = ask.ToArray() };
            }
        }

        /// <summary>
        /// Contains compares by reference, so the same record object is added only once, however
        /// many times it is saved.
        /// </summary>
        void Persist(ProxyRecordFile file, ProxyRecord rec) {
            if (!file.records.Contains(rec)) file.records.Add(rec);
            Save(RecordsPath, file);
        }

        /// <summary>
        /// Returns the first failure reason met ("in_use", "timeout", "uninstaller_failed" or
        /// "refused") or null. Later failures are only logged or added to ask, and the remaining
        /// steps still run.
        /// </summary>
        string CleanMachine(ProxyFound f, ProxyRecord rec, List<ProxyAsk> ask, Action saved) {
            string first = null;
            var p = f.Product;
            var pausedFile = Load(PausedPath);
            var prior = pausedFile.records.FirstOrDefault(r => r.id == p.Id);
            // A paused product's original service start types and proxy settings move into the
            // clean record and its paused entry is deleted, so Resume no longer touches it and
            // Restore can bring them back.
            if (prior != null) {
                // Halt, called next, skips services that already have a "service_start_type" step,
                // so these pre-pause values win over the disabled state Halt would otherwise
                // record.
                foreach (var s in prior.steps.Where(x => x.kind == "service")) rec.steps.Add(new ProxyStep { kind = "service_start_type", name = s.name, was = s.was });
                foreach (var s in prior.steps.Where(x => x.kind == "proxy")) rec.steps.Add(new ProxyStep { kind = "proxy", hive = s.hive, proxy = s.proxy });
                if (rec.steps.Count > 0) saved();
                pausedFile.records.Remove(prior);
                Save(PausedPath, pausedFile);
            }
            Halt(f, rec, false, saved);
            if (Remaining(f) > 0) first = "in_use";
            // Folders that match a product dir marked as a user folder are left out here;
            // CleanUser handles those.
            var folders = f.Folders.Where(folder => !p.Dirs.Any(d => ProxyFinder.UserFolder(d) && Same(ProxyFinder.Full(ProxyFinder.Expand(host, d, f.Sid)), folder))).ToList();
            // Uninstallers are run only for folders strictly inside Program Files or Program Files
            // (x86), not the root itself, and only when an uninstaller sits directly in that
            // folder.
            foreach (var folder in folders.Where(folder => new[] { "ProgramFiles", "ProgramFiles(x86)" }.Any(v => { var b = host.Folder(v, f.Sid); return b != null && ProxyFinder.Inside(folder, b) && !Same(ProxyFinder.Full(b), folder); }))) {
                var u0 = f.Uninstallers.FirstOrDefault(x => Same(ProxyFinder.Full(Path.GetDirectoryName(x)), folder));
                if (u0 == null) continue;
                var failed = Uninstall(u0, folder, p);
                // The step records the product's configured uninstaller entry whose expanded path
                // matches, not the path found on disk.
                if (failed == null) { rec.steps.Add(new ProxyStep { kind = "uninstalled", by = p.Uninstallers.First(c => Same(ProxyFinder.Full(ProxyFinder.Expand(host, c, f.Sid)), ProxyFinder.Full(u0))) }); saved(); } else if (first == null) first = failed;
            }
            foreach (var e in f.Keys) {
                // Only keys whose name is a brace-wrapped GUID are passed to msiexec, which also
                // keeps the command-line argument to that fixed shape.
                if (!Regex.IsMatch(e.Key ?? "", @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}\z")) continue;
                int code;
                try { code = host.Run(Path.Combine(host.SystemRoot, "System32", "msiexec.exe"), "/x " + e.Key + " /qn", UninstallMs); } catch { code = -2; }
                // msiexec exit code 3010 means success with a restart required, so it counts as
                // success. The host's -1 is reported as a timeout, and -2 marks a Run call that
                // threw.
                if (code == 0 || code == 3010) { rec.steps.Add(new ProxyStep { kind = "uninstalled", by = "msi:" + e.DisplayName }); saved(); } else if (first == null) first = code == -1 ? "timeout" : "uninstaller_failed";
            }
            foreach (var folder in folders) {
                var dir = folder;
                // Checked again after the uninstall steps, so folders those steps already removed
                // or changed are skipped and not moved.
                if (!ProxyFinder.FolderValid(host, p, dir)) continue;
                if (!Move(dir, rec, saved)) ask.Add(new ProxyAsk { id = p.Id, what = "drag_app" });
            }
            foreach (var folder0 in f.Learned) {
                var dir = folder0;
                if (!ProxyFinder.FolderValid(host, p, dir)) continue;
                // A learned folder that fails the portable check is not moved; the user is asked
                // to delete it, and told where it is.
                if (!ProxyFinder.PortableFolderOk(host, dir, f.Sid)) { ask.Add(new ProxyAsk { id = p.Id, what = "delete_folder", where = ProxyFinder.Where(host, dir, f.Sid) }); continue; }
                if (!Move(dir, rec, saved)) ask.Add(new ProxyAsk { id = p.Id, what = "drag_app" });
            }
            foreach (var r in f.Runs) {
                try {
                    var values = host.RunValues(r.Key);
                    string data;
                    // A value missing at this point gets no step, so Restore never recreates
                    // something that was already gone.
                    if (values == null || !values.TryGetValue(r.Value, out data)) continue;
                    // The value data is recorded and saved before the delete, so Restore can write
                    // it back.
                    rec.steps.Add(new ProxyStep { kind = "run_value", hive = r.Key, name = r.Value, data = data });
                    saved();
                    host.DeleteRunValue(r.Key, r.Value);
                } catch (Exception e) { Log("proxies run value not removed " + e.GetType().Name); if (first == null) first = "refused"; }
            }
            foreach (var t in f.Tasks) {
                try {
                    var xml = host.TaskXml(t);
                    if (xml == null) continue;
                    Directory.CreateDirectory(Path.Combine(dir, rec.record));
                    // Named after the current step count, so task files in one record do not
                    // collide; Restore accepts only names of the form task-N.xml with one to three
                    // digits.
                    var file = "task-" + rec.steps.Count.ToString(CultureInfo.InvariantCulture) + ".xml";
                    Write(Path.Combine(dir, rec.record, file), xml);
                    rec.steps.Add(new ProxyStep { kind = "task", name = t, xml = file });
                    saved();
                    host.DeleteTask(t);
                } catch (Exception e) { Log("proxies task not removed " + e.GetType().Name); if (first == null) first = "refused"; }
            }
            if (f.Sid != null) {
                try {
                    var inet = host.Internet(f.Sid);
                    var ports = new List<int>();
                    if (inet != null) {
                        // Server ports count only while the proxy is enabled, but PAC ports always
                        // count. A loopback proxy is treated as dead only when no listed port has
                        // a listening process (PID 0 from the host).
                        if (inet.enable != 0) ports.AddRange(ProxyFinder.LoopbackPorts(inet.server));
                        ports.AddRange(ProxyFinder.LoopbackPorts(inet.pac));
                    }
                    if (ports.Count > 0 && ports.All(port => host.ListenerPid(port) == 0)) {
                        rec.steps.Add(new ProxyStep { kind = "dead_proxy", hive = f.Sid, proxy = inet });
                        saved();
                        // Same switch-off as Halt: disable, keep the server string, clear the PAC
                        // address.
                        host.SetInternet(f.Sid, new ProxyInet { enable = 0, server = inet.server, pac = null });
                    }
                } catch (Exception e) { Log("proxies dead proxy not switched off " + e.GetType().Name); }
            }
            return first;
        }

        /// <summary>
        /// Handles only product dirs marked as user folders that the finder actually found. A
        /// folder with a live process inside it is skipped and reported as in use.
        /// </summary>
        string CleanUser(ProxyFound f, ProxyRecord rec, List<ProxyAsk> ask, Action saved) {
            string first = null;
            var p = f.Product;
            foreach (var d in p.Dirs.Where(ProxyFinder.UserFolder)) {
                var folder = ProxyFinder.Full(ProxyFinder.Expand(host, d, f.Sid));
                if (folder == null || !f.Folders.Any(x => Same(x, folder))) continue;
                if (Live(f).Any(x => ProxyFinder.Inside(x.Path, folder))) { first = "in_use"; continue; }
                var u0 = f.Uninstallers.FirstOrDefault(x => Same(ProxyFinder.Full(Path.GetDirectoryName(x)), folder));
                if (u0 != null) {
                    var failed = Uninstall(u0, folder, p);
                    if (failed == null) { rec.steps.Add(new ProxyStep { kind = "uninstalled", by = p.Uninstallers.First(c => Same(ProxyFinder.Full(ProxyFinder.Expand(host, c, f.Sid)), ProxyFinder.Full(u0))) }); saved(); }
                    else if (first == null) first = failed;
                }
                // The folder is moved only if it still passes FolderValid after the uninstaller
                // ran.
                if (ProxyFinder.FolderValid(host, p, folder)) if (!Move(folder, rec, saved)) ask.Add(new ProxyAsk { id = p.Id, what = "drag_app" });
            }
            return first;
        }

        /// <summary>
        /// Maps known uninstaller file names to silent-mode switches, compared without case. Any
        /// other name returns null, and Uninstall then fails without running anything.
        /// </summary>
        public static string UninstallArgs(string file) {
            var name = Path.GetFileName(file ?? "");
            if (Same(name, "unins000.exe")) return InnoArgs;
            if (Same(name, "uninstall.exe") || Same(name, "uninst.exe") || (name.StartsWith("Uninstall ", StringComparison.OrdinalIgnoreCase) && name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))) return NsisArgs;
            return null;
        }

        /// <summary>
        /// Returns null on success, or "timeout" (host exit code -1) or "uninstaller_failed". Exit
        /// code 0 is not enough on its own: a product executable left in the folder after the wait
        /// also counts as a failure.
        /// </summary>
        string Uninstall(string file, string folder, ProxyProduct p) {
            var args = UninstallArgs(file);
            if (args == null) return "uninstaller_failed";
            int code;
            try { code = host.Run(file, args, UninstallMs); }
            catch { return "uninstaller_failed"; }
            if (code == -1) return "timeout";
            if (code != 0) return "uninstaller_failed";
            // Polls once a second, up to UninstallWaitSeconds times, while the uninstaller or any
            // product executable is still on disk. Only the executables decide the result below.
            for (var i = 0; i < UninstallWaitSeconds && (File.Exists(file) || p.Processes.Any(exe => File.Exists(Path.Combine(folder, exe))));
                    i++) System.Threading.Thread.Sleep(1000);
            return p.Processes.Any(exe => File.Exists(Path.Combine(folder, exe))) ? "uninstaller_failed" : null;
        }

        /// <summary>
        /// Moves the folder into this record's backup folder and returns true, or returns false so
        /// the caller asks the user to move it instead.
        /// </summary>
        bool Move(string folder, ProxyRecord rec, Action saved) {
            ProxyStep step = null;
            try {
                var back = Path.Combine(dir, rec.record);
                Directory.CreateDirectory(back);
                // The target name is the number of earlier move steps, a dash, then the folder
                // name; the second folder moved, named App, lands at 1-App.
                var to = Path.Combine(back, rec.steps.Count(s => s.kind == "move").ToString(CultureInfo.InvariantCulture) + "-" + Path.GetFileName(folder));
                // An existing target is not overwritten; the caller asks the user to move the
                // folder instead.
                if (Directory.Exists(to) || File.Exists(to)) return false;
                step = new ProxyStep { kind = "move", from = folder, to = to };
                rec.steps.Add(step);
                saved();
                MoveDirectory(folder, to);
                return true;
            } catch (Exception e) {
                Log("proxies move " + rec.id + " " + e.GetType().Name);
                // The step is dropped only if nothing reached the target, so a record still points
                // to any partial copy left behind.
                if (step != null && !Directory.Exists(step.to)) { rec.steps.Remove(step); try { saved(); } catch { } }
                return false;
            }
        }
        /// <summary>
        /// Refuses a source that is a reparse point. On the same drive root this is a plain rename;
        /// across drives the tree is copied and then the source is deleted.
        /// </summary>
        void MoveDirectory(string from, string to) {
            if (host.Reparse(from)) throw new IOException("reparse");
            if (Same(Path.GetPathRoot(ProxyFinder.Full(from)), Path.GetPathRoot(ProxyFinder.Full(to)))) Directory.Move(from, to);
            else {
                // A failed copy removes the partial target before rethrowing, so the source is
                // deleted only after a full copy.
                try { Copy(from, to); } catch { try { Directory.Delete(to, true); } catch { } throw; }
                Directory.Delete(from, true);
            }
        }
        /// <summary>
        /// Recursive copy that throws on the first reparse file or directory. File.Copy here does
        /// not overwrite.
        /// </summary>
        void Copy(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from)) {
                if (host.Reparse(f)) throw new IOException("reparse");
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            }
            foreach (var d in Directory.GetDirectories(from)) {
                if (host.Reparse(d)) throw new IOException("reparse");
                Copy(d, Path.Combine(to, Path.GetFileName(d)));
            }
        }

        /// <summary>
        /// Null means the record can be restored. Otherwise this returns why not: already restored,
        /// an uninstaller ran, or every moved folder's backup is missing. A record with no moves
        /// and no uninstall counts as restorable.
        /// </summary>
        static string Restorable(ProxyRecord r) {
            if (r.restored != null) return "restored";
            if (r.steps.Any(s => s.kind == "uninstalled")) return "uninstalled";
            var moves = r.steps.Where(s => s.kind == "move").ToList();
            if (moves.Count > 0 && moves.All(s => !Directory.Exists(s.to))) return "gone";
            return null;
        }
        /// <summary>
        /// Drops records older than KeepDays (90) only when they can no longer be restored; records
        /// that are still restorable, or whose time fails to parse, are kept.
        /// </summary>
        ProxyRecordFile Prune(ProxyRecordFile f) {
            var cut = host.Now.AddDays(-KeepDays);
            f.records.RemoveAll(r => Restorable(r) != null && DateTime.TryParse(r.at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var a) && a < cut);
            return f;
        }
        public ProxyResult Records() {
            lock (gate) {
                var f = Prune(Load(RecordsPath));
                return new ProxyResult {
                    records = f.records.OrderByDescending(r => r.at, StringComparer.Ordinal).Take(50).Select(r => {
                        var why = Restorable(r);
                        return new ProxyRecordInfo { record = r.record, id = r.id, at = r.at, restorable = why == null, why = why };
                    }).ToArray()
                };
            }
        }

        /// <summary>
        /// Accepts only names shaped like Stamp output: date, time, a lowercase id of 1 to 40
        /// characters and an optional -N suffix of up to three digits, 80 characters at most.
        /// </summary>
        public static bool RecordName(string record) {
            return record != null && record.Length <= 80 && Regex.IsMatch(record, @"^[0-9]{8}-[0-9]{6}-[a-z0-9_]{1,40}(-[0-9]{1,3})?\z");
        }
        /// <summary>
        /// Undoes a clean record's steps newest first. Each step that succeeds is removed and saved
        /// at once, so a repeated call only retries the steps left over.
        /// </summary>
        public ProxyResult Restore(string record) {
            lock (gate) {
                if (!RecordName(record)) throw new ArgumentException("unknown_record");
                var file = Load(RecordsPath);
                var rec = file.records.FirstOrDefault(r => r.record == record);
                if (rec == null) throw new ArgumentException("unknown_record");
                var product = ProxyFinder.Product(rec.id);
                if (product == null) throw new ArgumentException("unknown_product");
                var why = Restorable(rec);
                if (why != null) return new ProxyResult { ok = false, error = why };
                var restored = new List<string>();
                var left = new List<ProxyLeft>();
                var backup = Path.Combine(dir, rec.record);
                foreach (var step in rec.steps.ToList().Reverse<ProxyStep>().ToList()) {
                    string reason = null;
                    try {
                        switch (step.kind) {
                            case "move":
                                // The original path must match a product dir of the kind this
                                // scope handles (user dirs in user scope, machine dirs in machine
                                // scope), or be a portable folder that passes PortableFolderOk in
                                // machine scope.
                                if (!product.Dirs.Any(d => Same(ProxyFinder.Full(ProxyFinder.Expand(host, d, rec.user)), ProxyFinder.Full(step.from)) && (scope == Scope.User) == ProxyFinder.UserFolder(d)) && !(product.Portable && scope == Scope.Machine && ProxyFinder.PortableFolderOk(host, step.from, rec.user))) { reason = "refused"; break; }
                                // The backup must lie inside this record's folder, still exist and
                                // have no reparse point on its path.
                                if (!ProxyFinder.Inside(step.to, backup) || !Directory.Exists(step.to) || ProxyFinder.ReparseChain(host, step.to)) { reason = "not_found"; break; }
                                if (!product.Processes.Any(exe => File.Exists(Path.Combine(step.to, exe)))) { reason = "refused"; break; }
                                // Never moves over something now at the original path, and needs
                                // an existing parent without reparse points.
                                if (Directory.Exists(step.from) || File.Exists(step.from)) { reason = "in_use"; break; }
                                var parent = Path.GetDirectoryName(ProxyFinder.Full(step.from));
                                if (parent == null || !Directory.Exists(parent) || ProxyFinder.ReparseChain(host, parent)) { reason = "refused"; break; }
                                MoveDirectory(step.to, step.from);
                                break;
                            case "service_start_type":
                                if (scope != Scope.Machine || !ProxyFinder.ServiceName(product, step.name)) { reason = "refused"; break; }
                                var start = ProxyFinder.StartType(step.was);
                                if (start < 0) { reason = "refused"; break; }
                                if (!host.Services().Any(s => Same(s.Name, step.name))) { reason = "not_found"; break; }
                                host.SetStart(step.name, start);
                                break;
                            case "run_value":
                                // Run values are written back only to the machine hives or the
                                // hive of the user who cleaned, and only for names the product
                                // owns.
                                if (scope != Scope.Machine || !ProxyFinder.RunName(product, step.name) || (step.hive != "HKLM" && step.hive != "HKLM32" && step.hive != rec.user)) { reason = "refused"; break; }
                                var runs = host.RunValues(step.hive);
                                // An existing value of the same name is treated as in use and left
                                // untouched.
                                if (runs != null && runs.ContainsKey(step.name)) { reason = "in_use"; break; }
                                host.SetRunValue(step.hive, step.name, step.data);
                                break;
                            case "task":
                                // The file-name pattern keeps the read inside the backup folder;
                                // an existing task with the same name is not replaced.
                                if (scope != Scope.Machine || !ProxyFinder.TaskName(product, step.name) || step.xml == null || !Regex.IsMatch(step.xml, @"^task-[0-9]{1,3}\.xml\z")) { reason = "refused"; break; }
                                if (host.Tasks().Any(t => Same(t, step.name))) { reason = "in_use"; break; }
                                var xml = Read(Path.Combine(backup, step.xml));
                                if (xml == null) { reason = "not_found"; break; }
                                host.AddTask(step.name, xml);
                                break;
                            // Proxy steps are not replayed. continue skips the bookkeeping below,
                            // so they stay in the record but are not counted as left and do not
                            // block marking it restored.
                            case "proxy":
                            case "dead_proxy":
                                continue;
                            default: reason = "refused"; break;
                        }
                    } catch (Exception e) { reason = "refused"; Log("proxies restore " + rec.id + " step " + step.kind + " " + e.GetType().Name); }
                    if (reason == null) { restored.Add(step.kind); rec.steps.Remove(step); Save(RecordsPath, file); } else left.Add(new ProxyLeft { id = rec.id, step = step.kind, reason = reason });
                }
                // The record is stamped restored only when no step was left. Restorable then
                // reports it as restored, and Prune may delete it once it is old enough.
                if (left.Count == 0) { rec.restored = At(); Save(RecordsPath, file); }
                Log("proxies restore " + rec.id + (left.Count == 0 ? " ok" : " left " + string.Join(",", left.Select(l => l.step + ":" + l.reason))));
                return new ProxyResult { restored = restored.ToArray(), left = left.ToArray() };
            }
        }
    }
}
