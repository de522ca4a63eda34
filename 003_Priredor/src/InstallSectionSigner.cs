using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Priredor
{
    /// <summary>Signs what the client hands the helper for an install section with the key the
    /// installer left in install.json ("section_key", base64); without a key nothing is signed.</summary>
    public static class InstallSectionSigner
    {
        public sealed class Section
        {
            public bool Enabled;
            public byte[] Key;
        }

        public static Section Current
        {
            get
            {
                try
                {
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                        File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "install.json")));
                    object key;
                    if (d != null && d.TryGetValue("section_key", out key) && key is string && ((string)key).Length > 0)
                        return new Section { Enabled = true, Key = Convert.FromBase64String((string)key) };
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is FormatException || e is InvalidOperationException) { }
                return new Section();
            }
        }

        /// <summary>16 random bytes as 32 lowercase hex characters.</summary>
        public static string Nonce()
        {
            var b = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        public static string SignB64(byte[] data, byte[] key)
        {
            using (var h = new HMACSHA256(key)) return Convert.ToBase64String(h.ComputeHash(data));
        }
    }
}
