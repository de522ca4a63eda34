/*
 * Supplies the confirmation dialog text shown before switching accounts: a title, why the mailbox
 * must still log in normally, a checkbox label and two button captions.
 */
namespace Priredor
{
    // 给用户看的字。放在 core，让测试钉死它们。
    public static class GmailCopy
    {
        public const string Title = "切换前，请确认谷歌邮箱没有被风控";
        // 要求：只解释"它为什么重要"。
        // 用户要知道的只有：这个邮箱现在能不能正常登录。
        public const string Body = "就是这个邮箱现在能正常登录、没被要求额外验证。邮箱被风控时切换，Claude 账号容易出问题。";
        public const string Box = "以后不再提醒";
        public const string Yes = "已确认，切换";
        public const string No  = "先不切";
    }
}
