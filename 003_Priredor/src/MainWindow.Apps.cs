using System.Threading.Tasks;

namespace Priredor {
    public sealed partial class MainWindow {
        // 「Chrome 全部走线路」：按设置把 Chrome 加进或移出走线路的应用，连着时立即生效。
        async void ApplyChromeAll() {
            string chrome = ChromeTweaks.Executable();
            // When no Chrome executable is found, nothing is changed or saved.
            if (chrome == null) return;
            link.Prefs.SetTarget("path", chrome, launch.ChromeAll);
            SavePrefs();
            await ApplyAppTargetsNow();
            Render();
        }

        // 走线路的应用改了：连着时重新连接一次才生效，没连着时下次连接就用新的名单。
        async Task ApplyAppTargetsNow() {
            // When not connected, only the saved list changes, and it takes effect on the next
            // connect.
            if (link.Session == null || link.Phase != UIPhase.Connected) return;
            // Both timers are held, so no renew runs while the apps are applied.
            heartbeat.Stop(); retry.Stop();
            // A full reconnect happens only when the direct apply fails and a session still
            // exists.
            if (!await link.ApplyDirectNow("apps") && link.Session != null) await link.Reconnect();
            // retry is not restarted here.
            if (link.Phase == UIPhase.Connected) heartbeat.Start();
        }
    }
}
