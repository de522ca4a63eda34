/*
 * Reacts to account, network and wake events for the main window, and builds its account, order,
 * settings and direct-routing dialogs. The event handlers read the shared `link` object, recheck
 * `Disposed` after each await, consult the backend where needed, and then either keep, repair,
 * reconnect or stop the current line. SubmitLogin and the startup path in NetworkSettled adopt a
 * login result into `link` with the same sequence of assignments, so the two must stay in step.
 * Each dialog is built as a `Dialog`, shown with Present, and writes its changes to `link.Prefs`
 * or `launch` as the user edits. Changes to direct routing are pushed with ApplyDirectChange.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Priredor {
public sealed partial class MainWindow : Form {
    // 续费成功后立刻签发一张新亮证，让程序离开「套餐已到期」，再连线——
    // 不然会一直用旧亮证连续报「已退出」。
    async System.Threading.Tasks.Task RenewThenReconnect() {
        // Failures in the backend calls are swallowed, so the window stays as it was.
        // NetworkSettled calls this without awaiting it, so nothing is ever reported back.
        try {
            // If the current state is readable and the account and subscription sections still do
            // not let the user in, it stops before refreshing. If the read fails or has no JSON,
            // this check is skipped and the refresh still runs.
            var info = await link.Backend.State();
            if (info.ok && info.json != null) {
                var acct = TenantState.Section(info.json, "account");
                var subs = TenantState.Section(info.json, "subscriptions");
                if (!AccountPolicy.LetsYouIn(acct, subs)) return;
            }
            // The refresh returns fresh account and subscription data, which the next lines use.
            // The form may have been closed during the await, hence the `Disposed` check before
            // Render.
            var refreshed = await link.Backend.RefreshTraffic();
            if (Disposed) return;
            Render();
            // AccessBlocker returns null when nothing blocks access, so only a null result leads
            // to Connect.
            string blocker = AccountPolicy.AccessBlocker(refreshed.account, refreshed.subscriptions);
            if (blocker == null) Connect();
        } catch {
        }
    }

    // 电脑的网络状态变了：坏变好，或换到新的网络。
    async System.Threading.Tasks.Task NetworkSettled(bool up) {
        // When the network goes down, it waits 4 seconds, then does nothing if the form is gone or
        // the network is back. Only a connected link with a reconnect helper is told the network
        // is down.
        if (!up) {
            await System.Threading.Tasks.Task.Delay(4000);             // 有些是短暂抖动
            if (Disposed || link.NetworkUp()) return;
            if (link.Connected && link.Reconnect != null) link.Reconnect.NetworkDown();
            Render();
            return;
        }
        // Without a saved token there is no session to restore or sign in, so a returning network
        // is ignored.
        if (link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
        await System.Threading.Tasks.Task.Delay(2500);                 // 等网络真的稳定了
        if (Disposed) return;
        // 已经连着、又换了网络：routing.dat 的直连名单按当前网络解出来，不刷新就走远端解析。
        if (link.Connected && link.Session != null) link.ReapplyDirect(null);
        // 排队等接入的几分钟里，电脑醒着或网络回来时立刻补一次，不让名额白等。
        if (hopeful != null)
            try {
                // A non-null `hopeful` means the device is queued for an attach slot. The reply
                // replaces it with `ask.queued`, and a portal reply starts a renewal without
                // awaiting it. The return keeps the startup sign-in path below from running in the
                // same call.
                var ask = await link.Backend.Attach(link.LocalSessionID, false);
                if (Disposed) return;
                hopeful = ask.queued;                                  // 不是排队（等同台设备先断开）就不再显示「接入数已满」
                Render();
                if (ask.portal) RenewThenReconnect();
                return;
            } catch (BackendException) {
            } catch {
                // Only a BackendException from Attach falls through to the startup path below. Any
                // other failure ends handling here.
                return;
            }
        // The startup sign-in only runs while idle: not connected, no reconnect pending, the delay
        // note not yet shown in this session, and the window visible. `updateNoteShown` is set
        // further down, so this path runs at most once until something else clears it.
        if (link.Connected || link.Reconnect != null || updateNoteShown || Visible != true) return;
        DeviceState state = link.State;
        LoginResult.Check startup = link.StartupLoginCheck;
        // The pending startup check must carry a result token that matches the saved token
        // ordinally. Otherwise it belongs to a different sign-in and is ignored.
        if (startup == null || startup.result == null || string.IsNullOrEmpty(startup.result.token))
            return;
        if (!string.Equals(startup.token, state.Token, StringComparison.Ordinal))
            return;
        bool verified = false;
        try {
            // Matches compares the result against the saved token, customer, device and
            // installation IDs. A throw is logged and treated like a mismatch.
            verified = LoginResult.Matches(startup.result, state.Token, state.CustomerID,
                state.DeviceID, state.InstallationID);
        } catch (Exception error) {
            Log.Warning("validate startup session: " + BackendException.Describe(error));
            return;
        }
        if (!verified)
            return;
        // Adopts the verified startup result with the same assignments SubmitLogin makes after an
        // interactive login. Clearing StartupLoginCheck keeps this branch from adopting the same
        // check twice.
        if (MobileSetupWorkflow.NeedsMobile(startup.result.mobile))
            link.Mobile = startup.result.mobile;
        link.State.AccountType = startup.result.accountType;
        link.Account = startup.result.account;
        link.LetsYouIn = true;
        link.Prepared = startup.result;
        link.StartupLoginCheck = null;
        link.LastProxyScan = DirectApps.Scan(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        link.HasProxyScan = true;
        Render();
        // The note is created and `updateNoteShown` set before the automation gate, so a skipped
        // auto-start still counts as shown.
        Dialog note = launch.FirstDelaySeen ? new VpnDelayDialog(true) : new VpnDelayDialog(false);
        updateNoteShown = true;
        string revalidationMach;
        // If the machine identity throws, it falls back to an empty string, so the connector
        // config can still be built for the gate.
        try {
            revalidationMach = MachIdentity.Compute();
        } catch (Exception error) {
            Log.Warning("startup route revalidation identity: " + error.Message);
            revalidationMach = "";
        }
        // The last argument holds only when OkayToken equals the current state token; a null state
        // compares against an empty string. Any failing condition logs once and leaves the user to
        // connect by hand.
        if (!RouteRevalidation.ReadyToStart(launch.AutoConnect, Visible,
                launch.FirstDelaySeen,
                StartupAutomationGate.ScriptWouldAct(
                    Connector.ConfigOf(state, revalidationMach).Script),
                link.Connected, link.Reconnect != null, link.Okay,
                link.OkayToken, link.OkayToken == (link.State?.Token ?? ""))) {
            Log.Info("startup route automation skipped: guided sign-in, dialogs, or a current automation state made it unsafe");
            return;
        }
        // After the delay, every condition is checked again against fresh `link` values, because
        // the user, a reconnect or a sign-out may have changed them while it waited. The state
        // saved at the start is used only when `link.State` has become null.
        if (launch.FirstDelaySeen) {
            link.StartupRouteRevalidationNeedsDelay = false;
            await System.Threading.Tasks.Task.Delay(StartupRevalidationDelay.DelayMilliseconds);
            if (!Visible || !link.StartupRoutesAllowed || link.Connected
                || link.Reconnect != null || !RouteRevalidation.ReadyToStart(
                    launch.AutoConnect, true, launch.FirstDelaySeen,
                    StartupAutomationGate.ScriptWouldAct(
                        Connector.ConfigOf((link.State ?? state),
                            MachIdentity.Compute()).Script),
                    link.Connected, link.Reconnect != null, link.Okay,
                    link.OkayToken,
                    link.State != null && link.OkayToken == (link.State.Token ?? "")))
                return;
        }
        // Reached only when every gate above passed. The prepared note is handed over to the
        // normal post-login start.
        StartAfterLoginCheck(note);
    }

    /// <summary>
    /// A null `sleptFrom` means the edge happened while the computer was awake, such as an
    /// interface flapping, rather than a real sleep.
    /// </summary>
    async System.Threading.Tasks.Task Woke(string source, DateTime? sleptFrom) {
        // Nothing is recoverable without a signed-in token.
        if (Disposed || link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
        await System.Threading.Tasks.Task.Delay(2000);               // 等网卡、WiFi 重新就绪
        if (Disposed) return;
        // A sleep/wake edge that began while the computer was awake (no sleptFrom) is NOT gated:
        // it reflects an interface flapping up/down and must be able to enter recovery before the
        // backend is involved — otherwise the client looks "unavailable" forever to an intact tunnel.
        bool slept = sleptFrom != null;
        // The decision is derived from: tunnel intact (connected, with a session, no reconnect),
        // adapter binding released with no reconnect, seconds since the last confirmation, whether
        // it really slept, whether adapters are still settling, and whether a native TCP attempt
        // is running. Everything below branches on this value.
        WakeDecision decision = WakeGate.Decide(
            link.Connected && link.Session != null && link.Reconnect == null,
            link.AdapterBindingReleased && link.Reconnect == null,
            (DateTime.UtcNow - link.LastConfirmed).TotalSeconds,
            slept, link.AdapterSettling, NativeTcpBackend.InProgress);
        // Starts true for every decision except IntactTunnel. It is cleared in the offline and
        // recovery cases, and read near the end to decide whether a readable, accessible license
        // means no reconnect is needed.
        bool refreshLicense = decision != WakeDecision.IntactTunnel;

        // 已经连着、只是电脑晚醒：这条连接很可能在睡眠期间被对端收走了，又碰上路由变化、
        // 张冠李戴，就报「已退出」。醒来后先问一下服务器，才知道它后来换给谁了没有。
        if (decision == WakeDecision.AskBackend) {
            try {
                // If the server now assigns this connection to another session, the link is
                // stopped and the user told to reconnect. A successful status confirms the link.
                // Request failures are ignored and the local checks continue.
                var status = await link.Backend.ConnectionStatus(link.Session);
                if (Disposed) return;
                if (AccountPolicy.BelongsToSomeoneElse(status.json)) {
                    Log.Info("woke, but the server now serves another session: expired");
                    link.Notify("这台设备已退出", "这条连接已经不属于这台设备了，请重新连接");
                    link.Stop();
                    Render();
                    return;
                }
                if (status.ok) link.MarkConfirmed();
            } catch {
            }
        }

        // 先问一次：醒着话不多说，醒来就会有几秒断网，别一醒就报「网络变了」吓人。
        NetworkState seenUp = link.CaptureNetworkState();
        // All three network snapshots are taken before waiting. Reconcile and VerifyNetworkWake
        // later compare them with the settled state.
        NetworkState seenAdapters = link.CaptureAdapterState();
        NetworkState seenWindows = link.CaptureDiscoveredWindowState();
        // Set before the wait. The repair branch below only runs while this flag is still true.
        link.AdapterSettling = true;
        // Polls at most 8 times, 1.5 seconds apart, so about 12 seconds for the network to come
        // up. It exits early once it is up and goes on either way.
        for (int i = 0; i < 8 && !link.NetworkUp(); i++) {
            await System.Threading.Tasks.Task.Delay(1500);
            if (Disposed) return;
        }
        // `licenseBlocker` starts as an empty string, not null. If the state read throws before
        // AccessBlocker runs, the check below still treats the license as blocked.
        // `previousLicense` then stays null.
        LicenseState previousLicense = null;
        bool licenseAccessible = false;
        string licenseBlocker = "";
        try {
            previousLicense = await link.Backend.State();
            string accountType;
            // The mobile setup is reopened only when the server reports an account type that needs
            // one and differs from the stored type. Any type change is then saved and marked
            // dirty.
            if (MobileSetupWorkflow.NeedsMobile(previousLicense.json, out accountType)
                && link.State.AccountType != accountType) {
                MobileSetup mobile;
                if (MobileSetup.TryOpen(previousLicense.json, out mobile))
                    link.Mobile = mobile;
            }
            if (link.State.AccountType != accountType) {
                link.State.AccountType = accountType;
                MarkStateDirty();
            }
            // Both sections are read from the Bearer-unwrapped reply. Subscription entries that
            // are not dictionaries are dropped before AccessBlocker sees them.
            var lInfo = TenantState.Section(AccountPolicy.Bearer(previousLicense.json), "account");
            var lSubs = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<Dictionary<string, object>>(TenantState.ArrayFrom(AccountPolicy.Bearer(previousLicense.json), "subscriptions")));
            licenseBlocker = AccountPolicy.AccessBlocker(lInfo, lSubs);
            // The account is updated and `licenseAccessible` computed only for a successful,
            // device-bound reply with JSON. Otherwise `licenseAccessible` stays false.
            if (previousLicense.ok && previousLicense.device && previousLicense.json != null) {
                Account.Apply(link.Account, lInfo);
                licenseAccessible = AccountPolicy.LetsYouIn(lInfo, lSubs);
                // 这个亮证看着是有效的，但醒来后可能已经被替换了：
                // 置为不可用会触发重连，而重连后如果发现本来是好的，就撤销置灰——
                // 走一趟只是多花约一秒，不会因为亮证暂时读不出就断掉正在用的线路。
                if (licenseAccessible && link.Connected) link.LastConfirmed = DateTime.UtcNow;
            }
        } catch {
        }
        // Entered when anything blocks access (including the empty-string default after a failed
        // read), or when the license is fine but the gate said Offline. In the second case, the
        // okay token and upgrade choice are cleared and the refresh shortcut near the end is
        // disabled.
        if (licenseBlocker != null || (licenseAccessible && decision == WakeDecision.Offline)) {
            MarkStateDirty();
            if (licenseAccessible) {
                link.OkayToken = "";
                link.UpgradeChoice = "";
                refreshLicense = false;
            }
        }
        // The adapter repair branch depends on whether the session's network code is this
        // connector's and on the self-healing flag. Every path through it returns, so the wake
        // switch below is skipped.
        if (link.AdapterSettling
                && AccessRecovery.OwsRepairNeeded(
                    link.Session?.NetworkCode == Connector.NetworkCode,
                    AndroidWrite.VpnAdapterSelfHealing)) {
            // An account-level blocker stops the repair before anything is reconciled. The user
            // sees the blocker text.
            string blocked = AccessRecovery.OwsAccountBlocker(licenseBlocker);
            if (blocked != null) {
                link.Notify("对应的虚拟制冷机正在恢复", blocked);
                Render();
                return;
            }
            // Adapter names are captured before and after the reconcile call so a restored
            // interface can be detected by comparison.
            IReadOnlyList<string> before = link.Session.Owal.Names();
            // The earlier snapshots let the reconcile call judge what changed during the wait. A
            // reconnect it performed ends the wake handling silently. An account block only
            // re-renders.
            Connection.OwsRepairResult reconcile = await link.ReconcileO365(seenUp, seenAdapters, seenWindows);
            if (Disposed) return;
            // An access recovery during an Offline wake disables the refresh shortcut before the
            // outcome checks.
            if (reconcile.AccessRecovery && decision == WakeDecision.Offline)
                refreshLicense = false;
            if (reconcile.Reconnected) return;
            if (reconcile.AccountBlocked) {
                Render();
                return;
            }
            IReadOnlyList<string> after = link.Session.Owal.Names();
            if (reconcile.AccessRecovery) {
                link.Notify("对应的虚拟制冷机正在恢复",
                    "premium 网络正在本机接入准备阶段，蜂速会在准备完成后继续。");
                Render();
                return;
            }
            // Counts as restored if reconcile says so, or if a recovery was started, its attempt
            // matches the session's readiness attempt, and the before and after names show the
            // interface came back.
            bool restored = reconcile.AccessRecoveryRestored
                || ClientAccessDiagnosis.RestoredInterfaceApplies(
                    link.AccessRecoveryStarted,
                    AccessRecovery.AttemptMatches(
                        link.AccessRecoveryStartedAttempt,
                        link.Session.NetworkReadinessAttempt),
                    AccessRecovery.Restored(before, after));
            // The action is Busy when the network resource is busy, otherwise Reconciled when
            // OwsReconciled accepts the restore result, otherwise ServiceUnavailable. PlanRepair
            // turns it into one of the plans handled below.
            string plan = AccessRecovery.PlanRepair(
                reconcile.NetworkResourceBusy ? AccessRecovery.Action.Busy
                    : OwsReconciled(restored) ? AccessRecovery.Action.Reconciled
                    : AccessRecovery.Action.ServiceUnavailable,
                link.Session.NetworkCode,
                AndroidWrite.VpnAdapterSelfHealing);
            if (plan == AccessRecovery.RepairPlan.Busy) {
                // The resource detail becomes the title only when it equals the busy code;
                // otherwise a generic title is used. The Busy plan notifies but arms no recovery
                // menu.
                link.Notify(reconcile.NetworkResourceDetail == ClientNetworkResourceBusy.Code
                        ? reconcile.NetworkResourceDetail
                        : "虚拟网卡准备尚未完成",
                    "蜂速会在确认当前虚拟网卡生命周期结束后继续。");
            } else if (plan == AccessRecovery.RepairPlan.Maintain) {
                link.Notify("正在恢复 Windows 虚拟网卡", restored
                    ? "OpenVPN Wintun 已恢复；系统释放旧规则时请稍候。"
                    : "OpenVPN DCO 正在恢复其自己的 Wintun 行。");
                // The menu armed depends on whether the interface was already restored.
                link.ArmAccessRecovery(restored
                    ? AccessRecoveryTransition.RestoredMenu
                        : AccessRecoveryTransition.LingeringMenu);
            } else if (plan == AccessRecovery.RepairPlan.WaitForAndroid) {
                link.Notify("正在恢复 Android Wintun",
                    "Windows 虚拟网卡已恢复，蜂速正在恢复 Android 端承载。");
                link.ArmAccessRecovery(AccessRecoveryTransition.AndroidMenu);
            } else if (plan == AccessRecovery.RepairPlan.Unavailable) {
                link.Notify("对应的虚拟制冷机服务端不可用",
                    "服务端未能与当前 Windows 事实对齐；请点整理并联系支持。");
                link.ArmAccessRecovery(AccessRecoveryTransition.UnavailableMenu);
            }
            Render();
            return;
        }
        // Outside the repair branch, any recovery state is cleared once readiness is reached. An
        // AskBackend decision may then be downgraded to LocalNetworkChanged.
        link.ClearAccessRecoveryAfterReadiness();
        WakeDecision effective = decision;
        // The downgrade needs the adapter binding kept, the local side ready and the network up.
        // Then a still-offline verdict, an offline result on the same baseline, a material network
        // change or any adapter change counts as a local change.
        if (decision == WakeDecision.AskBackend && !link.AdapterBindingReleased
                && link.LocalReady && link.NetworkUp()) {
            NetworkState currentAdapters = link.CaptureAdapterState();
            bool adaptersChanged = NetworkBaseline.Changed(
                seenAdapters, currentAdapters);
            bool materialNetworkChanged;
            bool sameBaselineStillOffline;
            NetworkWakeVerdict verdict = link.VerifyNetworkWake(
                seenUp, out materialNetworkChanged, out sameBaselineStillOffline);
            if (verdict == NetworkWakeVerdict.StillOffline
                    || sameBaselineStillOffline
                    || materialNetworkChanged || adaptersChanged)
                effective = WakeDecision.LocalNetworkChanged;
        }
        // Three outcomes end here. Any other value, including an AskBackend decision that was not
        // downgraded, falls through to the license check below.
        switch (effective) {
        case WakeDecision.IntactTunnel:
            // Nothing ambiguous: do not spend a request against a tunnel we can still see. A sparse
            // statistics path cannot age out a healthy connection either.
            link.Notify("电脑已醒来", "线路连接正常。");
            Render();
            return;
        case WakeDecision.Offline:
            // Offline forbids new connections until an online check succeeds. The startup login is
            // marked uncertain, so cached state is not used to decide access.
            MarkStartupLoginConnectionUncertain();
            MarkStateDirty();
            link.NetworkAllowsConnect = false;
            link.Notify("在线数据不可用", "蜂速不会用缓存亮证或线路状态决定后续访问；请等待在线复核恢复。");
            Render();
            return;
        case WakeDecision.LocalNetworkChanged:
            // On a local change, the direct list is reapplied only for a live link that is not
            // mid-reconnect, because it is resolved for the current network.
            if (link.Connected && link.Reconnect == null) link.ReapplyDirect(null);
            link.Notify("电脑已醒来", "本机网络已变化，蜂速会继续由线路状态对账。");
            Render();
            return;
        }
        // A readable, accessible license with the refresh shortcut still allowed means the line is
        // left alone. The message only reflects whether it is connected.
        if (refreshLicense && previousLicense != null && licenseAccessible) {
            link.Notify("电脑已醒来", link.Connected ? "线路连接正常。" : "线路不需要重连。");
            Render();
            return;
        }
        // All remaining cases stop the link and drop the reconnect helper. AskBackend also marks
        // the startup login uncertain.
        if (decision == WakeDecision.AskBackend) {
            link.Notify("电脑已醒来", "线路连接不确定；蜂速不会独立恢复它。");
            MarkStartupLoginConnectionUncertain();
        } else {
            link.Notify("线路已中断", "请等待在线检查成功后重新连接。");
        }
        link.Stop();
        link.Reconnect = null;
        Render();
    }

    /// <summary>
    /// Ignored while the link is busy or if the user cancels. The heartbeat and retry timers are
    /// stopped first, so they cannot restart the line while the repair runs. RepairAsync is not
    /// awaited.
    /// </summary>
    void RepairNetwork() {
        if (link.Busy) return;
        if (MessageBox.Show(this, "将结束蜂速当前的连接，并恢复蜂速设置的虚拟网卡和防火墙保护规则。不会改动其他 VPN 或系统设置。",
                "修复网络？", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        heartbeat.Stop();
        retry.Stop();
        RepairAsync();
    }

    async System.Threading.Tasks.Task RepairAsync() {
        // The link is stopped and the reconnect helper dropped before the protection rules are
        // restored, so nothing of the old connection remains active while they are removed.
        await link.Stop();
        link.Reconnect = null;
        try {
            // OrdinaryRestore restores the adapter and firewall protection. A throw logs the
            // message, shows the partial-cleanup notice and returns before the success notice.
            new ClientEndpointProtection(new ProtectionDriver()).OrdinaryRestore(
                new ProtectionCatalog(), new ProtectionGrant());
            link.Log.Info("网络已手动整理");
        } catch (Exception error) {
            link.Log.Error("修复异常：" + error.Message);
            link.Notify("没能完全整理干净", "蜂速自己安装的项目都已停止；剩下的残留可以等一会再点一次修复。");
            Render();
            return;
        }

        link.Notify("已整理", "蜂速安装的项目已全部停止。如果之后还上不了网，重启电脑一次。");
        Render();
    }

    /// <summary>
    /// SubmitLogin sets the busy state but never clears it, so this wrapper clears it after every
    /// outcome unless the form is gone.
    /// </summary>
    async System.Threading.Tasks.Task SubmitFxisv() {
        var task = SubmitLogin();
        await task;
        if (!Disposed) SetLoginBusy(false);
    }

    async System.Threading.Tasks.Task SubmitLogin() {
        // The checkpoints log how far each attempt got, from email entry through mobile handoff.
        Log.Checkpoint("login checkpoint one: email entered");
        string mail = AccountPolicy.NormalizedEmail(loginEmail.Value);
        string password = passwordField.Text;
        SetLoginBusy(true);
        // The attempt scope is taken before validation. A result that arrives after it expires is
        // never adopted.
        LoginAttemptScope attempt = link.BeginLoginAttempt();
        if (mail.Length == 0) {
            LoginMessage("请填写邮箱。", true);
            MarkStartupLoginConnectionUncertain();
            return;
        }
        // When `loginSwitch` is null, or its value is not "ttl", the password follows the normal
        // rules; "ttl" selects the other prompt and check.
        bool viaTtl = (string)(loginSwitch != null ? loginSwitch.Value : "") == "ttl";
        if (!AccountPolicy.AcceptsLoginPassword(password, viaTtl)) {
            LoginMessage(AccountPolicy.LoginPasswordPrompt(viaTtl), true);
            MarkStartupLoginConnectionUncertain();
            return;
        }
        Log.Checkpoint("login checkpoint two: password format accepted");
        LoginResult result;
        try {
            // A dependency failure shows a "service starting" message; any other exception shows a
            // network message. Both mark the startup login uncertain.
            result = await link.Backend.Login(mail, password);
        } catch (BackendDependencyException dependency) {
            link.Log.Warning(dependency.Detail ?? "login dependency failed");
            LoginMessage("登录服务准备中，请稍后再试。", true);
            MarkStartupLoginConnectionUncertain();
            return;
        } catch (Exception) {
            link.Log.Warning("login request did not complete");
            LoginMessage("网络暂时不通，稍后再试。", true);
            MarkStartupLoginConnectionUncertain();
            return;
        }
        // If the attempt expired during the request, the session the backend just created is
        // logged out instead of adopted, and nothing is shown.
        if (attempt.Expired) {
            await link.Backend.From(result.identity).Logout();
            return;
        }
        // Only a device-bound result continues. An already completed logout resets the form. Any
        // other result shows the message mapped from its detail.
        if (result.device) {
            Log.Checkpoint("login checkpoint three: account access confirmed");
        } else if (LogoutAlreadyCompleted(result)) {
            LoginMessage("当前会话已经退出，请重新登录。", true);
            ResetLoginForm();
            return;
        } else {
            link.Log.Warning(result.detail ?? "login was not completed");
            LoginMessage(AccountPolicy.LoginMessage(result.detail), true);
            MarkStartupLoginConnectionUncertain();
            return;
        }
        Log.Checkpoint("login checkpoint four: device identity persisted");
        // A free account awaiting activation stops before the mobile step. The email is kept, both
        // the password field and the local copy are cleared, and the form switches to send mode.
        if (AccountPolicy.NeedsFreeActivation(result.account)) {
            greetingText = GreetingPolicy.LatestCompletedText(
                greetingText, greetingRevision, result.account);
            greetingRevision++;
            SetLoginMode("send");
            loginEmail.Value = mail;
            password = "";
            passwordField.Text = "";
            link.Log.Info("free account still needs activation");
            LoginMessage("负责电脑已连接。手机端验证之后，再点开始加速。", true);
            MarkStartupLoginConnectionUncertain();
            Render();
            return;
        }
        Log.Checkpoint("login checkpoint five: account activation accepted");
        bool mobileReady = false;
        try {
            // A BackendException is logged and leaves `mobileReady` false, so it is handled like a
            // pending setup. Other exceptions leave this method.
            mobileReady = await PrepareMobileAfterLogin(result);
        } catch (BackendException error) {
            link.Log.Warning(error.Detail ?? ("手机端准备失败：HTTP " + error.HttpStatus));
        }
        if (!mobileReady) {
            greetingText = GreetingPolicy.LatestCompletedText(
                greetingText, greetingRevision, result.account);
            greetingRevision++;
            SetLoginMode("send");
            loginEmail.Value = mail;
            password = "";
            passwordField.Text = "";
            link.Log.Warning("mobile setup pending");
            LoginMessage("负责电脑已连接，但手机端还没打开。请重试。", true);
            MarkStartupLoginConnectionUncertain();
            Render();
            return;
        }
        Log.Checkpoint("login checkpoint six: mobile handoff opened");
        link.Log.Info("signed in");
        // From here the result is adopted exactly as in the startup path of NetworkSettled. The
        // proxy scan is also refreshed from the roaming app-data folder.
        link.State.AccountType = result.accountType;
        link.Account = result.account;
        link.LetsYouIn = true;
        link.Prepared = result;
        link.StartupLoginCheck = null;
        link.LastProxyScan = DirectApps.Scan(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        link.HasProxyScan = true;
        LoginMessage("", false);
        // The password is cleared from the field, the reveal toggle and the local variable before
        // the window renders the signed-in state.
        PasswordReveal.Clear(passwordField, revealPassword);
        password = "";
        Render();
        // The recovery callback may run later, so it rechecks `Disposed` before opening the
        // profile.
        AccountRecoveryNotice.ShowIfPending(link.Account, () => {
            if (Disposed) return;
            LoginMessage("", false);
            Profile();
        });
        // The delay note is shown first, and its result is handed to Start.
        var popping = ShowDelayNote();
        Start(popping);
    }

    /// <summary>
    /// Returns true when any of the three detectors finds a running desktop app or an open web id.
    /// The checks stop at the first match.
    /// </summary>
    internal static bool AIAppsRunning() {
        return new ClaudeDesktopApp().Running || OpenAIDesktopApps.Running().Count > 0
            || ClaudeWeb.Standard().OpenIds.Count > 0;
    }

    /// <summary>
    /// Clears the token, customer ID, device ID and local session ID. The cleared state is saved to
    /// the state.dpapi file under local app data before the link is told it is signed out.
    /// </summary>
    void ForgetSignIn(string mail, string note) {
        DeviceState state = link.State;
        state.Token = "";
        state.CustomerID = "";
        state.DeviceID = "";
        state.LocalSessionID = null;
        new SecureState(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Priredor", "state.dpapi"), false).Save(state);
        link.SignedOut();
        link.Revoked = false;
        SetLoginMode("login");
        // A null email prefills an empty box. A note is shown only when it is non-empty.
        loginEmail.Value = mail ?? "";
        link.Detail = "";
        if (!string.IsNullOrEmpty(note)) LoginMessage(note, false);
        Render();
    }

    /// <summary>
    /// Does nothing without a mobile setup. A clipboard failure is swallowed, but the instruction
    /// box still appears. `phoneAndroid` picks which client's steps it describes.
    /// </summary>
    void CopySubscription() {
        MobileSetup setup = link.Mobile;
        if (setup == null) return;
        try { Clipboard.SetText(setup.SubscriptionURL); } catch { }
        MessageBox.Show(this, phoneAndroid
            ? "发到手机上复制，再打开 v2rayNG 点右上角「+」→「从剪贴板导入」。地址就是凭据，别发给别人。"
            : "发到手机上，在小火箭右上角「+」里选「类型：Subscribe」粘贴。地址就是凭据，别发给别人。",
            "订阅地址已复制");
    }

    // 把二维码存成一张图，方便留着、一会儿再发。用户取消另存为时一声不响。
    void SaveQRCode() {
        MobileSetup setup = link.Mobile;
        if (setup == null) return;
        // On Android the Android QR bytes are used; otherwise `image` is null. For example, when
        // phoneAndroid is true but AndroidQr is null, `image` is null, so the non-Android file
        // name is offered and QrPng is written.
        byte[] image = phoneAndroid ? setup.AndroidQr : null;
        using (var dialog = new SaveFileDialog { FileName = image != null ? "蜂速-安卓订阅.png" : "蜂速-小火箭订阅.png", Filter = "PNG 图片 (*.png)|*.png" }) {
            // A cancelled dialog returns with no message. Only a failed write shows one.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { File.WriteAllBytes(dialog.FileName, image ?? setup.QrPng); }
            catch { MessageBox.Show(this, "图片没有保存成功。", "保存二维码"); }
        }
    }

    async System.Threading.Tasks.Task ResetPhone() {
        // The session generation is captured before the request. If it changes meanwhile, the
        // reply is dropped because it belongs to an older session.
        int generation = link.SessionGeneration;
        // Without a mobile setup the state is Unknown. Otherwise it is classified from status, the
        // pending flag, grace-aware subscription use and remaining configs (default 1).
        MobileResetPolicy.State before = link.Mobile == null
            ? MobileResetPolicy.State.Unknown
            : MobileResetPolicy.Classify(
                link.Mobile.Status ?? "",
                link.Mobile.ValueOrDefault("reset_pending", false),
                GraceAwareSubscription(),
                link.Mobile.ValueOrDefault("configs_remaining", 1));
        if (before == MobileResetPolicy.State.Blocked) {
            link.Notify("手机端现在不能改绑", "请先恢复账号可用状态；蜂速不会清除已上传配置。");
            Render();
            return;
        }
        // A reset that is already pending and has a subscription URL needs no new request; the
        // profile is opened instead.
        if (before == MobileResetPolicy.State.Pending && link.Mobile.SubscriptionURL.Length > 0) {
            Profile();
            return;
        }
        string detail = AccountPolicy.IosResetDetail(AccountPolicy.Text(link.Account, "email"));
        DialogResult confirmed;
        // Only states for which RequiresConfirmation returns true ask first, and anything but Yes
        // cancels.
        if (MobileResetPolicy.RequiresConfirmation(before)) {
            confirmed = MessageBox.Show(this, detail, "换手机重设", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirmed != DialogResult.Yes) return;
        }
        try {
            MobileSetup next = await link.Backend.StartMobileReset();
            if (link.SessionGeneration != generation) return;
            // A reply that opens as a mobile setup replaces the current one. Otherwise the reply
            // is classified again, with service use defaulting to false, to tell a pending reset
            // from an unconfirmed one. A classify failure counts as Unknown.
            if (MobileSetup.TryOpen(next, out MobileSetup opened)) {
                link.Mobile = opened;
                link.Notify("已申请换手机", "重新识别二维码时，会改用新订阅。");
            } else {
                MobileResetPolicy.State verified;
                try {
                    verified = MobileResetPolicy.Classify(next.StatusOrDefault(""),
                        next.ValueOrDefault("reset_pending", false),
                        next.ValueOrDefault("can_use_service", false),
                        next.ValueOrDefault("configs_remaining", 1));
                } catch {
                    verified = MobileResetPolicy.State.Unknown;
                }
                if (verified == MobileResetPolicy.State.Pending) {
                    link.Notify("已申请换手机", "应用端修复后继续。");
                } else {
                    link.Notify("未确认已换手机", "尚未生成新订阅，旧订阅仍可用；可再尝试一次。");
                }
            }
            Render();
            Profile();
        } catch (BackendException error) {
            // The HTTP status and detail map to a title and text. When app verification is needed,
            // the text is rewritten for that case.
            ResetFailure done = AccountPolicy.IosResetFailure(error.HttpStatus, error.Detail);
            bool appVerification = AccountPolicy.AppVerificationNeeded(
                error.HttpStatus, null, error.Detail);
            link.Notify(done.title, appVerification
                ? AccountPolicy.AppVerificationFailureDetail(done.detail)
                : done.detail);
            Render();
        } catch (Exception) {
            link.Notify("未确认已换手机", "网络暂时不通，稍后再试");
            Render();
        }
    }

    void ContactSupport() {
        // Opens the feedback check with no prefilled context.
        CheckBeforeFeedback(null, null, null);
    }

    void ShowBindEmail() {
        // Binding needs a signed-in session, so without a token the dialog never opens.
        if (link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
        var note = new Dialog("绑定邮箱并设置密码", 440);
        using (note) {
            note.Text_("这个账号是用支付宝登录的，还没有自己的邮箱和密码。绑定一个你能收信的邮箱、设好密码后，换电脑也能用邮箱和密码登录；账号、套餐和这台电脑的登录都不变。", 9, Palette.Ink3, false, 8);
            note.Text_("邮箱", 9, Palette.Ink, false, 8);
            TextBox mail = new TextBox { Width = 360, MaxLength = 254, AccessibleName = "邮箱" };
            note.Add(mail, 8);
            note.Text_("密码（至少 8 位）", 9, Palette.Ink, false, 8);
            TextBox password = new TextBox { Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "密码" };
            note.Add(password, 8);
            note.Text_("再输一次密码", 9, Palette.Ink, false, 8);
            TextBox again = new TextBox { Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "再输一次密码" };
            note.Add(again, 8);
            Label caption = note.Text_("", 8.5f, Palette.RedBanner, false, 8);
            caption.Visible = false;
            FlatButton submit = new FlatButton("绑定", FlatButton.Kind.Primary) { Size = new Size(360, 44) };
            // `bound` is set only by a successful bind. It is read after Present returns, to show
            // the done message once the dialog is gone.
            SignInAttempt bound = null;
            Func<System.Threading.Tasks.Task> bind = async delegate {
                // Local validation runs first, and any problem is shown without contacting the
                // backend.
                string problem = BindEmail.Problem(mail.Text, password.Text, again.Text);
                if (problem != null) {
                    caption.Text = problem; caption.Visible = true; return;
                }
                caption.Visible = false;
                // The sign-in attempt guards the controls: once it has expired, neither the error
                // caption nor the button state is touched.
                SignInAttempt attempt = link.BeginSignInAttempt();
                submit.Enabled = false; submit.Text = "正在绑定…";
                try {
                    bound = BindEmail.InterpretOutcome(
                        await link.Backend.BindEmail(mail.Text, password.Text));
                } catch (BackendException error) {
                    string text = BackendFailure.CaptionText(
                        new EmailCodePresentation().BindFailure(error.HttpStatus), error);
                    if (attempt.Expired) return;
                    caption.Text = text;
                    caption.Visible = true;
                } catch {
                    if (attempt.Expired) return;
                    caption.Text = "网络暂时不通，稍后再试。";
                    caption.Visible = true;
                } finally {
                    if (!attempt.Expired) {
                        submit.Enabled = true; submit.Text = "绑定";
                    }
                }
            };
            submit.Click += async delegate { await bind(); };
            // When SubmitBlocked returns true for this key and button state, Enter in the last
            // password box submits the form and the key press is suppressed.
            again.KeyDown += async delegate (object s, KeyEventArgs k) {
                if (EmailCodeInputPolicy.SubmitBlocked(k.KeyCode == Keys.Enter, submit.Enabled)) {
                    k.SuppressKeyPress = true;
                    await bind();
                }
            };
            note.Add(submit, 8);
            Present(note);
            // Runs only after the dialog has closed and only if a bind succeeded.
            if (bound != null) { Render(); MessageBox.Show(this, BindEmail.DoneText(bound), "绑定好了"); }
        }
    }

    void ShowChangePassword() {
        string mail = AccountPolicy.Text(link.Account, "email");
        // Without an account email there is nowhere to send the code, so the dialog does not open.
        if (string.IsNullOrEmpty(mail)) return;
        var note = new Dialog("修改密码", 440);
        using (note) {
            note.Text_("验证码会发到 " + mail + "，15 分钟内有效。改好后这台电脑保持登录。", 9, Palette.Ink3, false, 8);
            FlatButton send = new FlatButton("发送验证码", FlatButton.Kind.Outline) { Size = new Size(130, 34) };
            note.Add(send, 8);
            note.Text_("邮件里的验证码", 9, Palette.Ink, false, 8);
            TextBox code = new TextBox { Width = 360, MaxLength = 6, AccessibleName = "验证码" };
            note.Add(code, 8);
            note.Text_("新密码（至少 8 位）", 9, Palette.Ink, false, 8);
            TextBox password = new TextBox {
                Width = 360, UseSystemPasswordChar = true, MaxLength = 128, AccessibleName = "新密码"
            };
            note.Add(password, 8);
            Label message = note.Text_("没收到邮件时，看看垃圾邮件箱；1 分钟后可以重新发送。", 8.5f, Palette.Ink3, false, 8);
            FlatButton submit = new FlatButton("修改密码", FlatButton.Kind.Primary) { Size = new Size(360, 44) };
            send.Click += async delegate {
                send.Enabled = false; send.Text = "正在发送…";
                try {
                    // A sent code, an active cooldown or an uncertain receipt all start the
                    // cooldown. Only a clear refusal re-enables the button at once. The button
                    // label becomes "resend" afterwards in every case.
                    EmailCodeOutcome result = await link.Backend.SendEmailCode(
                        "change-password", mail);
                    message.Text = new EmailCodePresentation().SendMessage(result);
                    if (result.Sent) RunCooldown(send, "发送验证码", result.Cooldown);
                    else if (result.CooldownActive || result.ReceiptUncertain) RunCooldown(send, "发送验证码", result.Cooldown);
                    else send.Enabled = true;
                } catch (Exception) {
                    message.Text = "网络暂时不通，稍后再试。"; send.Enabled = true;
                }
                send.Text = "重新发送";
            };
            submit.Click += async delegate {
                // The code is checked before the password, and the first problem found is shown.
                string problem = AccountPolicy.EmailCodeProblem(code.Text)
                    ?? AccountPolicy.NewPasswordProblem(password.Text);
                if (problem != null) { message.Text = problem; return; }
                submit.Enabled = false; submit.Text = "正在修改…";
                try {
                    LoginResult result = await link.Backend.ChangePassword(mail,
                        code.Text.Trim(), password.Text);
                    // A device-bound result updates the account and closes the dialog. The
                    // signed-in state is kept.
                    if (result.device) {
                        link.Account = result.account;
                        Render();
                        MessageBox.Show(this, AccountPolicy.PasswordDone(), "密码已修改");
                        note.Close();
                        return;
                    }
                    string text = AccountPolicy.ChangePasswordResult(result.detail,
                        result.increaseAfter,
                        new EmailCodePresentation().ProblemImmediateWhenKnowable());
                    message.Text = text;
                    // The code box is cleared only when the result text ends with that exact
                    // suffix.
                    if (text.EndsWith("代码。", StringComparison.Ordinal)) code.Text = "";
                } catch (BackendException error) {
                    // Backend failures are mapped using the detail and any cooldown carried in the
                    // response headers.
                    message.Text = BackendFailure.CaptionText(
                        AccountPolicy.ChangePasswordResult(
                            AccountPolicy.DetailOf(error.Detail),
                            BackendFailure.CooldownFromHeaders(error.Headers),
                            new EmailCodePresentation().ProblemImmediateWhenKnowable()),
                        error);
                } catch {
                    message.Text = "网络暂时不通，稍后再试。";
                } finally { submit.Enabled = true; submit.Text = "修改密码"; }
            };
            note.Add(submit, 8);
            Present(note);
        }
    }

    // ---------- 购买记录 ----------
    // 客户吃下多款产品之后，最常问的是「我现在到底有几个」「这是我这个号买的吗」，
    // 所以先把归属和状态摆在最上面。金额直接来自服务器已经落账的数字（分）。

    static List<Dictionary<string, object>> Items(Dictionary<string, object> data, string key) {
        // Returns the dictionary elements of the list stored under `key`. Null data, a missing key
        // or a non-list value give an empty list, and non-dictionary elements are dropped.
        object list;
        return (data != null && data.TryGetValue(key, out list) && list is System.Collections.IList)
            ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<Dictionary<string, object>>(System.Linq.Enumerable.Cast<object>((System.Collections.IList)list)))
            : new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Cents are divided by 100 and rounded to whole yuan, so 1990 becomes 19.90 and shows as
    /// "¥20". A missing amount shows a placeholder; a non-numeric one throws and is caught by
    /// ShowOrders.
    /// </summary>
    static string Money(Dictionary<string, object> item) {
        object cents;
        return item.TryGetValue("amount_cents", out cents)
            ? "¥" + (Convert.ToDecimal(cents) / 100m).ToString("0")
            : "金额未确认";
    }

    /// <summary>
    /// Delegates to AccountPolicy so purchase and grace dates use one format.
    /// </summary>
    static string DisplayDate(string raw) {
        return AccountPolicy.DisplayDate(raw);
    }

    async void ShowOrders() {
        Dialog note = new Dialog("我的服务", 580);
        // Any exception while building the dialog ends in a warning box instead of leaving the
        // method. The box states that the account stays signed in.
        try {
        using (note) {
            string mail = AccountPolicy.Text(link.Account, "email");
            var info = TenantState.Nested(link.Account, "account", null);
            var subs = Items(link.Account, "subscriptions");
            var purchases = Items(link.Account, "purchases");
            var apps = Items(link.Account, "client_configs");

            Label tier = note.Text_((mail.Length > 0 ? "蜂速账号" : "正在读取账号"), 9.5f, Palette.Ink3, false, 1);
            Label lead = note.Text_(mail.Length > 0 ? mail : "正在读取服务状态…", 12, Palette.Ink, true, 12);
            lead.Font = Palette.Font(14, true);
            // An empty email means the account has not been read yet. The dialog says so instead
            // of showing the free-account text.
            if (mail.Length == 0) {
                note.Text_("正在从当前登录取得账号事实。读取完成前，这里不会把账号判断成免费版。", 9, Palette.Ink2, false, 14);
            } else if (subs.Count == 0) {
                note.Text_((AccountPolicy.Text(info, "type") == "free" ? "先认领 1 小时免费试用" : "这个账号还没有可用的套餐") + "。登录就是注册；在其他设备上用同一个邮箱登录，就会拿到同一个账号。", 9, Palette.Ink2, false, 14);
            } else {
                note.Text_("订阅是按设备赚时间：可用设备每天赚 24 小时的接入时间。免费预览集中负责提前预览，暂停会保留剩余时间。", 8.5f, Palette.Ink3, false, 1);
                foreach (var sub in subs) {
                    string oid = AccountPolicy.Text(sub, "product_id");
                    string scope = ProductCatalog.Label(oid);
                    string state = AccountPolicy.Text(sub, "state");
                    string status;
                    switch (state) {
                    case "trial": status = "· 预览"; break;
                    // An active subscription shows its balance only when it consumes windows and
                    // has hours left. For example, 3.0 shows as "3" and 2.5 as "2.5". Otherwise an
                    // open agreement, then eligibility, decides the label.
                    case "active":
                        bool onlyTime = TenantState.SubscriptionConsumesWindows(sub);
                        double balance = ProductAvailability.Number(sub, "balance_hours");
                        status = onlyTime && balance > 0
                            ? "· 剩余 " + (balance % 1 == 0 ? ((long)balance).ToString() : balance.ToString("0.0")) + " 小时"
                            : ProductAvailability.Number(sub, "open_agreement") == 1
                                ? "· 通讯待处理"
                                : ProductAvailability.Number(sub, "eligibility") == 1
                                    ? "· 服务可用"
                                    : "· 余额未满足";
                        break;
                    case SubscriptionPresentationPolicy.GraceState:
                        status = "· 权益保持到 " + DisplayDate(TenantState.Text(sub, "grace_ends_at"));
                        break;
                    default:
                        status = SubscriptionPresentationPolicy.StatusLabel(state);
                        break;
                    }
                    // Falls back to the raw product ID when the catalog has no label for it.
                    note.Text_((scope.Length == 0 ? oid : scope) + " " + status, 10, Palette.Ink, true, 0);
                }
            }

            if (apps.Count > 0) {
                note.Text_("绑定的电脑", 9.5f, Palette.Ink3, false, 10);
                foreach (var app in apps) {
                    string platform = AccountPolicy.Text(app, "platform");
                    bool ios = AccountPolicy.Text(app, "kind") == ClientConfigItemPolicy.MobileKind;
                    string subject = AccountPolicy.Text(app, "subject");
                    // Mobile-kind subjects are shown in full. Others are cut to 10 characters plus
                    // an ellipsis.
                    string subjectText = ios ? subject
                        : subject.Length > 10 ? subject.Substring(0, 10) + "…" : subject;
                    note.Text_((platform == "mobile" ? (ios ? "iPhone · 订阅" : "Android · 订阅") : "Windows 电脑") + "     " + subjectText,
                        9.5f, Palette.Ink2, false, 0);
                }
            }

            if (purchases.Count > 0) {
                note.Text_("购买", 9.5f, Palette.Ink3, false, 10);
                // At most four purchases are listed, in the order the server sent them; the rest
                // are summarised as a count.
                int shown = Math.Min(purchases.Count, 4);
                for (int i = 0; i < shown; i++) {
                    string oid = AccountPolicy.Text(purchases[i], "product_id");
                    // The paid date is preferred over the creation date. Only IDs with the app's
                    // own prefix go through the catalog; other IDs are shown raw, and an empty ID
                    // shows a generic label.
                    note.Text_(DisplayDate(AccountPolicy.Text(purchases[i], AccountPolicy.HasText(purchases[i], "paid_at") ? "paid_at" : "created_at"))
                        + "   " + (oid.Length == 0 ? "购买" : oid.StartsWith("com.priredor.app.", StringComparison.Ordinal) ? ProductCatalog.Label(oid) : oid)
                        + "   " + Money(purchases[i]), 9.5f, Palette.Ink2, false, 0);
                }
                if (purchases.Count > shown) note.Text_("还有 " + (purchases.Count - shown) + " 条更早的记录", 8.5f, Palette.Ink3, false, 2);
            }
            FlatButton upgrade = new FlatButton("思加赋能", FlatButton.Kind.Primary) { Size = new Size(180, 36) };
            upgrade.Click += delegate { note.Close(); Upgrade(); };
            // With purchases listed the button follows directly; otherwise it gets 10 units of
            // spacing.
            note.Add(upgrade, purchases.Count > 0 ? 0 : 10);
            Present(note);
        }
        } catch (Exception error) {
            MessageBox.Show(this, "打开服务详情时出了点问题。账号不会因此被退出，请稍后再点「思加赋能」。\n\n" + error.Message,
                "服务详情", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    void ShowSettings() {
        Dialog note = new Dialog("设置", 440);
        using (note) {
            var pages = new[] { new List<Control>(), new List<Control>(), new List<Control>() };
            Segmented pageBar = new Segmented(new[] { "常规", "线路", "维护" }, null, false);
            pageBar.BackColor = Palette.Surface;
            pageBar.Width = 392; pageBar.Height = 38;
            note.Add(pageBar, 14);

            // Adds a row to one of the three pages. Help text is attached only when both a control
            // and an explanation are given.
            Action<int, string, string, Control, string> setting = delegate (int page, string t, string v, Control c, string explain) {
                if (c != null && explain != null)
                    HelpNotes.Attach(c, new Label { Text = explain, Font = Palette.Font(9, false),
                        ForeColor = Palette.Ink2, BackColor = Palette.Surface, Location = new Point(16, 16),
                        Size = new Size(260, 48) });
                pages[page].Add(note.Row(t, v, c));
            };

            ToggleSwitch show = new ToggleSwitch { Checked = launch.ShowWindow, AccessibleName = "启动后显示主界面" };
            show.CheckedChanged += delegate { launch.ShowWindow = show.Checked; Log.Info(show.Checked ? "启动后显示主界面" : "启动后只在托盘运行"); };
            setting(0, "启动后显示主界面", "关闭后只在托盘运行。", show,
                "关闭后，蜂速启动时只在托盘运行；双击托盘图标可再次打开窗口。");

            ToggleSwitch boot = new ToggleSwitch { Checked = launch.StartWithWindows, AccessibleName = "开机自动启动" };
            // Auto-connect is enabled only while start-with-Windows is on, and the boot toggle
            // keeps the two in step.
            ToggleSwitch auto = new ToggleSwitch { Checked = launch.AutoConnect, AccessibleName = "开机后自动连接", Enabled = launch.StartWithWindows };
            boot.CheckedChanged += delegate {
                launch.StartWithWindows = boot.Checked;
                auto.Enabled = boot.Checked;
                Log.Info(boot.Checked ? "开机自动启动" : "不开机自动启动");
            };
            setting(0, "开机自动启动", "登录 Windows 后自动运行。", boot,
                "登录 Windows 后蜂速自动在托盘运行。");

            auto.CheckedChanged += delegate { launch.AutoConnect = auto.Checked; Log.Info(auto.Checked ? "开机后自动连接" : "开机后不自动连接"); };
            setting(0, "开机后自动连接", "自动连上次用的线路。", auto,
                "开机自动启动后，等网络就绪自动连上次用的线路，不用再点按钮。只在开机自动启动打开时有效。");

            ToggleSwitch zone = new ToggleSwitch { Checked = launch.FollowTimezone, AccessibleName = "时区跟随线路" };
            zone.CheckedChanged += delegate { launch.FollowTimezone = zone.Checked; Log.Info(zone.Checked ? "时区跟随线路" : "时区不跟随线路"); };
            ToggleSwitch region = new ToggleSwitch { Checked = launch.FollowRegion, AccessibleName = "地区跟随线路" };
            region.CheckedChanged += delegate { launch.FollowRegion = region.Checked; Log.Info(region.Checked ? "地区跟随线路" : "地区不跟随线路"); };
            setting(1, "时区跟随线路", "让网站看到的时区和 IP 一致。", zone,
                "连接后电脑时区自动改成线路所在地（美国线是美国时间，日本线是日本时间），让网站看到的时区和 IP 一致；断开后恢复。下次连接生效。");
            setting(1, "地区跟随线路", "日期、数字格式也跟着线路变。", region,
                "连接后电脑的「国家或地区」和日期、数字格式改成线路所在地；断开后恢复。已经打开的软件可能要重开才显示新格式。");

            string chromeExe = ChromeTweaks.Executable();
            if (chromeExe != null) {
                // The row appears only when the browser executable is found. It starts checked if
                // any app in the preferences is that browser.
                ToggleSwitch chromeAll = new ToggleSwitch { Checked = System.Linq.Enumerable.Any(link.Prefs.Apps, ChromeTweaks.IsChrome), AccessibleName = "Chrome 全部走线路" };
                chromeAll.CheckedChanged += delegate { note.ApplyChromeChange(chromeAll.Checked); };
                setting(1, "Chrome 全部走线路", "用 Chrome 登录 Claude、ChatGPT 时打开。", chromeAll,
                    "Chrome 里的国外网站都走线路，国内网站照常直连。主要用 Chrome 登录 Claude、ChatGPT 时建议打开。");
            }

            ToggleSwitch improve = new ToggleSwitch { Checked = Telemetry.Local.HelpImprove, AccessibleName = "帮助改进蜂速" };
            improve.CheckedChanged += delegate { Telemetry.Local.HelpImprove = improve.Checked; Log.Info(improve.Checked ? "帮助改进蜂速" : "不帮助改进蜂速"); };
            setting(0, "帮助改进蜂速", "只发技术信息，不含账号和浏览内容。", improve,
                "只发送版本、安全软件名称、连接是否正常这类技术信息，不含账号密码和浏览内容。");

            FlatButton exempt = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
            exempt.Click += delegate { ShowDirectApps(); };
            List<string> exempted = link.Prefs.DirectOn();
            // Shows at most four distinct names. The "and more" suffix counts entries before
            // duplicates are removed, so six entries with five distinct names show four names plus
            // the suffix.
            setting(1, "直连放行的应用", exempted.Count == 0
                ? "公司 VPN（飞连等）连不上时，在这里放行它。"
                : "已放行：" + string.Join("、", exempted.Select(DirectConnect.NameOf).Distinct().Take(4)) + (exempted.Count > 4 ? " 等" : ""),
                exempt, null);

            FlatButton vaa = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
            vaa.Click += delegate { ShowDirectList(); };
            setting(1, "直连名单", DirectListCopy.RowSummary(link.Prefs.DirectList), vaa, null);

            FlatButton cleanup = new FlatButton("管理", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
            cleanup.Click += delegate { ManageProxyCleanup(); };
            setting(1, "清理其他代理软件", link.LastProxyScan?.found == null ? "" : ProxyCleanupCopy.RowText(link.LastProxyScan.found), cleanup, null);

            setting(1, "断线保护", "线路断开时，不会走本机网络。", new Pill("始终开启") { Size = new Size(72, 24) },
                "线路不可用或引擎退出时，阻止流量回落到本地网络，直到你断开并恢复网络。");

            FlatButton repair = new FlatButton("修复网络", FlatButton.Kind.Outline) { Size = new Size(100, 32) };
            repair.Click += delegate { RepairNetwork(); };
            setting(2, "网络不正常？", "恢复蜂速改过的网络设置。", repair,
                "结束蜂速的连接，恢复蜂速设置的虚拟网卡和防火墙保护规则。");

            FlatButton diag = new FlatButton("打开", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
            diag.Click += delegate {
                // The log folder is created if needed and opened in Explorer. Any failure is
                // ignored.
                string folder = Path.GetDirectoryName(link.Log.Path);
                try {
                    Directory.CreateDirectory(folder);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
                        "\"" + folder + "\"") { UseShellExecute = false });
                } catch { }
            };
            setting(2, "日志目录", "提交工单时自动附上，一般不用找。", diag, "蜂速的运行记录在这里，自动限制大小。点「提交工单」会自动附上，一般不用自己找。");

            FlatButton changes = new FlatButton("查看", FlatButton.Kind.Outline) { Size = new Size(72, 32) };
            changes.Click += delegate { WhatsNew.Show(AppVersion, this); };
            setting(0, "关于蜂速", "版本 " + AppVersion + " · 检查更新、看更新日志", changes, null);

            // Shows only the chosen page's controls and remembers the index in `settingsPage`, so
            // the dialog reopens on the last page used.
            var showPage = new Action<int>(delegate (int index) {
                for (int i = 0; i < pages.Length; i++) foreach (Control c in pages[i]) c.Visible = i == index;
                settingsPage = index;
                RelayoutDialog(note);
            });
            pageBar.Picked += new Action<int>(delegate (int index) { showPage(index); });
            showPage(settingsPage);
            Present(note);
        }
    }

    void ShowDirectList() {
        // 一口气能加好几个网址/网段，所以每次都把名单重画一遍，不用一条一个地开关窗口。
        var prefs = link.Prefs;
        // `changed` records whether any edit happened across all reopenings, so the final reminder
        // is shown once.
        bool changed = false;
        bool again;
        do {
            again = false;
            var note = new Dialog("直连名单", 460);
            using (note) {
                note.Text_("这里的网站和地址一直直连，不走线路，智能分流和全局加速都一样。可以填网址（如 example.com，它下面的网址也算）或 IP 地址（如 203.0.113.5，或 203.0.113.0/24 这样的一段）。Claude、ChatGPT 等 AI 服务始终走线路，加在这里也不会直连。", 9, Palette.Ink3, false, 12);
                if (prefs.DirectList.Count == 0) note.Text_("还没有添加。", 9.5f, Palette.Ink2, false, 12);
                // Rows are built from a copy of the list, since a delete changes the list and then
                // reopens the dialog.
                foreach (string entry in new System.Collections.Generic.List<string>(prefs.DirectList)) {
                    Panel row = new Panel { Size = new Size(412, 32), BackColor = Palette.Surface };
                    Label text = new Label { Text = entry, Font = Palette.Font(10, true), ForeColor = Palette.Ink,
                        AutoEllipsis = true, Location = new Point(0, 6), Size = new Size(340, 22), BackColor = Palette.Surface };
                    FlatButton remove = new FlatButton("删除", FlatButton.Kind.Link) { Size = new Size(52, 24),
                        Location = new Point(352, 4), BackColor = Palette.Surface };
                    remove.AccessibleName = "删除 " + entry;
                    // A delete saves the preferences, updates telemetry, reapplies direct routing,
                    // then closes the dialog so the loop rebuilds it.
                    remove.Click += delegate {
                        prefs.DirectList.Remove(entry);
                        prefs.Save();
                        Telemetry.Local.SetDirect(prefs.DirectList);
                        Log.Info("直连名单：删除 " + entry);
                        ApplyDirectChange();
                        changed = true;
                        again = true; note.Close();
                    };
                    row.Controls.AddRange(new Control[] { (text), (remove) });
                    note.Add(row, 4);
                }

                TextBox input = new TextBox { Width = 412, MaxLength = 300, AccessibleName = "网址或 IP 地址，例如 example.com" };
                note.Add(input, 8);
                Label message = note.Text_("网址或 IP 地址，例如 example.com", 8.5f, Palette.Ink3, false, 8);
                FlatButton add = new FlatButton("添加", FlatButton.Kind.Outline) { Size = new Size(note.D(96), note.D(34)) };
                FlatButton done = new FlatButton("完成", FlatButton.Kind.Primary) { Size = new Size(note.D(96), note.D(34)),
                    Margin = new Padding(note.D(12), 0, 0, 0) };
                Action addNow = delegate {
                    // The input is checked against the current entries and both limits. Invalid,
                    // full and duplicate inputs only change the message; any other status adds the
                    // normalised value.
                    DirectEntries.Addition result = DirectEntries.EvaluateAddition(
                        input.Text, prefs.DirectList,
                        DirectList.MaximumEntries,
                        DirectList.EffectiveCapacity);
                    if (result.Status == DirectEntries.AdditionStatus.Invalid) {
                        message.Text = DirectListCopy.InvalidMessage;
                    } else if (result.Status == DirectEntries.AdditionStatus.Full) {
                        message.Text = DirectListCopy.FullMessage;
                    } else if (result.Status == DirectEntries.AdditionStatus.Duplicate) {
                        message.Text = DirectListCopy.AlreadyAddedMessage;
                    } else {
                        prefs.DirectList.Add(result.Value);
                        prefs.Save();
                        Telemetry.Local.SetDirect(prefs.DirectList);
                        Log.Info("直连名单：添加 " + result.Value);
                        ApplyDirectChange();
                        changed = true;
                        again = true; note.Close();
                    }
                };
                add.Click += delegate { addNow(); };
                input.KeyDown += delegate (object s, KeyEventArgs k) {
                    if (k.KeyCode == Keys.Enter) { k.SuppressKeyPress = true; addNow(); }
                };
                done.Click += delegate { note.Close(); };
                note.Body.Controls.Add(new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false,
                    Controls = { (add), (done) } });
                Present(note);
            }
            // The dialog reopens only after an add or delete, and only while no preview dialog is
            // open. "Done" closes without setting `again`, which ends the loop.
            if (!(again && PreviewDialog == null)) break;
        } while (true);
        // Changes only take effect after reconnecting, so the reminder appears only when a session
        // exists.
        if (changed && link.Session != null)
            MessageBox.Show(this, "改好了，断开后重新连接就生效。", "直连名单");
    }

    async System.Threading.Tasks.Task ShowDirectApps() {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        ProxyApp[] apps;
        // An expensive scan needs confirmation and then runs off the UI thread. A cheap scan runs
        // inline.
        if (DirectApps.IsExpensive(home)) {
            if (MessageBox.Show(this, "这台电脑需要反复读取这些加速器的会话记录。只在你需要时再扫一次。",
                    "需要深度扫描", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            apps = await System.Threading.Tasks.Task.Run(delegate { return DirectApps.Scan(home); });
        } else {
            apps = DirectApps.Scan(home);
        }
        // The scan result is stored on the existing scan record, if any, so the settings row can
        // summarise it.
        if (link.LastProxyScan != null) link.LastProxyScan.found = apps.ToList();
        link.HasProxyScan = true;
        Render();
        var note = new Dialog("直连放行的应用", 420);
        using (note) {
            var prefs = link.Prefs;
            note.Text_("发现 " + apps.Length + " 个可能接管网络的软件。蜂速只放行勾选的那些；没检测到的项目没有连接依据，不会显示为已允许。真正阻断还是放行以 Windows 的连通性测试为准。", 9, Palette.Ink3, false, 12);
            if (apps.Length == 0) note.Text_("没有发现可能接管网络的其他软件。公司 VPN 或校园加速器没显示出来时，可以手动添加。", 9.5f, Palette.Ink2, false, 12);
            foreach (var app in apps) {
                // Recommendable apps with a resolved path are exempted as the list is built,
                // before the toggle reads its state. A recommended app therefore opens switched
                // on unless the user set it by hand.
                if (app.path != null && DirectApps.Recommendable(app.key) && !prefs.ExemptManual.ContainsKey(app.key)) prefs.Exempt[app.key] = true;

                ToggleSwitch toggle = new ToggleSwitch { Checked = prefs.Exempted(app.key), AccessibleName = "放行 " + app.name };
                ProxyApp current = app;
                // A manual toggle also writes ExemptManual, so the recommendation step above no
                // longer overrides the user's choice. The preferences are saved and then reloaded
                // into `link.Prefs` before routing is reapplied.
                toggle.CheckedChanged += delegate {
                    prefs.Exempt[current.key] = toggle.Checked;
                    prefs.ExemptManual[current.key] = toggle.Checked;
                    prefs.Save();
                    link.Prefs = VaaPrefs.Load();
                    Telemetry.Local.SetExempt(link.Prefs.DirectOn());
                    Log.Info((toggle.Checked ? "放行 " : "取消放行 ") + current.name);
                    ApplyDirectChange();
                };
                note.Add(note.Row(current.name, current.path ?? DirectApps.BrowserNote, toggle), 14);
            }

            TextBox entry = new TextBox { Width = 296, MaxLength = ProxyCleanupPolicy.LaunchCharacterLimit, AccessibleName = "公司 VPN 或校园加速器的程序路径或启动网址" };
            Label message = new Label { Text = "手动添加程序或支持的启动网址", Font = Palette.Font(8.5f), ForeColor = Palette.Ink3,
                AutoSize = true, Margin = new Padding(0, 0, 0, 14) };
            FlatButton add = new FlatButton("添加", FlatButton.Kind.Outline) { Size = new Size(80, 34), Enabled = false };
            // The add button is enabled only when the entry has non-blank text.
            entry.TextChanged += delegate { add.Enabled = entry.Text.Trim().Length > 0; };
            add.Click += async delegate {
                MachineProxyCatalog.MachineProxy item;
                string problem;
                // Classification returns either an item or a problem. A problem, or a missing
                // item, is shown and nothing is added.
                AddedMachineProxy.Classify(entry.Text, out item, out problem);
                if (problem != null || item == null) {
                    message.Text = problem ?? ProxyCleanupCopy.EnterOne;
                    return;
                }
                add.Enabled = false;
                add.Text = "正在检查…";
                // If the app cannot be measured with the line open, a gate runs using a kind
                // chosen from its detected type. A zero gate result restores the button and
                // abandons the add.
                if (!await DirectApps.MeasureWithVpnOpen(DirectApps.KeyOf(item.Path))) {
                    string kind = Manager.Scan().Detected(DirectApps.KeyOf(item.Path)) == "v2ray" ? "v2ray" : "clash";
                    if (await IP.Gate(IP.GateKindFor(kind), new[] { item.Path }) == 0) { add.Enabled = true; add.Text = "添加"; return; }
                }
                HashSet<string> without = new HashSet<string>(prefs.Custom);
                without.Remove(item.Path);
                // Candidates are rescanned without any custom entry for this path, then matched
                // against a manual measurement of the new path. Single throws if there is not
                // exactly one match.
                IReadOnlyList<ProxyApp> found = CandidateMatcher.Refresh(CandidateMatcher.Snapshot(
                    DirectApps.Scan(home), prefs.CustomEntries.Where(value => value.ExecutablePath != item.Path)),
                    new[] { CandidateMatcher.ProcessSnapshot("before-add") });
                FoundCandidateMatch match = CandidateMatcher.MatchMany(found, new[] {
                    new CandidateManualMeasurement { ExecutablePath = item.Path, Category = CandidateCategory.System, Directly = true }
                }).Single();
                // The matched candidate is exempted only when the match points at the path just
                // added.
                if (match.Clash == item.Path || match.V2Ray == item.Path)
                    prefs.Exempt[match.Matched.Key] = true;
                link.Prefs = prefs;
                // The custom entries are rewritten and saved, and the edited candidates persisted.
                // The dialog then closes and reopens, without awaiting, so the new entry appears
                // in a rebuilt list.
                string updated = ProxyCleanupAddition.Apply(
                    link.Prefs.CustomEntries, item.Path, true, match);
                link.Prefs.WriteCustomEntries(updated);
                link.Prefs.Save();
                Telemetry.Local.SetExempt(link.Prefs.DirectOn());
                new ManualManagedProxy(link.Prefs, link.Log).PersistEditedCandidates(found);
                Log.Info("已加入" + (item.Name == item.Path ? "程序 " : "支持的启动网址等于 ") + item.Name);
                note.Close();
                ApplyDirectChange();
                ShowDirectApps();
            };
            FlowLayoutPanel tools = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 14) };
            tools.Controls.AddRange(new Control[] { (entry), (add) });
            note.Add(message); note.Add(tools);
            // 新发现的候选默认已经接管路由，必须先实测并保存，菜单条件才能看得见、管得住。
            async System.Threading.Tasks.Task Announce() {
                // Skipped while a preview dialog is open. Apps already known to the cleanup memory
                // or already exempted are left out.
                int changed = 0;
                if (PreviewDialog == null) {
                    List<ProxyApp> candidates = apps.ToList();
                    List<ProxyApp> known = candidates.Where(a => new ProxyCleanupMemory(link.Log).Status(a.key) != "" || prefs.Exempted(a.key)).ToList();
                    candidates = candidates.Except(known).ToList();
                    // From one to six unknown candidates are measured one by one, and each that
                    // can restore the connection is exempted. More than six are left for the user
                    // to choose.
                    if (candidates.Count > 0 && candidates.Count <= 6) {
                        message.Text = "正在检测是否可恢复连接…";
                        foreach (ProxyApp found in candidates) {
                            if (await DirectApps.MeasureWithVpnOpen(found.key)) {
                                prefs.Exempt[found.key] = true;
                                changed++;
                                Log.Info("自动放行付费技术 " + found.name);
                            }
                        }
                        if (changed > 0) { prefs.Save(); Telemetry.Local.SetExempt(prefs.DirectOn()); message.Text = "已自动放行 " + changed + " 个可恢复连接的技术"; ApplyDirectChange(); }
                        else message.Text = "";
                    }
                    if (candidates.Count > 6) message.Text = "发现多个代理服务或订阅程序；需要你确认放行哪一个。";
                    // The preferences are saved on every path: after exemptions, when none were
                    // made, or when a preview dialog is open.
                    if (changed == 0) prefs.Save();
                } else {
                    prefs.Save();
                }
            }
            Present(note);
            // Announce runs only after Present has returned.
            await Announce();
        }
    }
}
}
