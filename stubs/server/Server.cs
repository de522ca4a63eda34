// Stand-in for the vendor's API server, which can't be had here: plain HTTP on 127.0.0.1.
//   mono priredor-server.exe <port> <data folder>
// POST /api/v1 takes the client's JSON request (named by action, ac, op, cmd, method, request or
// req) and answers 200 with the data, or 4xx with {"error","detail"}; every answer is computed
// from the state in the data folder (Store.cs). The sign-in, mail, payment and helpdesk providers
// are not rebuilt; their side is done through the stand-in's own routes, called by a test or a
// person, by GET or POST:
//   /stub/outbox?email=E            the mails sent to E (password codes), newest last
//   /stub/fxisv/<request>?email=E   approves a web login (no email: a new web-only account)
//   /stub/ticket?email=E&from=SHOP[&password_required=1]  mints a sign-in link
//   /stub/pay/<order>               the payment provider's notice that an order is paid
//   /stub/card?plan=P&days=N        mints a card (the shop's side) that redeem_card takes once
//   /stub/support/<id>/reply?text=T a staff answer to a support ticket
// The update mirror and install reports: GET /download/<file> (Range answered 206) serves the
// release files in <data>/release, which the version request describes; POST
// /api/v1/install-report is kept in <data>/install-report.log.
// Orders stay unpaid unless /stub/pay is called.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

public sealed class Refusal : Exception {
    public readonly int Status; public readonly string Detail; public int Retry;
    public Refusal(string code, int status = 400, string detail = null) : base(code) { Status = status; Detail = detail; }
}

