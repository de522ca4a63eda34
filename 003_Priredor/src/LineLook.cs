namespace Priredor {
    /// <summary>How a line reads on its card (AccountLook.Look): name, one-line description, icon glyph,
    /// the short kind ("专属家宽", "共享住宅", "机房") and whether it carries the 专属 tag.</summary>
    public sealed class LineLook {
        public string Name = "", Desc = "", Short = "";
        public char Icon = '\uE80F';
        public bool Tag;
    }
}
