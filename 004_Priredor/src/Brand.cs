namespace Priredor
{
    /// <summary>
    /// Company and Product are currently the same text but are kept as separate constants.
    /// </summary>
    public static class Brand
    {
        public const string Company   = "蜂速";
        public const string Product   = "蜂速";
        public const string Copyright = "© 2026 蜂速";
    }
}
