using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // One line of the release notes in the About dialog, hidden until the lookup fills it.
        Label AboutNote(Dialog dialog, int index)
        {
            Label note = dialog.Text_("", 9f, Palette.Ink2, false, index == 5 ? 10 : 3);
            note.Visible = false;
            return note;
        }

        // The About dialog's update line: the server's version feed against this version.
        async void LoadAboutUpdate(Dialog dialog, Label status, Label heading, List<Label> notes, FlatButton go)
        {
            if (InternalBuild.On) { status.Text = "更新：内部版，不自动更新"; return; }
            Dictionary<string, object> release = null;
            try { release = await link.NewerRelease(new Version(Application.ProductVersion)); } catch { }
            // The dialog may have been closed while the feed was read.
            if (dialog.IsDisposed) return;
            if (release == null)
            {
                status.Text = link.VersionAnswered ? "更新：已经是最新版本" : "更新：暂时查不到新版本信息，请检查网络后再试";
                return;
            }
            bool required = Connection.UpdateRequired(release, new Version(Application.ProductVersion));
            status.Text = (required ? "更新：这个版本太旧，需要更新到 " : "更新：有新版本 ") + AccountPolicy.Text(release, "version");
            status.ForeColor = required ? Palette.AmberText : Palette.GreenText;
            go.Text = "立即更新";
            List<string> lines = DisplayLook.ReleaseNotes(release);
            heading.Text = "更新内容";
            heading.Visible = lines.Count > 0;
            for (int i = 0; i < notes.Count && i < lines.Count; i++) { notes[i].Text = "✦  " + lines[i]; notes[i].Visible = true; }
            dialog.Fit();
        }

        // A task's result if it has already come, else the fallback: nothing waits on it.
        static T SafeAwait<T>(Task<T> task, T fallback)
        {
            return task.Status == TaskStatus.RanToCompletion ? task.Result : fallback;
        }

        // After a Claude switch has finished: an update the server requires, put off while the
        // switch ran, is offered now.
        async Task RunDeferredUpdate()
        {
            if (updateRequired == null || updating || updateOffered) return;
            try { await CheckForUpdate(false); } catch { }
        }
    }
}
