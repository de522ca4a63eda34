using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>The diagnostics file a person saves for support: the summary, the service state,
    /// a network snapshot, the client log and the extra logs, each with passwords, keys, emails
    /// and subscription links hidden, in one zip.</summary>
    public static class SupportBundle
    {
        static readonly Regex Secret = new Regex(@"(?i)(""?(?:password|passwd|pwd|private_key|public_key|key|token|secret|signature)""?\s*[:=]\s*)(""[^""]*""|[^\s,;&}]+)");
        static readonly Regex Mail = new Regex(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
        static readonly Regex Subscription = new Regex(@"(?i)(?:https?|vless|vmess|trojan|ss)://\S*(?:sub|token|key)\S*");

        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = Subscription.Replace(text, "[订阅链接已隐藏]");
            text = Secret.Replace(text, "$1***");
            return Mail.Replace(text, "***@***");
        }

        /// <summary>The last max characters of a file that may still be being written; null when
        /// it can't be read.</summary>
        public static string ReadTail(string path, int max)
        {
            try
            {
                using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(s, Encoding.UTF8))
                {
                    // Four bytes per character at most, so the tail is read without the whole file.
                    if (s.Length > (long)max * 4) s.Seek(-(long)max * 4, SeekOrigin.End);
                    string text = r.ReadToEnd();
                    return text.Length > max ? text.Substring(text.Length - max) : text;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException) { return null; }
        }

        /// <summary>Each command (program and argument) run in turn, its first lines kept.</summary>
        public static string NetworkSnapshot(string[][] commands, int lines)
        {
            var all = new StringBuilder();
            foreach (var c in commands)
            {
                all.Append("> ").Append(Path.GetFileName(c[0])).Append(' ').AppendLine(c[1]);
                try
                {
                    using (var p = Process.Start(new ProcessStartInfo(c[0], c[1]) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true }))
                    {
                        var output = p.StandardOutput.ReadToEndAsync();
                        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch { } }
                        all.AppendLine(string.Join("\r\n", (output.Wait(1000) ? output.Result : "").Replace("\r", "").Split('\n').Take(lines)));
                    }
                }
                catch (Exception e) { all.AppendLine("not run: " + e.GetType().Name); }
            }
            return Redact(all.ToString());
        }

        /// <summary>The files of the zip by name, each redacted; a source with no text is left out.</summary>
        public static List<KeyValuePair<string, string>> Entries(string summary, Dictionary<string, object> status, string network,
                                                                ClientLog log, DiagnosticSource[] extras)
        {
            var files = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("summary.txt", summary ?? ""),
                new KeyValuePair<string, string>("status.json", new JavaScriptSerializer().Serialize(status ?? new Dictionary<string, object>())),
                new KeyValuePair<string, string>("network.txt", network ?? ""),
            };
            string clientLog = log == null ? null : ReadTail(log.Path, 2000000);
            if (clientLog != null) files.Add(new KeyValuePair<string, string>("client.log", clientLog));
            foreach (var x in extras ?? new DiagnosticSource[0])
            {
                string text = x.Text ?? (x.Path == null ? null : ReadTail(x.Path, 2000000));
                if (text != null) files.Add(new KeyValuePair<string, string>(x.Name, text));
            }
            return files.Select(f => new KeyValuePair<string, string>(f.Key, Redact(f.Value))).ToList();
        }

        public static void WriteZip(List<KeyValuePair<string, string>> entries, string zip)
        {
            string part = zip + ".part";
            using (var file = new FileStream(part, FileMode.Create))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Create))
            {
                foreach (var e in entries)
                    using (var w = new StreamWriter(archive.CreateEntry(e.Key).Open(), new UTF8Encoding(false))) w.Write(e.Value);
            }
            if (File.Exists(zip)) File.Delete(zip);
            File.Move(part, zip);
        }

        public static string FileName(DateTime at)
        {
            return "蜂速诊断-" + at.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
        }
    }
}
