namespace Priredor
{
    // What the window lets happen without asking, by what the scan found.
    public static class LinkStatus
    {
        /// <summary>Other proxy software with more system services than this is paused only after
        /// the user confirms it: stopping a service takes more of the PC than closing a program.</summary>
        public const int ProxyConfirmedMaxServices = 0;
    }
}
