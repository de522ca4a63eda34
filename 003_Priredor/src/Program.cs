/*
 * Runs the account flows of a Connection: email register, login and bind, browser sign-in with
 * polling, and joining by ticket. Each flow reuses the key pair held in State or has the server
 * generate one, then posts an action map through Api. On success it stores the returned
 * credentials through storage, clears Account, Mobile and the server line list, then awaits
 * Refresh and LoadLines. The Busy and FxisvWaiting flags keep Submit and StartFxisvLogin from
 * overlapping. Those two turn failures into a false result with a message, while PeekTicket and
 * JoinByTicket let exceptions reach their caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Handles the register, login and bind_email actions and returns true only after
        /// credentials are stored and lines reloaded. Every failure inside the try becomes false
        /// with a message instead of an exception.
        /// </summary>
        async System.Threading.Tasks.Task<bool> Submit(string action, string email, string password, string activationCode)
        {
            AuthUnreachable = false;
            AuthError = null;
            // A second call while a submit or browser sign-in is running is refused without
            // showing anything.
            if (Busy || FxisvWaiting) return false;
            // The email is normalized before validation and before it selects the per-email key
            // cache, so differently written forms reach the same cache.
            email = AccountPolicy.NormalizeEmail(email);
            // The limit counts UTF-8 bytes, not characters. For example, 43 three-byte characters
            // make 129 bytes and are rejected.
            if (!AccountPolicy.ValidEmail(email) || string.IsNullOrEmpty(password) || Encoding.UTF8.GetByteCount(password) > 128)
            { Show(null, "请填写有效邮箱和密码。"); return false; }
            // Only register and bind_email must pass the strength rule; login accepts any
            // non-empty password within the byte limit.
            if (action != "login" && !AccountPolicy.ValidPassword(password))
            { Show(null, "密码至少 8 位，字母、数字、符号都可以。"); return false; }
            // The action is checked after the input checks, so bad input with an unknown action
            // shows a message rather than throwing.
            if (action != "register" && action != "login" && action != "bind_email") throw new ArgumentException("invalid_action");
            // Binding an email is still allowed while a session is connected; switching accounts
            // is not.
            if (Session != null && action != "bind_email") { Show(null, "请先断开当前连接，再切换账号。"); return false; }
            Busy = true;
            Show();
            try
            {
                // Store for the target email's cache, used to reuse or save keys for that address.
                DeviceKeyStore nextCache = storage.ForEmail(email);
                if (action == "bind_email")
                {
                    // Throwing here is caught below and shown as the unauthorized error, because
                    // binding needs the current token.
                    if (State == null || string.IsNullOrEmpty(State.Token)) throw new ServerError("unauthorized");
                    await Api(new Dictionary<string, object> { { "ac", action }, { "token", State.Token }, { "email", email }, { "password", password } });
                    // The current State is copied into the new email's cache; State itself is not
                    // replaced.
                    nextCache.Save(State);
                }
                else
                {
                    // When the target email has no cache file but a token is held, the status call
                    // fills Account so SelectEmailKeys can compare against the signed-in email.
                    if (!File.Exists(nextCache.Path) && State != null && !string.IsNullOrEmpty(State.Token) && Account == null)
                        { System.Collections.Generic.Dictionary<string, object> current = await Api(new Dictionary<string, object> { { "ac", "status" }, { "token", State.Token } }); Account = current; }
                    // Stored keys are loaded only through these delegates, so SelectEmailKeys
                    // decides which cache, if any, is read.
                    DeviceState device = DeviceState.SelectEmailKeys(
                        email,
                        State,
                        AccountPolicy.Text(Account, "email"),
                        currentEmail => storage.ForEmail(currentEmail).Load(),
                        delegate { return nextCache.Load(); });
                    // No reusable keys, so the server is asked to generate a pair.
                    if (device == null)
                    {
                        Dictionary<string, object> reply = await Api(new Dictionary<string, object> { { "ac", "generate_key" } });
                        Dictionary<string, object> keys = reply;
                        device = new DeviceState { PrivateKey = S(keys, "private_key"), PublicKey = S(keys, "public_key") };
                    }
                    Dictionary<string, object> response = await Api(new Dictionary<string, object> { { "ac", action }, { "email", email }, { "password", password }, { "key", device.PublicKey }, { "platform", "Windows" }, { "activation_code", activationCode } });
                    Dictionary<string, object> result = response;
                    // A reply without a token is treated as an unusable account even if the call
                    // succeeded.
                    if (string.IsNullOrEmpty(S(result, "token"))) throw new ServerError("account_unavailable");
                    // The credentials are written both to the per-email cache, via the delegate,
                    // and to the main storage.
                    DeviceState saved = DeviceState.SaveCredentials(device, result, delegate(DeviceState s) { nextCache.Save(s); });
                    storage.Save(saved);
                    State = saved;
                    // Cached account data and the line list are reset so the Refresh and LoadLines
                    // calls below fetch them again.
                    Account = null; Mobile = null; MobileError = null;
                    Lines = ServerLines.Builtin(); LinesListed = false; LinesV = null;
                }
                Detail = "";
                await Refresh(false);
                await LoadLines(true);
                return true;
            }
            catch (ServerError e) { AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable"; AuthError = e.Name; ShowError(e.Name); return false; }
            catch { AuthUnreachable = true; Show(null, "账号操作结果未确认，请刷新后再试。"); return false; }
            finally { Busy = false; Show(); }
        }

        /// <summary>
        /// Returns a copy holding only the key pair from State, or a server-generated pair when
        /// either key is missing.
        /// </summary>
        async System.Threading.Tasks.Task<DeviceState> DeviceKeysForSignIn()
        {
            if (State != null && !string.IsNullOrEmpty(State.PrivateKey) && !string.IsNullOrEmpty(State.PublicKey))
                return new DeviceState { PrivateKey = State.PrivateKey, PublicKey = State.PublicKey };
            Dictionary<string, object> reply = await Api(new Dictionary<string, object> { { "ac", "generate_key" } });
            return new DeviceState { PrivateKey = S(reply, "private_key"), PublicKey = S(reply, "public_key") };
        }

        /// <summary>
        /// Browser sign-in: requests a sign-in URL, hands it to opened, then polls until the login
        /// finishes, fails, expires or is cancelled.
        /// </summary>
        async System.Threading.Tasks.Task<bool> StartFxisvLogin(Action<string> opened, System.Threading.CancellationToken cancel)
        {
            AuthUnreachable = false;
            if (Busy || FxisvWaiting) return false;
            if (Session != null) { Show(null, "请先断开当前连接，再切换账号。"); return false; }
            FxisvWaiting = true;
            Show();
            try
            {
                DeviceState device = await DeviceKeysForSignIn();
                Dictionary<string, object> start = await Api(new Dictionary<string, object> { { "ac", "fxisv_start" }, { "key", device.PublicKey }, { "platform", "Windows" } });
                Dictionary<string, object> begin = start;
                string url = S(begin, "url"), request = S(begin, "request"), poll = S(begin, "poll");
                // The URL must start with the expected https prefix under an ordinal comparison,
                // and both poll identifiers must be present.
                if (url == null || !url.StartsWith("https://fxisv.com/", StringComparison.Ordinal) || request == null || poll == null) throw new ServerError("fxisv_unavailable");
                opened(url);
                // With the 2-second delay below, this allows roughly 300 polls before giving up.
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < deadline)
                {
                    // Cancelling the token throws OperationCanceledException here, which ends the
                    // sign-in with false.
                    await Task.Delay(2000, cancel);
                    Dictionary<string, object> result;
                    try
                    {
                        Dictionary<string, object> reply = await Api(new Dictionary<string, object> { { "ac", "fxisv_poll" }, { "request", request }, { "poll", poll } }, true);
                        result = reply;
                    }
                    catch (ServerError pe)
                    {
                        // Only expiry or an unknown request ends the polling; any other server or
                        // transport error is retried on the next pass.
                        if (pe.Name == "fxisv_expired" || pe.Name == "not_found") throw;
                        continue;
                    }
                    catch { continue; }
                    string code = S(result, "status");
                    if (code == "failed") throw new ServerError(S(result, "error") ?? "fxisv_login_failed");
                    // Any status other than failed or done means the login is still pending.
                    if (code != "done") continue;
                    // The state moves from waiting to busy, so the finishing steps appear as a
                    // normal account operation.
                    FxisvWaiting = false; Busy = true; Show();
                    try
                    {
                        // The new State starts without a local session id.
                        DeviceState saved = DeviceState.SaveCredentials(device, result, delegate(DeviceState s) { s.LocalSessionID = null; });
                        storage.Save(saved);
                        State = saved;
                        Account = null; Mobile = null; MobileError = null;
                        Lines = ServerLines.Builtin(); LinesListed = false; LinesV = null;
                        Detail = ""; await Refresh(false);
                        // The email is known only after Refresh, so the per-email cache is written
                        // last; a failure there is ignored and does not undo the sign-in.
                        string eFs = AccountPolicy.Text(Account, "email");
                        if (!string.IsNullOrEmpty(eFs)) { try { storage.ForEmail(eFs).Save(State); } catch { } }
                        await LoadLines(true);
                        return true;
                    }
                    finally { Busy = false; Show(); }
                }
                // Reached once ten minutes pass without a done or failed status.
                throw new ServerError("fxisv_expired");
            }
            catch (OperationCanceledException) { Detail = ""; return false; }
            catch (ServerError e) { AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable"; ShowError(e.Name); return false; }
            catch { AuthUnreachable = true; Show(null, "登录结果未确认，请稍后再试。"); return false; }
            finally { FxisvWaiting = false; Show(); }
        }
        /// <summary>
        /// The token is sent only when one is held, so tickets can also be checked before signing
        /// in.
        /// </summary>
        async System.Threading.Tasks.Task<TicketPeek> PeekTicket(string ticket)
        {
            if (!WebLink.IsTicket(ticket)) throw new ServerError("invalid_request");
            Dictionary<string, object> reply;
            if (State != null && !string.IsNullOrEmpty(State.Token))
                reply = await Api(new Dictionary<string, object> { { "ac", "ticket_peek" }, { "ticket", ticket }, { "token", State.Token } }, true);
            else
                reply = await Api(new Dictionary<string, object> { { "ac", "ticket_peek" }, { "ticket", ticket } }, true);
            return TicketPeek.Parse(reply);
        }
        /// <summary>
        /// Signs in with a ticket. It has no Busy guard, and errors propagate to the caller instead
        /// of being shown.
        /// </summary>
        async System.Threading.Tasks.Task<TicketReply> JoinByTicket(string ticket)
        {
            if (!WebLink.IsTicket(ticket)) throw new ServerError("invalid_request");
            DeviceState device;
            if (State != null && !string.IsNullOrEmpty(State.PrivateKey) && !string.IsNullOrEmpty(State.PublicKey))
                device = new DeviceState { PrivateKey = State.PrivateKey, PublicKey = State.PublicKey };
            else
            {
                Dictionary<string, object> reply = await Api(new Dictionary<string, object> { { "ac", "generate_key" } });
                Dictionary<string, object> keys = reply;
                device = new DeviceState { PrivateKey = S(keys, "private_key"), PublicKey = S(keys, "public_key") };
            }
            Dictionary<string, object> response = await Api(new Dictionary<string, object> { { "ac", "join_ticket" }, { "ticket", ticket }, { "key", device.PublicKey }, { "platform", "Windows" } }, true);
            Dictionary<string, object> result = response;
            if (string.IsNullOrEmpty(S(result, "token"))) throw new ServerError("account_unavailable");
            // Captured before State changes, so the reply can report whether a live session was
            // connected when the ticket was used.
            bool replacing = Session != null;
            State = DeviceState.SaveCredentials(device, result, delegate(DeviceState s) { s.LocalSessionID = null; });
            storage.Save(State);
            Account = null; Mobile = null; MobileError = null;
            Lines = ServerLines.Builtin(); LinesListed = false; LinesV = null;
            Detail = ""; await Refresh(false); await LoadLines(true);
            // A follow-up ticket is passed on only if it is well formed; otherwise it is null.
            return new TicketReply(replacing, WebLink.IsTicket(S(result, "next_ticket")) ? S(result, "next_ticket") : null);
        }
    }
}
