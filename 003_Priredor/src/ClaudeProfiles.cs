using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace Priredor {

public sealed class ClaudeProfiles {
	public const string StoreAtFile = "claude-store-at";
	public const string CarryFailedFile = "claude-carry-failed";
	public const string NotSameVolume = "not_same_volume";

	public string Live { get; private set; }
	private string store;
	public string Store { get { Ready(); return store; } }
	public ClaudeInstall Install;
	public Func<ClaudeInstall> Look;

	// Priredor writes the store in the background (see For); the other blocking directory operations wait for it.
	private System.Threading.Tasks.Task carrying;
	private string storeNote;
	private bool? sameDisk;

	public string LastFailure; // why the last move failed
	public string Step; // which step is running

	public Func<string, List<int>> RunningInside = ProcessesInside;
	public Action<int> End = EndProcess;
	public Action<string, string> MoveFolder = Directory.Move;
	// Moving a folder is not atomic: the program holding it may still be closing its files.
	public int MoveTries = 6, MoveWait = 500;

	public Func<string, bool> Undoable = RecycleBin.Undoable;
	public Action<string> Trash; // for tests; production uses RecycleBin.Send
	public bool Kept; // last Discard moved the folder into "discarded" instead of the recycle bin

	public ClaudeProfiles(string live, string store) {
		Live = live; this.store = store;
	}

	public static ClaudeProfiles Standard() {
		return Standard(ClaudeInstall.Standard());
	}

	public static ClaudeProfiles Standard(ClaudeInstall install) {
		var p = For(install, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Root);
		p.Look = ClaudeInstall.Standard;
		return p;
	}

	public static ClaudeProfiles For(ClaudeInstall install, string localAppData, Func<string, string> root) {
		var p = For(install.Live, localAppData, root);
		p.Install = install;
		return p;
	}

	public void Refresh() {
		if (Look == null) return;
		ClaudeInstall install;
		try { install = Look(); } catch { return; }
		if (install == null || install.Live == null) return;
		if (string.Equals(install.Live, Live, StringComparison.OrdinalIgnoreCase)) { Install = install; return; }
		// A store-kind install whose first Inside folder is the current Live keeps Live unchanged,
		// as does a new Live folder that does not exist yet.
		if (Install != null && Install.Kind == "store" && Install.Inside.Length > 0 &&
			string.Equals(Install.Inside[0], Live, StringComparison.OrdinalIgnoreCase) ||
			!Directory.Exists(install.Live)) return;
		Live = install.Live; Install = install;
	}

	private static string Root(string path) {
		try { return Path.GetPathRoot(Path.GetFullPath(path)); } catch { return null; }
	}
	private static bool SameRoot(string a, string b) {
		return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	public static ClaudeProfiles For(string live, string localAppData, Func<string, string> root) {
		string local = Path.Combine(localAppData, "Priredor", "claude");
		var parent = Path.GetDirectoryName(live);
		var two = !SameRoot(root(live), root(local));
		// When live is a drive root there is no parent to put the store beside, so the store stays
		// in Priredor's local folder and moves between them cross disks.
		if (two && parent == null) return new ClaudeProfiles(live, local) { sameDisk = false }; // root "C:\"
		string target = two ? Path.Combine(parent, "Priredor-claude") : local;
		var pin = ReadLine(Path.Combine(localAppData, "Priredor", StoreAtFile), 0);

		// Every place an earlier version of Priredor kept accounts, so none of them is lost.
		var from = new List<string>();
		if (!Same(target, local)) from.Add(local);
		if (pin != null && !Same(pin, target) && !Same(pin, local)) from.Add(pin);
		// Sources with no account left to carry are dropped; when none remain, the pin is updated
		// and no background work starts.
		from.RemoveAll(f => !Pending(f, target)); // nothing there to carry
		if (from.Count == 0) {
			Remember(localAppData, target, local);
			return new ClaudeProfiles(live, target) { sameDisk = true };
		}
		var failedFile = Path.Combine(localAppData, "Priredor", CarryFailedFile);
		// A carry that failed for this same target less than a day ago is not retried; the store
		// stays at the first old place and the note explains why.
		if (Same(ReadLine(failedFile, 0), target) && DateTime.TryParse(ReadLine(failedFile, 1), null, DateTimeStyles.RoundtripKind, out var when) && Now() - when < TimeSpan.FromDays(1))
			return new ClaudeProfiles(live, from[0]) { StoreNote = "not carried to " + Short(target) + ": failed earlier (" + ReadLine(failedFile, 2) + "), tried again a day later", sameDisk = SameRoot(root(live), root(from[0])) };
		var p = new ClaudeProfiles(live, target) { sameDisk = true };
		// The copy runs in the background; Store, StoreNote and the blocking operations call Ready
		// and wait for it, so no caller sees a half-carried store.
		p.carrying = System.Threading.Tasks.Task.Run(() => {
			int count = 0;
			foreach (var src in from) {
				int n; string bad;
				try { bad = Carry(src, target, out n); } catch (Exception e) { bad = Short(e); n = 0; }
				if (bad != null) {
					// On failure before any account reached the target, the store falls back to the
					// source that failed, so its accounts stay reachable; sameDisk is worked out again
					// for that folder. Once accounts were carried, the store stays at the target.
					if (count == 0) { p.store = src; p.sameDisk = SameRoot(root(live), root(src)); }
					p.StoreNote = "not carried to " + Short(target) + ": " + bad;
					// Line order in the failed file is fixed (target, round-trip time, reason),
					// because the check above reads lines 0, 1 and 2. Line breaks are flattened so
					// the reason stays on one line.
					try { File.WriteAllLines(failedFile, new[] { target, Now().ToString("o"), bad.Replace("\r", " ").Replace("\n", " ") }); } catch { }
					return;
				}
				count += n;
			}
			Remember(localAppData, target, local);
			try { File.Delete(failedFile); } catch { }
			if (count > 0) p.StoreNote = (two ? "kept beside Claude: " : "kept in Priredor's folder again: ") + Short(target) + " (" + count + " carried)";
		});
		return p;
	}

	public void Ready() {
		var task = carrying;
		if (task != null) try { task.Wait(); } catch { }
	}
	private static bool Same(string a, string b) {
		return a != null && b != null && string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
	}
	private static string ReadLine(string file, int n) {
		try { var lines = File.ReadAllLines(file); return lines.Length > n && lines[n].Length > 0 ? lines[n] : null; } catch { return null; }
	}
	// Only account folders not yet at the target count.
	private static bool Pending(string from, string to) {
		try { return Directory.Exists(from) && Directory.GetDirectories(from).Any(d => ClaudeAccount.ValidId(Path.GetFileName(d)) && !Directory.Exists(Path.Combine(to, Path.GetFileName(d)))); } catch { return false; }
	}
	private static void Remember(string localAppData, string target, string local) {
		var pin = Path.Combine(localAppData, "Priredor", StoreAtFile);
		try {
			if (Same(target, local)) { if (File.Exists(pin)) File.Delete(pin); }
			else { Directory.CreateDirectory(Path.GetDirectoryName(pin)); File.WriteAllText(pin, target); }
		} catch { }
	}
	// Each account is copied to a folder of its own and only named once it is all there, so an
	// interrupted copy is not mistaken for a kept account later.
	private static string Carry(string from, string to, out int count) {
		count = 0;
		if (!Directory.Exists(from)) return null;
		var parts = new List<string>();
		var done = new List<string>();
		try {
			foreach (var folder in Directory.GetDirectories(from)) {
				var name = Path.GetFileName(folder);
				if (!ClaudeAccount.ValidId(name)) continue;
				var dest = Path.Combine(to, name);
				// A leftover ".part" from an interrupted run is deleted and copied afresh; a
				// finished dest is never overwritten.
				var part = dest + ".part";
				if (Directory.Exists(dest)) continue;
				LongPath.DeleteTree(part);
				parts.Add(part);
				CopyTree(folder, part);
				Directory.Move(part, dest);
				// Once renamed, the entry points at dest, so a later failure also removes the
				// accounts already carried by this call and leaves the source whole.
				parts[parts.Count - 1] = dest;
				done.Add(folder);
			}
		} catch (Exception e) {
			foreach (var part in parts) { try { LongPath.DeleteTree(part); } catch { } }
			return Short(e);
		}
		// Only now that every account is all there and no accounts were left behind: take the
		// old copies as well.
		foreach (var folder in done) { try { LongPath.DeleteTree(folder); } catch { } }
		count = done.Count;
		return null;
	}
	private static void CopyTree(string from, string to) {
		Directory.CreateDirectory(to);
		foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
		foreach (var sub in Directory.GetDirectories(from)) CopyTree(sub, Path.Combine(to, Path.GetFileName(sub)));
	}

	public string StoreNote { get { Ready(); return storeNote; } set { storeNote = value; } }
	public bool SameDisk { get { return sameDisk ?? SameRoot(Root(Live), Root(Store)); } }

	public string Folder(string id) {
		if (!ClaudeAccount.ValidId(id)) throw new ClaudeProfileException("storage");
		return Path.Combine(Store, id);
	}

	public bool LiveExists { get { return Directory.Exists(Live); } }
	public bool Stored(string id) { return ClaudeAccount.ValidId(id) && Directory.Exists(Folder(id)); }

	// from is null when nobody was signed in. A failed move puts the old one back when it can.
	public void Use(string from, string to) {
		LastFailure = null;
		// Switching to the account already in place does nothing, but only while Live exists;
		// otherwise the stored copy is moved in.
		if (from == to && LiveExists) return;
		string target = Folder(to);
		// With no stored copy of the target, the current account is still parked, which leaves
		// Live empty (signed out).
		if (!Directory.Exists(target)) { Park(from); return; }
		string parked = Park(from);
		Step = "move";
		try { Move(target, Live); } catch {
			if (parked != null) {
				// Step changes to "restore" only when putting the parked account back also fails,
				// so callers can tell that Live may be missing.
				try { Move(parked, Live); } catch { Step = "restore"; }
			}
			throw new ClaudeProfileException("storage");
		}
	}

	// Every copy of the app running out of Live: the one under the home folder and the store folder.
	public void EndInside() {
		var roots = new List<string>();
		if (LiveExists) roots.Add(Live);
		if (Install != null)
			foreach (var root in Install.Inside)
				if (!roots.Contains(root, StringComparer.OrdinalIgnoreCase) && (root != Live || LiveExists)) roots.Add(root);
		var ended = new HashSet<int>();
		foreach (var root in roots) {
			List<int> pids;
			try { pids = RunningInside(root); } catch { continue; }
			// The HashSet ensures a process found under two roots is ended only once.
			foreach (var pid in pids) if (ended.Add(pid)) End(pid);
		}
	}

	public static List<int> ProcessesInside(string folder) {
		var pids = new List<int>();
		using (var search = new ManagementObjectSearcher("SELECT ProcessId,ExecutablePath FROM Win32_Process"))
			foreach (ManagementObject p in search.Get()) using (p) {
				if (ClaudeInstall.Under(p["ExecutablePath"] as string, folder)) pids.Add(Convert.ToInt32(p["ProcessId"]));
			}
		return pids;
	}
	private static void EndProcess(int pid) {
		try {
			using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(3000); }
		} catch { }
	}

	private void Move(string from, string to) {
		for (int attempt = 1; ; attempt++) {
			try { MoveFolder(from, to); return; }
			catch (Exception e) {
				// A cross-volume move is not retried, since waiting cannot fix it; LastFailure
				// carries the fixed NotSameVolume code.
				if (AcrossDisks(e, from, to)) { LastFailure = NotSameVolume; throw; }
				// Only IO and access errors, typical of files still held open, are retried:
				// MoveTries attempts MoveWait ms apart, 6 × 500 ms giving about 2.5 s of waiting.
				if (attempt >= MoveTries || !(e is IOException || e is UnauthorizedAccessException)) { LastFailure = Short(e); throw; }
				System.Threading.Thread.Sleep(MoveWait);
			}
		}
	}

	public static bool AcrossDisks(Exception e, string from, string to) {
		if (!(e is IOException)) return false;
		if (e.HResult == unchecked((int)0x80070011)) return true; // Windows: not same device
		// Without the Windows code, differing path roots are taken as a cross-disk move.
		return !SameRoot(Root(from), Root(to));
	}

	// What the point of failure reports: never the user's path, kept to the report size.
	private static string Short(Exception e) {
		return Short(e.GetType().Name + " 0x" + e.HResult.ToString("X8") + " " + e.Message);
	}
	private static string Short(string m) {
		foreach (var folder in new[] { Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.UserProfile }) {
			var p = Environment.GetFolderPath(folder);
			if (!string.IsNullOrEmpty(p)) m = m.Replace(p, "%" + folder + "%");
		}
		// Known user folders are swapped for %Name% tokens, then the text is cut to 300
		// characters.
		return m.Length > 300 ? m.Substring(0, 300) : m;
	}

	// Undo where Windows will actually put it back (conventional, non-removable, fixed volume);
	// anywhere else it is set aside in the store. Either way the folder is gone when this returns.
	public void Discard(string id) {
		Step = "discard"; Kept = false;
		string folder = Folder(id);
		if (!Directory.Exists(folder)) return;
		bool undoable;
		try { undoable = Undoable(folder); } catch { undoable = false; }
		if (!undoable) {
			try {
				var keep = Path.Combine(Store, "discarded");
				Directory.CreateDirectory(keep);
				// A UTC timestamp in the name, for example "abc-20240101120000", keeps earlier
				// discards of the same id from colliding, down to the second.
				Directory.Move(folder, Path.Combine(keep, id + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss")));
			} catch { throw new ClaudeProfileException("storage"); }
			Kept = true;
			return;
		}
		try {
			if (Trash != null) Trash(folder); else RecycleBin.Send(folder);
		} catch { throw new ClaudeProfileException("storage"); }
		// The recycle call can return without removing the folder; a folder still present counts
		// as a failure.
		if (Directory.Exists(folder)) throw new ClaudeProfileException("storage");
	}

	public string Park(string id) { // returns where it was parked, or null when there was nothing
		LastFailure = null; Step = "park";
		if (!LiveExists) return null;
		if (id == null) throw new ClaudeProfileException("unknown_current");
		string backup = Folder(id);
		// An existing stored copy is never overwritten; parking then fails rather than losing
		// either profile.
		if (Directory.Exists(backup)) throw new ClaudeProfileException("storage");
		try { Directory.CreateDirectory(Store); Move(Live, backup); } catch { throw new ClaudeProfileException("storage"); }
		return backup;
	}

	// Deleted with \\?\, so a deep folder inside the account is taken out too.
	public void Remove(string id, bool inUse = false) { Delete(inUse ? Live : Folder(id)); }
	public void RemoveLive() { Delete(Live); }
	private static void Delete(string folder) {
		try { LongPath.DeleteTree(folder); } catch { throw new ClaudeProfileException("storage"); }
	}

	public string LiveEmail { get { return Email(Live); } }
	public bool LiveSignedIn { get { return SignedIn(Live, DateTime.UtcNow); } }
	public bool OldCopySignedIn {
		get {
			string old = Install == null ? null : Install.OldCopy;
			try { return old != null && Directory.Exists(old) && SignedIn(old, DateTime.UtcNow); }
			catch { return false; }
		}
	}
	// Signed in when a cookie database holds a live session key; when one cannot be read,
	// the cached email decides.
	public static bool SignedIn(string folder, DateTime now) {
		// Chrome-style cookie times count microseconds from 1601-01-01 UTC; ticks are 100 ns, so
		// ticks/10 gives microseconds. An expires_utc of 0 marks a session cookie that never
		// expires.
		long webkit = (now - new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks / 10; // microseconds since 1601-01-01, like Chrome
		bool unread = false;
		foreach (var db in new[] { @"Network\Cookies", "Cookies" }) {
			var file = Path.Combine(folder, db);
			if (!File.Exists(file)) continue;
			var n = Sqlite.Scalar(file, "select count(*) from cookies where host_key in ('.claude.ai','claude.ai') and name='sessionKey' and (expires_utc=0 or expires_utc>" + webkit + ")");
			if (n > 0) return true; // alive, nothing else to read
			if (n == null) unread = true;
		}
		// A profile counts as signed in only when some cookie database could not be read and an
		// email is cached; a database that was read and held no live key never makes it signed in.
		return unread && Email(folder) != null;
	}

	public static Func<DateTime> Now = () => DateTime.UtcNow;

	// The newest cached copy of the current account's email in the profile's own database.
	public static string Email(string folder) {
		var dir = Path.Combine(folder, "IndexedDB");
		if (!Directory.Exists(dir)) return null;
		var files = new List<FileInfo>();
		try {
			foreach (var db in Directory.GetDirectories(dir, "https_claude.ai_*"))
				foreach (var f in Directory.GetFiles(db, "*", SearchOption.AllDirectories)) {
					var fi = new FileInfo(f);
					// Files of 64 MiB or more are skipped because each file is read into memory
					// whole.
					if (fi.Length < 64 * 1024 * 1024) files.Add(fi);
				}
		} catch { return null; }
		// Newest files first, so the most recently written email wins.
		foreach (var f in files.OrderByDescending(x => x.LastWriteTimeUtc)) {
			byte[] b;
			try {
				using (var s = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
					b = new byte[s.Length];
					int at = 0;
					// A short read leaves zeros at the end of the buffer, and the scan treats them
					// as ordinary bytes.
					while (at < b.Length) { int n = s.Read(b, at, b.Length - at); if (n <= 0) break; at += n; }
				}
			} catch { continue; }
			var e = EmailInCache(b);
			if (e != null) return e;
		}
		return null;
	}

	private static readonly Regex EmailShape = new Regex(@"^[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.[A-Za-z]{2,}$");
	public static string EmailInCache(byte[] b) {
		var key = Encoding.ASCII.GetBytes("email_address");
		for (int i = 0; i + key.Length <= b.Length; i++) {
			int k = 0;
			while (k < key.Length && b[i + k] == key[k]) k++;
			if (k < key.Length) continue;
			int at = i + key.Length;
			var raw = new List<byte>();
			// JSON text ("email_address":"...") or a serialized one-byte string: a quote, a varint length, the bytes.
			if (at + 2 < b.Length && b[at] == '"' && b[at + 1] == ':' && b[at + 2] == '"') {
				at += 3;
				// No quote inside an address.
				while (at < b.Length && b[at] != '"' && raw.Count < 255) raw.Add(b[at++]);
			} else if (at < b.Length && b[at] == '"') {
				at++;
				int n = 0, shift = 0;
				// Reads at most three varint bytes (shift 0, 7, 14), so a long run of continuation
				// bytes cannot push the length past 21 bits.
				while (at < b.Length && shift <= 14) {
					byte x = b[at++];
					n |= (x & 0x7F) << shift;
					if ((x & 0x80) == 0) break;
					shift += 7;
				}
				// A length that runs past the buffer or exceeds 254 leaves raw empty, and the scan
				// goes on to the next match.
				if (n <= 254 && at + n <= b.Length)
					for (int j = 0; j < n; j++) raw.Add(b[at + j]);
			}
			var cand = Encoding.ASCII.GetString(raw.ToArray());
			// Any non-ASCII byte rejects the candidate, because ASCII decoding would turn it into
			// '?' and could still pass the email check.
			if (raw.All(c => c < 0x80) && IsEmail(cand)) return cand.ToLowerInvariant();
		}
		return null;
	}
	public static bool IsEmail(string s) { return s != null && EmailShape.IsMatch(s); }
	// Case, full-width forms and invisible characters do not make another address; NFKC folds ＠ to @.
	public static string CleanEmail(string s) {
		if (s == null) return "";
		var b = new StringBuilder();
		var n = s.Normalize(NormalizationForm.FormKC);
		for (int i = 0; i < n.Length; i++) {
			char c = n[i]; var g = char.GetUnicodeCategory(c);
			// The ideographic full stop "。" counts as a dot.
			if (char.IsWhiteSpace(c) || char.IsControl(c) || g == UnicodeCategory.Format) continue;
			// NFKC does not fold U+3002, so it is mapped to '.' here.
			b.Append(c == '\u3002' ? '.' : c);
		}
		return b.ToString().ToLowerInvariant();
	}
}

}
