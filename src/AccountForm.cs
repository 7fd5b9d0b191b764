/*
 * Builds a borderless account popup from one MeResult snapshot, showing the identity, the
 * subscription state, the referral link with a copy button, a support button, traffic totals taken
 * from AppSettings and, for accounts with an email, a password-change block. Every control sits at
 * a fixed pixel position, and contentBottom decides where the stats rows go and how tall the form
 * is. A purchase made through PaymentForm sets SubscriptionChanged, which the caller can read
 * after the form closes. The password change calls AuthService asynchronously from the UI thread.
 * The form closes itself when it loses focus, unless it owns another open window.
 */
using System.Drawing.Drawing2D;
using TalroVan.Controls;

namespace TalroVan;

public sealed class AccountForm : Form
{
    /// <summary>
    /// Most controls are W - 48 wide and start at Left 24, which leaves a 24 px margin on each side
    /// (380 - 48 = 332).
    /// </summary>
    private const int W = 380;
    private const string SupportUrl = "https://t.me/example_support";

    /// <summary>
    /// Set only from the payment button handler, after PaymentForm reports a completed payment; it
    /// stays false if the user just closes the dialog.
    /// </summary>
    public bool SubscriptionChanged { get; private set; }

    public AccountForm(MeResult me, AuthService auth, PaymentService payments, AppSettings settings)
    {
        // This is the Y of the stats header. With the security block, the last control is
        // pwFeedback at 626 + 32 = 658, so stats start at 672. Without it, the support button ends
        // at 402 + 44 = 446, so they start at 460. It must match the email check further down.
        int contentBottom = !string.IsNullOrEmpty(me.Email) ? 672 : 460;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ShowInTaskbar = false;
        Width = W;
        // The extra 76 px holds the stats header (20) and the stats line (22) plus bottom padding,
        // e.g. 672 + 76 = 748.
        Height = contentBottom + 76;

        var title = new Label
        {
            Text = "Аккаунт",
            Left = 24,
            Top = 20,
            Width = 300,
            Height = 28,
            Font = Theme.Heading(14f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        var closeX = new Label
        {
            Text = "✕",
            Left = W - 44,
            Top = 18,
            Width = 28,
            Height = 28,
            Font = Theme.FontRegular(11f, FontStyle.Regular),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        // A plain Label acts as the close button, so clicking it closes the form directly.
        closeX.Click += (_, _) => Close();

        var emailLabel = new Label
        {
            Text = me.DisplayIdentity,
            Left = 24,
            Top = 58,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(9.5f),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };

        var subTitle = new Label
        {
            Text = "Подписка",
            Left = 24,
            Top = 90,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(10f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        // Worked out once, when the form is built, from the snapshot passed in.
        var (subText, subColor) = FormatSubscription(me);
        var subLabel = new Label
        {
            Text = subText,
            Left = 24,
            Top = 110,
            Width = W - 48,
            Height = 18,
            Font = Theme.FontRegular(8.5f),
            ForeColor = subColor,
            BackColor = Color.Transparent,
        };
        var payBtn = new PillButton
        {
            Text = "Продлить подписку",
            Left = 24,
            Top = 132,
            Width = W - 48,
            Height = 38,
            FillColor = Theme.AccentBlue,
        };
        // The payment dialog is modal and owned by this form, so the Deactivate handler leaves
        // this form open while it runs.
        payBtn.Clicked += (_, _) =>
        {
            using var pay = new PaymentForm(payments, settings);
            pay.ShowDialog(this);
            // On success the button is disabled and relabelled, so the same form instance cannot
            // start a second payment.
            if (pay.PaymentCompleted)
            {
                SubscriptionChanged = true;
                payBtn.Enabled = false;
                payBtn.Text = "Готово";
            }
        };

        var refTitle = new Label
        {
            Text = "Партнёрская программа",
            Left = 24,
            Top = 192,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(10f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        string rewardHint = me.ReferralRewardIsPercent
            ? "Процент с платежей приглашённых — на баланс"
            : "Бонусные дни подписки за каждого приглашённого";
        var refHint = new Label
        {
            Text = rewardHint,
            Left = 24,
            Top = 212,
            Width = W - 48,
            Height = 16,
            Font = Theme.FontRegular(7.5f),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };
        // The box width W - 124 = 256 ends at X 280, which leaves an 8 px gap before the copy
        // button at W - 92 = 288.
        var refLinkBox = new DarkTextBox(false)
        {
            Left = 24,
            Top = 236,
            Width = W - 124,
            Height = 34,
        };
        refLinkBox.Input.Font = Theme.FontRegular(8.5f);
        // A null link shows an empty, read-only box, and the copy button then does nothing.
        refLinkBox.Input.Text = me.ReferralWebLink ?? "";
        refLinkBox.Input.ReadOnly = true;
        refLinkBox.Input.TabStop = false;
        var copyRefBtn = new PillButton
        {
            Text = "Копир.",
            Left = W - 92,
            Top = 236,
            Width = 68,
            Height = 34,
            FillColor = Theme.AccentBlue,
            Font = Theme.FontRegular(8.5f),
        };
        var copyFeedback = new Label
        {
            Text = "",
            Left = 24,
            Top = 274,
            Width = W - 48,
            Height = 16,
            Font = Theme.FontRegular(7.5f),
            ForeColor = Theme.Success,
            BackColor = Color.Transparent,
        };
        copyRefBtn.Clicked += (_, _) =>
        {
            // With no link there is nothing to copy, so no feedback text appears.
            if (string.IsNullOrEmpty(me.ReferralWebLink)) return;
            // Clipboard.SetText can throw when another process holds the clipboard; the error is
            // swallowed, and the feedback label stays empty so no success is shown.
            try
            {
                Clipboard.SetText(me.ReferralWebLink);
                copyFeedback.Text = "Скопировано";
            }
            catch
            {
            }
        };

        // The reward mode picks the second half of the line. The balance uses the format 0.##, so
        // 150.5 shows as "150.5" and 200 as "200"; otherwise bonus days are shown.
        string invited = me.ReferralRewardIsPercent
            ? $"Приглашено: {me.ReferralCount}  ·  Заработано: {me.ReferralBalanceRub:0.##} ₽"
            : $"Приглашено: {me.ReferralCount}  ·  Бонус: {me.ReferralBonusDays} дн.";
        var invitedLabel = new Label
        {
            Text = invited,
            Left = 24,
            Top = 298,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(9f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };

        var supportTitle = new Label
        {
            Text = "Поддержка",
            Left = 24,
            Top = 344,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(10f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        var supportHint = new Label
        {
            Text = "Если что-то не работает — напишите в чат поддержки в Telegram.",
            Left = 24,
            Top = 364,
            Width = W - 48,
            Height = 32,
            Font = Theme.FontRegular(8f),
            ForeColor = Theme.TextSecondary,
            BackColor = Color.Transparent,
        };
        var supportBtn = new PillButton
        {
            Text = "Написать в поддержку",
            Left = 24,
            Top = 402,
            Width = W - 48,
            Height = 44,
            FillColor = Theme.TelegramBlue,
            Icon = GlyphKind.Telegram,
        };
        // Opens the fixed support address through Theme's helper; no result is checked here.
        supportBtn.Clicked += (_, _) => Theme.TryOpenExternalUrl(SupportUrl);

        Controls.AddRange(new Control[]
        {
            title, closeX, emailLabel, subTitle, subLabel, payBtn,
            refTitle, refHint, refLinkBox, copyRefBtn, copyFeedback, invitedLabel,
            supportTitle, supportHint, supportBtn
        });

        // The security controls are created only when an email exists, the same test that set
        // contentBottom, so the stats rows land just below this block.
        if (!string.IsNullOrEmpty(me.Email))
        {
            var secTitle = new Label
            {
                Text = "Безопасность",
                Left = 24,
                Top = 466,
                Width = W - 48,
                Height = 20,
                Font = Theme.FontRegular(10f, FontStyle.Bold),
                ForeColor = Theme.TextPrimary,
                BackColor = Color.Transparent,
            };
            var secHint = new Label
            {
                Text = "Смена пароля от аккаунта vpn-service.example",
                Left = 24,
                Top = 486,
                Width = W - 48,
                Height = 16,
                Font = Theme.FontRegular(7.5f),
                ForeColor = Theme.TextSecondary,
                BackColor = Color.Transparent,
            };
            var currentPwBox = new DarkTextBox(true)
            {
                Left = 24,
                Top = 508,
                Width = W - 48,
                Height = 34,
            };
            currentPwBox.Input.Font = Theme.FontRegular(9.5f);
            currentPwBox.Input.PlaceholderText = "Текущий пароль";
            var newPwBox = new DarkTextBox(true)
            {
                Left = 24,
                Top = 548,
                Width = W - 48,
                Height = 34,
            };
            newPwBox.Input.Font = Theme.FontRegular(9.5f);
            newPwBox.Input.PlaceholderText = "Новый пароль (мин. 8 символов)";
            // It is declared before the button because the click handler captures it; it sits at
            // 626, just under the button, which ends at 588 + 36 = 624.
            var pwFeedback = new Label
            {
                Text = "",
                Left = 24,
                Top = 626,
                Width = W - 48,
                Height = 32,
                Font = Theme.FontRegular(8f),
                BackColor = Color.Transparent,
            };
            var changePwBtn = new PillButton
            {
                Text = "Сменить пароль",
                Left = 24,
                Top = 588,
                Width = W - 48,
                Height = 36,
                FillColor = Theme.AccentBlue,
                Outline = true,
            };
            // An async lambda runs on the UI thread, and the await resumes there, so the labels
            // and boxes can be updated after the call.
            changePwBtn.Clicked += async (_, _) =>
            {
                string currentPass = currentPwBox.Input.Text;
                string newPass = newPwBox.Input.Text;
                // The check runs locally before any request: an empty current password, or a new
                // one shorter than 8 characters (e.g. a 7-character value), shows an error and
                // returns.
                if (currentPass.Length == 0 || newPass.Length < 8)
                {
                    pwFeedback.ForeColor = Theme.Danger;
                    pwFeedback.Text = "Введите текущий пароль и новый (мин. 8 символов).";
                    return;
                }

                // The button is disabled while the request is pending so repeated clicks do not
                // send duplicates; it is turned back on whatever the result.
                changePwBtn.Enabled = false;
                pwFeedback.Text = "";
                var (ok, error) = await auth.ChangePasswordAsync(currentPass, newPass);
                changePwBtn.Enabled = true;
                if (ok)
                {
                    pwFeedback.ForeColor = Theme.Success;
                    pwFeedback.Text = "Пароль изменён.";
                    // The boxes are cleared only on success, so after a failure the user can
                    // correct their input.
                    currentPwBox.Input.Text = "";
                    newPwBox.Input.Text = "";
                }
                else
                {
                    pwFeedback.ForeColor = Theme.Danger;
                    // Shows the error text returned by the service, or a generic message when it
                    // is null.
                    pwFeedback.Text = error ?? "Не удалось изменить пароль.";
                }
            };
            Controls.AddRange(new Control[] { secTitle, secHint, currentPwBox, newPwBox, changePwBtn, pwFeedback });
        }

        // Its position follows contentBottom, so the stats always come after whichever section is
        // last.
        var statsTitle = new Label
        {
            Text = "Статистика",
            Left = 24,
            Top = contentBottom,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(10f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        // The totals come from the settings as they were when the form opened and are not
        // refreshed while it stays open.
        var statsLabel = new Label
        {
            Text = "Сегодня: " + TrafficMonitor.FormatBytes(settings.TotalBytesToday) +
                   "   ·   Всего: " + TrafficMonitor.FormatBytes(settings.TotalBytesAllTime),
            Left = 24,
            Top = contentBottom + 20,
            Width = W - 48,
            Height = 22,
            Font = Theme.FontRegular(9f, FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = Color.Transparent,
        };
        Controls.AddRange(new Control[] { statsTitle, statsLabel });

        // The rounded region and the title-bar call need the window handle, which exists by Load.
        // Radius 20 matches the border path drawn in OnPaint.
        Load += (_, _) =>
        {
            Theme.ApplyRoundedRegion(this, 20);
            Theme.TryEnableDarkTitleBarAndRoundedCorners(Handle);
            Theme.FadeIn(this, 140);
        };
        // Losing focus closes the window, so it behaves like a popup; focus taken by a modal child
        // such as the payment dialog leaves it open, so the payment's result still reaches it.
        Deactivate += (_, _) =>
        {
            // ShowDialog(this) sets PaymentForm's Owner to this form, so this scan over all open
            // forms finds it.
            if (!Application.OpenForms.Cast<Form>().Any(f => f.Owner == this)) Close();
        };
    }

    /// <summary>
    /// Without an expiry date or a tariff name, the result is the no-subscription text in Danger.
    /// Otherwise the status prefix is a fixed label for "TRIAL" and "PAUSED" and the tariff name
    /// for any other status, including null.
    /// </summary>
    internal static (string Text, Color Color) FormatSubscription(MeResult me)
    {
        if (me.ExpiresAt is null || string.IsNullOrEmpty(me.TariffName))
        {
            return ("Нет активной подписки", Theme.Danger);
        }

        // This gives fractional days measured against UtcNow, so ExpiresAt is treated as a UTC
        // time.
        double daysLeft = (me.ExpiresAt.Value - DateTime.UtcNow).TotalDays;
        string status = me.SubscriptionStatus switch
        {
            "TRIAL" => "Пробный период",
            "PAUSED" => "Приостановлена",
            _ => me.TariffName,
        };
        string text;
        // A value of 0 or less counts as expired, a value between 0 and 1 as expiring today, and
        // larger values are rounded up, e.g. 2.1 days shows as 3 and 1.0 as 1.
        if (daysLeft <= 0)
        {
            text = $"{status} · истекла";
        }
        else if (daysLeft < 1)
        {
            text = $"{status} · истекает сегодня";
        }
        else
        {
            text = $"{status} · осталось {(int)Math.Ceiling(daysLeft)} дн.";
        }

        Color color;
        // These thresholds are separate from the text ones: 2.5 days, and every "today" case, get
        // Warning, while exactly 3.0 days is still Warning and 3.01 is secondary.
        if (daysLeft <= 0)
        {
            color = Theme.Danger;
        }
        else if (daysLeft <= 3)
        {
            color = Theme.Warning;
        }
        else
        {
            color = Theme.TextSecondary;
        }

        return (text, color);
    }

    /// <summary>
    /// Adds Theme.CsDropShadow to the window class style, which is read when the handle is created,
    /// so the borderless form still gets a shadow.
    /// </summary>
    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= Theme.CsDropShadow;
            return cp;
        }
    }

    /// <summary>
    /// Paints the glow first and the border on top. The rectangle uses Width - 1 and Height - 1 so
    /// the 1 px right and bottom edges fall inside the form.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Theme.DrawAmbientGlow(e.Graphics, ClientRectangle);
        using var pen = new Pen(Theme.Border);
        using var path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 20);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(pen, path);
    }
}
