// Stand-in for priredor-client.exe, the client's core program, whose build can't be had here.
// GoBridge starts it once per request: one JSON line in on standard input, one line out,
// {"ok":true,"data":{...}} or {"ok":false,"error":"...","detail":"..."}. It answers the local
// requests itself (generate_key: a new X25519 key pair; api_state; verify_exit: the trace page
// read through the tunnel) and posts every other one to
// the API server at {ApiBase}/api/v1, ApiBase taken from the environment variable
// PRIREDOR_API_BASE or else appSettings "ApiBase" in priredor-client.exe.config. With --local it
// answers only local requests; --probe exits 0 for the installer's self-check.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

static class Core {
    static readonly string[] NameKeys = { "action", "ac", "op", "cmd", "method", "request", "req" };
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static int Main(string[] args) {
        if (args.Length == 1 && args[0] == "--probe") return 0;
        var utf8 = new UTF8Encoding(false);
        string line = new StreamReader(Console.OpenStandardInput(), utf8).ReadLine();
        Dictionary<string, object> reply;
        try { reply = Answer(line, args.Contains("--local")); }
        catch (Exception e) { reply = Failed("invalid_request", e.Message); }
        using (var output = new StreamWriter(Console.OpenStandardOutput(), utf8)) output.WriteLine(Json.Serialize(reply));
        return 0;
    }

    static string ApiBase {
        get { return (Environment.GetEnvironmentVariable("PRIREDOR_API_BASE") ?? ConfigurationManager.AppSettings["ApiBase"] ?? "").TrimEnd('/'); }
    }

    static Dictionary<string, object> Answer(string line, bool local) {
        var request = Json.Deserialize<Dictionary<string, object>>(line ?? "") ?? new Dictionary<string, object>();
        string name = NameKeys.Select(k => request.ContainsKey(k) ? request[k] as string : null).FirstOrDefault(v => v != null);
        if (name == "generate_key") {
            var key = new X25519PrivateKeyParameters(new SecureRandom());
            return Done(new Dictionary<string, object> { { "private_key", Convert.ToBase64String(key.GetEncoded()) },
                { "public_key", Convert.ToBase64String(key.GeneratePublicKey().GetEncoded()) } });
        }
        if (name == "api_state") return Done(new Dictionary<string, object> { { "api", ApiBase } });
        if (name == "verify_exit") return VerifyExit();
        if (name == "claude_usage") return ClaudeUsage(request["credentials"] as string);
        // Requests without a name set the core's own routing (core_hosts, exclude_apps, ...), which
        // this stand-in has none of.
        if (local || name == null) return Failed("unsupported", name);
        return Post(line);
    }

