// The state of the API server stand-in (Server.cs), kept in <data>/state.json, and the
// catalogues it sells and serves: <data>/lines.json, <data>/plans.json, <data>/rules.json,
// <data>/ips.json (the dedicated IPs, each given to one SVIP account) (written with plain defaults on first start; edit them to change what the server offers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class User {
    public string Id, Email, Salt, Hash, Created;
    public bool Social, Disabled, Trial;
    public string Plan = "", ExpiresAt;
    public string MobileSub;   // the phone setup's subscription token
    public int MaxComputers = 2;
    public long PackBytes;        // traffic packs bought
    public string AfterPlan; public long AfterSeconds;   // the plan a card pushed back, and what was left of it
    public string Ip; public List<string> ExtraIps = new List<string>();   // its dedicated IP and the extra ones bought (ips.json)
}
public sealed class Device { public string Id, User, PublicKey, Platform, TokenHash, Created, LastSeen; public bool Revoked; }
public sealed class Mail { public string Email, Purpose, CodeHash, Code, Sent, Expires; public int Attempts; public bool Used; }
public sealed class WebLogin { public string Id, Poll, PublicKey, Platform, Created, Status = "pending", User; }
public sealed class Ticket { public string Id, Email, From, Expires; public bool PasswordRequired, Used; }
public sealed class Lease { public string Device, Line, Address, Issued, Expires, Exit; }   // Exit: the account's own address on a dedicated line
public sealed class Order { public string Id, User, Plan, Status, Created, Expires, PaidAt; public int AmountCents, Days; }
public sealed class Card { public string Code, Plan, Status = "new"; public int Days; }
public sealed class Reply { public string dir, text, at; }
public sealed class SupportTicket {
    public int Id; public string User, Email, Kind, Text, Diag, Received, Status = "open", State = "processing", LastAnswer = "", Feedback = "";
    public List<string> Shots = new List<string>(); public List<Reply> Replies = new List<Reply>();
}
public sealed class Line {
    public string id, name, kind, region = "jp", timezone = "Asia/Tokyo", requires = "vip", note = "";
    public string endpoint, server_public_key, prefix, dns, expected_exit_ipv4 = "";
    public int capacity = 200;
}
public sealed class DedicatedIp { public string address, country, name; }
public sealed class Plan { public string id, group_plan, name; public int amount_cents, duration_days; }

public sealed class State {
    public List<User> Users = new List<User>();
    public List<Device> Devices = new List<Device>();
    public List<string> SeenKeys = new List<string>();
    public List<Mail> Outbox = new List<Mail>();
    public List<WebLogin> WebLogins = new List<WebLogin>();
    public List<Ticket> Tickets = new List<Ticket>();
    public List<Lease> Leases = new List<Lease>();
    public List<Order> Orders = new List<Order>();
    public List<SupportTicket> Support = new List<SupportTicket>();
    public List<Card> Cards = new List<Card>();
    public List<string> RetiredIps = new List<string>();   // dedicated IPs given up by a change: never given again
}

public sealed class Store {
    public readonly string Dir;
    public readonly State State;
    public readonly List<Line> Lines;
    public readonly List<Plan> Plans;
    public readonly List<string> AiDomains;
    public readonly List<DedicatedIp> Ips;
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public Store(string dir) {
        Dir = dir;
        Directory.CreateDirectory(dir);
        State = Read("state.json", new State());
        Lines = Read("lines.json", new List<Line> { new Line { id = "residential", name = "日本共享住宅", kind = "shared", requires = "vip",
            endpoint = "127.0.0.1:51820", server_public_key = PublicKeyOfSeed("residential"), prefix = "10.66.0.", dns = "10.66.0.1" } });
        Plans = Read("plans.json", new List<Plan> {
            new Plan { id = "vip-30", group_plan = "shared", name = "VIP 30 天", amount_cents = 4900, duration_days = 30 },
            new Plan { id = "svip-30", group_plan = "dedicated", name = "SVIP 30 天", amount_cents = 9900, duration_days = 30 },
            new Plan { id = "pack-50", group_plan = "pack", name = "流量包 50 GB", amount_cents = 1500 },
            new Plan { id = "extra-jp", group_plan = "extra", name = "加购专属家宽 · 日本", amount_cents = 9900 },
            new Plan { id = "extra-us", group_plan = "extra", name = "加购专属家宽 · 美国", amount_cents = 9900 } });
        Ips = Read("ips.json", Enumerable.Range(10, 20).Select(h => new DedicatedIp { address = "203.0.113." + h, country = "jp", name = "日本" })
            .Concat(Enumerable.Range(10, 10).Select(h => new DedicatedIp { address = "198.51.100." + h, country = "us", name = "美国" })).ToList());
        AiDomains = Read("rules.json", new List<string> { "claude.ai", "anthropic.com", "claude.com", "chatgpt.com", "openai.com" });
    }

    T Read<T>(string name, T fallback) {
        string path = Path.Combine(Dir, name);
        if (File.Exists(path)) return Json.Deserialize<T>(File.ReadAllText(path));
        File.WriteAllText(path, Json.Serialize(fallback));
        return fallback;
    }

    public void Save() {
        string path = Path.Combine(Dir, "state.json");
        File.WriteAllText(path + ".part", Json.Serialize(State));
        if (File.Exists(path)) File.Delete(path);
        File.Move(path + ".part", path);
    }

    public void Append(string log, object entry) {
        File.AppendAllText(Path.Combine(Dir, log + ".log"), Json.Serialize(entry) + "\n");
    }

    // A line's server key made from its id, so a default catalogue needs no key file.
    static string PublicKeyOfSeed(string seed) {
        using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("line:" + seed)));
    }

    public static string Random(int bytes) {
        var data = new byte[bytes];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(data);
        return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string Hash(string text) {
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    public static string PasswordHash(string password, string salt) {
        using (var kdf = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), 20000, HashAlgorithmName.SHA256))
            return Convert.ToBase64String(kdf.GetBytes(32));
    }
}
