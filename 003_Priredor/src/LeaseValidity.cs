namespace Priredor
{
    /// <summary>Whether a renewal's lease can be kept: it names the session it belongs to.</summary>
    public static class LeaseValidity
    {
        public static bool UsableLease(string sessionId)
        {
            return !string.IsNullOrEmpty(sessionId);
        }
    }
}
