using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Priredor {
    // The account members the window's account and plan pages call.
    public sealed partial class Connection {
        // The text of the last account answer (SyncAccountAsync).
        public string LastResponse;

        public bool Signed { get { return State != null && !string.IsNullOrEmpty(State.Token); } }

        // Reads the account again; a refusal reaches the caller as a ServerError.
        public async Task SyncAccountAsync(bool quiet = false) {
            if (!Signed) throw new ServerError("unauthorized");
            Dictionary<string, object> account = await Api(new { action = "status", token = State.Token }, quiet);
            LastResponse = new JavaScriptSerializer().Serialize(account);
            ApplyAccount(account);
        }

        public void ApplyAccount(Dictionary<string, object> account) {
            Account = account; Revoked = false;
            Show(AccountPolicy.Title(account), null);
        }

        // An answer read back from its text: a missing key reads as null, a list as List<object>.
        public sealed class Reply : Dictionary<string, object> {
            public new object this[string key] { get { object value; return TryGetValue(key, out value) ? value : null; } set { base[key] = value; } }
        }

        public Reply FromJSON(string json) {
            return Typed(new JavaScriptSerializer().DeserializeObject(json ?? "null")) as Reply ?? new Reply();
        }

        private static object Typed(object value) {
            var map = value as IDictionary<string, object>;
            if (map != null) { var reply = new Reply(); foreach (var pair in map) reply[pair.Key] = Typed(pair.Value); return reply; }
            return value is IEnumerable && !(value is string) ? ((IEnumerable)value).Cast<object>().Select(Typed).ToList() : value;
        }

        // One of the server's own routes (path, ?key=value query), sent as every request is, named
        // by its path; the query's pairs and the body go along as fields.
        public async Task<Reply> Request(string path, HttpMethod method, string token, object body, string query) {
            var request = new Dictionary<string, object> { { "request", path }, { "http_method", method.Method }, { "token", token } };
            foreach (string pair in (query ?? "").TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                int eq = pair.IndexOf('=');
                request[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            if (body != null) request["body"] = body;
            return FromJSON(new JavaScriptSerializer().Serialize(await Api(request)));
        }

        // A refused install by the core program: logged and shown.
        public void InstallError(string error, string what) {
            Log.Append("helper", what + " failed " + error);
            Show(null, what + "没有完成：" + (ErrorCopy.Text(error ?? "") ?? error));
        }

        // The refusal of a core call as an answer: {error, step}.
        public Dictionary<string, object> ErrorOf(string step, HelperResult result) {
            string error = result == null ? "service_unavailable" : result.Error ?? AccountPolicy.Text(result.Data, "error") ?? "request_rejected";
            return new Dictionary<string, object> { { "error", error }, { "step", step } };
        }

        // The window draws its sign-in buttons from State and Busy when it is told of a change.
        private void RefreshLoginButtons() { Show(null, null); }
    }
}
