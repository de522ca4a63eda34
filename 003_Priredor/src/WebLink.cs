using System;
using System.Linq;
using System.Text;

namespace Priredor
{
    /// One-click sign-in from the website takes the form priredor://login?v=1&t=<ticket>.
    /// Every caller is untrusted: some web page wrote the link, other software may launch it.
    /// So Parse accepts exactly that shape and nothing else, and returns only the ticket.
    public static class WebLink
    {
        public const int MaxBytes = 512;

        public static bool IsTicket(string t)
        {
            // Exactly 43 characters from the URL-safe base64 alphabet, with no padding.
            return t != null && t.Length == 43 && t.All(c => (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_');
        }

        public static string Parse(string raw)
        {
            // The size cap is checked in UTF-8 bytes, before any other work.
            if (raw == null || Encoding.UTF8.GetByteCount(raw) > MaxBytes) return null;
            if (!raw.StartsWith("priredor://", StringComparison.OrdinalIgnoreCase)) return null;
            var rest = raw.Substring("priredor://".Length);
            var q = rest.IndexOf('?');
            // A fragment anywhere, or no query at all, rejects the link.
            if (q < 0 || rest.IndexOf('#') >= 0) return null;
            var head = rest.Substring(0, q);
            // Only "login" or "login/" is accepted as the host part. Any path, user info or port
            // rejects the link.
            if (!String.Equals(head, "login", StringComparison.OrdinalIgnoreCase) && !String.Equals(head, "login/", StringComparison.OrdinalIgnoreCase)) return null;
            string v = null, t = null;
            foreach (var part in rest.Substring(q + 1).Split('&'))
            {
                var i = part.IndexOf('=');
                if (i < 0) return null;
                var key = part.Substring(0, i); var val = part.Substring(i + 1);
                // Each key may appear once. A duplicate, any other key, or a part without "="
                // rejects the whole link. The values are compared without URL-decoding.
                if (key == "v" && v == null) v = val; else if (key == "t" && t == null) t = val; else return null;
            }
            // The version must be exactly "1". Links that omit v or t are rejected.
            return (v == "1" && IsTicket(t)) ? t : null;
        }

        /// --link "priredor://..." -> ticket, from a second instance that is about to hand over.
        public static string FromArgs(string[] args)
        {
            // Only the exact two-argument shape written by UrlProtocol.Command is accepted. Any
            // extra argument gives null.
            return (args != null && args.Length == 2 && args[0] == "--link") ? Parse(args[1]) : null;
        }
    }

    /// Points the URL handler at this copy's executable, writing only values that differ.
    public static class UrlProtocol
    {
        public const string Scheme = "priredor";

        /// <summary>
        /// %1 is quoted so the shell passes the whole URL as the single argument FromArgs expects.
        /// </summary>
        public static string Command(string exe) { return "\"" + exe + "\" --link \"%1\""; }
        public static string Icon(string exe) { return "\"" + exe + "\",0"; }

        public static void Apply(string exe)
        {
            using (var classes = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes"))
            {
                if (classes != null) Apply(classes, Scheme, exe);
            }
        }

        public static bool Apply(Microsoft.Win32.RegistryKey classes, string name, string exe)
        {
            bool changed = false;
            using (var root = classes.CreateSubKey(name))
            {
                // The "URL Protocol" value, even when empty, is what marks this key as a link
                // scheme for the shell.
                changed |= Put(root, "", "URL:lanrera");
                changed |= Put(root, "URL Protocol", "");
                using (var icon = root.CreateSubKey("DefaultIcon")) changed |= Put(icon, "", Icon(exe));
                using (var cmd = root.CreateSubKey(@"shell\open\command")) changed |= Put(cmd, "", Command(exe));
            }
            return changed;
        }

        private static bool Put(Microsoft.Win32.RegistryKey key, string name, string value)
        {
            // Returns false when a subkey couldn't be opened or the value already matches. True
            // means something was written.
            if (key == null || key.GetValue(name) as string == value) return false;
            key.SetValue(name, value, Microsoft.Win32.RegistryValueKind.String);
            return true;
        }
    }

    /// Cold start: a browser answers a click by starting a fresh process, often before the
    /// tray app has finished starting. The second instance deposits the link here and exits,
    /// and the running instance consumes it while the ticket is still fresh.
    public static class LinkInbox
    {
        public const int MaxAgeSeconds = 120;
        public static string DefaultPath { get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priredor", "link-inbox.json"); } }

        public static bool Write(string url, string path = null) { return Write(url, DateTimeOffset.UtcNow, path); }

        public static bool Write(string url, DateTimeOffset now, string path)
        {
            // Only links that Parse accepts are written, so the inbox never holds anything other
            // than a valid ticket link.
            if (WebLink.Parse(url) == null) return false;
            path = path ?? DefaultPath;
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                // Writing to .tmp and then moving keeps the reader from seeing a half-written
                // file. The move is not atomic over an existing file, which is why the delete
                // comes first.
                var tmp = path + ".tmp";
                System.IO.File.WriteAllText(tmp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Entry { url = url, at = now.ToUnixTimeSeconds() }), Encoding.UTF8);
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(tmp, path);
                return true;
            }
            catch { return false; }
        }

        /// The inbox is consumed exactly once: read, then deleted whatever the answer, so a
        /// stale or replayed entry can never be acted on twice. Expiry is judged against when
        /// the entry was written, not when we got around to it.
        public static string Consume(string path = null) { return Consume(DateTimeOffset.UtcNow, path); }

        public static string Consume(DateTimeOffset now, string path)
        {
            path = path ?? DefaultPath;
            if (!System.IO.File.Exists(path)) return null;
            string raw = null;
            try { raw = System.IO.File.ReadAllText(path, Encoding.UTF8); } catch { }
            // Deleted before parsing, whether or not the read succeeded.
            try { System.IO.File.Delete(path); } catch { }
            if (raw == null) return null;
            Entry e;
            try { e = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Entry>(raw); }
            catch { return null; }
            if (e == null) return null;
            var age = now.ToUnixTimeSeconds() - e.at;
            // Allows up to 5 seconds of clock skew into the future. Anything older than 120
            // seconds is dropped.
            if (age > MaxAgeSeconds || age < -5) return null;
            // The URL is parsed again on read, because the file could have been written by
            // something other than Write.
            return WebLink.Parse(e.url);
        }

        public sealed class Entry { public string url; public long at; }
    }

    /// What a ticket peek says: account-chosen text for display, plus whether the ticket's
    /// account is the one this device is already signed in to.
    public sealed class TicketPeek
    {
        /// Account-controlled: a masked email and a site name the page supplied.
        public string MaskedEmail = "";
        public string From = "";

        /// Whether the ticket's account is the one already signed in on this device.
        public bool SameAccount;

        /// Missing keys become empty text and SameAccount false.
        public static TicketPeek Parse(System.Collections.Generic.Dictionary<string, object> d) { return new TicketPeek { MaskedEmail = (AccountPolicy.Text(d, "email_masked") ?? "").Trim(), From = (AccountPolicy.Text(d, "from") ?? "").Trim(), SameAccount = d != null && d.TryGetValue("same_account", out var a) && a is bool && (bool)a }; }
    }

    /// What a ticket redeem said back. The two success shapes never overlap: the password
    /// shape carries no token, so it can never look authenticated; any other status, or no
    /// status at all, is failure.
    public sealed class TicketReply
    {
        public const string Done = "done", PasswordRequired = "password_required";
        public string Status, Token, CustomerID, DeviceID, Error;
        public string Email = "";
        public bool Registered;

        /// <summary>
        /// An empty or null code maps to the generic "request_rejected".
        /// </summary>
        public static TicketReply Failed(string code) { return new TicketReply { Error = String.IsNullOrEmpty(code) ? "request_rejected" : code }; }

        public static TicketReply Parse(System.Collections.Generic.Dictionary<string, object> d)
        {
            var status = AccountPolicy.Text(d, "status");
            // The password shape keeps only a normalised, valid email. Any token in the reply is
            // ignored.
            if (status == PasswordRequired)
            {
                var email = AccountPolicy.NormalizeEmail(AccountPolicy.Text(d, "email"));
                return AccountPolicy.ValidEmail(email) ? new TicketReply { Status = status, Email = email } : Failed(null);
            }
            if (status != Done) return Failed(null);
            var ok = new TicketReply { Status = status, Token = AccountPolicy.Text(d, "token"), CustomerID = AccountPolicy.Text(d, "customer_id"), DeviceID = AccountPolicy.Text(d, "device_id") };
            // A "done" reply missing any of the three identifiers counts as a failure, so a
            // half-signed-in state is never returned.
            if (String.IsNullOrEmpty(ok.Token) || String.IsNullOrEmpty(ok.CustomerID) || String.IsNullOrEmpty(ok.DeviceID)) return Failed(null);
            // Only a real JSON true counts as registered.
            ok.Registered = d.TryGetValue("registered", out var r) && r is bool && (bool)r;
            return ok;
        }
    }

    /// Pure decisions behind the ticket sign-in: the masking rule, the order the steps before
    /// a redeem must run in, the confirmation sheet's words, and the error texts.
    public static class TicketFlow
    {
        public const string Busy = "蜂速正在忙，请稍后回到网页再点一次。";
        public const string SameAccountNote = "已经登录了这个账号。";
        public const string NotDisconnected = "没能断开连接，请先在首页断开，再回到网页点一次。";
        public const string PasswordNote = "这个邮箱已经有蜂速账号了，请输入密码登录。没设过密码的（比如之前用网页一键登录注册的），点「忘记密码？」用邮箱收验证码设一个就行。";

        /// Two characters of the local part, "***", then the domain, exactly.
        public static string MaskEmail(string email) { var a = email ?? ""; var at = a.LastIndexOf('@'); var local = at >= 0 ? a.Substring(0, at) : a; if (local.Length == 0 && at < 0) return ""; var elements = new System.Globalization.StringInfo(local); if (elements.LengthInTextElements > 2) local = elements.SubstringByTextElements(0, 2); return local + "***" + (at >= 0 ? a.Substring(at) : ""); }

        public static bool MustDisconnect(bool session, bool connecting, bool reconnecting) { return session || connecting || reconnecting; }

        /// Close Claude, cancel a running connect, stop reconnecting, then disconnect, in that
        /// order, and only while any session state is live.
        public static System.Collections.Generic.List<string> BeforeRedeem(bool session, bool connecting, bool reconnecting) { var steps = new System.Collections.Generic.List<string>(); if (!MustDisconnect(session, connecting, reconnecting)) return steps; steps.Add("close_claude"); if (connecting) steps.Add("cancel_connect"); if (reconnecting) steps.Add("stop_reconnect"); steps.Add("disconnect"); return steps; }

        /// title/detail/confirm for the sheet: the detail names the account, the store line
        /// only when non-empty, the replacement disclosure while signed in, and the warning.
        public static string[] Question(bool signedIn, bool linked, string masked, string from, string current)
        {
            var a = "账号：" + (masked ?? "");
            if (!String.IsNullOrEmpty(from)) a += "\n来自：" + from + " 的店铺";
            a += "\n没有蜂速账号会用这个邮箱自动注册。";
            // An empty current account name falls back to a generic "another account" phrase.
            if (signedIn) a += "\n\n这台电脑现在登录的是 " + (String.IsNullOrEmpty(current) ? "另一个账号" : current) + "，登录后会换成上面的账号；线路和出口 IP 可能跟着变，Claude 会看到新的 IP。";
            a += "\n\n不是你本人点的，点「取消」就行。";
            // Returns an array of title, detail and confirm-button text, in that order. When
            // linked is true, the disconnect notice is put in front of the same detail text.
            return linked ? new[] { "要先断开才能换账号", "断开前会先关掉 Claude。\n\n" + a, "断开并登录" } : new[] { "用网页一键登录蜂速？", a, signedIn ? "换成这个账号" : "登录" };
        }

        /// The ticket redeem codes; anything else goes to the shared error texts.
        public static string ErrorText(string code) { switch (code) { case "ticket_expired": case "invalid_request": return "这个登录链接已经失效，请回到网页再点一次。"; case "customer_disabled": return "这个账号暂时不能用，请在「提交工单」里联系我们。"; case "not_found": return "这个功能暂时用不了，请用邮箱密码登录。"; case "busy": return Busy; default: return ErrorCopy.Text(code ?? "") ?? "登录结果未确认，请稍后再试。"; } }
    }
}
