namespace Priredor
{
    /// <summary>What the person is told for an error code the server or the service gives; null
    /// for a code with no words of its own, so the caller's fallback speaks.</summary>
    public static class ErrorCopy
    {
        public static string Text(string code)
        {
            switch (code)
            {
                case "unauthorized": return "邮箱或密码不对，或这台电脑的登录已失效，请重新登录。";
                case "inactive_device": return "这台电脑的登录已失效，请重新登录。";
                case "subscription_expired": return "账号已到期，续费后就能继续连接。";
                case "plan_required": return "这条线路要开通套餐才能用。";
                case "update_required":
                case "needs_update": return "这个版本太旧了，请先更新蜂速再连接。";
                case "account_unavailable": return "这个邮箱已经注册过了，请直接登录。";
                case AccountLink.SocialCode: return "这个邮箱已经用支付宝登录过，请用支付宝登录。";
                case "customer_disabled": return "这个账号暂时不能用，请在「提交工单」里联系我们。";
                case "line_full": return "这条线路现在满了，换一条线路再连。";
                case "line_unavailable":
                case "gateway_unavailable": return "这条线路暂时连不上，过一会儿再试，或换一条线路。";
                case "switch_required": return "这条线路现在不能用，请换一条线路。";
                case "rate_limited": return "操作太频繁了，请稍等一会儿再试。";
                case "fxisv_expired": return "网页登录已超时，请再点一次「网页一键登录」。";
                case "service_unavailable":
                case "request_failed":
                case "timeout":
                case "tls": return "连不上服务器，请检查网络后再试。";
                case "invalid_request": return "请求没被接受，请检查填写的内容后再试。";
                default: return null;
            }
        }
    }
}