    // Posts the request; a 2xx answer is the data, any other carries {"error","detail"}.
    static Dictionary<string, object> Post(string line) {
        if (ApiBase == "") return Failed("service_unavailable", "no API address set (PRIREDOR_API_BASE)");
        var web = (HttpWebRequest)WebRequest.Create(ApiBase + "/api/v1");
        web.Method = "POST"; web.ContentType = "application/json"; web.Timeout = 25000;
        byte[] body = Encoding.UTF8.GetBytes(line);
        HttpWebResponse response;
        try {
            using (Stream s = web.GetRequestStream()) s.Write(body, 0, body.Length);
            response = (HttpWebResponse)web.GetResponse();
        } catch (WebException e) when (e.Response != null) {
            response = (HttpWebResponse)e.Response;
        } catch (WebException e) {
            return Failed("service_unavailable", e.Message);
        }
        string text;
        using (response) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) text = reader.ReadToEnd();
        Dictionary<string, object> data = null;
        try { data = Json.Deserialize<Dictionary<string, object>>(text); } catch { }
        if (data == null) return Failed("invalid_server_response", ((int)response.StatusCode).ToString());
        if ((int)response.StatusCode / 100 == 2) return Done(data);
        var failed = Failed(data.ContainsKey("error") ? data["error"] as string : "request_failed", data.ContainsKey("detail") ? data["detail"] as string : null);
        if (data.ContainsKey("_retry")) failed["_retry"] = data["_retry"];
        return failed;
    }

    static Dictionary<string, object> Done(Dictionary<string, object> data) {
        return new Dictionary<string, object> { { "ok", true }, { "data", data } };
    }

    // The exit as the trace page sees it through the tunnel (PRIREDOR_PROBE_URL replaces
    // https://1.0.0.1/cdn-cgi/trace, as for the service's own probe).
    static Dictionary<string, object> VerifyExit() {
        string trace;
        try {
            var web = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("PRIREDOR_PROBE_URL") ?? "https://1.0.0.1/cdn-cgi/trace");
            web.Timeout = 10000; web.Proxy = null;
            using (var response = web.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) trace = reader.ReadToEnd();
        } catch (WebException e) { return Failed("exit_unconfirmed", e.Message); }
        var fields = trace.Split('\n').Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).GroupBy(p => p[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim());
        string ip, loc;
        if (!fields.TryGetValue("ip", out ip)) return Failed("exit_unconfirmed", "no ip in the trace");
        return Done(new Dictionary<string, object> { { "ip", ip }, { "country", fields.TryGetValue("loc", out loc) ? loc : "" } });
    }

    static Dictionary<string, object> Failed(string error, string detail) {
        return new Dictionary<string, object> { { "ok", false }, { "error", error }, { "detail", detail } };
    }

    // claude_usage: the command-line Claude's limits for the login Claude Code keeps at
    // `credentials` (its .claude\.credentials.json). The real core asks Anthropic with that login;
    // here the use is counted from Claude Code's own transcripts (.claude\projects\*\*.jsonl, the
    // tokens of each answer) over the five-hour and weekly windows, against the stand-in's own
    // allowance per plan (the credentials' subscriptionType). The email is the one .claude.json
    // beside the .claude folder names.
    static readonly Dictionary<string, long> Allowance = new Dictionary<string, long> { { "pro", 1000000 }, { "max", 5000000 } };
    static Dictionary<string, object> ClaudeUsage(string credentials) {
        string folder = Path.GetDirectoryName(credentials ?? "");
        if (!Directory.Exists(folder)) return Failed("claude_not_installed", folder);
        Dictionary<string, object> login = null;
        try { login = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(credentials))["claudeAiOauth"] as Dictionary<string, object>; } catch { }
        if (login == null || !(login.ContainsKey("accessToken") && login.ContainsKey("expiresAt"))
            || DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(login["expiresAt"])) < DateTimeOffset.UtcNow) return Failed("claude_signed_out", credentials);
        object plan;
        long allowance = Allowance[login.TryGetValue("subscriptionType", out plan) && Allowance.ContainsKey(plan as string ?? "") ? (string)plan : "pro"];
        var answers = new List<Tuple<DateTime, long>>();
        string projects = Path.Combine(folder, "projects");
        if (Directory.Exists(projects))
            foreach (var file in Directory.GetFiles(projects, "*.jsonl", SearchOption.AllDirectories))
                foreach (var entry in File.ReadAllLines(file)) {
                    Dictionary<string, object> e, usage;
                    try { e = Json.Deserialize<Dictionary<string, object>>(entry); usage = (e["message"] as Dictionary<string, object>)["usage"] as Dictionary<string, object>; } catch { continue; }
                    if (usage == null) continue;
                    long tokens = new[] { "input_tokens", "output_tokens" }.Sum(k => usage.ContainsKey(k) ? Convert.ToInt64(usage[k]) : 0);
                    answers.Add(Tuple.Create(DateTime.Parse((string)e["timestamp"], null, System.Globalization.DateTimeStyles.AdjustToUniversal), tokens));
                }
        var limits = new List<object>();
        foreach (var window in new[] { Tuple.Create("5 小时", TimeSpan.FromHours(5), 1L), Tuple.Create("每周", TimeSpan.FromDays(7), 10L) }) {
            var inside = answers.Where(a => a.Item1 > DateTime.UtcNow - window.Item2).ToList();
            var limit = new Dictionary<string, object> { { "name", window.Item1 }, { "used", Math.Min(100.0, 100.0 * inside.Sum(a => a.Item2) / (allowance * window.Item3)) } };
            // The window's oldest answer leaves it, and gives its room back, first.
            if (inside.Count > 0) limit["resets_at"] = new DateTimeOffset(inside.Min(a => a.Item1) + window.Item2).ToUnixTimeSeconds();
            limits.Add(limit);
        }
        object email = null;
        try { email = (Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Path.GetDirectoryName(folder), ".claude.json")))["oauthAccount"] as Dictionary<string, object>)["emailAddress"]; } catch { }
        return Done(new Dictionary<string, object> { { "email", email ?? "" }, { "limits", limits } });
    }
}
