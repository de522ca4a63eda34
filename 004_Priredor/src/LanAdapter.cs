/*
 * Plain data holder for one network adapter's name, type, state and IPv4 address.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Priredor {
public sealed class LanAdapter {
    public string Name, Description;
    public NetworkInterfaceType Type;
    public bool Up;
    public string Address, Mask;
}
}
