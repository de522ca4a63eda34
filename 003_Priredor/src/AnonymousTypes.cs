namespace Priredor
{
    // Request bodies that some files build under a name. Each is sent through
    // JavaScriptSerializer, so the property names are the JSON keys.

    /// <summary>{action, token, device_id}: sign_out_device.</summary>
    internal sealed class ApiArgs<T1, T2, T3>
    {
        public T1 action { get; }
        public T2 token { get; }
        public T3 device_id { get; }
        public ApiArgs(T1 action, T2 token, T3 device_id) { this.action = action; this.token = token; this.device_id = device_id; }
    }

    /// <summary>{action}: direct_policy, asked of the core program.</summary>
    internal sealed class BridgeCmd<T1>
    {
        public T1 action { get; }
        public BridgeCmd(T1 action) { this.action = action; }
    }
}
