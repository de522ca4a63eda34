using System.Windows.Forms;

namespace Priredor {
    // 「升级后 3 步用上手机」的步骤条：就是手机页的 Steps（装小火箭 / 扫码 / 打开开关）。
    internal sealed class FlowSteps : Panel {
        /// <summary>
        /// The steps control fills the whole panel.
        /// </summary>
        private readonly Steps steps = new Steps(Steps.Phone) { Dock = DockStyle.Fill };
        public FlowSteps() { BackColor = Palette.Surface; Controls.Add(steps); }
    }
}
