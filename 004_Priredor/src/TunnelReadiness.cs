/*
 * Checks whether an observed interface is the expected tunnel: the name must match exactly, the
 * interface must be up, and it must carry 172.19.0.1. It also maps transports to engine log file
 * names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Priredor {
public static class TunnelReadiness {
    public static bool Matches(string expectedName, string name, bool up, System.Collections.Generic.IEnumerable<string> addresses) {
        return !string.IsNullOrEmpty(expectedName)
            && string.Equals(expectedName, name, StringComparison.Ordinal)
            && up
            && addresses.Contains("172.19.0.1/30".Split('/')[0]);
    }

    public static string LogName(bool carrier) { return carrier ? "engine-carrier.log" : "engine-udp.log"; }

    // Map a Transport to its engine log file.
    public static string TransportLogName(Transport t) {
        if (t == Transport.Carrier) return LogName(true);
        // Other transports use the lowercased enum name, so a value named Udp would share
        // LogName(false)'s file.
        return "engine-" + t.ToString().ToLowerInvariant() + ".log";
    }
}
}
