using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Priredor {
    // 深色主题的颜色、字体、图标字体、圆角填充/描边、文字绘制和 DPI 缩放。
    // Every painter draws through here, so one place decides the look of the whole client.
    internal static class Palette {
        public static Color C(int rgb) { return Color.FromArgb(255, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff); }

        // —— 底色与面 ——   Gold.Top (0x1d1f24) and its 0x121316 gradient end set the depth of the surfaces.
        public static readonly Color Bg = C(0x131417), Surface = C(0x1c1d21), Card = C(0x202226),
            Field = C(0x24262b), Tile = C(0x2a2c31), RowHover = C(0x25272c), Locked = C(0x18191c),
            Segment = C(0x17181b), Mode = C(0x17181b);
        // —— 线 ——
        public static readonly Color Line = C(0x2a2c31), Line2 = C(0x3a3d44), Line3 = C(0x4a4e56), Wire = C(0x3a3d44);
        // —— 字 ——  Ink is the strongest, Ink4 the faintest; OnAccent sits on the filled accents.
        public static readonly Color Ink = C(0xf2f3f5), Ink2 = C(0xc9ccd2), Ink3 = C(0x9a9ea7), Ink4 = C(0x6b7079),
            OnAccent = Color.White;
        // —— 强调色：每种有 字/底/线/药丸/光晕 ——
        public static readonly Color Blue = C(0x3d8bff), BlueHover = C(0x62a0ff), BlueBg = C(0x18253b), BlueLine = C(0x2e4d7d);
        public static readonly Color Bee = C(0xe3a93c), BeeText = C(0x2a1f05);
        public static readonly Color Green = C(0x2fb36b), GreenText = C(0x4cd38a), GreenBg = C(0x14241b),
            GreenLine = C(0x24553a), GreenPill = C(0x1d3a2a), GreenHalo = C(0x1f4a33);
        public static readonly Color Amber = C(0xe0962a), AmberText = C(0xf0b450), AmberBg = C(0x2a2113),
            AmberLine = C(0x5a4420), AmberPill = C(0x3d2f17), AmberHalo = C(0x4a3719), AmberBanner = C(0xf3c067);
        public static readonly Color Red = C(0xe5484d), RedText = C(0xff7a7e), RedBg = C(0x2c1618),
            RedLine = C(0x5c2a2d), RedPill = C(0x452023), RedHalo = C(0x4d2326), RedBanner = C(0xff8a8d);
        public static readonly Color GreyPill = C(0x2a2c31), OK = GreenText, Bad = RedText;

        // —— DPI ——
        private static float scale;
        /// <summary>Logical-to-device pixel factor of the screen, read once.</summary>
        public static float Scale {
            get {
                if (scale == 0) {
                    float dpi = 96;
                    try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX; } catch { }
                    scale = ScaleFor(dpi);
                }
                return scale;
            }
        }
        /// <summary>The client is laid out at 96 dpi and never drawn smaller than that.</summary>
        public static float ScaleFor(float dpi) { return Math.Max(1f, dpi / 96f); }

        // —— 字体 ——  The first family the machine has wins; Chinese text needs a CJK face.
        private static readonly string[] TextFaces = { "Microsoft YaHei UI", "Microsoft YaHei", "PingFang SC",
            "Noto Sans CJK SC", "Source Han Sans SC", "WenQuanYi Micro Hei", "Droid Sans Fallback" };
        private static readonly string[] MonoFaces = { "Cascadia Mono", "Consolas", "DejaVu Sans Mono", "Noto Mono", "Liberation Mono" };
        // The Windows icon fonts hold the glyphs the code names (U+E700…); Material Icons (Debian's
        // fonts-material-design-icons-iconfont) stands in where they are missing, through Glyphs.
        private static readonly string[] IconFaces = { "Segoe Fluent Icons", "Segoe MDL2 Assets", Substitute };
        private const string Substitute = "Material Icons";
        private static string text, mono, icons;
        private static string Pick(string[] faces, string fallback) {
            HashSet<string> have;
            try { have = new HashSet<string>(FontFamily.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase); }
            catch { have = new HashSet<string>(); }
            return faces.FirstOrDefault(have.Contains) ?? fallback;
        }
        private static string TextFace { get { return text ?? (text = Pick(TextFaces, SystemFonts.MessageBoxFont.FontFamily.Name)); } }
        public static Font Font(float size, bool bold = false) { return Font(size, bold ? FontStyle.Bold : FontStyle.Regular); }
        public static Font Font(float size, FontStyle style) { return new Font(TextFace, size, style); }
        public static Font Mono(float size, bool bold = false) {
            return new Font(mono ?? (mono = Pick(MonoFaces, FontFamily.GenericMonospace.Name)), size, bold ? FontStyle.Bold : FontStyle.Regular);
        }
        public static Font Icons(float size) { return new Font(icons ?? (icons = Pick(IconFaces, TextFace)), size); }

        // Segoe glyph → Material Icons glyph, for the codepoints the screens draw.
        private static readonly Dictionary<char, char> Glyphs = new Dictionary<char, char> {
            { '\uE73E', '\ue876' }, // 勾：完成
            { '\uE916', '\ue8b5' }, // 处理中 / 等待
            { '\uE76C', '\ue5cc' }, // ›
            { '\uE80F', '\ue88a' }, // 共享住宅线路
            { '\uE7E8', '\ue8ac' }, // 电源键
            { '\uE72E', '\ue897' }, // 锁
            { '\uE711', '\ue5cd' }, // ×
            { '\uE9CE', '\ue8fd' }, // ?
            { '\uE774', '\ue894' }, // 地球 / 网页
            { '\uE70F', '\ue3c9' }, // 编辑
            { '\uE74D', '\ue872' }, // 删除
            { '\uE8D7', '\ue0da' }, // 登录凭据
            { '\uE839', '\ue875' }, // 机房
            { '\uE734', '\ue838' }, // 专属
            { '\uE946', '\ue88f' }, // 提示
            { '\uE783', '\ue001' }, // 出错
            { '\uE823', '\ue8b5' }, // 快到期
            { '\uE7BA', '\ue002' }, // 警告
            { '\uEC4A', '\ue1af' }, // 流量
            { '\uE8BD', '\ue0b7' }, // 工单
            { '\uE8AB', '\ue8d4' }, // 切换
            { '\uE768', '\ue037' }, // 开始
            { '\uE8A7', '\ue89e' }, // 打开
            { '\uE77B', '\ue7fd' }, // 账号
            { '\uE74E', '\ue161' }, // 保存
            { '\uE769', '\ue034' }, // 暂停
            { '\uE7F8', '\ue31e' }, // 电脑
            { '\uE710', '\ue145' }, // 加
            { '\uE72C', '\ue5d5' }, // 刷新：换手机
            { '\uE7B8', '\ue1a1' }, // 包：流量包
            { '\uE897', '\ue887' }, // 帮助
            { '\uE8A1', '\ue8b0' }, // 订单
            { '\uE8C7', '\ue870' }, // 付款卡
            { '\uE8C8', '\ue14d' }, // 复制
            { '\uE8F2', '\ue0bf' }, // 客服
            { '\uE939', '\ue87f' }, // 反馈
        };
        private static string Shown(string s, Font font) {
            if (string.IsNullOrEmpty(s) || font.Name != Substitute) return s ?? "";
            var b = new StringBuilder(s.Length);
            foreach (char c in s) { char m; b.Append(Glyphs.TryGetValue(c, out m) ? m : c); }
            return b.ToString();
        }

        // —— 文字 ——
        public static void Draw(Graphics g, string s, Font font, Rectangle r, Color color, TextFormatFlags flags) {
            TextRenderer.DrawText(g, Shown(s, font), font, r, color,
                flags | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.PreserveGraphicsClipping);
        }
        public static Size Measure(string s, Font font) {
            return TextRenderer.MeasureText(Shown(s, font), font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
        /// <summary>Cuts the middle out of a string that is wider than width: "averylong…@mail.com".</summary>
        public static string Middle(string s, Font font, int width) {
            if (string.IsNullOrEmpty(s) || Measure(s, font).Width <= width) return s ?? "";
            // Binary search on how many characters are kept; the tail gets the larger half so the
            // end of an e-mail address or a path stays readable.
            int lo = 0, hi = s.Length - 1;
            while (lo < hi) {
                int mid = (lo + hi + 1) / 2;
                if (Measure(Cut(s, mid), font).Width <= width) lo = mid; else hi = mid - 1;
            }
            return Cut(s, lo);
        }
        private static string Cut(string s, int keep) {
            int head = keep / 2, tail = keep - head;
            return s.Substring(0, head) + "…" + s.Substring(s.Length - tail);
        }

        // —— 圆角 ——
        public static GraphicsPath Round(RectangleF r, float radius) {
            var path = new GraphicsPath();
            float d = Math.Min(2 * radius, Math.Min(r.Width, r.Height));
            if (d <= 0) { path.AddRectangle(r); return path; }
            path.AddArc(r.X, r.Y, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Y, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.X, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
        public static void Fill(Graphics g, RectangleF r, float radius, Color color) {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var path = Round(r, radius)) using (var b = new SolidBrush(color)) g.FillPath(b, path);
        }
        public static void Stroke(Graphics g, RectangleF r, float radius, Color color, float width) {
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var path = Round(r, radius)) using (var p = new Pen(color, width)) g.DrawPath(p, path);
        }

        // —— 深色标题栏 ——
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>Asks the window manager for the dark title bar (Windows 10 1809+); elsewhere nothing changes.</summary>
        public static void Darken(Form form) {
            EventHandler dark = (s, e) => {
                int on = 1;
                // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE, 19 on builds before 20H1.
                try { if (DwmSetWindowAttribute(form.Handle, 20, ref on, 4) != 0) DwmSetWindowAttribute(form.Handle, 19, ref on, 4); }
                catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            };
            if (form.IsHandleCreated) dark(form, EventArgs.Empty); else form.HandleCreated += dark;
        }
    }
}
