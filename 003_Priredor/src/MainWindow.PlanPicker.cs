/*
 * Builds a diagnostics zip on the desktop and drives the card-redemption and plan-picker dialogs.
 * MoreDiagnosticsAsync fills a DiagnosticsBundle with a summary, link status, the client log and
 * extra files (installer log text comes from disk, or from the service as a fallback), then writes
 * it on a worker thread and opens Explorer at the result. CardRedeemer uses the submit button's
 * Enabled flag as an in-flight guard while link.Api redeems the card. ShowPlans refreshes
 * planOptions, dedicatedFree and planDays before ShowPlanPicker. ExtrasSheet keeps the chosen
 * option, card highlights, extras checkboxes and pay-button price in step through its delegate
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Priredor
{
    public sealed partial class MainWindow : Form
    {
        private sealed partial class DiagnosticsBundle
        {
            /// <summary>
            /// MoreDiagnosticsAsync sets these before WriteBundle runs; sys is the system directory
            /// used to locate ROUTE.EXE and ipconfig.exe.
            /// </summary>
            public string summary, sys, zip;
            public Dictionary<string, object> status;
            public ClientLog log;
            public DiagnosticSource[] extras;
            public void WriteBundle()
            {
                string txt;
                // Runs route print and ipconfig /all through NetworkSnapshot, then writes the
                // Entries result, including that output, to the zip path; any exception reaches
                // the caller's catch, which reports the export as failed.
                txt = SupportBundle.NetworkSnapshot(new string[][]
                {
                    new string[] { Path.Combine(sys, "ROUTE.EXE"), "print" },
                    new string[] { Path.Combine(sys, "ipconfig.exe"), "/all" }
                }, 150);
                SupportBundle.WriteZip(
                    SupportBundle.Entries(summary, status, txt, log, extras), zip);
            }
        }

        /// <summary>
        /// async void because it is a UI handler: the button stays disabled and the cursor busy
        /// until writing ends, and the finally restores both even on failure.
        /// </summary>
        private async void MoreDiagnosticsAsync(Form owner, Control button)
        {
            var bundle = new DiagnosticsBundle();
            bundle.summary = Diagnostics(await MoreDiagnostics());
            bundle.sys = System.Environment.SystemDirectory;
            bundle.status = link.LatestLocal;
            bundle.log = link.Log;
            var exported = false;
            // The zip goes to the user's desktop, named from the local time.
            bundle.zip = Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.DesktopDirectory),
                SupportBundle.FileName(DateTime.Now));
            // 这份独立的安装器日志也交给支持包：安装到一半停住如果还要先
            // 请用户去翻 ProgramData，工单里就不会有它，排查会重新卡住。
            var app = System.AppDomain.CurrentDomain.BaseDirectory;
            // Blocks a second click while this export runs; re-enabled in the finally below.
            button.Enabled = false;
            owner.Cursor = Cursors.WaitCursor;
            var installLog = Path.Combine(ServiceReports.CacheDirectory, "install-log.txt");
            // The installer log is read from disk first, capped at 2000000 by ReadTail; only when
            // that returns null is the service asked for its copy, so a missing local file can still
            // yield installer log text.
            var installLogText = SupportBundle.ReadTail(installLog, 2000000);
            try
            {
                // A service failure is swallowed, so installLogText may stay null.
                installLogText = installLogText ?? await link.InstallLog();
            }
            catch { }
            // service.log and phase.txt resolve against the application base directory;
            // install-log.txt also carries the text read above.
            bundle.extras = new[]
            {
                new DiagnosticSource
                {
                    Name = "service.log",
                    Path = Path.Combine(app, "Runtime", "service.log")
                },
                new DiagnosticSource
                {
                    Name = "phase.txt",
                    Path = Path.Combine(app, "phase.txt")
                },
                new DiagnosticSource
                {
                    Name = "install-log.txt",
                    Path = installLog,
                    Text = installLogText
                }
            };
            try
            {
                // Writing on the thread pool keeps the window responsive; exported is set only if
                // WriteBundle returns without throwing.
                await System.Threading.Tasks.Task.Run(() => bundle.WriteBundle());
                exported = true;
            }
            catch { }
            finally
            {
                button.Enabled = true;
                owner.Cursor = Cursors.Default;
            }
            // On failure the message points the user to copying the diagnostics text instead.
            if (!exported)
            {
                MessageBox.Show(owner,
                    "没能在桌面保存文件，请改用「复制诊断信息」，粘贴到「提交工单」里。",
                    "诊断文件导出失败");
                return;
            }
            try
            {
                // explorer.exe /select with the quoted path highlights the new zip; a launch
                // failure is ignored because the file is already saved.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.Windows),
                        "explorer.exe"),
                    "/select,\"" + bundle.zip + "\"") { UseShellExecute = true });
            }
            catch { }
            // Shown whether or not Explorer opened.
            MessageBox.Show(owner,
                "已保存到桌面，提交工单时会自动附上诊断，一般不用另外发这个文件。\r\n文件名："
                    + Path.GetFileName(bundle.zip) + "\r\n已隐藏密码、密钥、邮箱和订阅链接。",
                "诊断文件已导出");
        }

        /// <summary>
        /// A mutable box so handlers can reach the Dialog through holder.d.
        /// </summary>
        private sealed class CardDialogHolder
        {
            public Dialog d;
            public CardDialogHolder() { }
        }

        private sealed class CardRedeemer
        {
            public MainWindow.CardDialogHolder holder;
            public System.Windows.Forms.TextBox code;
            public System.Windows.Forms.Label note;
            public FlatButton submit;
            public System.Func<System.Threading.Tasks.Task> redeem;
            public MainWindow window;
            public CardRedeemer() { }
            /// <summary>
            /// Each redemption goes through here; submit is disabled during the request, so Enter
            /// or a second click returns at the first check instead of sending twice.
            /// </summary>
            public async Task RedeemAsync()
            {
                if (!submit.Enabled)
                {
                    return;
                }
                // Whitespace is trimmed, and an empty code shows a red note and refits the dialog
                // without any request.
                var card = code.Text.Trim();
                if (card.Length == 0)
                {
                    note.Text = "请先输入卡密。";
                    note.ForeColor = Palette.RedBanner;
                    holder.d.Fit();
                    return;
                }
                submit.Enabled = false;
                note.Text = "正在兑换…";
                note.ForeColor = Palette.Ink3;
                try
                {
                    // On success the result is logged, the dialog is closed, the account is
                    // refreshed, and a message built from the response data is shown.
                    var data = await window.link.Api(new {
                        action = "redeem_card", token = window.link.State.Token, card = card }, false);
                    window.link.Log.Append("card", "redeemed");
                    holder.d.Close();
                    await window.link.Refresh(true);
                    MessageBox.Show(window, CardFlow.Success(data), "兑换成功");
                }
                catch (ServerError e)
                {
                    // A ServerError's name picks the note text; any other exception falls back to
                    // the service_unavailable text.
                    note.Text = CardFlow.ErrorText(e.Name);
                    note.ForeColor = Palette.RedBanner;
                }
                catch (Exception)
                {
                    note.Text = CardFlow.ErrorText("service_unavailable");
                    note.ForeColor = Palette.RedBanner;
                }
                finally
                {
                    // On success the dialog may already be disposed after Close, so this check
                    // skips re-enabling and refitting its controls.
                    if (!holder.d.IsDisposed)
                    {
                        submit.Enabled = true;
                        holder.d.Fit();
                    }
                }
            }

            /// <summary>
            /// The click and Enter handlers both call the redeem delegate rather than RedeemAsync
            /// directly.
            /// </summary>
            public async void SubmitClick(object a, EventArgs b)
            {
                await redeem();
            }

            public async void CodeKeyDown(object a, KeyEventArgs b)
            {
                if (b.KeyCode == Keys.Return)
                {
                    // Suppressing the key press keeps Enter from reaching the TextBox.
                    b.SuppressKeyPress = true;
                    await redeem();
                }
            }
        }

        /// <summary>
        /// Fetches plans at most until it succeeds once: it skips when the list is non-empty or
        /// there is no token, and a failure is swallowed with the list left empty, so a later call
        /// retries.
        /// </summary>
        private async Task LoadPlanOptions()
        {
            if (planOptions.Count > 0 || link.State == null || string.IsNullOrEmpty(link.State.Token))
            {
                // 已有级别列表或未登录，不再请求 plans。
            }
            else
            {
                try
                {
                    var data = await link.Api(new { action = "plans", token = link.State.Token }, false);
                    planOptions = PlanPicker.Parse(data);
                    Render();
                }
                catch { }
            }
        }

        // 套餐选择弹窗：先取一次 plans 刷新级别列表和预选天数，再按 `upgrade` 打开。
        private async void ShowPlans(bool upgrade, string prefer = null)
        {
            System.Collections.Generic.List<int> durations;
            int activeDays;
            string err;
            // Without a token, nothing is requested and no picker opens.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token))
            {
                return;
            }
            err = null;
            Cursor = Cursors.WaitCursor;
            try
            {
                // Unlike LoadPlanOptions, this always refetches, even when planOptions is filled.
                var data = await link.Api(new { action = "plans", token = link.State.Token }, false);
                planOptions = PlanPicker.Parse(data);
                dedicatedFree = PlanPicker.DedicatedFree(data);
                durations = PlanPicker.Durations(planOptions);
                // For example, with durations {30, 90, 365}, a saved 90 keeps 90, a saved 60 falls
                // back to 30, and an empty list gives 0.
                activeDays = PlanMemory.Load();
                // 优先按已买级别续；这个级别不在现在的列表里，就退到列表里的第一档。
                planDays = durations.Contains(activeDays) ? activeDays
                    : durations.FirstOrDefault();
            }
            catch (ServerError e) { err = e.Name; }
            catch { err = "request_failed"; }
            finally { Cursor = Cursors.Default; }
            // The picker opens even on error, with err set to the ServerError name or
            // request_failed; fields not yet assigned keep their previous values.
            ShowPlanPicker(upgrade, err, prefer);
        }

        private sealed class PlanPickerState
        {
            public string plan;
            public string tier;
            public bool trial;
            public bool isVIP;
            public MainWindow window;
            public bool upgrade;
            public string prefer;
        }

        private sealed class DialogHolder
        {
            public Dialog d;
        }

        /// <summary>
        /// Per-build state for the extras checkboxes, so their CheckedChanged handler reaches the
        /// sheet.
        /// </summary>
        private sealed class ExtrasScope
        {
            public ExtrasSheet sheet;
            public DialogHolder dialog;
            public PlanPickerState picker;
            public float scale;
            /// <summary>
            /// Scales design pixels, e.g. scale 1.5 and v 26 give 39; Math.Round rounds half to
            /// even, so 1.25 × 14 = 17.5 gives 18.
            /// </summary>
            public int Px(int v) { return (int)Math.Round(v * scale); }
            // A ticked or unticked extra changes the price on the pay button.
            public void ExtraChanged(object s, EventArgs e) { sheet.UpdatePayTitle(); }
        }

        private sealed partial class ExtrasSheet
        {
            public MainWindow.DialogHolder dialog;
            public MainWindow.PlanPickerState picker;
            public System.Collections.Generic.List<int> durations;
            public long left;
            public System.Windows.Forms.Panel row;
            public Card calc;
            public System.Windows.Forms.Label untilValue;
            public System.Windows.Forms.Label note;
            public Card stockCard;
            public System.Windows.Forms.Label stock;
            public Card extrasCard;
            public System.Collections.Generic.List<System.Windows.Forms.CheckBox> extraBoxes;
            public FlatButton pay;
            public PlanOption chosen;
            public System.Collections.Generic.List<PlanCard> cards;
            public System.Func<int> renewed;
            public System.Action payTitle;
            public System.Action<PlanOption> extrasFor;
            public System.Action<PlanOption> select;
            public System.Action build;

            /// <summary>
            /// Returns -1 when nothing is chosen or the option has no renewable extras, otherwise
            /// the ticked count, e.g. 2 of 3 boxes ticked gives 2; the result goes to CentsWith
            /// through the renewed delegate.
            /// </summary>
            public int RenewedExtras()
            {
                if (chosen == null || chosen.RenewExtras.Count <= 0)
                {
                    return -1;
                }
                return extraBoxes.Count(b => b.Checked);
            }

            public void UpdatePayTitle()
            {
                if (chosen == null)
                {
                    return;
                }
                // Only the chosen card shows the price and the others show 0, and a card is
                // repainted only when its value changes.
                var cents = PlanPicker.CentsWith(chosen, renewed());
                pay.Text = PlanPicker.PayTitle(chosen, picker.plan, picker.trial, cents);
                foreach (var card in cards)
                {
                    var shown = card.Option == chosen ? cents : 0;
                    if (card.Cents != shown)
                    {
                        card.Cents = shown;
                        card.Invalidate();
                    }
                }
            }

            /// <summary>
            /// Rebuilds the extras card from scratch for each chosen option; clearing extraBoxes
            /// first keeps old boxes out of the RenewedExtras count.
            /// </summary>
            public void BuildExtras(PlanOption o)
            {
                var scope = new ExtrasScope();
                scope.sheet = this;
                scope.dialog = dialog;
                scope.picker = picker;
                extrasCard.Controls.Clear();
                extraBoxes.Clear();
                if (o.RenewExtras.Count == 0)
                {
                    extrasCard.Visible = false;
                    return;
                }
                // Palette.Scale is applied only once the dialog is loaded; before that, raw design
                // sizes are used.
                scope.scale = dialog.d.Loaded ? Palette.Scale : 1f;
                System.Func<int, int> px = scope.Px;
                // y counts unscaled rows of 26: with two extras the title sits at 10, the
                // main-line label at 38, the boxes at 62 and 88, the footer at 116, and the height
                // is px(146).
                var y = 10;
                extrasCard.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = "续费哪些专属 IP",
                    Font = Palette.Font(10f, true),
                    ForeColor = Palette.Ink,
                    BackColor = Palette.Bg,
                    AutoSize = true,
                    Location = new Point(px(14), px(y))
                });
                y += 26;
                extrasCard.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = "✓ 主线路（套餐自带，必须续费）",
                    Font = Palette.Font(10f, false),
                    ForeColor = Palette.Ink,
                    BackColor = Palette.Bg,
                    AutoSize = true,
                    Location = new Point(px(14), px(y + 2))
                });
                y += 26;
                foreach (RenewExtra extra in o.RenewExtras)
                {
                    // Every extra starts ticked, with its Slot kept in Tag.
                    var box = new System.Windows.Forms.CheckBox
                    {
                        Text = extra.Name,
                        Checked = true,
                        Tag = extra.Slot,
                        Font = Palette.Font(10f, false),
                        ForeColor = Palette.Ink,
                        BackColor = Palette.Bg,
                        AutoSize = true,
                        Location = new Point(px(14), px(y))
                    };
                    y += 26;
                    box.CheckedChanged += scope.ExtraChanged;
                    extraBoxes.Add(box);
                    extrasCard.Controls.Add(box);
                }
                extrasCard.Controls.Add(new System.Windows.Forms.Label
                {
                    Text = "没勾的加购 IP 到原到期日停用。",
                    Font = Palette.Font(9f, false),
                    ForeColor = Palette.Ink3,
                    BackColor = Palette.Bg,
                    AutoSize = true,
                    Location = new Point(px(14), px(y + 2))
                });
                y += 26;
                extrasCard.Height = px(y + 6);
                extrasCard.Visible = true;
            }

            /// <summary>
            /// chosen is set first so that extrasFor and payTitle see the new option, and extras
            /// are rebuilt before payTitle counts the boxes.
            /// </summary>
            public void Select(PlanOption o)
            {
                chosen = o;
                extrasFor(o);
                foreach (var card in cards)
                {
                    card.Selected = card.Option == o;
                    card.Invalidate();
                }
                // The end date is computed from the current expiry and now, then passed as an ISO
                // round-trip string to AccountLook.Beijing.
                untilValue.Text = AccountLook.Beijing(
                    PlanPicker.Until(o, picker.window.Expiry(), DateTimeOffset.UtcNow).ToString("o"));
                note.Text = o.Upgrade ? PlanPicker.UpgradeNote(o, left, DateTimeOffset.UtcNow) : "";
                // VIP users see the note area whenever any upgrade option exists, even for a
                // non-upgrade option whose note text is empty.
                var showNote = o.Upgrade
                    || picker.isVIP && picker.window.planOptions.Any(p => p.Upgrade);
                note.Visible = showNote;
                // The calc card grows from 46 to 68 design pixels to fit the note, scaled the same
                // way as the extras.
                calc.Height = (int)Math.Round((showNote ? 68 : 46) * (dialog.d.Loaded ? Palette.Scale : 1f));
                stock.Text = PlanPicker.StockNote(o, picker.window.dedicatedFree);
                // The stock card is hidden when StockNote returns an empty string.
                stockCard.Visible = stock.Text != "";
                payTitle();
                // Fit runs last, after every size and visibility change.
                dialog.d.Fit();
            }
        }
    }
}
