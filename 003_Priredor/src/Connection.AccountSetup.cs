/*
 * Handles account setup against the server: activating this device, requesting a password reset
 * code, resetting the password and binding an email. Every request goes through Api with false as
 * its second argument. Server errors are shown or returned by their name, and any other exception
 * gets a generic message or an empty string. Only ActivateAsync uses the Busy guard; it creates
 * and stores a key pair before its first activation and keeps it for later attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Priredor;

public sealed partial class Connection
{
    private async Task ActivateAsync(string code)
    {
        // A second call while one is running returns at once; finally always clears Busy.
        if (Busy) return;
        if (string.IsNullOrWhiteSpace(code)) { Show(null, "请填写你的激活码。"); return; }
        Busy = true; Show(null, null);
        try
        {
            // The key pair is saved before activating, so a failed activation reuses the same
            // public key next time.
            if (State == null)
            {
                var k = await Api(new { action = "generate_key" }, false);
                var c = new DeviceState
                {
                    PrivateKey = S(k, "private_key"),
                    PublicKey = S(k, "public_key"),
                };
                storage.Save(c); State = c;
            }
            var r = await Api(new {
                action = "activate", activation_code = code.Trim(), public_key = State.PublicKey, platform = "Windows" }, false);
            // SaveCredentials gets storage.Save as a callback and returns the new state.
            State = DeviceState.SaveCredentials(State, r, storage.Save);
            Show("设备已激活", "选择加速范围和线路，点击一键连接。");
        }
        catch (ServerError e) { ShowError(e.Name); }
        catch { Show(null, "开通结果未确认，请点「提交工单」核对。"); }
        finally { Busy = false; Show(null, null); }
    }

    private async Task<bool> ForgotPasswordCodeAsync(string email)
    {
        email = AccountPolicy.NormalizeEmail(email);
        if (!AccountPolicy.ValidEmail(email)) { Show(null, "请填写有效邮箱。"); return false; }
        try
        {
            await Api(new { action = "forgot_password", email = email }, false);
            return true;
        }
        catch (ServerError e) { ShowError(e.Name); return false; }
        catch { Show(null, "发送没有完成，请稍后再试。"); return false; }
    }

    private async Task<bool> ResetPasswordAsync(string email, string code, string password)
    {
        email = AccountPolicy.NormalizeEmail(email);
        code = (code ?? "").Trim();
        // The code must be exactly six characters after trimming, so "123 456" (seven) is
        // rejected.
        if (!AccountPolicy.ValidEmail(email) || code.Length != 6)
        { Show(null, "请填写邮箱和邮件里的 6 位验证码。"); return false; }
        if (!AccountPolicy.ValidPassword(password))
        { Show(null, "新密码至少 8 位，字母、数字、符号都可以。"); return false; }
        try
        {
            await Api(new { action = "reset_password", email = email, code = code, new_password = password }, false);
            return true;
        }
        catch (ServerError e) { ShowError(e.Name); return false; }
        catch { Show(null, "重设没有完成，请稍后再试。"); return false; }
    }

    /// Ties a password and the email to this installation.
    private async Task<string> BindEmailAsync(string email, string password)
    {
        // The result is null on success, the server error name on a ServerError, and "" on any
        // other failure.
        if (State == null || string.IsNullOrEmpty(State.Token)) return "unauthorized";
        email = (email ?? "").Trim();
        try
        {
            await Api(new { action = "bind_email", token = State.Token, email = email, password = password }, false);
        }
        catch (ServerError e)
        {
            Log.Append("account", "bind email failed " + e.Name);
            return e.Name;
        }
        catch (Exception e) { Log.Append("account", "bind email failed " + e.GetType().Name); return ""; }
        try
        {
            // A storage failure here is ignored, because the server has already accepted the
            // binding.
            storage.ForEmail(email).Save(State);
        }
        catch
        {
        }
        Log.Append("account", "email bound");
        await Refresh(true);
        return null;
    }
}
