/*
 * Holds the fixed user-facing strings for the abroad-connection option, from its settings title
 * and tooltip to the reconnect hint and the connected-card label.
 */
namespace Priredor
{
    // 用户看得见的字。放在 core 是为了让测试能钉死它
    public static class AbroadCopy
    {
        public const string Title     = "人在国外";
        // 设置卡片正文
        public const string Summary = "在国外用蜂速时打开，连得更快。";
        // 悬浮提示：整件事的说明
        public const string Tip = "人在国外时打开：蜂速直接连线路，连得更快。人在国内请关着。关着时蜂速会自己判断。改了以后下次连接生效。";
        // 眼下连着的那一次改了它要断一次。给连接阶段写的
        public const string Reconnect = "断开后重新连接就生效。";
        // 连接页卡上那一块
        public const string Card       = "已按「人在国外」连接";
    }
}
