using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Priredor {
	// \Device\HarddiskVolumeN\... -> C:\...。调的是 QueryDosDevice，不挂任何东西、不写任何东西。
	public static class DevicePath {
		[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
		private static extern int QueryDosDevice(string device, StringBuilder target, int max);

		/// <summary>
		/// Trace: with map {"C:" -&gt; "\Device\HarddiskVolume3"} and path
		/// "\Device\HarddiskVolume3\Apps\a.exe", the prefix has 23 characters, path[23] is a
		/// backslash, so the result is "C:" + "\Apps\a.exe". Returns null for empty input or when
		/// no drive matches.
		/// </summary>
		public static string ToDos(string path, IDictionary<string, string> drives = null) {
			if (string.IsNullOrEmpty(path)) return null;
			// 本来就是盘符路径就别再问一圈驱动器了
			if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\')
				return path;
			foreach (var kv in drives ?? Drives()) {
				var prefix = (kv.Value ?? "").TrimEnd('\\');
				// Requires at least one character after the separating backslash, so a bare device
				// root is never converted; this also keeps the index on the next line in range.
				if (prefix.Length <= 0 || path.Length <= prefix.Length + 1) continue;
				// Checking the character right after the prefix stops HarddiskVolume3 from
				// matching a path on HarddiskVolume30.
				if (path[prefix.Length] != '\\') continue;
				if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
				return kv.Key.TrimEnd('\\') + path.Substring(prefix.Length);
			}
			return null;
		}

		// 盘符 -> 设备名（\Device\HarddiskVolumeN）
		public static Dictionary<string, string> Drives() {
			var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (var drive in Environment.GetLogicalDrives()) {
				var letter = drive.TrimEnd('\\');
				if (letter.Length != 2) continue;   // 只要「C:」这样的盘符
				var sb = new StringBuilder(1024);
				try {
					// A zero return or an exception just leaves that letter out of the map.
					if (QueryDosDevice(letter, sb, sb.Capacity) > 0) d[letter] = sb.ToString();
				} catch {}
			}
			return d;
		}
	}
}
