using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ObviVex {
    internal static partial class Installer {
        /// <summary>Removes the installation (Uninstall.exe): ends the client, stops the service,
        /// removes the protection, the service, the update task, shortcuts, registry entries and
        /// files. Every step is tried; what failed is returned.</summary>
        internal static List<UninstallFailure> Uninstall() {
            var failed = new List<UninstallFailure>();
            // Each step runs on its own. An exception is logged and recorded with its code and
            // both messages, and the next step still runs, so one failure never stops the rest of
            // the uninstall.
            Action<string, string, string, Action> step = (code, zh, en, a) => {
                try { a(); } catch (Exception e) { Log("uninstall " + code + ": " + e.GetType().Name + " " + e.Message); failed.Add(new UninstallFailure(code, zh, en, e)); }
            };
            // The client programs are ended first, before the service is stopped and before any
            // file is removed.
            Kill(new[] { Path.Combine(Root, "Priredor.exe"), Path.Combine(Root, "priredor-client.exe") });
            // This is looked up once. Without a service, the stop step only waits for own
            // processes, and the delete step is skipped.
            bool service = ServiceExists();
            step("stop_service", "蜂速的后台服务没能停下来，请重启电脑后再卸载。", "Priredor's background service did not stop; restart Windows and uninstall again.", () => {
                // Recovery would restart the service while it is being removed.
                if (service) { RecoveryOff(null); StopService(); }
                WaitOwnProcessesExit();
            });
            step("protection", "蜂速的断线保护没能全部清除，请运行下载页的「修复断网」小工具。", "Priredor's leak protection could not be removed; run 修复断网 from the download page.", () => {
                // Failures here and in the firewall cleanup are only logged. The step fails only
                // when ClearedDirectly still finds protection afterwards.
                try { RemoveProtection(Path.Combine(Root, "BrinoTra.exe")); }
                catch (InstallFailure e) { Log("uninstall remove_protection: " + e.Code); }
                try { Leftovers.ClearFirewall(Root); } catch (Exception e) { Log("uninstall firewall: " + e.GetType().Name); }
                Leftovers.FlushDns();
                if (!ClearedDirectly()) throw new InvalidOperationException("protection left");
            });
            if (service) step("delete_service", "蜂速的后台服务没能删除。", "Priredor's background service could not be removed.", () => Sc("delete BrinoTra"));
            DeleteUpdateTask();
            foreach (string folder in ShortcutFolders())
                foreach (string name in ShortcutNames) step("shortcut", "桌面或开始菜单的快捷方式没能删除。", "A shortcut could not be removed.", () => RemoveShortcut(Path.Combine(folder, name)));
            step("registry", "「应用和功能」里的蜂速条目没能删除。", "Priredor's Apps & features entry could not be removed.", () => {
                // With false, a key that is already gone is not an error, so a second uninstall
                // does not fail here.
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                string sid = SessionUser();
                // Without a session user, the per-user priredor class key is left alone.
                if (sid != null) Registry.Users.DeleteSubKeyTree(sid + "\\Software\\Classes\\priredor", false);
            });
            step("files", "有些蜂速的文件没能删除，请重启电脑后手动删除这个文件夹：" + Root, "Some of Priredor's files could not be removed; restart Windows and delete this folder: " + Root, () => {
                // A missing folder, or one that is a link, is left as it is, so nothing is deleted
                // through a link.
                if (!Directory.Exists(Root) || IsLink(Root)) return;
                // Only the known file names are deleted; other files in the folder are kept.
                foreach (string name in Managed.Concat(Obsolete).Concat(new[] { "install.json", "phase.txt" })) {
                    string path = Path.Combine(Root, name);
                    // Windows keeps the running Uninstall.exe in use; it and the folder stay behind.
                    try { if (File.Exists(path)) File.Delete(path); }
                    catch (UnauthorizedAccessException) when (name == "Uninstall.exe") { Log("uninstall: Uninstall.exe in use, left in place"); }
                }
                foreach (string dir in new[] { RuntimeDir, Path.Combine(Root, "licenses") })
                    if (Directory.Exists(dir) && !IsLink(dir)) Directory.Delete(dir, true);
                // The folder is removed only when empty and never recursively, so it stays while
                // Uninstall.exe or any unknown file remains.
                if (!Directory.EnumerateFileSystemEntries(Root).Any()) Directory.Delete(Root, false);
            });
            return failed;
        }
    }
}
