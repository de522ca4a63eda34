/*
 * Connects the main window's UI events to its async operations; most handlers just await one
 * operation, such as login, sign-out, code reset or the purchase offer. A failed line pick is
 * logged with a snapshot of the link state and then shown as a timed note through Flash, which
 * uses a sequence counter so that only the newest note gets cleared. AcceptFullPeerLine switches
 * to the line a full peer offered and connects to it when nothing else is connecting.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        async void StartTrial()
        {
            await link.LoadMobile(true, false);
        }

        async void CodeBoxKeyDown(object s, KeyEventArgs e)
        {
            // Setting SuppressKeyPress before awaiting keeps the Return from reaching the box as a
            // keypress; other keys are ignored.
            if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await SubmitLogin(); }
        }

        async void ResetPhoneClick(object s, EventArgs e)
        {
            await ResetSubscription();
        }

        async void SignOutClick(object s, EventArgs e)
        {
            await SignOut();
        }

        async void SignOutDeviceClick(string id)
        {
            await SignOutDevice(id);
        }

        async void DoSendResetCode(object s, EventArgs e)
        {
            await SendResetCode();
        }

        async void SubmitResetPw(object s, EventArgs e)
        {
            // Reset password submission goes through the same SubmitLogin path as pressing Return
            // in the code box.
            await SubmitLogin();
        }

        async void SubmitFxisvClick(object s, EventArgs e)
        {
            await SubmitFxisv();
        }

        async void PurchaseStart()
        {
            await OfferAfterTrialOnce();
        }

        async void NoteLinePickFailed(string line, string why)
        {
            // listed is null when the id is not in link.Lines; the log then prints listed,
            // available and full as false instead of failing.
            var listed = link.Lines.FirstOrDefault(l => l.Id == line);
            link.Log.Append("line", "pick " + line + " not done (session=" + (link.Session != null) + " busy=" + link.Busy + " connecting=" + link.Connecting + " reconnecting=" + link.Reconnecting + " phase=" + link.Phase + " listed=" + (listed != null) + " available=" + (listed != null && listed.Available) + " full=" + (listed != null && listed.Full) + ")");
            await Flash(why);
        }

        // Shows a note over the line list for eight seconds.
        async Task Flash(string note)
        {
            lineNote = note;
            int seq = ++lineNoteSeq;
            Render();
            await Task.Delay(8000);
            // Only the latest note is cleared: a newer note bumps lineNoteSeq, so this older
            // delay leaves the newer note showing for its own full 8 seconds.
            if (seq == lineNoteSeq && lineNote == note)
            {
                lineNote = null;
                Render();
            }
        }

        async Task AcceptFullPeerLine()
        {
            var full = link.FullPeerLine;
            link.FullPeer = null;
            if (full == null) { Render(); return; }
            await SetLine(full.Id);
            // Connect only if no session exists, nothing is connecting, no other keyed action is
            // pending, and Prefs.Line still equals the accepted id; if SetLine left Prefs.Line
            // unchanged, no connect starts.
            if (link.Session == null && !link.Connecting && keyPending == null && link.Prefs.Line == full.Id)
            {
                keyPending = "connect";
                Render();
                try
                {
                    await ConnectOrDisconnectAsync(true);
                }
                finally
                {
                    // Runs even if connecting throws, so keyPending never stays stuck at "connect"
                    // and block later actions.
                    keyPending = null;
                    Render();
                }
            }
        }
    }
}
