/*
 * Signs this device in through a link ticket, reads account status and disconnects. PeekTicket and
 * RedeemTicket check the ticket's format locally before calling the service through Api.
 * RedeemTicket holds the shared Busy flag for its whole run. It stores the returned credentials,
 * clears cached account and line data, then refreshes the account and reloads lines. Disconnect
 * ends the local session first and then logs the device out on the service in the background.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Management;
using System.Net.Security;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
namespace Priredor {
public sealed partial class Connection {
    public async Task<TicketPeek> PeekTicket(string ticket) {
        // A malformed ticket throws here, while RedeemTicket returns a failed reply instead; the
        // token is sent only when State holds a non-empty one.
        if (!WebLink.IsTicket(ticket)) throw new ServerError("invalid_request");
        var p = State != null && !String.IsNullOrEmpty(State.Token)
            ? await Api(new Dictionary<string, object>() { { "action", "ticket_peek" }, { "ticket", ticket }, { "token", State.Token } }, true)
            : await Api(new Dictionary<string, object>() { { "action", "ticket_peek" }, { "ticket", ticket } }, true);
        return TicketPeek.Parse(p);
    }

    // Redeems a login ticket and signs this device in with it.
    public async Task<TicketReply> RedeemTicket(string ticket) {
        AuthUnreachable = false;
        if (!WebLink.IsTicket(ticket)) return TicketReply.Failed("invalid_request");
        // These checks run before Busy is set, so an overlapping call returns "busy" without
        // contacting the service.
        if (Busy || FxisvWaiting) return TicketReply.Failed("busy");
        Busy = true;
        Show();
        try {
            var current = await Status();
            // Any live, starting or resuming session, or a status that IdleForTicket rejects,
            // aborts with "busy"; the finally block still clears Busy.
            if (Session != null || Connecting || Reconnecting || !IdleForTicket(current))
                return TicketReply.Failed("busy");

            var keys = await DeviceKeysForSignIn();
            var p = await Api(new Dictionary<string, object>() {
                { "action", "ticket_redeem" }, { "ticket", ticket },
                { "pk", keys.PublicKey }, { "name", "Windows" } }, false);
            var reply = TicketReply.Parse(p);
            // Any status other than "done" is handed back unchanged and no credentials are saved.
            if (reply.Status != "done") return reply;

            var saved = DeviceState.SaveCredentials(keys, new Dictionary<string, object>() {
                { "token", reply.Token }, { "customer_id", reply.CustomerID },
                { "device_id", reply.DeviceID } },
                delegate(DeviceState fresh) { fresh.LocalSessionID = null; });
            storage.Save(saved);
            State = saved;
            // Cached account, mobile and line data are reset, and lines fall back to the builtin
            // list until LoadLines(true) runs below.
            Account = null;
            Mobile = null;
            MobileError = null;
            Lines = ServerLines.Builtin(); LinesListed = false; LinesV = null;
            Revoked = false;
            Log.Append("link", "signed in by link" + (reply.Registered ? " (new account)" : ""));
            Detail = "";
            await Refresh(false);
            string email = AccountPolicy.Text(Account, "email");
            if (!String.IsNullOrEmpty(email)) {
                // The per-email copy is best-effort; a failure here is swallowed and the redeem
                // still succeeds.
                try { storage.ForEmail(email).Save(State); } catch { }
            }
            await LoadLines(true);
            return reply;
        } catch (ServerError e) {
            // Only these two error names mark the auth service unreachable; other server errors
            // leave the flag false, as it was reset at entry.
            AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable";
            Log.Append("link", "redeem failed " + e.Name);
            return TicketReply.Failed(e.Name);
        } catch (Exception e) {
            // Any non-server exception counts as unreachable and returns a failure with a null
            // name.
            AuthUnreachable = true;
            Log.Append("link", "redeem failed " + e.GetType().Name);
            return TicketReply.Failed(null);
        } finally {
            Busy = false;
            Show();
        }
    }

    public async Task Status(bool quiet) {
        // Without a token it shows the activation prompt and returns without updating LastRefresh.
        if (State == null || String.IsNullOrEmpty(State.Token)) { Show(null, "请先激活当前设备。"); return; }
        LastRefresh = DateTime.UtcNow;
        try {
            var p = await Api(new Dictionary<string, object>() { { "action", "status" }, { "token", State.Token } }, quiet);
            Account = p;
            Revoked = false;
            Show(AccountPolicy.Title(Account));
        } catch (ServerError e) {
            Revoked = e.Name == "unauthorized";
            // In quiet mode errors are hidden, except "unauthorized", which is always shown.
            if (quiet && !Revoked) Show(); else ShowError(e.Name);
        } catch { if (quiet) Show(); else Show(null, "状态暂时无法确认，请稍后刷新。"); }
    }

    public async Task<bool> ConnectWithSelectedLine() {
        if (Account == null) {
            if (Busy || State == null || String.IsNullOrEmpty(State.Token))
                return false;
            Busy = true;
            Show("正在确认账号", "");
            try {
                await Refresh(false);
                await LoadLines(true);
            } finally { Busy = false; }
            if (Account == null) Log.Append("account", "refresh failed before connect");
            // When Account is already cached, the method returns true at once without refreshing.
            if (Account == null) return false;
        }
        return true;
    }

    public async Task<bool> Disconnect() {
        if (Session == null) { await RestoreRegion(); return true; }
        try { await Local(new Dictionary<string, object>() { { "action", "disconnect" }, { "session", Session } }); } catch { }
        // Session is checked again after the call; the region is restored only if it is now null.
        if (Session == null) await RestoreRegion();
        if (State == null || String.IsNullOrEmpty(State.Token)) return Session == null;
        // Fire-and-forget logout of this device on the service.
        string token = State.Token, device = State.DeviceID;
        // Token and device are copied into locals first, so the background call uses these values
        // even if State changes; its errors are swallowed and the result reflects only the local
        // session.
        pendingDisconnect = Task.Run(async delegate () {
            try { await Api(new Dictionary<string, object>() {
                { "action", "disconnect" }, { "token", token }, { "device", device } }, false);
            } catch { }
        });
        return Session == null;
    }
}
}