public static class Server {
    static readonly string[] NameKeys = { "action", "ac", "op", "cmd", "method", "request", "req" };
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 << 20 };
    static Store store;
    static State S => store.State;
    static DateTime Now => DateTime.UtcNow;
    static string Stamp(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    static DateTime Time(string t) => t == null ? DateTime.MinValue : DateTime.Parse(t, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    static int Main(string[] args) {
        store = new Store(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + args[0]);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            // The listener has answered 411 itself to a POST without a length; nothing is done.
            if (context.Request.HttpMethod == "POST" && context.Request.ContentLength64 < 0 && context.Request.Headers["Transfer-Encoding"] == null) continue;
            if (context.Request.Url.AbsolutePath.StartsWith("/download/", StringComparison.Ordinal)) { Download(context); continue; }
            int status = 200; object answer;
            try {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                lock (store) { answer = Route(context.Request, body); store.Save(); }
            } catch (Refusal r) {
                status = r.Status; var refused = new Dictionary<string, object> { { "error", r.Message }, { "detail", r.Detail } };
                if (r.Retry > 0) refused["_retry"] = r.Retry;
                answer = refused;
            } catch (Exception e) {
                status = 400; answer = new Dictionary<string, object> { { "error", "invalid_request" }, { "detail", e.Message } };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            try {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            } catch (Exception e) {
                Console.WriteLine("not answered: " + e.Message);
            }
        }
    }

    static object Route(HttpListenerRequest http, string body) {
        string[] path = http.Url.AbsolutePath.Trim('/').Split('/');
        Func<string, string> query = k => http.QueryString[k];
        if (path[0] == "api" && path.Length == 3 && path[2] == "install-report" && http.HttpMethod == "POST") { store.Append("install-report", body); return Empty(); }
        if (path[0] == "api" && path.Length == 2 && path[1] == "v1" && http.HttpMethod == "POST") {
            var q = Json.Deserialize<Dictionary<string, object>>(body) ?? new Dictionary<string, object>();
            return Api(NameKeys.Select(k => Str(q, k)).FirstOrDefault(v => v != null) ?? "", q);
        }
        if (path[0] != "stub" || path.Length < 2) throw new Refusal("not_found", 404);
        switch (path[1]) {
            case "outbox": return new Dictionary<string, object> { { "mails", S.Outbox.Where(m => m.Email == Email(query("email")))
                .Select(m => new Dictionary<string, object> { { "purpose", m.Purpose }, { "code", m.Code }, { "sent", m.Sent } }).ToList() } };
            case "fxisv": return ApproveWebLogin(path[2], query("email"));
            case "ticket": return MintTicket(query("email"), query("from"), query("password_required") == "1");
            case "pay": return Pay(path[2]);
            case "card": { var card = new Card { Code = Store.Random(12).ToUpperInvariant(), Plan = query("plan"), Days = int.Parse(query("days")) }; S.Cards.Add(card); return new Dictionary<string, object> { { "code", card.Code } }; }
            case "support": return StaffReply(int.Parse(path[2]), query("text"));
            case "expire": { User u = S.Users.First(x => x.Email == Email(query("email"))); u.ExpiresAt = Stamp(Now.AddSeconds(-1)); return Empty(); }
        }
        throw new Refusal("not_found", 404);
    }

    static object Api(string name, Dictionary<string, object> q) {
        // A client older than release.json's "min" is revoked: only the update check still answers it.
        string info = Path.Combine(ReleaseDir, "release.json");
        if (name != "version" && File.Exists(info) && Version.TryParse(Str(q, "client_version") ?? "", out var client)
            && Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(info)).TryGetValue("min", out var min) && client < Version.Parse((string)min))
            throw new Refusal("version_revoked", 426);
        switch (name) {
            case "register": return Register(q);
            case "login": return Login(q);
            case "status": return Account(Authed(q));
            case "bind_email": return BindEmail(q);
            case "forgot_password": return ForgotPassword(q);
            case "reset_password": return ResetPassword(q);
            case "fxisv_start": return StartWebLogin(q);
            case "fxisv_poll": return PollWebLogin(q);
            case "ticket_peek": return PeekTicket(q);
            case "ticket_redeem": return RedeemTicket(q);
            case "sign_out_device": case "remove_device": return SignOutDevice(q);
            case "disconnect": { var d = Authed(q); S.Leases.RemoveAll(l => l.Device == d.Id); return Empty(); }
            case "lines": return LinesFor(Authed(q));
            case "mobile_state": return MobileState(q);
            case "rules": Authed(q); return new Dictionary<string, object> { { "ai_domains", store.AiDomains } };
            // No node list or entries can be signed here (the client's key is not this stand-in's):
            // both answer with no document, so the client keeps its built-in lines and has no entries.
            case "nodes": case "entries": return Empty();
            case "connect": return Connect(q);
            case "config": { var d = Authed(q); var lease = LiveLease(d) ?? throw new Refusal("inactive_device", 409); return Settings(lease); }
            case "renew_lease": return RenewLease(q);
            case "plans": Authed(q); return new Dictionary<string, object> { { "plans", store.Plans } };
            case "create_order": return CreateOrder(q);
            case "order": { var u = UserOf(Authed(q)); return new Dictionary<string, object> { { "order", OrderView(OrderOf(u, Str(q, "id"))) } }; }
            case "/api/orders/status": return OrderView(OrderOf(UserOf(Authed(q)), Str(q, "order_no")));
            case "orders": { var u = UserOf(Authed(q)); return new Dictionary<string, object> { { "orders", S.Orders.Where(o => o.User == u.Id).Select(OrderView).Reverse().ToList() } }; }
            case "redeem_card": return RedeemCard(q);
            case "change_ip": return ChangeIPOffer(UserOf(Authed(q)));
            case "survival": return Survival();
            case "support": case "support_guest": return OpenSupport(name, q);
            case "support_mine": return SupportMine(q);
            case "support_reply": return SupportReply(q);
            case "support_feedback": return SupportFeedback(q);
            case "support_shot": { var t = TicketOf(UserOf(Authed(q)), q); t.Shots.Add(Store.Hash(Str(q, "data") ?? throw new Refusal("invalid_request", 400))); return Empty(); }
            case "version": return new Dictionary<string, object> { { "windows", Release() } };
            case "telemetry": case "install_steps": case "interruptions": case "selection": store.Append(name, q); return Empty();
        }
        throw new Refusal("not_found", 404, "unknown request " + name);
    }

    // ---- accounts ----

    static object Register(Dictionary<string, object> q) {
        string email = Email(Str(q, "email")), password = Str(q, "password") ?? "";
        CheckEmail(email); CheckPassword(password);
        User taken = S.Users.FirstOrDefault(u => u.Email == email);
        if (taken != null) throw new Refusal(taken.Hash == null ? "social_account_exists" : "account_unavailable", 409);
        return SignIn(NewUser(email, password), Key(q), Str(q, "platform", "name"));
    }

    static object Login(Dictionary<string, object> q) {
        User user = S.Users.FirstOrDefault(u => u.Email == Email(Str(q, "email")));
        if (user == null || user.Hash == null || user.Hash != Store.PasswordHash(Str(q, "password") ?? "", user.Salt)) throw new Refusal("unauthorized", 401);
        if (user.Disabled) throw new Refusal("customer_disabled", 403);
        return SignIn(user, Key(q), Str(q, "platform", "name"));
    }

    static User NewUser(string email, string password) {
        var user = new User { Id = "c" + (S.Users.Count + 1), Email = email, Created = Stamp(Now), Social = password == null };
        if (password != null) SetPassword(user, password);
        S.Users.Add(user);
        return user;
    }

    static void SetPassword(User user, string password) {
        user.Salt = Store.Random(16).Replace('-', '+').Replace('_', '/') + "==";
        user.Hash = Store.PasswordHash(password, user.Salt);
    }

    // A device row for this key (the same one again for the same key) and a new token for it.
    static Dictionary<string, object> SignIn(User user, string key, string platform) {
        if (key == null) throw new Refusal("invalid_request", 400, "public_key missing");
        // A new account gets the one-hour gift on its first computer, if no account had it there.
        if (!S.SeenKeys.Contains(key) && user.ExpiresAt == null && !S.Devices.Any(d => d.User == user.Id)) {
            user.Plan = "shared"; user.Trial = true; user.ExpiresAt = Stamp(Now.AddHours(1));
        }
        if (!S.SeenKeys.Contains(key)) S.SeenKeys.Add(key);
        Device device = S.Devices.FirstOrDefault(d => d.User == user.Id && d.PublicKey == key && !d.Revoked);
        if (device == null) S.Devices.Add(device = new Device { Id = "d" + (S.Devices.Count + 1), User = user.Id, PublicKey = key, Platform = platform ?? "Windows", Created = Stamp(Now) });
        string token = Store.Random(32);
        device.TokenHash = Store.Hash(token); device.LastSeen = Stamp(Now);
        return new Dictionary<string, object> { { "token", token }, { "customer_id", user.Id }, { "device_id", device.Id } };
    }

    static Device Authed(Dictionary<string, object> q) {
        string token = Str(q, "token", "session_token");
        Device device = token == null ? null : S.Devices.FirstOrDefault(d => d.TokenHash == Store.Hash(token) && !d.Revoked);
        if (device == null) throw new Refusal("unauthorized", 401);
        if (UserOf(device).Disabled) throw new Refusal("customer_disabled", 403);
        device.LastSeen = Stamp(Now);
        return device;
    }

    static User UserOf(Device d) => S.Users.First(u => u.Id == d.User);

    static bool Active(User u) => u.ExpiresAt != null && Time(u.ExpiresAt) > Now && (u.Plan == "shared" || u.Plan == "dedicated");

    static string Tier(User u) => !Active(u) ? "none" : u.Trial ? "trial" : u.Plan == "dedicated" ? "svip" : "vip";

    static Dictionary<string, object> Account(Device me) {
        User u = UserOf(me);
        var account = new Dictionary<string, object> {
            { "email", u.Email }, { "plan", u.Plan }, { "tier", Tier(u) }, { "trial", u.Trial },
            { "server_time", Stamp(Now) }, { "max_computers", u.MaxComputers },
            { "devices", S.Devices.Where(d => d.User == u.Id && !d.Revoked).Select(d => new Dictionary<string, object> {
                { "id", d.Id }, { "platform", d.Platform }, { "current", d.Id == me.Id }, { "last_seen", d.LastSeen },
                { "online", S.Leases.Any(l => l.Device == d.Id && Time(l.Expires) > Now) } }).ToList() } };
        // The month's allowance is not metered here: nothing is used while a plan runs, all of it once
        // none does (the free tier's block); packs add to what is left.
        account["traffic"] = new Dictionary<string, object> { { "used_bytes", Active(u) ? 0L : 100L << 30 }, { "limit_bytes", 100L << 30 }, { "pack_left_bytes", u.PackBytes } };
        if (u.ExpiresAt != null) { account["expires_at"] = u.ExpiresAt; if (!Active(u)) account["subscription_state"] = "expired"; }
        if (!Active(u) && FreeLine != null) account["free"] = new Dictionary<string, object> { { "line", FreeLine.id }, { "line_name", FreeLine.name }, { "kbps", 2000 }, { "online_cap", FreeLine.capacity } };
        return account;
    }

    static object BindEmail(Dictionary<string, object> q) {
        User user = UserOf(Authed(q));
        string email = Email(Str(q, "email")), password = Str(q, "password") ?? "";
        CheckEmail(email); CheckPassword(password);
        if (S.Users.Any(u => u.Email == email && u != user)) throw new Refusal("account_unavailable", 409);
        user.Email = email; user.Social = false; SetPassword(user, password);
        return Empty();
    }

    static object ForgotPassword(Dictionary<string, object> q) {
        string email = Email(Str(q, "email"));
        CheckEmail(email);
        Mail last = S.Outbox.LastOrDefault(m => m.Email == email && m.Purpose == "reset_password");
        int wait = last == null ? 0 : 60 - (int)(Now - Time(last.Sent)).TotalSeconds;
        if (wait > 0) throw new Refusal("rate_limited", 429, "wait " + wait + " s") { Retry = wait };
        // A mail goes out only to an account that exists; the answer is the same either way.
        if (S.Users.Any(u => u.Email == email)) {
            string code = new Random().Next(0, 1000000).ToString("D6");
            S.Outbox.Add(new Mail { Email = email, Purpose = "reset_password", Code = code, CodeHash = Store.Hash(code), Sent = Stamp(Now), Expires = Stamp(Now.AddMinutes(15)) });
        }
        return Empty();
    }

    static object ResetPassword(Dictionary<string, object> q) {
        string email = Email(Str(q, "email")), password = Str(q, "new_password", "password") ?? "";
        CheckPassword(password);
        User user = S.Users.FirstOrDefault(u => u.Email == email);
        Mail mail = S.Outbox.LastOrDefault(m => m.Email == email && m.Purpose == "reset_password");
        if (user == null || mail == null || mail.Used || Time(mail.Expires) < Now || mail.Attempts >= 5) throw new Refusal("invalid_request", 400, "code expired");
        if (mail.CodeHash != Store.Hash((Str(q, "code") ?? "").Trim())) { mail.Attempts++; throw new Refusal("invalid_request", 400, "wrong code"); }
        mail.Used = true; SetPassword(user, password);
        return Empty();
    }

    // ---- web one-click login and sign-in links ----

    static object StartWebLogin(Dictionary<string, object> q) {
        var login = new WebLogin { Id = Store.Random(12), Poll = Store.Random(24), PublicKey = Key(q), Platform = Str(q, "platform", "name"), Created = Stamp(Now) };
        if (login.PublicKey == null) throw new Refusal("invalid_request", 400, "public_key missing");
        S.WebLogins.Add(login);
        return new Dictionary<string, object> { { "url", "https://fxisv.com/login?r=" + login.Id }, { "request", login.Id }, { "poll", login.Poll } };
    }

    static object PollWebLogin(Dictionary<string, object> q) {
        WebLogin login = S.WebLogins.FirstOrDefault(w => w.Id == Str(q, "request") && w.Poll == Str(q, "poll") && w.Status != "redeemed");
        if (login == null) throw new Refusal("not_found", 404);
        if (login.Status == "pending" && (Now - Time(login.Created)).TotalMinutes > 10) throw new Refusal("fxisv_expired", 410);
        if (login.Status == "pending") return new Dictionary<string, object> { { "status", "pending" } };
        login.Status = "redeemed";
        var done = SignIn(S.Users.First(u => u.Id == login.User), login.PublicKey, login.Platform);
        done["status"] = "done";
        return done;
    }

    static object ApproveWebLogin(string id, string email) {
        WebLogin login = S.WebLogins.FirstOrDefault(w => w.Id == id && w.Status == "pending") ?? throw new Refusal("not_found", 404);
        User user = email == null ? null : S.Users.FirstOrDefault(u => u.Email == Email(email));
        if (user == null) user = NewUser(email == null ? null : Email(email), null);
        if (user.Email == null) user.Email = user.Id + "@social.local";
        login.Status = "approved"; login.User = user.Id;
        return new Dictionary<string, object> { { "customer_id", user.Id }, { "email", user.Email } };
    }

    static object MintTicket(string email, string from, bool passwordRequired) {
        CheckEmail(Email(email));
        var ticket = new Ticket { Id = Store.Random(32), Email = Email(email), From = from ?? "", Expires = Stamp(Now.AddMinutes(2)), PasswordRequired = passwordRequired };
        S.Tickets.Add(ticket);
        return new Dictionary<string, object> { { "ticket", ticket.Id }, { "link", "priredor://login?v=1&t=" + ticket.Id } };
    }

    static Ticket LiveTicket(Dictionary<string, object> q) {
        Ticket ticket = S.Tickets.FirstOrDefault(t => t.Id == Str(q, "ticket"));
        if (ticket == null || ticket.Used || Time(ticket.Expires) < Now) throw new Refusal("ticket_expired", 410);
        return ticket;
    }

    static object PeekTicket(Dictionary<string, object> q) {
        Ticket ticket = LiveTicket(q);
        // A stale token only means the link is not known to be for the signed-in account.
        Device me = S.Devices.FirstOrDefault(d => Str(q, "token") != null && d.TokenHash == Store.Hash(Str(q, "token")) && !d.Revoked);
        return new Dictionary<string, object> { { "email_masked", Masked(ticket.Email) },
            { "from", ticket.From }, { "same_account", me != null && UserOf(me).Email == ticket.Email } };
    }

    static object RedeemTicket(Dictionary<string, object> q) {
        Ticket ticket = LiveTicket(q);
        User user = S.Users.FirstOrDefault(u => u.Email == ticket.Email);
        if (user != null && user.Disabled) throw new Refusal("customer_disabled", 403);
        if (user != null && user.Hash != null && ticket.PasswordRequired)
            return new Dictionary<string, object> { { "status", "password_required" }, { "email", user.Email } };
        bool registered = user == null;
        if (registered) user = NewUser(ticket.Email, null);
        ticket.Used = true;
        var done = SignIn(user, Key(q), Str(q, "platform", "name"));
        done["status"] = "done"; done["registered"] = registered;
        return done;
    }

    static object SignOutDevice(Dictionary<string, object> q) {
        Device me = Authed(q);
        string id = Str(q, "device_id", "device", "id") ?? me.Id;
        Device device = S.Devices.FirstOrDefault(d => d.Id == id && d.User == me.User && !d.Revoked) ?? throw new Refusal("not_found", 404);
        device.Revoked = true; device.TokenHash = null;
        S.Leases.RemoveAll(l => l.Device == device.Id);
        return Empty();
    }

    // ---- lines and leases ----

    static bool Allowed(User u, Line line) => line.requires == "free" || (Active(u) && (line.requires != "svip" || Tier(u) == "svip"));

    // The free line (requires "free"): open to every account, the only one once a plan or trial ran out.
    static Line FreeLine => store.Lines.FirstOrDefault(l => l.requires == "free");

    static int Online(Line line) => S.Leases.Count(l => l.Line == line.id && Time(l.Expires) > Now);

    static object LinesFor(Device me) {
        User u = UserOf(me);
        var lines = store.Lines.Select(line => new Dictionary<string, object> {
            { "id", line.id }, { "name", line.name }, { "note", line.note }, { "region", line.region }, { "kind", line.kind },
            { "timezone", line.timezone }, { "expected_exit_ipv4", line.expected_exit_ipv4 }, { "available", Allowed(u, line) },
            { "locked", !Allowed(u, line) }, { "upgrade", Allowed(u, line) ? "" : line.requires }, { "online", Online(line) },
            { "capacity", line.capacity }, { "full", Online(line) >= line.capacity } }).ToList();
        DedicatedLines(u, lines);
        return new Dictionary<string, object> { { "lines", lines }, { "lines_v", Store.Hash(Json.Serialize(lines)).Substring(0, 16) } };
    }

    // ---- phone setup (SVIP): one subscription address per user, a new one on reset ----

    static object MobileState(Dictionary<string, object> q) {
        User u = UserOf(Authed(q));
        if (Tier(u) != "svip") throw new Refusal("mobile_plan_required", 403);
        if (u.MobileSub == null || q.ContainsKey("reset")) u.MobileSub = Store.Random(24);
        string sub = "https://jp.service.example/api/v1/mobile/sub/" + u.MobileSub;
        string uri = "sub://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(sub));
        var nodes = store.Lines.Where(l => Allowed(u, l)).Select(l => new Dictionary<string, object> { { "name", l.name } }).ToList();
        return new Dictionary<string, object> { { "mobile", new Dictionary<string, object> {
            { "uri", uri }, { "subscription_url", sub }, { "qr_png", Qr(uri) }, { "subscription_qr_png", Qr(sub) },
            { "nodes", nodes }, { "node_count", nodes.Count }, { "expires_at", u.ExpiresAt },
            { "plan", new Dictionary<string, object> { { "tier", Tier(u) } } } } } };
    }

    static string Qr(string text) {
        using (var generator = new QRCoder.QRCodeGenerator())
        using (var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M))
            return Convert.ToBase64String(new QRCoder.PngByteQRCode(data).GetGraphic(4));
    }

    static Lease LiveLease(Device d) => S.Leases.FirstOrDefault(l => l.Device == d.Id && Time(l.Expires) > Now);

    static object Connect(Dictionary<string, object> q) {
        Device me = Authed(q); User u = UserOf(me);
        // An extra IP's line (ded-N) stands on the catalogue's dedicated line.
        string id = Str(q, "line") ?? "";
        Line line = store.Lines.FirstOrDefault(l => l.id == (id.StartsWith("ded-", StringComparison.Ordinal) ? "dedicated" : id)) ?? store.Lines.First();
        if (!Active(u) && line.requires != "free") throw new Refusal("subscription_expired", 403);
        if (!Allowed(u, line)) throw new Refusal("plan_required", 403);
        var others = S.Leases.Where(l => l.Device != me.Id && Time(l.Expires) > Now && S.Devices.Any(d => d.Id == l.Device && d.User == u.Id)).OrderBy(l => l.Issued).ToList();
        if (others.Count >= u.MaxComputers) {
            if (!(q.ContainsKey("switch_allowed") && q["switch_allowed"] is bool && (bool)q["switch_allowed"])) throw new Refusal("switch_required", 409);
            S.Leases.Remove(others[0]);
        }
        S.Leases.RemoveAll(l => l.Device == me.Id);
        if (Online(line) >= line.capacity) throw new Refusal("line_full", 409);
        int host = Enumerable.Range(2, 250).First(h => !S.Leases.Any(l => l.Line == line.id && l.Address == line.prefix + h + "/32"));
        var lease = new Lease { Device = me.Id, Line = line.id, Address = line.prefix + host + "/32", Issued = Stamp(Now), Expires = Stamp(Now.AddSeconds(300)), Exit = OwnExit(u, id) };
        S.Leases.Add(lease);
        return new Dictionary<string, object> { { "settings", Settings(lease) }, { "ai_domains", store.AiDomains }, { "exit_timezone", line.timezone } };
    }

    static Dictionary<string, object> Settings(Lease lease) {
        Line line = store.Lines.First(l => l.id == lease.Line);
        // A dedicated line leaves by the account's own address: the host of its endpoint (on the line's port) and its exit.
        string endpoint = lease.Exit == null ? line.endpoint : lease.Exit + line.endpoint.Substring(line.endpoint.LastIndexOf(':'));
        return new Dictionary<string, object> { { "address", lease.Address }, { "dns", line.dns }, { "server_public_key", line.server_public_key },
            { "endpoint", endpoint }, { "expected_exit_ipv4", lease.Exit ?? line.expected_exit_ipv4 }, { "expires_at", lease.Expires } };
    }

    // The account's own address on its dedicated line, or on the extra IP's line ded-N (N from 2, as DedicatedLines lists them).
    static string OwnExit(User u, string id) => id == "dedicated" ? u.Ip
        : id.StartsWith("ded-", StringComparison.Ordinal) && int.TryParse(id.Substring(4), out int n) && n >= 2 && n - 2 < u.ExtraIps.Count ? u.ExtraIps[n - 2] : null;

    static object RenewLease(Dictionary<string, object> q) {
        Device me = Authed(q);
        Lease lease = LiveLease(me);
        if (!Active(UserOf(me)) && (lease == null || lease.Line != FreeLine?.id)) throw new Refusal("subscription_expired", 403);
        if (lease == null) throw new Refusal("inactive_device", 409);
        lease.Expires = Stamp(Now.AddSeconds(300));
        return new Dictionary<string, object> { { "expires_at", lease.Expires }, { "lines_v", ((Dictionary<string, object>)LinesFor(me))["lines_v"] },
            { "online", store.Lines.ToDictionary(l => l.id, l => (object)Online(l)) }, { "full", store.Lines.Where(l => Online(l) >= l.capacity).Select(l => l.id).ToList() } };
    }

    // ---- plans and orders (paid only through /stub/pay) ----

    static object CreateOrder(Dictionary<string, object> q) {
        User u = UserOf(Authed(q));
        Plan plan = IpPlan(u, store.Plans.FirstOrDefault(p => p.id == Str(q, "plan")), Str(q, "plan")) ?? throw new Refusal("invalid_request", 400, "unknown plan");
        if (plan.group_plan == "pack" && (!Active(u) || u.Trial)) throw new Refusal("plan_required", 403);
        var order = new Order { Id = "o" + (S.Orders.Count + 1) + Store.Random(4), User = u.Id, Plan = plan.id, Status = "created", Created = Stamp(Now),
            Expires = Stamp(Now.AddMinutes(30)), AmountCents = plan.amount_cents, Days = plan.duration_days };
        S.Orders.Add(order);
        return new Dictionary<string, object> { { "checkout_url", "https://openapi.alipaydev.com/gateway.do?out_trade_no=" + order.Id + "&total_amount=" + (order.AmountCents / 100.0).ToString("0.00", CultureInfo.InvariantCulture) },
            { "order", OrderView(order) } };
    }

    static Order OrderOf(User u, string id) => S.Orders.FirstOrDefault(o => o.Id == id && o.User == u.Id) ?? throw new Refusal("not_found", 404);

    static Dictionary<string, object> OrderView(Order o) {
        if (o.Status == "created" && Time(o.Expires) < Now) o.Status = "expired";
        return new Dictionary<string, object> { { "id", o.Id }, { "plan_id", o.Plan }, { "status", o.Status }, { "amount_cents", o.AmountCents },
            { "duration_days", o.Days }, { "expires_at", o.Expires } };
    }

    static object Pay(string id) {
        Order order = S.Orders.FirstOrDefault(o => o.Id == id) ?? throw new Refusal("not_found", 404);
        if (OrderView(order)["status"] as string != "created") throw new Refusal("invalid_request", 409, "order is " + order.Status);
        User u = S.Users.First(x => x.Id == order.User);
        Plan plan = store.Plans.FirstOrDefault(p => p.id == order.Plan);
        if (plan == null || plan.group_plan == "extra") { if (!GiveIp(u, order.Plan)) { order.Status = "refund_due"; return OrderView(order); } }
        else if (plan.group_plan == "pack") u.PackBytes += long.Parse(plan.id.Substring(5)) << 30;
        else Extend(u, plan.group_plan, order.Days);
        order.Status = "paid"; order.PaidAt = Stamp(Now);
        return OrderView(order);
    }

    static void Extend(User u, string plan, int days) {
        DateTime from = Active(u) && !u.Trial ? Time(u.ExpiresAt) : Now;
        u.Plan = plan; u.Trial = false; u.ExpiresAt = Stamp(from.AddDays(days));
        if (plan == "dedicated" && u.Ip == null) u.Ip = store.Ips.FirstOrDefault(Free)?.address;
    }

    // A card's days: on the same plan they are added; on another one the card's plan runs first
    // and the rest of the old one is kept to follow it.
    static object RedeemCard(Dictionary<string, object> q) {
        User u = UserOf(Authed(q));
        string code = (Str(q, "card", "code") ?? "").Trim().ToUpperInvariant();
        Card card = S.Cards.FirstOrDefault(c => c.Code.ToUpperInvariant() == code) ?? throw new Refusal("card_invalid", 404);
        if (card.Status != "new") throw new Refusal(card.Status == "used" ? "card_used" : "card_void", 409);
        long after = 0;
        if (Active(u) && !u.Trial && u.Plan != card.Plan) {
            after = (long)(Time(u.ExpiresAt) - Now).TotalSeconds;
            u.AfterPlan = u.Plan; u.AfterSeconds = after; u.ExpiresAt = null;
        }
        Extend(u, card.Plan, card.Days);
        card.Status = "used";
        return new Dictionary<string, object> { { "plan", card.Plan }, { "days", card.Days }, { "until", u.ExpiresAt }, { "after_seconds", after }, { "dedicated_waiting", false } };
    }

    // The board of the accounts that ever paid: how many days each has been with us, and whether
    // its plan still runs; the same for everyone, so no token.
    static object Survival() => new Dictionary<string, object> { { "rows", S.Users
        .Where(u => u.Email != null && (S.Orders.Any(o => o.User == u.Id && o.Status == "paid") || !u.Trial && u.ExpiresAt != null))
        .Select(u => new Dictionary<string, object> { { "name", Masked(u.Email) }, { "days", (int)(Now - Time(u.Created)).TotalDays },
            { "note", u.Plan == "dedicated" ? "SVIP" : "VIP" }, { "dead", !Active(u) } }).ToList() } };

    static string Masked(string email) { int at = email.IndexOf('@'); return email.Substring(0, Math.Min(2, at)) + "***" + email.Substring(at); }

    // ---- the dedicated IP (SVIP): an address of ips.json each, changed for a fee to a free one of any
    // country; extra IPs are bought per country. An address given up is never given again. ----

    const int ChangeIPCents = 1800;

    static bool Free(DedicatedIp ip) => !S.RetiredIps.Contains(ip.address) && !S.Users.Any(u => u.Ip == ip.address || u.ExtraIps.Contains(ip.address));

    // Who may change it: an SVIP whose address has been given.
    static DedicatedIp HeldIp(User u) {
        if (Tier(u) != "svip") throw new Refusal("plan_required", 403);
        return store.Ips.FirstOrDefault(i => i.address == u.Ip) ?? throw new Refusal("invalid_request", 409, "no dedicated IP yet");
    }

    static object ChangeIPOffer(User u) => new Dictionary<string, object> { { "current", HeldIp(u).country }, { "amount_cents", ChangeIPCents },
        { "countries", store.Ips.GroupBy(i => i.country).Select(g => new Dictionary<string, object> { { "code", g.Key }, { "name", g.First().name }, { "free", g.Any(Free) } }).ToList() } };

    // The plan of a "change-ip-<cc>" or "extra-<cc>" order: an SVIP's, while the country has a free address.
    static Plan IpPlan(User u, Plan plan, string id) {
        bool change = id != null && id.StartsWith("change-ip-", StringComparison.Ordinal);
        if (!change && (plan == null || plan.group_plan != "extra")) return plan;
        if (change) HeldIp(u); else if (Tier(u) != "svip") throw new Refusal("plan_required", 403);
        string country = IpCountry(id);
        if (!store.Ips.Any(i => i.country == country && Free(i))) throw new Refusal(store.Ips.Any(i => i.country == country) ? "sold_out" : "invalid_request", 409);
        return plan ?? new Plan { id = id, group_plan = "change-ip", name = "换专属 IP", amount_cents = ChangeIPCents };
    }

    static string IpCountry(string order) => order.Substring(order.LastIndexOf('-') + 1);

    // A paid IP order: a free address of its country, or false when none is left (the money goes back).
    static bool GiveIp(User u, string id) {
        DedicatedIp ip = store.Ips.FirstOrDefault(i => i.country == IpCountry(id) && Free(i));
        if (ip == null) return false;
        if (id.StartsWith("extra-", StringComparison.Ordinal)) u.ExtraIps.Add(ip.address);
        else { S.RetiredIps.Add(u.Ip); u.Ip = ip.address; }
        return true;
    }

    // The dedicated line leaves by the account's own address; each extra IP is a line of its own (ded-2 ...).
    static void DedicatedLines(User u, List<Dictionary<string, object>> lines) {
        foreach (var line in lines.Where(l => (string)l["id"] == "dedicated" && u.Ip != null)) line["expected_exit_ipv4"] = u.Ip;
        bool svip = Tier(u) == "svip";
        lines.AddRange(u.ExtraIps.Select(address => store.Ips.First(x => x.address == address)).Select((ip, i) => new Dictionary<string, object> { { "id", "ded-" + (i + 2) },
            { "name", "专属 IP " + (i + 2) + " · " + ip.name }, { "region", ip.country },
            { "kind", "dedicated" }, { "expected_exit_ipv4", ip.address }, { "available", svip }, { "locked", !svip }, { "upgrade", svip ? "" : "svip" } }));
    }

    // ---- support ----

    static object OpenSupport(string name, Dictionary<string, object> q) {
        User u = name == "support" ? UserOf(Authed(q)) : null;
        string email = u != null ? u.Email : Email(Str(q, "email"));
        if (u == null) CheckEmail(email);
        string kind = Str(q, "kind") ?? "other", text = Str(q, "text") ?? "";
        if (text.Trim() == "") throw new Refusal("invalid_request", 400, "empty text");
        SupportTicket open = u == null ? null : S.Support.LastOrDefault(t => t.User == u.Id && t.Kind == kind && t.Status == "open" && (Now - Time(t.Received)).TotalMinutes < 10);
        if (open != null) { open.Text += "\n" + text; return new Dictionary<string, object> { { "id", open.Id }, { "merged", true } }; }
        var ticket = new SupportTicket { Id = S.Support.Count + 1, User = u?.Id, Email = email, Kind = kind, Text = text, Diag = Str(q, "diag"), Received = Stamp(Now) };
        S.Support.Add(ticket);
        return new Dictionary<string, object> { { "id", ticket.Id } };
    }

    static SupportTicket TicketOf(User u, Dictionary<string, object> q) {
        int id = q.ContainsKey("id") ? Convert.ToInt32(q["id"], CultureInfo.InvariantCulture) : 0;
        return S.Support.FirstOrDefault(t => t.Id == id && t.User == u.Id) ?? throw new Refusal("ticket_not_found", 404);
    }

    static object SupportMine(Dictionary<string, object> q) {
        User u = UserOf(Authed(q));
        return new Dictionary<string, object> { { "can_reply", true }, { "tickets", S.Support.Where(t => t.User == u.Id).Select(t => new Dictionary<string, object> {
            { "id", t.Id }, { "received", t.Received }, { "kind", t.Kind }, { "text", t.Text }, { "status", t.Status }, { "state", t.State },
            { "last_answer", t.LastAnswer }, { "feedback", t.Feedback }, { "shots", t.Shots.Count }, { "replies", t.Replies } }).ToList() } };
    }

    static object SupportReply(Dictionary<string, object> q) {
        SupportTicket t = TicketOf(UserOf(Authed(q)), q);
        string text = Str(q, "text") ?? "";
        if (text.Trim() == "" || text.Length > 500) throw new Refusal("invalid_request", 400);
        var reply = new Reply { dir = "in", text = text, at = Stamp(Now) };
        t.Replies.Add(reply); t.Status = "open"; t.State = "processing";
        return new Dictionary<string, object> { { "reply", new Dictionary<string, object> { { "at", reply.at } } } };
    }

    static object SupportFeedback(Dictionary<string, object> q) {
        SupportTicket t = TicketOf(UserOf(Authed(q)), q);
        string verdict = Str(q, "verdict");
        if (verdict != "solved" && verdict != "unsolved") throw new Refusal("invalid_request", 400);
        t.Feedback = verdict;
        if (verdict == "solved") { t.Status = "done"; t.State = "resolved"; }
        return Empty();
    }

    static object StaffReply(int id, string text) {
        SupportTicket t = S.Support.FirstOrDefault(x => x.Id == id) ?? throw new Refusal("not_found", 404);
        if (string.IsNullOrEmpty(text)) throw new Refusal("invalid_request", 400);
        t.Replies.Add(new Reply { dir = "out", text = text, at = Stamp(Now) });
        t.State = "replied"; t.LastAnswer = Stamp(Now);
        return Empty();
    }

    // ---- releases: <data>/release/Priredor-Windows-<version>.exe, and release.json {"min","notes"} ----

    static string ReleaseDir => Path.Combine(store.Dir, "release");

    static Dictionary<string, object> Release() {
        var newest = (Directory.Exists(ReleaseDir) ? Directory.GetFiles(ReleaseDir, "Priredor-Windows-*.exe") : new string[0])
            .Select(f => new { f, v = Version.TryParse(Path.GetFileNameWithoutExtension(f).Substring("Priredor-Windows-".Length), out var v) ? v : null })
            .Where(x => x.v != null).OrderByDescending(x => x.v).FirstOrDefault() ?? throw new Refusal("not_found", 404, "no release");
        string file = Path.GetFileName(newest.f), info = Path.Combine(ReleaseDir, "release.json");
        var release = File.Exists(info) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(info)) : new Dictionary<string, object>();
        string sha;
        using (var hash = System.Security.Cryptography.SHA256.Create()) using (var f = File.OpenRead(newest.f))
            sha = BitConverter.ToString(hash.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        release["version"] = newest.v.ToString(); release["file"] = file; release["sha256"] = sha;
        release["size"] = new FileInfo(newest.f).Length; release["url"] = "https://jp.updates.example/download/" + file;
        return release;
    }

    // GET /download/<file>: the release file, a "Range: bytes=a-b" part of it as 206.
    static void Download(HttpListenerContext context) {
        var response = context.Response;
        try {
            string path = Path.Combine(ReleaseDir, Path.GetFileName(context.Request.Url.AbsolutePath));
            if (!File.Exists(path)) { response.StatusCode = 404; return; }
            byte[] data = File.ReadAllBytes(path);
            long from = 0, to = data.Length - 1;
            var range = System.Text.RegularExpressions.Regex.Match(context.Request.Headers["Range"] ?? "", @"^bytes=(\d+)-(\d*)$");
            if (range.Success) {
                from = long.Parse(range.Groups[1].Value);
                if (range.Groups[2].Value != "") to = Math.Min(to, long.Parse(range.Groups[2].Value));
                if (from > to) { response.StatusCode = 416; response.AddHeader("Content-Range", "bytes */" + data.Length); return; }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength64 = to - from + 1;
            response.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        } catch (Exception e) {
            Console.WriteLine("download not answered: " + e.Message);
        } finally {
            try { response.Close(); } catch { }
        }
    }

    // ---- request fields ----

    static string Str(Dictionary<string, object> q, params string[] keys) =>
        keys.Select(k => q.ContainsKey(k) ? q[k] as string : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));

    static string Key(Dictionary<string, object> q) => Str(q, "public_key", "key", "pk", "device_public_key");

    static string Email(string email) => email?.Trim().ToLowerInvariant();

    static void CheckEmail(string email) {
        int at = email == null ? -1 : email.IndexOf('@');
        if (at < 1 || email.Length > 254 || email.IndexOf('.', at) < at + 2 || email.EndsWith(".") || email.Contains(" "))
            throw new Refusal("invalid_request", 400, "bad email");
    }

    static void CheckPassword(string password) {
        if (password.Length < 8 || Encoding.UTF8.GetByteCount(password) > 128) throw new Refusal("invalid_request", 400, "bad password");
    }

    static Dictionary<string, object> Empty() => new Dictionary<string, object>();
}
