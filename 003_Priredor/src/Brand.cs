namespace Priredor {
    /// <summary>
    /// Names used for branding text.
    /// </summary>
    public static class Brand {
        public const string Company = "lanrera";
        public const string Product = "lanrera";
        public const string Copyright = "© 2026 lanrera";
    }
}
