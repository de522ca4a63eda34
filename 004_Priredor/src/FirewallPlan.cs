/*
 * Names the current and previous firewall rule groups for fail-closed protection.
 */
namespace Priredor
{
    public static class FirewallPlan
    {
        public const string Group = "Priredor.FailClosed.v2";
        public const string LegacyGroup = "Priredor.FailClosed.v1";
    }
}
