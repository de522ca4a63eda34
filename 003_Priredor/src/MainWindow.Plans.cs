using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Priredor
{
    // The plan picker, the card redeemer and the way from a bought SVIP to the phone tab.
    public sealed partial class MainWindow
    {
        /// <summary>
        /// The plan picker over the plans ShowPlans just read: durations, the offered plans
        /// (PlanSheet), the date the plan runs to, stock and extra IPs (ExtrasSheet), and the pay button,
        /// which creates the order and moves to the waiting dialog.
        /// </summary>
        internal void ShowPlanPicker(bool upgrade, string error, string prefer = null)
        {
            // Not a new customer and not on the dedicated plan counts as VIP. The dialog's title
            // and layout follow from this.
            var picker = new PlanPickerState { plan = link.Plan, tier = AccountPolicy.Tier(link.Account), trial = AccountPolicy.Trial(link.Account), window = this, upgrade = upgrade, prefer = prefer };
            picker.isVIP = !PlanPicker.NewCustomer(picker.plan, picker.trial, picker.tier) && picker.plan != "dedicated";
            var holder = new DialogHolder();
            // There are three titles: VIP renews or upgrades, a non-trial dedicated account renews
            // SVIP, and everyone else picks a plan.
            using (holder.d = new Dialog(picker.isVIP ? "续费或升级" : picker.plan == "dedicated" && !picker.trial ? "续费 SVIP" : "选择套餐", 500))
            {
                var d = holder.d;
                // A failed read or an empty list leaves nothing to pick; the reason is shown alone.
                if (error != null || planOptions.Count == 0)
                {
                    d.Text_(PlanPicker.LoadError(error), 10f, Palette.Ink3, false, 8);
                    Present(d);
                    return;
                }
                var durations = PlanPicker.Durations(planOptions);
                // planDays keeps the length picked last time. When these plans don't offer it, the
                // first offered length takes its place.
                if (!durations.Contains(planDays)) planDays = durations.FirstOrDefault();
                var sheet = new ExtrasSheet
                {
                    dialog = holder, picker = picker, durations = durations,
                    left = Math.Max(0L, AccountPolicy.Remaining(link.Account, DateTimeOffset.UtcNow)),
                    cards = new List<PlanCard>(), extraBoxes = new List<CheckBox>(),
                    row = new Panel { Width = 452, Height = 10, BackColor = Palette.Surface }
                };
                // PlanSheet shares the row, card list and checkbox list with the ExtrasSheet, so
                // both work on one set of controls.
                var plans = new PlanSheet { picker = picker, holder = holder, durations = durations, row = sheet.row, cards = sheet.cards, extraBoxes = sheet.extraBoxes };
                var unit = new Segmented(durations.Select(PlanPicker.DurationName).ToArray(), null, false)
                    { Width = 452, Height = 40, BackColor = Palette.Surface, Selected = Math.Max(0, durations.IndexOf(planDays)) };
                unit.Picked += plans.PickDuration;
                // One length needs no choice.
                if (durations.Count > 1) d.Add(unit, 14);
                d.Add(sheet.row, 12);

                sheet.calc = new Card { Fill = Palette.Bg, Border = Palette.Line2, Radius = 10f, Width = 452, Height = 46 };
                sheet.calc.Controls.Add(new Label { Text = "到期日", Font = Palette.Font(10f, false), ForeColor = Palette.Ink3, BackColor = Palette.Bg, AutoSize = true, Location = new Point(14, 13) });
                sheet.untilValue = new Label { Font = Palette.Font(10f, true), ForeColor = Palette.Ink, BackColor = Palette.Bg, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, Bounds = new Rectangle(120, 10, 318, 24) };
                sheet.note = new Label { Font = Palette.Font(9f, false), ForeColor = Palette.Ink3, BackColor = Palette.Bg, AutoSize = false, AutoEllipsis = true, Bounds = new Rectangle(14, 40, 424, 22) };
                sheet.calc.Controls.AddRange(new Control[] { sheet.untilValue, sheet.note });
                d.Add(sheet.calc, 10);

                sheet.stockCard = new Card { Fill = Palette.AmberBg, Border = Palette.AmberBg, Radius = 10f, Width = 452, Height = 40, Visible = false };
                sheet.stock = new Label { Font = Palette.Font(9f, false), ForeColor = Palette.AmberText, BackColor = Palette.AmberBg, AutoSize = false, Bounds = new Rectangle(12, 4, 428, 32), TextAlign = ContentAlignment.MiddleLeft };
                sheet.stockCard.Controls.Add(sheet.stock);
                d.Add(sheet.stockCard, 10);

                sheet.extrasCard = new Card { Fill = Palette.Bg, Border = Palette.Line2, Radius = 10f, Width = 452, Height = 10, Visible = false };
                d.Add(sheet.extrasCard, 10);

                // One button is held by both sheets, so either can retitle it or wire it.
                sheet.pay = plans.pay = new FlatButton("支付宝付款", FlatButton.Kind.Primary) { Width = 452, Height = 46, BackColor = Palette.Surface };
                sheet.pay.Click += plans.PayClick;
                d.Add(sheet.pay, 4);

                // Every hook is set before the first build call below, and ExtrasSheet and
                // PlanSheet reach each other through these.
                sheet.renewed = sheet.RenewedExtras;
                sheet.payTitle = plans.payTitle = sheet.UpdatePayTitle;
                sheet.extrasFor = sheet.BuildExtras;
                // The sheet pays for what ExtrasSheet shows as chosen, so both hold the same option.
                sheet.select = plans.select = o => { plans.chosen = o; sheet.Select(o); };
                sheet.build = plans.Build;
                // The first build fills the row for the current planDays.
                sheet.build();
                Present(d);
            }
        }

        // 兑换卡密：the code, the note that says how it went, and the button (Enter works too).
        void ShowRedeemCard()
        {
            // Without a signed-in token there is nothing to redeem against, so no dialog opens.
            if (link.State == null || string.IsNullOrEmpty(link.State.Token)) return;
            var holder = new CardDialogHolder();
            using (holder.d = new Dialog("兑换卡密", 440))
            {
                var d = holder.d;
                d.Text_(CardFlow.Intro, 9f, Palette.Ink3, false, 8);
                d.Text_("卡密", 9f, Palette.Ink, false, 8);
                var redeemer = new CardRedeemer
                {
                    holder = holder, window = this,
                    code = new TextBox { Width = 360, MaxLength = 64, AccessibleName = "卡密", Font = new Font("Consolas", 11f), CharacterCasing = CharacterCasing.Upper }
                };
                d.Add(redeemer.code, 8);
                // The note is kept on the redeemer, so the line that first warns of single use can
                // later report how it went.
                redeemer.note = d.Text_("一张卡只能兑换一次。", 8.5f, Palette.Ink3, false, 8);
                redeemer.submit = new FlatButton("兑换", FlatButton.Kind.Primary) { Width = 360, Height = 44, BackColor = Palette.Surface };
                redeemer.redeem = redeemer.RedeemAsync;
                redeemer.submit.Click += redeemer.SubmitClick;
                redeemer.code.KeyDown += redeemer.CodeKeyDown;
                d.Add(redeemer.submit, 8);
                Present(d);
            }
        }

    }
}
