using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>One finding of the health check, kept in health.json and sent with the telemetry.
    ///     Field names are the JSON names.</summary>
    public sealed class HealthItem
    {
        public string check, state, culprit, detail;
        public long at;

        /// <summary>Check and detail joined by a bar; without a detail, the check alone.</summary>
        public string Key() { return string.IsNullOrEmpty(detail) ? check : check + "|" + detail; }
    }

    /// <summary>One day's count of a conflicting app, kept in conflicts.json; sent counts the
    ///     ones already uploaded.</summary>
    public sealed class ConflictRow
    {
        public string day, app, kind;
        public int count, sent;
        public long first, last;
    }

    /// <summary>The installer's install.json: the install id and whether it was an upgrade.</summary>
    public sealed class InstallRecord
    {
        public string Install;
        public bool Upgrade;

        /// <summary>Null when the file is missing or holds no install id of at least 8 characters.</summary>
        public static InstallRecord Read(string path)
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
                object id, upgrade;
                if (d == null || !d.TryGetValue("install", out id) || !(id is string) || ((string)id).Length < 8) return null;
                return new InstallRecord { Install = (string)id, Upgrade = d.TryGetValue("upgrade", out upgrade) && upgrade is bool && (bool)upgrade };
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is InvalidOperationException) { return null; }
        }
    }

    /// <summary>An extra file of the support bundle: its name in the zip, and the file or, where
    ///     Text is set, that text.</summary>
    public sealed class DiagnosticSource
    {
        public string Name, Path, Text;
    }
}
