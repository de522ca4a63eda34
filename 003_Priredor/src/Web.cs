using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Priredor
{
    /// <summary>A ticket from the feedback form, sent with the account's token: the text, the
    /// diagnostics when attached, then the screenshots onto the ticket the server opened.</summary>
    public static class Web
    {
        public enum SubmitResult { Accepted, Refused, Failed }

        public sealed class Outcome
        {
            public SubmitResult Result;
            public long Id;
            public bool Merged;
            /// <summary>The words for the person when it was not accepted, or a note beside an
            /// accepted ticket.</summary>
            public string Error;
        }

        public static async Task<Outcome> Submit(Func<object, bool, Task<Dictionary<string, object>>> api, string token,
                                                 string orderID, string kind, string text, bool attach, List<byte[]> shots)
        {
            string diag = attach ? SupportBundle.Redact(SupportBundle.ReadTail(new ClientLog().Path, 12000) ?? "") : null;
            var v = System.Reflection.Assembly.GetEntryAssembly();
            Outcome outcome = Answer(await Call(api, new { action = "support", token, app = v != null ? v.GetName().Version.ToString() : "0.0",
                os = "windows", kind, text, diag, orderID = kind == "payment" && orderID != "" ? orderID : null }));
            if (outcome.Result != SubmitResult.Accepted || outcome.Id <= 0) return outcome;
            // The form hands the pictures on already shrunk (SupportImageData, SupportImageFile).
            foreach (var shot in shots ?? new List<byte[]>())
            {
                if (Answer(await Call(api, SupportThreads.ShotRequest(token, outcome.Id, shot))).Result != SubmitResult.Accepted)
                {
                    outcome.Error = SupportCopy.ShotsFailed;
                    break;
                }
            }
            return outcome;
        }

        static async Task<Dictionary<string, object>> Call(Func<object, bool, Task<Dictionary<string, object>>> api, object request)
        {
            try { return await api(request, true) ?? new Dictionary<string, object> { { "error", "request_failed" } }; }
            catch (ServerError e) { return new Dictionary<string, object> { { "error", e.Name } }; }
        }

        /// <summary>The server's answer: an id is a ticket; an error name is refused with its words.</summary>
        public static Outcome Answer(Dictionary<string, object> reply)
        {
            object error, id, merged;
            if (reply.TryGetValue("error", out error) && error != null)
                return new Outcome { Result = error as string == "request_failed" || error as string == "service_unavailable" ? SubmitResult.Failed : SubmitResult.Refused,
                    Error = error as string == "rate_limited" ? SupportCopy.TooOften : error as string == "invalid_request" ? "请写一下遇到了什么问题；没登录时请填一个能收信的邮箱。" : null };
            long ticket = 0;
            if (reply.TryGetValue("id", out id)) try { ticket = Convert.ToInt64(id, CultureInfo.InvariantCulture); } catch (FormatException) { } catch (InvalidCastException) { }
            return new Outcome { Result = SubmitResult.Accepted, Id = ticket,
                Merged = reply.TryGetValue("merged", out merged) && merged is bool && (bool)merged };
        }
    }
}
