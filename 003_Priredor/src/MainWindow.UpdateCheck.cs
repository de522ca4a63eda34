/*
 * Keeps the window current: a periodic timer checks for newer releases and measures the downlink,
 * RefreshOnOpen revalidates a stored sign-in and reloads lines, and CheckForUpdate picks how to
 * announce a release. An automatic announcement is a tray balloon when the window is hidden or
 * minimized, and otherwise a dialog or OfferUpdate. Shared fields updateOffered, updating,
 * updateRequired and launch.SkippedVersion decide whether an announcement is repeated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.ServiceProcess;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        async void RefreshDirectPolicy()
        {
            await link.RefreshDirectPolicy();
        }

        async Task RefreshOnOpen()
        {
            // True only when a token is stored but no session is active and nothing is busy or
            // connecting; Connection.RefreshDue combines this with the last refresh time.
            bool online = link.Session == null && !link.Busy && !link.Connecting
                && link.State != null && !string.IsNullOrEmpty(link.State.Token);
            if (!Connection.RefreshDue(online, link.LastRefresh, DateTime.UtcNow)) return;
            try
            {
                await link.Refresh(false);
                // A revoked sign-in returns before LoadLines and Render, leaving the cleanup to
                // ForgetSignIn.
                if (link.Revoked && link.Session == null)
                {
                    ForgetSignIn("", "登录已失效，请重新登录。在别的电脑登录过、或卸载过蜂速时会这样。");
                    return;
                }
                await link.LoadLines(true);
            }
            catch { }
            Render();
        }

        void StartTimers()
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            bool gone = false;
            // The first check comes 300000 ms (five minutes) after start.
            t.Interval = 300000;
            t.Tick += async delegate(object s, EventArgs a)
            {
                // Stopping during the awaited work keeps a slow check from overlapping the next
                // tick.
                t.Stop();
                bool release = false;
                try
                {
                    release = await CheckForUpdate(false);
                    await link.MeasureDownlinkIfDue();
                }
                catch { }
                // The form may close during the await; by then the timer is disposed and must not
                // restart.
                if (gone) return;
                // Six hours once the server has answered; every five minutes until it does.
                t.Interval = release ? 21600000 : 300000;
                t.Start();
            };
            t.Start();
            FormClosed += delegate { gone = true; t.Dispose(); };
        }

        /// <summary>
        /// Returns true when polling can slow down: the server answered, an offer is already
        /// pending, or it is an internal build. It returns false only when no release came back and
        /// the server never answered; manual shows a dialog even when nothing is found.
        /// </summary>
        async Task<bool> CheckForUpdate(bool manual)
        {
            if (updateOffered || updating) return true;
            if (InternalBuild.On)
            {
                if (manual) MessageBox.Show(this, "内部版，不自动更新：新版本请重装内部版安装包。",
                                            "蜂速更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            string current = Application.ProductVersion.Substring(0,
                Application.ProductVersion.LastIndexOf('.'));
            Dictionary<string,object> d = await link.NewerRelease(new Version(Application.ProductVersion));
            if (d == null)
            {
                if (manual) MessageBox.Show(this, link.VersionAnswered
                    ? "已经是最新版本（" + current + "）。"
                    : "暂时查不到新版本信息，请检查网络后再试。",
                    "蜂速更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return link.VersionAnswered;
            }
            string latest = (string)d["version"];
            string url = (string)d["url"];
            UpdatePolicy.Installer installer = UpdatePolicy.InstallerOf(d);
            // 比如 02.10 和 02.9 实际上是 2.10 > 2.9，字符串比较会反过来。
            bool required = Connection.UpdateRequired(d, new Version(Application.ProductVersion));
            // updateRequired holds the latest version while an update is required and null
            // otherwise; Render runs only when that changes.
            if (required != (updateRequired != null))
            {
                updateRequired = required ? latest : null;
                Render();
            }
            string must = required ? "这个版本太旧，部分功能已经不能用。" : "";
            if (installer == null)      // An old install of this app: plainly worded, opened in the browser.
            {
                // A skipped version silences automatic checks only; manual or required checks
                // still prompt.
                if (launch.SkippedVersion == latest && !manual && !required) return true;
                Action open = delegate
                {
                    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                    catch { }
                };
                // Automatic checks with the window hidden or minimized show an 8000 ms balloon
                // whose click opens the page.
                if (!manual && (!Visible || WindowState == FormWindowState.Minimized))
                {
                    Balloon("蜂速有新版本 " + latest, "点击这里打开下载页。", open, 8000);
                    return true;
                }
                DialogResult r = MessageBox.Show(this, must + "发现新版本 " + latest + "（当前 " + current + "）。\n\n"
                    + "现在打开下载页吗？" + (required ? "" : "选择「否」后，这个版本不再提醒。"),
                    "蜂速更新", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (r == DialogResult.Yes) open();
                else if (!required) { launch.SkippedVersion = latest; try { launch.Save(null); } catch { } }
                return true;
            }
            List<string> notes = DisplayLook.ReleaseNotes(d);
            if (!manual && (!Visible || WindowState == FormWindowState.Minimized))
            {
                // Clicking the balloon restores the window before offering the installer.
                Balloon("蜂速有新版本 " + latest, "点击这里更新。", delegate { ShowFromTray(); OfferUpdate(installer, current, notes); }, 8000);
                return true;
            }
            OfferUpdate(installer, current, notes);
            return true;
        }
    }
}
