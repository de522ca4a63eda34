using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        // One ticket's conversation, the answer it still wants, and the reply box. note is the
        // line shown above it after something was just sent.
        void ShowSupportThread(long id, string note, bool focusReply)
        {
            // supportTickets is null before the first read. An unknown id falls back to the thread
            // list.
            SupportTicket t = supportTickets == null ? null : supportTickets.FirstOrDefault(x => x.Id == id);
            if (t == null) { ShowSupportThreads(); return; }
            // Opening the ticket records its answer as seen, so the red dot goes once nothing else is new.
            var seen = new SupportSeen(supportAccount);
            seen.Mark(t, supportTickets);
            // The hint is cleared only when no other ticket still has an unseen answer.
            if (seen.Fresh(supportTickets).Count == 0) supportHint = null;
            RefreshSupportHint();
            using (var dialog = new Dialog(SupportCopy.Head(t), 460))
            {
                var back = new FlatButton(SupportCopy.Back, FlatButton.Kind.Link) { Width = 120, Height = 28, BackColor = Palette.Surface, FontSize = 9.5f };
                // The close comes first. BeginInvoke then opens the list after this dialog is
                // gone, not from inside its click handler.
                back.Click += (s, e) => { dialog.Close(); BeginInvoke(new Action(ShowSupportThreads)); };
                dialog.Add(back, 6);
                if (!string.IsNullOrEmpty(note)) dialog.Text_(note, 9.5f, Palette.GreenText, false, 8);
                foreach (var m in SupportThreads.Messages(t))
                {
                    dialog.Text_((m.Mine ? SupportCopy.You : SupportCopy.Staff) + " · " + SupportThreads.TimeText(m.At), 8.5f, Palette.Ink3, false, 2);
                    dialog.Text_(m.Text, 10f, m.Mine ? Palette.Ink2 : Palette.Ink, false, 10);
                }
                // There is one hidden error line for both the feedback and the reply handlers. It
                // sits above both so either can show it.
                var line = dialog.Text_("", 9f, Palette.RedText, false, 6);
                line.Visible = false;
                // The question appears only when the ticket asks for it and feedback hasn't been
                // turned off.
                if (SupportThreads.AsksFeedback(t) && !supportFeedbackOff)
                {
                    dialog.Text_(SupportCopy.Ask, 9.5f, Palette.Ink, true, 6);
                    var verdict = new FlowLayoutPanel { Width = 412, Height = 40, BackColor = Palette.Surface, WrapContents = false };
                    var solved = new FlatButton(SupportCopy.Solved, FlatButton.Kind.Primary) { Size = new Size(dialog.D(110), dialog.D(34)) };
                    var unsolved = new FlatButton(SupportCopy.Unsolved, FlatButton.Kind.Outline) { Size = new Size(dialog.D(110), dialog.D(34)), Margin = new Padding(dialog.D(12), 0, 0, 0) };
                    solved.Click += (s, e) => SupportFeedbackClicked(t, true, dialog, solved, line);
                    unsolved.Click += (s, e) => SupportFeedbackClicked(t, false, dialog, unsolved, line);
                    verdict.Controls.AddRange(new Control[] { solved, unsolved });
                    dialog.Add(verdict, 10);
                }
                // When replies aren't allowed, the notice takes the place of the reply box and the
                // dialog is shown at once.
                if (!supportCanReply)
                {
                    dialog.Text_(SupportCopy.NoReply(t.Id), 9f, Palette.Ink3, false, 6);
                    Present(dialog);
                    return;
                }
                var field = new Card { Fill = Palette.Field, Border = Palette.Line2, Radius = 10f, Width = 412, Height = 80 };
                var input = new TextBox { Multiline = true, Bounds = new Rectangle(10, 8, 392, 64), MaxLength = SupportThreads.MaxText, ScrollBars = ScrollBars.None,
                    Font = Palette.Font(10f, false), BackColor = Palette.Field, ForeColor = Palette.Ink, BorderStyle = BorderStyle.None, AccessibleName = SupportCopy.Placeholder };
                field.Controls.Add(input);
                dialog.Add(field, 8);
                var send = new FlatButton(SupportCopy.Send, FlatButton.Kind.Primary) { Width = 412, Height = 40, BackColor = Palette.Surface };
                send.Click += (s, e) => Reply(t, dialog, send, input, line);
                dialog.Add(send, 4);
                // Focus waits for Shown, because a control on a form that isn't visible yet can't
                // take it.
                if (focusReply) dialog.Shown += (s, e) => input.Focus();
                Present(dialog);
            }
        }

        // Reading the threads starts with the window's load; Shown_ and the timer carry on from
        // there, and a read already under way is shared, not repeated.
        void StartSupportWatch()
        {
            supportStarted = true;
            // The task is discarded, so the load runs on its own and its errors are not seen here.
            _ = LoadSupportThreads();
        }

        // A new answer, told in a balloon that opens its ticket.
        void NotifySupportAnswer(SupportTicket t)
        {
            link.Log.Append("support", "answer on #" + t.Id + " announced");
            Balloon(SupportCopy.NotifyTitle, SupportCopy.NotifyBody(t), () => OpenSupportTicket(t.Id), 8000);
        }
    }
}
