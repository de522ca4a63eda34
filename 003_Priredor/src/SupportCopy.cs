/*
 * Keeps the fixed Chinese wording for the support-ticket feature as constants, plus four methods
 * that build sentences around a ticket number. NotifyBody and Head take a SupportTicket and get
 * its category name from SupportThreads.KindName. The All property gathers the text into one array
 * so a check over user-visible words can cover it.
 */
namespace Priredor
{
    /// <summary>
    /// Every sentence about getting a reply back to a ticket.
    /// </summary>
    public static class SupportCopy
    {
        /// <summary>
        /// The same wording appears as literal text inside Link, AfterSigned and ShotsFailed, so
        /// changing it means editing those strings too.
        /// </summary>
        public const string Title = "我的反馈";

        /// <summary>The quiet line under the row's title.</summary>
        public const string RowSub = "看客服回复，接着说";

        /// <summary>The line under the row's title when the reply is new.</summary>
        public const string RowNew = "客服回复了你，点开看看";

        public const string Link = "我的反馈 · 看客服回复 ›";

        public const string Empty = "还没有提交过工单。登录后提交的反馈和客服回复都会在这里。";

        public const string LoadFailed = "没能读取，请检查网络后再试。";

        public const string Off =
            "这里暂时看不了。要补充情况，请再提交一次工单并写上工单号。";

        // --- statuses -------------------------------------------------------

        public const string Waiting = "待客服回复";
        public const string Answered = "客服已回复";
        public const string Handled = "已处理";
        public const string Fresh = "新回复";

        public const string Processing = "处理中";
        public const string Replied = "已回复";
        public const string Resolved = "已解决";
        public const string Ask = "客服的回复解决你的问题了吗？";
        public const string Solved = "解决了";
        public const string Unsolved = "没解决";
        public const string SolvedNote = "好的，这张工单已经标为已解决。";
        public const string UnsolvedNote = "收到，客服会接着帮你看。";
        public const string RateFailed = "没有提交成功，请检查网络后再试。";
        public const string NotifyTitle = "客服回复了你";

        public const string You = "你";
        public const string Staff = "客服";

        public const string Placeholder = "接着说点什么，客服会看到";
        public const string Send = "发送";
        public const string Sending = "正在发送…";
        public const string Back = "‹ 返回列表";

        public const string Sent = "已发送，客服回复后会出现在这里。";
        public const string HelpTitle = "先帮你检查了一下这台电脑";
        public const string HelpNote =
            "下面这些情况常常就是原因，先试试看；还没好再提交反馈。";
        public const string HelpChecking = "正在检查这台电脑…";
        public const string HelpSubmit = "还是要提交反馈";
        public const string Empty1 = "请先写点内容。";
        /// <summary>
        /// The 500-character limit here is only text; nothing in this class enforces it.
        /// </summary>
        public const string TooLong = "最多 500 字，请写短一点。";
        public const string Gone =
            "这张工单找不到了（可能已经过期），请重新提交工单。";
        public const string TooOften = "发得太频繁了，请过一会儿再试。";
        public const string ReplyOff =
            "现在不能在软件里接着说。要补充情况，请再提交一次工单并写上工单号。";
        public const string SignedOut = "登录已过期，请重新登录后再试。";
        public const string NotSent = "没有发送成功，请检查网络后再试。";

        /// <summary>
        /// The limit of three is written literally here and in ShotsFull, so changing
        /// SupportShots.PerTicket does not update either sentence.
        /// </summary>
        public const string ShotsHint = "可以附截图：直接粘贴，或把图片拖到这里（最多 3 张）";
        public const string ShotsAdd = "添加截图";
        public const string ShotsRemove = "删掉";
        public const string ShotsBad = "这不是图片，或者图片读不出来。";
        public const string ShotsFull = "最多附 3 张截图。";
        public const string ShotsSignedOut = "登录后提交才能附截图。";

        public const string ShotsFailed = "截图没能全部附上，工单已经收到，可以在「我的反馈」里补充说明。";

        public const string MailNote = "客服的回复都在这里，有新回复时「账号」上会有个小红点。";
        public const string AfterSigned =
            "回复也会出现在「账号 → 我的反馈」里，要补充情况在那里接着说。";
        public const string AfterMail = "要补充情况，再提交一次并写上这个工单号。";

        public static string NotifyBody(SupportTicket t)
        {
            // The long Id is turned into text by string concatenation, so a ticket with Id 12
            // gives "工单 #12 · " followed by the kind name and the closing phrase.
            return "工单 #" + t.Id + " · " + SupportThreads.KindName(t.Kind) + "，点开看看";
        }

        public static string Merged(long id)
        {
            // Any long id is placed as-is after the "#", with no formatting or grouping, so 1234
            // prints as "#1234".
            return "你刚刚提交过，这次的内容已经补充到工单 #" + id + " 里，不用重复提交。";
        }

        public static string NoReply(long id)
        {
            // Extends the Off and ReplyOff wording by naming the exact ticket number to quote when
            // resubmitting.
            return "要补充情况，请再提交一次工单并写上工单号 #" + id + "。";
        }

        /// <summary>The number and category above a ticket's own conversation.</summary>
        public static string Head(SupportTicket t)
        {
            // Gives the same text as NotifyBody without the closing phrase, so both show the
            // number and category in one form.
            return "工单 #" + t.Id + " · " + SupportThreads.KindName(t.Kind);
        }

        /// <summary>
        /// Every sentence the app shows for this feature, so a check over the user-visible
        /// words can cover them too.
        /// </summary>
        public static string[] All
        {
            get
            {
                // The getter builds a new array on each read. NoReply and Merged are called with a
                // sample id of 7 so the words around the number are checked. NotifyBody and Head
                // need a ticket, so they are not in the array.
                return new[]
                {
                    Title, RowSub, RowNew, Link, Empty, LoadFailed, Off, Waiting, Answered,
                    Handled, Fresh, You, Staff, Placeholder, Send, Sending, Back, Sent,
                    Empty1, TooLong, Gone, TooOften, ReplyOff, SignedOut, NotSent, MailNote,
                    AfterSigned, AfterMail, NoReply(7), Processing, Replied, Resolved,
                    Ask, Solved, Unsolved, SolvedNote, UnsolvedNote, RateFailed, NotifyTitle,
                    HelpTitle, HelpNote, HelpChecking, HelpSubmit, ShotsHint, ShotsAdd,
                    ShotsRemove, ShotsBad, ShotsFull, ShotsSignedOut, ShotsFailed, Merged(7),
                };
            }
        }
    }
}
