using System.Windows.Forms;

namespace Priredor {
  // Asks before a line that answers only from its own country is connected while the line list
  // is filtered to another: connecting turns the filter off.
  public static class CountryDialog {
    public static bool Ask(string shown, string only) {
      using (var d = new Dialog("这条线路只在「" + only.ToUpperInvariant() + "」用", 440)) {
        d.Text_("线路列表现在只显示「" + shown.ToUpperInvariant() + "」的线路。连上这条线路会关掉这个筛选，"
          + "Claude 的出口也换到「" + only.ToUpperInvariant() + "」。", 9.5f, Palette.Ink2, false, 12);
        d.Answers("不连了", "连上它", 90);
        return d.ShowDialog() == DialogResult.OK;
      }
    }
  }
}
