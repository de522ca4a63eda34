namespace Priredor
{
    // The request bodies that the decompiled files build as anonymous types. Each is sent through
    // JavaScriptSerializer, so the property names are the JSON keys; they are the keys that the
    // source-style twin of each call sends.

    /// <summary>{action, token}: lines, rules, config, renew_lease, orders, plans.</summary>
    internal sealed class ge<T1, T2>
    {
        public T1 action { get; }
        public T2 token { get; }
        public ge(T1 action, T2 token) { this.action = action; this.token = token; }
    }

    /// <summary>{action, token, device_id}: disconnect, remove_device.</summary>
    internal class gv<T1, T2, T3>
    {
        public T1 action { get; }
        public T2 token { get; }
        public T3 device_id { get; }
        public gv(T1 action, T2 token, T3 device_id) { this.action = action; this.token = token; this.device_id = device_id; }
    }

    /// <summary>The same body under the name MainWindow.FreeTier.cs uses: sign_out_device.</summary>
    internal sealed class ApiArgs<T1, T2, T3> : gv<T1, T2, T3>
    {
        public ApiArgs(T1 action, T2 token, T3 device_id) : base(action, token, device_id) { }
    }

    /// <summary>{action}: generate_key.</summary>
    internal sealed class dr<T1>
    {
        public T1 action { get; }
        public dr(T1 action) { this.action = action; }
    }

    /// <summary>{action, activation_code, public_key, platform}: activate.</summary>
    internal sealed class fw<T1, T2, T3, T4>
    {
        public T1 action { get; }
        public T2 activation_code { get; }
        public T3 public_key { get; }
        public T4 platform { get; }
        public fw(T1 action, T2 activation_code, T3 public_key, T4 platform)
        { this.action = action; this.activation_code = activation_code; this.public_key = public_key; this.platform = platform; }
    }

    /// <summary>{action, email}: forgot_password.</summary>
    internal sealed class fy<T1, T2>
    {
        public T1 action { get; }
        public T2 email { get; }
        public fy(T1 action, T2 email) { this.action = action; this.email = email; }
    }

    /// <summary>{action, email, code, new_password}: reset_password.</summary>
    internal sealed class ga<T1, T2, T3, T4>
    {
        public T1 action { get; }
        public T2 email { get; }
        public T3 code { get; }
        public T4 new_password { get; }
        public ga(T1 action, T2 email, T3 code, T4 new_password)
        { this.action = action; this.email = email; this.code = code; this.new_password = new_password; }
    }

    /// <summary>{action, token, email, password}: bind_email.</summary>
    internal sealed class gc<T1, T2, T3, T4>
    {
        public T1 action { get; }
        public T2 token { get; }
        public T3 email { get; }
        public T4 password { get; }
        public gc(T1 action, T2 token, T3 email, T4 password)
        { this.action = action; this.token = token; this.email = email; this.password = password; }
    }

    /// <summary>{action, token, card}: redeem_card.</summary>
    internal sealed class uf<T1, T2, T3>
    {
        public T1 action { get; }
        public T2 token { get; }
        public T3 card { get; }
        public uf(T1 action, T2 token, T3 card) { this.action = action; this.token = token; this.card = card; }
    }

    // Requests to the local service, which reads op and session_id.

    /// <summary>{op, session_id}: disconnect, update_release.</summary>
    internal sealed class gu<T1, T2>
    {
        public T1 op { get; }
        public T2 session_id { get; }
        public gu(T1 op, T2 session_id) { this.op = op; this.session_id = session_id; }
    }

    /// <summary>{op, session_id, expires_at}: renew.</summary>
    internal sealed class hy<T1, T2, T3>
    {
        public T1 op { get; }
        public T2 session_id { get; }
        public T3 expires_at { get; }
        public hy(T1 op, T2 session_id, T3 expires_at) { this.op = op; this.session_id = session_id; this.expires_at = expires_at; }
    }

    /// <summary>{op}: connect, status. Built with the operation alone.</summary>
    internal sealed class gx<T1, T2>
    {
        public T1 op { get; }
        public gx(T1 op) { this.op = op; }
    }

    /// <summary>{action}: direct_policy, asked of the core program.</summary>
    internal sealed class BridgeCmd<T1>
    {
        public T1 action { get; }
        public BridgeCmd(T1 action) { this.action = action; }
    }
}
