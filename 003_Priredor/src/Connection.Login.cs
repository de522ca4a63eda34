/*
 * Handles account sign-in and email binding for the connection. Each public method checks its
 * preconditions and calls the server through Api with an action dictionary. On success it stores
 * the returned device credentials, resets cached account, mobile and line data, then refreshes and
 * reloads lines. Authenticate and FxisvLogin share the Busy flag, and FxisvLogin also uses
 * FxisvWaiting, so overlapping calls return false. Failures are reported through ShowError or
 * Show, not rethrown, except an unknown action in Authenticate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class Connection
    {
        /// <summary>
        /// Returns null on success, "unauthorized" without a token, the server's error name on a
        /// ServerError, and an empty string for any other failure. Unlike Authenticate it neither
        /// checks nor sets Busy.
        /// </summary>
        public async Task<string> SendEmailConsole(string email, string password)
        {
            if (this.State == null || String.IsNullOrEmpty(this.State.Token)) return "unauthorized";
            // A null email becomes empty, so Trim and the per-email storage lookup never receive
            // null.
            email = (email ?? "").Trim();
            try
            {
                await this.Api(new Dictionary<string, string> { { "action", "bind_email" }, { "token", this.State.Token }, { "email", email }, { "password", password } }, false);
            }
            catch (ServerError e)
            {
                this.Log.Append("account", "bind email failed " + e.Name);
                return e.Name;
            }
            catch (Exception e)
            {
                this.Log.Append("account", "bind email failed " + e.GetType().Name);
                return "";
            }
            // Storing a local copy under the email is best-effort: a storage exception is
            // swallowed, so a bind the server already accepted is still reported as success.
            try { this.storage.ForEmail(email).Save(this.State); } catch { }
            this.Log.Append("account", "email bound");
            await this.Refresh(true);
            return null;
        }
        /// <summary>
        /// Handles register, login and bind_email, returning true only when the server call,
        /// Refresh and LoadLines all complete.
        /// </summary>
        public async Task<bool> Authenticate(string action, string email, string password, string activationCode)
        {
            this.AuthUnreachable = false;
            this.AuthError = null;
            // The busy check comes after clearing AuthUnreachable and AuthError, so even a
            // rejected overlapping call leaves no stale error from an earlier attempt.
            if (this.Busy) return false;
            email = AccountPolicy.NormalizeEmail(email);
            // The limit is 128 UTF-8 bytes, not characters: 43 Chinese characters at 3 bytes each
            // make 129 bytes and are rejected, while 128 ASCII characters pass.
            if (!AccountPolicy.ValidEmail(email) || String.IsNullOrEmpty(password) || Encoding.UTF8.GetByteCount(password) > 128)
            {
                this.Show(null, "请填写有效邮箱和密码。");
                return false;
            }
            // Strength is checked only for register and bind_email; since the action is validated
            // afterwards, an unknown action with a weak password ends here with a message rather
            // than the exception.
            if (action != "login" && !AccountPolicy.ValidPassword(password))
            {
                this.Show(null, "密码至少 8 位，字母、数字、符号都可以。");
                return false;
            }
            // Thrown before the try block, so it reaches the caller and Busy is never set.
            if (action != "register" && action != "login" && action != "bind_email") throw new ArgumentException("invalid_action");
            // Binding an email is allowed during a session because it keeps the current account.
            if (this.Session != null && action != "bind_email")
            {
                this.Show(null, "请先断开当前连接，再切换账号。");
                return false;
            }
            this.Busy = true;
            this.Show(null, null);
            try
            {
                // account is the per-email store; device is only assigned in the register and
                // login branch.
                DeviceState device; SecureState account = this.storage.ForEmail(email);
                if (action == "bind_email")
                {
                    if (this.State == null || String.IsNullOrEmpty(this.State.Token)) throw new ServerError("unauthorized");
                    await this.Api(new Dictionary<string, string> { { "action", action }, { "token", this.State.Token }, { "email", email }, { "password", password } }, false);
                    // Binding keeps the current State and only saves a copy of it under the new
                    // email.
                    account.Save(this.State);
                }
                else
                {
                    // With no stored file for this email and no loaded account details, a status
                    // call fills Account using the current token so SelectEmailKeys can compare
                    // the signed-in email with the requested one.
                    if (File.Exists(account.Path) == false && this.State != null && String.IsNullOrEmpty(this.State.Token) == false && this.Account == null) this.Account = await this.Api(new Dictionary<string, string> { { "action", "status" }, { "token", this.State.Token } }, false);
                    device = DeviceState.SelectEmailKeys(email, this.State, AccountPolicy.Text(this.Account, "email"), this.SavedDeviceState, NoDeviceState);
                    // No reusable key pair was selected, so the server generates a fresh one.
                    if (device == null)
                    {
                        Dictionary<string, object> keys = await this.Api(new Dictionary<string, string> { { "action", "generate_key" } }, false);
                        device = new DeviceState { PrivateKey = S(keys, "private_key"), PublicKey = S(keys, "public_key") };
                    }
                    Dictionary<string, object> response = await this.Api(new Dictionary<string, string> { { "action", action }, { "email", email }, { "password", password }, { "public_key", device.PublicKey }, { "platform", "Windows" }, { "activation_code", activationCode } }, false);
                    // A response without a token is rejected before anything is stored.
                    if (String.IsNullOrEmpty(S(response, "token"))) throw new ServerError("account_unavailable");
                    // The callback clears LocalSessionID and saves to the per-email store; the
                    // returned state then becomes the default saved state.
                    DeviceState selected = DeviceState.SaveCredentials(device, response, c => { c.LocalSessionID = null; account.Save(c); });
                    this.storage.Save(selected);
                    // Cached account, mobile and line data belonged to the previous identity, so
                    // it is cleared and lines fall back to the built-in list.
                    this.State = selected; this.Account = null; this.Mobile = null; this.MobileError = null; this.Lines = ServerLines.Builtin(); this.LinesListed = false; this.LinesV = null;
                }
                this.Detail = "";
                await this.Refresh(false);
                await this.LoadLines(true);
                return true;
            }
            catch (ServerError e)
            {
                // Only these two names mark the server as unreachable; other server errors are
                // treated as answers.
                this.AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable";
                this.AuthError = e.Name;
                this.ShowError(e.Name);
                return false;
            }
            catch
            {
                // Any other exception leaves the outcome unknown, since the request may already
                // have reached the server.
                this.AuthUnreachable = true;
                this.Show(null, "账号操作结果未确认，请刷新后再试。");
                return false;
            }
            finally
            {
                this.Busy = false;
                this.Show(null, null);
            }
        }
        /// <summary>
        /// opened receives the sign-in URL and cancel stops the wait; returns true only after the
        /// server reports done and the credentials are stored.
        /// </summary>
        public async Task<bool> FxisvLogin(Action<string> opened, System.Threading.CancellationToken cancel)
        {
            this.AuthUnreachable = false;
            if (this.Busy || this.FxisvWaiting) return false;
            if (this.Session != null)
            {
                this.Show(null, "请先断开当前连接，再切换账号。");
                return false;
            }
            this.FxisvWaiting = true;
            this.Show(null, null);
            try
            {
                DeviceState device = await this.DeviceKeysForSignIn();
                Dictionary<string, object> begin = await this.Api(new Dictionary<string, string> { { "action", "fxisv_start" }, { "public_key", device.PublicKey }, { "platform", "Windows" } }, false);
                string url = S(begin, "url"), request = S(begin, "request"), poll = S(begin, "poll");
                // The URL must start with a fixed https prefix and request and poll must be
                // present, otherwise opened is never called.
                if (url == null || url.StartsWith("https://fxisv.com/", StringComparison.Ordinal) == false || request == null || poll == null) throw new ServerError("fxisv_unavailable");
                opened(url);
                // Polling every 2 seconds for 10 minutes gives roughly 300 polls; the deadline is
                // checked before each delay, so the last poll may land just after it.
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                while (DateTime.UtcNow < deadline)
                {
                    // Only this delay observes cancel; its OperationCanceledException is caught
                    // below and returns false without showing an error.
                    await Task.Delay(2000, cancel);
                    Dictionary<string, object> result;
                    try
                    {
                        // Poll errors other than fxisv_expired and not_found, including network
                        // failures, are ignored and polling continues.
                        result = await this.Api(new Dictionary<string, string> { { "action", "fxisv_poll" }, { "request", request }, { "poll", poll } }, true);
                    }
                    catch (ServerError e) { if (e.Name == "fxisv_expired" || e.Name == "not_found") throw; continue; }
                    catch { continue; }
                    string status = S(result, "status");
                    if (status == "failed") throw new ServerError(S(result, "error") ?? "fxisv_login_failed");
                    if (status == "done")
                    {
                        // Switching from waiting to Busy keeps Authenticate blocked while
                        // credentials are saved and state is refreshed.
                        this.FxisvWaiting = false;
                        this.Busy = true;
                        this.Show(null, null);
                        try
                        {
                            DeviceState selected = DeviceState.SaveCredentials(device, result, c => c.LocalSessionID = null);
                            this.storage.Save(selected);
                            this.State = selected; this.Account = null; this.Mobile = null; this.MobileError = null; this.Lines = ServerLines.Builtin(); this.LinesListed = false; this.LinesV = null;
                            this.Detail = "";
                            await this.Refresh(false);
                            // The email is only known once Refresh has loaded Account; when
                            // present, a best-effort per-email copy is saved so a later email
                            // sign-in can find it.
                            string activeEmail = AccountPolicy.Text(this.Account, "email");
                            if (String.IsNullOrEmpty(activeEmail) == false)
                            {
                                try { this.storage.ForEmail(activeEmail).Save(this.State); } catch { }
                            }
                            await this.LoadLines(true);
                        }
                        finally
                        {
                            this.Busy = false;
                            this.Show(null, null);
                        }
                        return true;
                    }
                }
                // Reaching the deadline without a done status is reported as expiry.
                throw new ServerError("fxisv_expired");
            }
            catch (OperationCanceledException)
            {
                this.Detail = "";
                return false;
            }
            catch (ServerError e)
            {
                this.AuthUnreachable = e.Name == "service_unavailable" || e.Name == "gateway_unavailable";
                this.ShowError(e.Name);
                return false;
            }
            catch
            {
                this.AuthUnreachable = true;
                this.Show(null, "登录结果未确认，请稍后再试。");
                return false;
            }
            finally
            {
                // Cleared on every outcome; on success it was already cleared before the final
                // step.
                this.FxisvWaiting = false;
                this.Show(null, null);
            }
        }
        /// <summary>
        /// Reuses the current key pair when both keys are present, copied into a new DeviceState
        /// with only the two keys set; otherwise the server generates a pair.
        /// </summary>
        async Task<DeviceState> DeviceKeysForSignIn()
        {
            if (this.State != null && String.IsNullOrEmpty(this.State.PrivateKey) == false && String.IsNullOrEmpty(this.State.PublicKey) == false) return new DeviceState { PrivateKey = this.State.PrivateKey, PublicKey = this.State.PublicKey };
            Dictionary<string, object> keys = await this.Api(new Dictionary<string, string> { { "action", "generate_key" } }, false);
            return new DeviceState { PrivateKey = S(keys, "private_key"), PublicKey = S(keys, "public_key") };
        }

    }
}
