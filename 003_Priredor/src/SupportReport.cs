namespace Priredor
{
    /// <summary>The kinds of a ticket, in the order of the feedback form's segments, and the
    /// hint under them.</summary>
    public static class SupportReport
    {
        public static readonly string[] Kinds = { "connect", "slow", "payment", "claude", "other" };

        /// <summary>What to write for this kind; "other" asks for text until some is there.</summary>
        public static string Response(string kind, string text)
        {
            if (kind == "payment") return "写上付款时间和金额，客服核对支付宝记录。";
            if (kind == "other") return string.IsNullOrWhiteSpace(text) ? "请写一下具体情况（必填）。" : "";
            return "说说什么时候开始、用的哪条线路（选填）。";
        }
    }
}
