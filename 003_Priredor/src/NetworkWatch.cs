using System.Linq;
using System.Net.NetworkInformation;

namespace Priredor
{
    /// <summary>The network as Windows sees it.</summary>
    public static class NetworkWatch
    {
        public static bool Online()
        {
            try { return NetworkInterface.GetIsNetworkAvailable(); } catch { return true; }
        }

        // The adapters that are up and their gateways: a different value means another network.
        public static string Signature()
        {
            try
            {
                return string.Join(";", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.Id + "=" + string.Join(",", n.GetIPProperties().GatewayAddresses.Select(g => g.Address.ToString())))
                    .OrderBy(s => s, System.StringComparer.Ordinal));
            }
            catch { return ""; }
        }
    }
}
