namespace Priredor
{
    /// <summary>What lets a connect skip a step: a known exit time zone needs no lookup.</summary>
    public static class ConnectSpeed
    {
        public static bool ZoneKnown(string zone)
        {
            return !string.IsNullOrEmpty(zone) && zone.Length <= 64 && ServerLines.Zone.IsMatch(zone);
        }
    }
}
