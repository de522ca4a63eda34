using System;
using System.Text;

namespace Priredor {
    // The accounts of the shop that work here too, and the social sign-in offered on register.
    public static class AccountLink {
        public const string ShopNote = "gallarel（蜂厂长商城）的账号也能直接登录";

        public const string SocialCode = "social_account_exists";
        public const string SocialSignIn = "用支付宝登录";

        /// <summary>
        /// Only a register attempt refused with the social code offers the social sign-in; a login
        /// refused the same way does not.
        /// </summary>
        public static bool OffersSocialSignIn(string action, string code) {
            return action == "register" && code == SocialCode;
        }
    }

    // Give a bare number an email. The server validates again; these only let the front
    // refuse early.
    public static class BindEmail {
        // Is this the @social.local placeholder a social login may leave behind? It is a
        // reminder to set a REAL email, never a saveable account.
        public static bool Shows(string email) {
            // Lowercased first, so a placeholder in any letter case is still caught.
            return (email ?? "").ToLowerInvariant().EndsWith("@social.local", StringComparison.Ordinal);
        }

        // null = fine.
        public static string Check(string email, string password, string again) {
            // The email is trimmed but the password is not: spaces in a password count toward its
            // length and must match the repeat.
            string e = (email ?? "").Trim();
            string p = password ?? "";
            if (e.Length == 0) return "请填一个你自己能收信的邮箱。";               // an empty box: the same "please fill in X", not a format complaint
            var parts = e.Split('@');
            // The 254 limit counts UTF-8 bytes, not characters, so a non-ASCII address reaches it
            // sooner. Exactly one '@' and a dot after it are required.
            if (Encoding.UTF8.GetByteCount(e) > 254 || e.Contains(" ") || parts.Length != 2 || !parts[1].Contains("."))
                return "邮箱格式不对，请检查一下：@ 和点要用英文的，中间不能有空格。";
            // Checked after the format test, so a malformed address gets the format message rather
            // than this one.
            if (Shows(e)) return "请填一个你自己能收信的邮箱。";                     // a placeholder the server refuses anyway — say it HERE
            // Length here counts UTF-16 characters, while the upper limit below counts UTF-8
            // bytes; 43 CJK characters pass the first test but fail the second at 129 bytes.
            if (p.Length < 8) return "密码至少 8 位，字母、数字、符号都可以。";
            if (Encoding.UTF8.GetByteCount(p) > 128) return "密码太长了，最多 128 个字符。";
            // A null repeat counts as empty, so it only matches an empty password, which has
            // already been refused.
            if (p != (again ?? "")) return "两次输入的密码不一样，请再输一次。";
            return null;
        }

        // Every reason this can end, each with its own words; no code = the server was never reached.
        public static string ErrorText(string code) {
            switch (code) {
                case null: return "连不上蜂速服务器，没有绑定。请检查网络后再试。";
                case "account_unavailable": return "这个邮箱已经有蜂速账号了，换一个邮箱再绑定。";
                case "invalid_request": return "邮箱或密码的格式不对：邮箱要能收信，密码至少 8 位。";
                case "unauthorized": return "登录已经失效，请退出后重新登录，再来绑定。";
                case "rate_limited": return "试得太频繁了，过几分钟再试。";
                default: return "没有绑定成功，请稍后再试；还不行点「提交工单」。";
            }
        }

        public static string DoneText(string email) {
            // Names the EMAIL, and teaches that email + password work on any computer.
            return $"已绑定 {email}。以后在别的电脑上，也可以用这个邮箱和密码登录蜂速。";
        }

        public static string DoneText(System.Collections.Generic.Dictionary<string, object> reply) { return DoneText(AccountPolicy.Text(reply, "email")); }

        // The dialog's calls, made off the window's thread: the bound email, or null when the
        // binding failed (the reason is in the log).
        public static System.Collections.Generic.Dictionary<string, object> Submit(Connection link, string email, string password) {
            string failure = link.SendEmailConsole(email, password).GetAwaiter().GetResult();
            return failure == null ? new System.Collections.Generic.Dictionary<string, object> { { "email", (email ?? "").Trim() } } : null;
        }

        // The password code is the one the forgotten-password mail sends.
        public static bool SendCode(Connection link, string email) { return link.ForgotPassword(email).GetAwaiter().GetResult(); }

        public static bool ChangePassword(Connection link, string email, string code, string password) {
            return link.ResetPassword(email, code, password).GetAwaiter().GetResult();
        }
    }
}
