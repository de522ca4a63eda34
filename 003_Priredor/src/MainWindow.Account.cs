using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor {
    public sealed partial class MainWindow : Form {
        // Takes the sign-in link this copy was started with (--link) or was handed by a second
        // launch, one at a time: a link that comes while one is being confirmed replaces it.
        // True when a link was taken.
        async Task<bool> TakeLinks() {
            linksReady = true;
            if (PendingLink == null) { try { PendingLink = LinkInbox.Consume(); } catch { } }
            if (PendingLink == null) return false;
            if (ticketRunning) {
                ticketNext = PendingLink; PendingLink = null;
                if (ticketDialog != null) ticketDialog.Close();
                return true;
            }
            ticketRunning = true;
            try {
                string ticket = PendingLink; PendingLink = null;
                while (ticket != null) {
                    await RedeemWebTicket(ticket);
                    ticket = ticketNext; ticketNext = null;
                }
            } finally { ticketRunning = false; }
            return true;
        }

        // One question, with a check box when box names one: null when declined, else whether
        // the box is ticked.
        bool? AskWithBox(string title, string text, string box, bool ticked, string yes) {
            using (Dialog dialog = new Dialog(title, 440)) {
                dialog.Text_(text, 9.5f, Palette.Ink2, false, 12);
                CheckBox check = box == null ? null : new CheckBox { Text = box, Checked = ticked, AutoSize = true, BackColor = Palette.Surface, ForeColor = Palette.Ink2 };
                if (check != null) dialog.Add(check, 8);
                dialog.Answers("取消", yes, 90);
                Present(dialog);
                return dialog.DialogResult == DialogResult.OK ? (bool?)(check != null && check.Checked) : null;
            }
        }

        // Web login: the page opens in the browser; the wait goes on until it is confirmed there.
        void FxisvProgress(string url) {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            LoginMessage("已在浏览器打开登录网页，在网页上确认后这里会自动登录；再点一次可以取消。", false);
        }
    }
}
