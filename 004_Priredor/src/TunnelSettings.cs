using System;

namespace Priredor {
    /// <summary>The tunnel settings the app hands over with connect/reconnect, as RequestCodec
    /// lets them through (member names are the JSON keys).</summary>
    public sealed class TunnelSettings {
        public string address, dns, server_public_key, endpoint, carrier_url, carrier_path, tls_name, expected_exit_ipv4, expires_at;
        public int? speed_floor_kbps;
        public Hy2Settings hy2;
        public RealitySettings reality;
        public CdnWsSettings cdnws;
    }
    public sealed class Hy2Settings { public string server; public int port; public string password, obfs_password, cert_sha256, sni; }
    public sealed class RealitySettings { public string server; public int port; public string uuid, flow, public_key, short_id, sni; }
    public sealed class CdnWsSettings { public string uuid, host, path; public int port; public string[] ips; public bool? tls; }

    /// <summary>How traffic is split: mode ai, global or full, the apps and AI domains sent
    /// through the tunnel, and the user's own direct list.</summary>
    public sealed class Routing {
        public string mode;
        public string[] apps, ai_domains, direct_list;
    }

    /// <summary>A validated connect: what SettingsValidator hands the runtime.</summary>
    public sealed class ConnectPlan {
        public LineSpec Line;
        public Routing Routing;
        public TunnelSettings Settings;
        public string PrivateKey;
        public DateTime Expires;
        public int DownMbps;
        public bool Abroad;
        // The CDN address a CdnWs start dials; set by the runtime before the config is built.
        public string CdnIP;
    }
}
