// Stand-in for System.Net.NetworkInformation.NetworkInterface, compiled only off Windows: the
// machine's own interfaces (Mono's) plus the virtual adapters that stand-in programs bring up,
// as Windows would list a TUN adapter. Such an adapter is the file <WINSTATE>/adapters/<name>
// holding "<pid> <address>/<prefix>"; it is present while that process lives.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace System.Net.NetworkInformation {
    public class NetworkInterface {
        readonly dynamic real;
        readonly string name, address;
        readonly int prefix;
        NetworkInterface(dynamic real) { this.real = real; }
        NetworkInterface(string name, string address, int prefix) { this.name = name; this.address = address; this.prefix = prefix; }

        public static string AdapterFolder => Path.Combine(ServiceProcess.ServiceController.State, "adapters");

        public static NetworkInterface[] GetAllNetworkInterfaces() {
            var system = Type.GetType("System.Net.NetworkInformation.NetworkInterface, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
            var list = ((Array)system.GetMethod("GetAllNetworkInterfaces").Invoke(null, null)).Cast<object>().Select(n => new NetworkInterface((dynamic)n)).ToList();
            if (Directory.Exists(AdapterFolder))
                foreach (var file in Directory.GetFiles(AdapterFolder)) {
                    try {
                        var cells = File.ReadAllText(file).Trim().Split(' ', '/');
                        if (cells.Length == 3 && Directory.Exists("/proc/" + int.Parse(cells[0])))
                            list.Add(new NetworkInterface(Path.GetFileName(file), cells[1], int.Parse(cells[2])));
                    } catch (IOException) { }
                }
            return list.ToArray();
        }

        public string Name => real != null ? (string)real.Name : name;
        public string Id => real != null ? (string)real.Id : "{" + name + "}";
        public string Description => real != null ? (string)real.Description : "stand-in TUN adapter " + name;
        public OperationalStatus OperationalStatus => real != null ? (OperationalStatus)real.OperationalStatus : OperationalStatus.Up;
        public NetworkInterfaceType NetworkInterfaceType => real != null ? (NetworkInterfaceType)real.NetworkInterfaceType : NetworkInterfaceType.Tunnel;
        public IPInterfaceProperties GetIPProperties() => real != null ? (IPInterfaceProperties)real.GetIPProperties() : new AdapterProperties(IPAddress.Parse(address), prefix);

        sealed class AdapterProperties : IPInterfaceProperties {
            readonly Unicast unicast;
            public AdapterProperties(IPAddress address, int prefix) { unicast = new Unicast(new UnicastAddress(address, prefix)); }
            public override UnicastIPAddressInformationCollection UnicastAddresses => unicast;
            public override GatewayIPAddressInformationCollection GatewayAddresses => new Gateways();
            public override IPAddressCollection DnsAddresses => new Addresses();
            public override IPAddressCollection DhcpServerAddresses => new Addresses();
            public override IPAddressCollection WinsServersAddresses => new Addresses();
            /// <summary>
            /// These are null in this stub, where Windows returns a collection, possibly empty.
            /// </summary>
            public override IPAddressInformationCollection AnycastAddresses => null;
            public override MulticastIPAddressInformationCollection MulticastAddresses => null;
            public override string DnsSuffix => "";
            public override bool IsDnsEnabled => false;
            public override bool IsDynamicDnsEnabled => false;
            public override IPv4InterfaceProperties GetIPv4Properties() => throw new NetworkInformationException(50);
            public override IPv6InterfaceProperties GetIPv6Properties() => throw new NetworkInformationException(50);
        }
        sealed class Addresses : IPAddressCollection { }
        sealed class Gateways : GatewayIPAddressInformationCollection { }
        sealed class Unicast : UnicastIPAddressInformationCollection {
            readonly UnicastIPAddressInformation one;
            public Unicast(UnicastIPAddressInformation one) { this.one = one; }
            public override int Count => 1;
            public override UnicastIPAddressInformation this[int index] => index == 0 ? one : throw new ArgumentOutOfRangeException(nameof(index));
            public override IEnumerator<UnicastIPAddressInformation> GetEnumerator() { yield return one; }
        }
        sealed class UnicastAddress : UnicastIPAddressInformation {
            readonly IPAddress address; readonly int prefix;
            public UnicastAddress(IPAddress address, int prefix) { this.address = address; this.prefix = prefix; }
            public override IPAddress Address => address;
            public override int PrefixLength => prefix;
            public override IPAddress IPv4Mask => address.AddressFamily == AddressFamily.InterNetwork ? new IPAddress(BitConverter.GetBytes(prefix == 0 ? 0u : uint.MaxValue << (32 - prefix)).Reverse().ToArray()) : IPAddress.Any;
            public override bool IsDnsEligible => false;
            public override bool IsTransient => false;
            public override long AddressPreferredLifetime => uint.MaxValue;
            public override long AddressValidLifetime => uint.MaxValue;
            public override long DhcpLeaseLifetime => 0;
            public override DuplicateAddressDetectionState DuplicateAddressDetectionState => DuplicateAddressDetectionState.Preferred;
            public override PrefixOrigin PrefixOrigin => PrefixOrigin.Manual;
            public override SuffixOrigin SuffixOrigin => SuffixOrigin.Manual;
        }
    }
}
