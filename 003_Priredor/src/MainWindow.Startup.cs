/*
 * Runs the startup sequence after launch: it first checks on a session still running from an
 * earlier process, waits for the network, and refreshes the account with retries. It then, in
 * order, reconnects or releases a session left faulted, handles pending links, auto-connects the
 * saved line, and resumes after an update restart. Every stage reads and changes the shared link
 * state (Session, Account, Revoked, Busy) and calls Render to show it. Status and refresh failures
 * are swallowed so later stages still run. Whenever TakeLinks returns true, the update resume is
 * dropped and startup stops.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        async Task AutoStartup() {
            if (RegionFollow.Pending(null)) {
                try { await link.Status(); } catch { }
                if (link.Session == null) await link.RestoreRegion();
            }
            // Without a saved token nothing can be refreshed or connected, so only pending links
            // are handled.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token)) { if (await TakeLinks()) DropResume(); return; }
            try {
                var s = await link.Status();
                // A session reported as connecting with protection active, whose exit is
                // unverified, is verified here: nodes and config load first, then status is
                // re-read so IsConnected below sees the result.
                if (link.Session != null && !link.ExitVerified && s["state"] as string == "connecting" && s["protection_active"] is bool && (bool)s["protection_active"]) {
                    try {
                        await link.LoadNodes(false);
                        var cfg = await link.Api(new { action = "config", token = link.State.Token }, false);
                        await link.VerifyExit(cfg); s = await link.Status();
                        // Set only when missing, so an earlier connect time is kept.
                        if (!link.ConnectedAt.HasValue) link.ConnectedAt = DateTime.UtcNow;
                    } catch (Exception e) { link.Log.Append("startup", "running session not verified " + e.GetType().Name + " " + e.Message); }
                }
                if (link.IsConnected(s)) { heartbeat.Start(); link.Detail = "蜂速刚才意外退出，已自动恢复连接。"; Render(); }
            } catch { }
            if (!link.Online()) {
                link.Log.Append("startup", "waiting for the network");
                // Waits at most 120 × 500 ms = 60 seconds, leaving early once online; startup
                // continues either way.
                for (var i = 0; i < 120 && !link.Online(); i++) await Task.Delay(500);
            }
            try {
                await link.Refresh(true);
                var delays = AutoStart.RefreshDelays;
                // One retry per RefreshDelays entry (seconds) while the account is unknown and not
                // revoked. A retry is skipped while Busy, and only the last retry passes false.
                for (var a = 0; link.Account == null && !link.Revoked && a < delays.Length; a++) {
                    await Task.Delay(delays[a] * 1000);
                    if (link.Account == null && !link.Busy) await link.Refresh(a < delays.Length - 1);
                }
                // A revoked sign-in with no session clears the sign-in and ends startup.
                if (link.Revoked && link.Session == null) { ForgetSignIn("", "登录已失效，请重新登录。在别的电脑登录过、或卸载过蜂速时会这样。"); if (await TakeLinks()) DropResume(); return; }
                await link.LoadLines(true);
            } catch { }
            Render();
            await ReconnectLeftSession();
            if (await TakeLinks()) { DropResume(); return; }
            await AutoConnect();
            await ResumeAfterUpdate();
            await link.MeasureDownlinkIfDue();
        }

        // A session left with its protection active but not connected is released when the sign-in
        // was revoked or the subscription has expired; otherwise it reconnects.
        async Task ReconnectLeftSession() {
            // Nothing to do without a session, while another connect is under way, or without a
            // token.
            if (link.Session == null || link.Reconnecting || link.Connecting || link.Busy || link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            Dictionary<string, object> s;
            try { s = await link.Status(); } catch { return; }
            object active;
            // Session is checked again after the await. Only a session not connected, whose
            // protection_active is a bool true, goes on.
            if (link.Session == null || link.IsConnected(s) || !s.TryGetValue("protection_active", out active) || !(active is bool) || !(bool)active) return;
            // Released when revoked, or when the account is expired and its tier does not allow
            // auto-connect on the saved line.
            if (link.Revoked || (link.Account != null && AccountPolicy.State(link.Account, DateTimeOffset.UtcNow) == "expired" && !TierView.AutoConnect(link.Account, link.Prefs.Line, DateTimeOffset.UtcNow))) {
                var reason = link.Revoked ? "unauthorized" : "subscription_expired";
                link.Log.Append("startup", "faulted session left: " + reason + ", releasing protection");
                // Timers stop so heartbeat and retry do not run during the release; Busy is
                // cleared in finally even if the release throws.
                heartbeat.Stop(); retry.Stop(); link.Busy = true;
                try { if (await link.ReleaseProtection(reason)) link.ShowError(reason); } finally { link.Busy = false; }
                Render(); return;
            }
            link.Log.Append("startup", "reconnecting the session left faulted (" + (s["state"] as string ?? "?") + ")");
            // An existing ReconnectReason is kept; otherwise it becomes "boot".
            heartbeat.Stop(); retry.Stop(); if (string.IsNullOrEmpty(link.ReconnectReason)) link.ReconnectReason = "boot"; Render();
            if (await link.Reconnect()) {
                heartbeat.Start();
                if (!Visible) Balloon("蜂速已重新连接", link.LineTitle(link.Prefs.Line) + " · 关机前的连接已恢复");
            }
            Render();
        }

        // After an automatic start the saved line connects on its own; a balloon tells the user
        // when that could not happen.
        async Task AutoConnect() {
            // Only after an automatic start with auto-connect enabled, no session, no connect in
            // progress and a token.
            if (!AutoStarted || !launch.AutoConnect || link.Session != null || link.Connecting || link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            if (link.Account == null) {
                link.Log.Append("autoconnect", "skipped: account unknown" + (link.Online() ? "" : " (offline)"));
                if (!Visible) Balloon("蜂速自动连接没有成功", "没能确认账号，网络可能还没好。点这里打开蜂速再连接。");
                return;
            }
            // The log says free tier when AccountPolicy.Free returns non-null, otherwise expired.
            if (!TierView.AutoConnect(link.Account, link.Prefs.Line, DateTimeOffset.UtcNow)) { link.Log.Append("autoconnect", "skipped: " + (AccountPolicy.Free(link.Account) != null ? "free tier, saved line is not the free line" : "expired")); return; }
            link.Log.Append("autoconnect", "connecting " + link.Prefs.Line);
            await ConnectOrDisconnectAsync(false);
            // The success balloon shows even when the window is visible; the failure one only when
            // hidden.
            if (link.Phase == UIPhase.Connected) Balloon("蜂速已自动连接", link.LineTitle(link.Prefs.Line) + " · 断线保护已开启");
            else if (!Visible) Balloon("蜂速自动连接没有成功", "点这里打开蜂速查看原因。");
        }

        // After a restart for an update, the previous connection comes back and Claude reopens,
        // each only when the restart asked for it.
        async Task ResumeAfterUpdate() {
            bool reconnect, claude;
            if (!launch.TakeResume(DateTimeOffset.UtcNow, out reconnect, out claude)) return;
            link.Log.Append("update", "resume reconnect=" + reconnect + " claude=" + claude);
            // Connects only with a known account and no session already up.
            if (reconnect && link.Session == null && link.Account != null) {
                await ConnectOrDisconnectAsync(false);
            }
            if (reconnect && link.Session == null) {
                link.Log.Append("update", "resume: line not back, Claude left closed");
                if (!Visible) Balloon("蜂速更新后没能自动连接", (claude ? "Claude 也先不打开。" : "") + "点这里打开蜂速重新连接。");
            }
            // Claude opens when connected or when no reconnect was asked for, so a failed
            // reconnect keeps it closed, as logged above.
            if (claude && (link.Phase == UIPhase.Connected || !reconnect)) new ClaudeDesktopApp().Open();
        }
    }
}
