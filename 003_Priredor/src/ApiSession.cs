using System;
using System.Collections.Generic;
using System.IO;

namespace Priredor
{
    /// <summary>Requests made without a signed-in session, through the core beside the app.</summary>
    public static class ApiSession
    {
        /// <summary>A guest's ticket: the reply goes to the mailbox given.</summary>
        public static Web.Outcome SubmitMailerTicket(string email, string kind, string text)
        {
            email = (email ?? "").Trim();
            if (email.Length > 254 || !AccountPolicy.ValidEmail(email))
                return new Web.Outcome { Result = Web.SubmitResult.Refused, Error = "请填一个能收信的邮箱，客服会回复到这里。" };
            var v = System.Reflection.Assembly.GetEntryAssembly();
            HelperResult r = new GoBridge(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "priredor-client.exe")).Call(new {
                action = "support_guest", email, app = v != null ? v.GetName().Version.ToString() : "0.0", os = "windows", kind, text });
            return Web.Answer(r.OK ? r.Data ?? new Dictionary<string, object>() : new Dictionary<string, object> { { "error", r.Error ?? "request_failed" } });
        }
    }
}
