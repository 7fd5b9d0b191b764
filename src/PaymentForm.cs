/*
 * A borderless dialog that walks through a subscription payment in steps: choosing a tariff,
 * choosing a payment method with an optional promo code, waiting for the payment, and a final
 * confirmation. Each step replaces the controls in one content panel through SetContent. A
 * non-instant payment is written to AppSettings before the waiting screen appears, and a timer
 * polls its status against that stored id. When the form loads and that id is still present, it
 * goes straight back to the waiting screen. PaymentCompleted tells the caller whether a payment
 * went through.
 */
namespace TalroVan;

using TalroVan.Controls;

// Многоэкранная форма оплаты: тариф -> способ оплаты -> ожидание (с кнопкой
// открытия страницы оплаты и возможностью отмены) -> готово. Текущий платёж
// сохраняется в AppSettings, чтобы пережить перезапуск приложения.
public sealed class PaymentForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Client width that every step uses to size full-width rows (W - 48 leaves a 24-pixel margin
    /// on each side).
    /// </summary>
    private const int W = 380;
    /// <summary>
    /// Top of the content panel, just below the status line, which spans 50 to 68.
    /// </summary>
    private const int ContentTop = 72;

    private readonly PaymentService _payments;
    private readonly AppSettings _settings;
    private readonly System.Windows.Forms.Panel _content;
    private readonly System.Windows.Forms.Label _statusLine;
    /// <summary>
    /// Not added to a components container, so the Dispose override below frees it.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new();

    /// <summary>
    /// Filled on each visit to the tariff step. It stays empty when loading fails.
    /// </summary>
    private List<Tariff> _tariffs = new();
    /// <summary>
    /// Set while a status request is awaiting so that a timer tick cannot start a second,
    /// overlapping request.
    /// </summary>
    private bool _pollInFlight;

    // Выбранный тариф и поле промокода, нужные при создании платежа.
    private Tariff? _selectedTariff;
    /// <summary>
    /// Kept so CreateAndShowAsync can read whatever promo code is in the box when a method button
    /// is pressed.
    /// </summary>
    private DarkTextBox? _promoBox;

    /// <summary>
    /// Method and status token of the payment being polled. ShowProcessingStep sets them and
    /// PollTickAsync reads them.
    /// </summary>
    private string? _activeMethod;
    private string? _activeBybitToken;
    /// <summary>
    /// Label on the waiting screen that PollTickAsync rewrites. It stays null until the first
    /// waiting screen is built.
    /// </summary>
    private System.Windows.Forms.Label? _pollStatusLabel;

    /// <summary>
    /// True once a payment is confirmed as PAID by polling or settled instantly. Nothing sets it
    /// back to false.
    /// </summary>
    public bool PaymentCompleted { get; private set; }

    public PaymentForm(PaymentService payments, AppSettings settings)
    {
        _payments = payments;
        _settings = settings;

        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        BackColor = Theme.Background;
        ShowInTaskbar = false;
        Width = W;
        Height = 460;

        var title = new System.Windows.Forms.Label
        {
            Text = "Продлить подписку",
            Left = 24,
            Top = 20,
            Width = W - 48 - 32,
            Height = 28,
            Font = Theme.Heading(14, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = System.Drawing.Color.Transparent
        };
        var close = new System.Windows.Forms.Label
        {
            Text = "✕",
            Left = W - 16 - 28,
            Top = 18,
            Width = 28,
            Height = 28,
            Font = Theme.FontRegular(11, System.Drawing.FontStyle.Regular),
            ForeColor = Theme.TextSecondary,
            BackColor = System.Drawing.Color.Transparent,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            Cursor = System.Windows.Forms.Cursors.Hand
        };
        close.Click += (_, _) => Close();

        _statusLine = new System.Windows.Forms.Label
        {
            Text = "",
            Left = 24,
            Top = 50,
            Width = W - 48,
            Height = 18,
            Font = Theme.FontRegular(8.5f, System.Drawing.FontStyle.Regular),
            ForeColor = Theme.TextSecondary,
            BackColor = System.Drawing.Color.Transparent
        };

        _content = new System.Windows.Forms.Panel
        {
            Left = 0,
            Top = ContentTop,
            Width = W,
            Height = Height - ContentTop - 20,
            BackColor = System.Drawing.Color.Transparent
        };

        Controls.AddRange(new System.Windows.Forms.Control[] { title, close, _statusLine, _content });

        // Each tick runs one poll. PollTickAsync itself skips ticks while an earlier request is
        // still pending.
        _pollTimer.Tick += async (_, _) => await PollTickAsync();

        Load += async (_, _) =>
        {
            Theme.ApplyRoundedRegion(this, radius: 20);
            Theme.TryEnableDarkTitleBarAndRoundedCorners(Handle);
            Theme.FadeIn(this, 140);
            // A stored pending id means an earlier session left a payment unfinished, so the
            // tariff list is skipped.
            if (_settings.PendingPaymentId != null)
            {
                await ShowResumeStepAsync();
            }
            else
            {
                await ShowTariffStepAsync();
            }
        };
    }

    protected override System.Windows.Forms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Adds a drop-shadow class style, since the form has no system border of its own.
            cp.ClassStyle |= Theme.CsDropShadow;
            return cp;
        }
    }

    protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
    {
        base.OnPaint(e);
        Theme.DrawAmbientGlow(e.Graphics, ClientRectangle);
        using var borderPen = new System.Drawing.Pen(Theme.Border);
        // Radius 20 matches the rounded region applied in the Load handler, so the outline follows
        // the clipped edge.
        using var path = Theme.RoundedRect(new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1), 20);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(borderPen, path);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops any further ticks after the form is gone.
            _pollTimer.Dispose();
        }
        base.Dispose(disposing);
    }

    private void SetContent(IEnumerable<System.Windows.Forms.Control> controls)
    {
        // The snapshot is needed because disposing a child removes it from _content.Controls while
        // the loop would still be walking it. Clear alone would detach the old controls without
        // freeing them.
        foreach (var old in _content.Controls.Cast<System.Windows.Forms.Control>().ToArray())
        {
            old.Dispose();
        }
        _content.Controls.Clear();
        _content.Controls.AddRange(controls.ToArray());
    }

    private async System.Threading.Tasks.Task ShowTariffStepAsync()
    {
        // Reaching this step from a cancelled payment must end polling of the old one.
        _pollTimer.Stop();
        _statusLine.Text = "Выберите тариф";

        SetContent(new[]
        {
            new System.Windows.Forms.Label
            {
                Text = "Загрузка тарифов...",
                Left = 24,
                Top = 16,
                Width = W - 48,
                Height = 24,
                Font = Theme.FontRegular(9.5f, System.Drawing.FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = System.Drawing.Color.Transparent
            }
        });

        // The loading label stays visible while this request runs.
        _tariffs = await _payments.GetTariffsAsync();
        // The form may have closed while the tariffs were loading. Touching its controls
        // afterwards would act on a disposed form.
        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }

        // An empty list is the only failure signal this code checks, and it shows a message
        // instead of rows.
        if (_tariffs.Count == 0)
        {
            SetContent(new[]
            {
                new System.Windows.Forms.Label
                {
                    Text = "Не удалось загрузить тарифы. Попробуйте позже или на сайте vpn-service.example.",
                    Left = 24,
                    Top = 16,
                    Width = W - 48,
                    Height = 48,
                    Font = Theme.FontRegular(9f, System.Drawing.FontStyle.Regular),
                    ForeColor = Theme.Danger,
                    BackColor = System.Drawing.Color.Transparent
                }
            });
            return;
        }

        var list = new System.Windows.Forms.FlowLayoutPanel
        {
            Left = 0,
            Top = 0,
            Width = W,
            Height = _content.Height,
            FlowDirection = System.Windows.Forms.FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new System.Windows.Forms.Padding(20, 0, 20, 0)
        };

        // Rows stack top to bottom, and the panel scrolls when they overflow the content height.
        foreach (var tariff in _tariffs)
        {
            list.Controls.Add(BuildTariffRow(tariff));
        }

        SetContent(new[] { list });
    }

    private System.Windows.Forms.Control BuildTariffRow(Tariff tariff)
    {
        var row = new System.Windows.Forms.Panel
        {
            Width = W - 48,
            Height = 64,
            Margin = new System.Windows.Forms.Padding(0, 0, 0, 10),
            Cursor = System.Windows.Forms.Cursors.Hand
        };
        // Each row paints its own rounded card instead of using a back color, so the corners stay
        // rounded.
        row.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRect(new System.Drawing.Rectangle(0, 0, row.Width - 1, row.Height - 1), 14);
            using var fill = new System.Drawing.SolidBrush(Theme.SurfaceAlt);
            g.FillPath(fill, path);
            using var pen = new System.Drawing.Pen(Theme.Border);
            g.DrawPath(pen, path);
        };

        var name = new System.Windows.Forms.Label
        {
            Text = tariff.Name,
            Left = 16,
            Top = 10,
            Width = row.Width - 32,
            Height = 22,
            Font = Theme.Heading(10.5f, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = System.Drawing.Color.Transparent
        };
        var details = new System.Windows.Forms.Label
        {
            Text = $"{tariff.PriceRub} ₽ · {tariff.DurationDays} дн. · {tariff.DeviceLimit} устр.",
            Left = 16,
            Top = 34,
            Width = row.Width - 32,
            Height = 20,
            Font = Theme.FontRegular(8.5f, System.Drawing.FontStyle.Regular),
            ForeColor = Theme.TextSecondary,
            BackColor = System.Drawing.Color.Transparent
        };

        row.Controls.AddRange(new System.Windows.Forms.Control[] { name, details });
        // Starts the method step for this tariff without awaiting it.
        void Select(object? _, EventArgs __) => ShowMethodStepAsync(tariff);
        row.Click += Select;
        // Clicks on the labels do not reach the row panel, so each child gets the same handler and
        // the whole card is clickable.
        foreach (var child in row.Controls.Cast<System.Windows.Forms.Control>())
        {
            child.Click += Select;
        }

        return row;
    }

    private async System.Threading.Tasks.Task ShowMethodStepAsync(Tariff tariff)
    {
        // Saved for CreateAndShowAsync and for the cancel link on the waiting screen, which
        // returns to this step.
        _selectedTariff = tariff;
        _statusLine.Text = $"{tariff.Name} · {tariff.DurationDays} дн.";

        var priceLabel = new System.Windows.Forms.Label
        {
            Text = $"{tariff.PriceRub} ₽",
            Left = 24,
            Top = 4,
            Width = W - 48,
            Height = 30,
            Font = Theme.Heading(16, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = System.Drawing.Color.Transparent
        };

        var promoBox = new DarkTextBox(false) { Left = 24, Top = 44, Width = 240, Height = 38 };
        promoBox.Input.Font = Theme.FontRegular(9, System.Drawing.FontStyle.Regular);
        promoBox.Input.PlaceholderText = "Промокод (необязательно)";
        // Only the promo box of the most recent method step is kept.
        _promoBox = promoBox;
        var applyPromoBtn = new PillButton
        {
            Text = "Применить",
            Left = 272,
            Top = 44,
            Width = 84,
            Height = 38,
            Outline = true,
            FillColor = Theme.AccentBlue,
            Font = Theme.FontRegular(8.5f, System.Drawing.FontStyle.Regular)
        };
        var promoFeedback = new System.Windows.Forms.Label
        {
            Text = "",
            Left = 24,
            Top = 86,
            Width = W - 48,
            Height = 32,
            Font = Theme.FontRegular(8f, System.Drawing.FontStyle.Regular),
            BackColor = System.Drawing.Color.Transparent
        };

        // Validation only changes what is shown here. CreateAndShowAsync sends the box's text on
        // its own, whether or not Apply was pressed.
        applyPromoBtn.Clicked += async (_, _) =>
        {
            var code = promoBox.Input.Text.Trim();
            // An empty or whitespace-only box makes no request.
            if (code.Length == 0)
            {
                return;
            }
            applyPromoBtn.IsLoading = true;
            var result = await _payments.ValidatePromoAsync(code, tariff.Id);
            // If the user leaves this step while validation is running, SetContent has disposed
            // the button and its neighbors, so the result is dropped.
            if (applyPromoBtn.IsDisposed)
            {
                return;
            }
            applyPromoBtn.IsLoading = false;
            if (!result.Valid)
            {
                promoFeedback.ForeColor = Theme.Danger;
                promoFeedback.Text = result.Error ?? "Промокод недействителен";
                // A rejected code puts back the undiscounted price, in case an earlier valid code
                // had lowered it.
                priceLabel.Text = $"{tariff.PriceRub} ₽";
            }
            else
            {
                // The old price appears only when the code actually lowers it. For a tariff of 300
                // with a final price of 240, the label reads "240 ₽  (было 300 ₽)". A final price
                // of 300 shows just "300 ₽".
                priceLabel.Text = result.FinalPriceRub < tariff.PriceRub
                    ? $"{result.FinalPriceRub} ₽  (было {tariff.PriceRub} ₽)"
                    : $"{tariff.PriceRub} ₽";
                promoFeedback.ForeColor = Theme.Success;
                promoFeedback.Text = result.Description ?? "Промокод применён";
            }
        };

        var methodLabel = new System.Windows.Forms.Label
        {
            Text = "Способ оплаты",
            Left = 24,
            Top = 128,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(9, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.TextPrimary,
            BackColor = System.Drawing.Color.Transparent
        };

        var lavaBtn = new PillButton { Text = "Банковская карта / СБП", Left = 24, Top = 154, Width = W - 48, Height = 44, FillColor = Theme.AccentBlue };
        var bybitBtn = new PillButton { Text = "USDT (Bybit)", Left = 24, Top = 204, Width = W - 48, Height = 44, FillColor = Theme.Warning };
        var heleketBtn = new PillButton { Text = "Криптовалюта", Left = 24, Top = 254, Width = W - 48, Height = 44, Outline = true, FillColor = Theme.AccentViolet };
        var starsBtn = new PillButton { Text = "Telegram Stars", Left = 24, Top = 304, Width = W - 48, Height = 44, FillColor = Theme.TelegramBlue, Icon = GlyphKind.Telegram };

        // The string passed here is the method key sent to the server. ShowProcessingStep and
        // PollTickAsync compare it against "bybit" and "stars".
        lavaBtn.Clicked += (_, _) => CreateAndShowAsync("lava", lavaBtn);
        bybitBtn.Clicked += (_, _) => CreateAndShowAsync("bybit", bybitBtn);
        heleketBtn.Clicked += (_, _) => CreateAndShowAsync("heleket", heleketBtn);
        starsBtn.Clicked += (_, _) => CreateAndShowAsync("stars", starsBtn);

        var back = new System.Windows.Forms.LinkLabel
        {
            Text = "‹ Выбрать другой тариф",
            Left = 24,
            Top = 358,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(8.5f, System.Drawing.FontStyle.Regular),
            LinkColor = Theme.TextSecondary,
            BackColor = System.Drawing.Color.Transparent
        };
        // Goes back to the tariff list, which reloads tariffs from the service.
        back.LinkClicked += (_, _) => ShowTariffStepAsync();

        SetContent(new[]
        {
            (System.Windows.Forms.Control)priceLabel,
            promoBox,
            applyPromoBtn,
            promoFeedback,
            methodLabel,
            lavaBtn,
            bybitBtn,
            heleketBtn,
            starsBtn,
            back
        });

        // Completes at once; the method is async only to fit the Task-returning callers.
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task CreateAndShowAsync(string method, PillButton sourceButton)
    {
        // Without a selected tariff there is nothing to pay for.
        if (_selectedTariff == null)
        {
            return;
        }

        // Text that is empty after trimming is sent as null, meaning no promo code.
        var promoCode = _promoBox?.Input.Text.Trim();
        if (string.IsNullOrEmpty(promoCode))
        {
            promoCode = null;
        }

        // Shows the button as busy while the payment is created.
        sourceButton.IsLoading = true;
        var result = await _payments.CreatePaymentAsync(_selectedTariff.Id, method, promoCode);
        // If the screen changed during the request, the button is disposed and the result is not
        // shown.
        if (sourceButton.IsDisposed)
        {
            return;
        }
        sourceButton.IsLoading = false;

        if (!IsHandleCreated || IsDisposed)
        {
            return;
        }

        if (!result.Ok)
        {
            System.Windows.Forms.MessageBox.Show(this, result.Error ?? "Не удалось создать платёж", "Ошибка оплаты", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }

        // An instant result means the promo code covered the price, so nothing is saved or polled.
        if (result.Instant)
        {
            PaymentCompleted = true;
            ShowDoneStep("Оплачено промокодом — подписка уже активна.");
            return;
        }

        // Must run before ShowProcessingStep, whose first poll reads the id from _settings and
        // does nothing while it is null.
        SavePendingPayment(result);
        ShowProcessingStep(result);
    }

    private void ShowProcessingStep(PaymentCreateResult result)
    {
        _activeMethod = result.Method;
        // The token is kept for every method but is only passed on for "bybit" status checks.
        _activeBybitToken = result.StatusToken;
        _statusLine.Text = "Ожидаем оплату...";

        var items = new List<System.Windows.Forms.Control>();

        // The "bybit" method shows transfer details to copy instead of opening a page.
        if (result.Method == "bybit")
        {
            items.Add(new System.Windows.Forms.Label
            {
                Text = $"Переведите {result.BybitUsdtAmount:0.##} USDT на Bybit UID:",
                Left = 24,
                Top = 8,
                Width = W - 48,
                Height = 36,
                Font = Theme.FontRegular(9.5f, System.Drawing.FontStyle.Regular),
                ForeColor = Theme.TextPrimary,
                BackColor = System.Drawing.Color.Transparent
            });
            var uidBox = new DarkTextBox(false) { Left = 24, Top = 48, Width = W - 48, Height = 40 };
            uidBox.Input.Font = Theme.Heading(11, System.Drawing.FontStyle.Bold);
            uidBox.Input.Text = result.BybitUid ?? "";
            // Read-only so the UID can be selected and copied but not edited.
            uidBox.Input.ReadOnly = true;
            items.Add(uidBox);
            items.Add(new System.Windows.Forms.Label
            {
                Text = $"Курс: {result.BybitRubRate:0} ₽/USDT. Сумма должна совпадать до копейки — это единственный способ сервера сопоставить перевод с вашим платежом.",
                Left = 24,
                Top = 96,
                Width = W - 48,
                Height = 48,
                Font = Theme.FontRegular(8f, System.Drawing.FontStyle.Regular),
                ForeColor = Theme.TextSecondary,
                BackColor = System.Drawing.Color.Transparent
            });
        }
        else
        {
            items.Add(new System.Windows.Forms.Label
            {
                Text = result.Method == "stars"
                    ? "Нажмите кнопку ниже, чтобы открыть Telegram и подтвердить оплату Stars."
                    : "Нажмите кнопку ниже, чтобы открыть страницу оплаты в браузере.",
                Left = 24,
                Top = 8,
                Width = W - 48,
                Height = 40,
                Font = Theme.FontRegular(9.5f, System.Drawing.FontStyle.Regular),
                ForeColor = Theme.TextPrimary,
                BackColor = System.Drawing.Color.Transparent
            });
            var openBtn = new PillButton
            {
                Text = result.Method == "stars" ? "Открыть Telegram" : "Открыть страницу оплаты",
                Left = 24,
                Top = 56,
                Width = W - 48,
                Height = 44,
                FillColor = Theme.AccentBlue
            };
            openBtn.Clicked += (_, _) => TryOpenUrl(result.PaymentUrl);
            items.Add(openBtn);

            // Страница открывается сразу автоматически; кнопка выше остаётся
            // на случай, если это не удалось.
            TryOpenUrl(result.PaymentUrl);
        }

        var statusLabel = new System.Windows.Forms.Label
        {
            Text = "Проверяем статус...",
            Left = 24,
            Top = 160,
            Width = W - 48,
            Height = 24,
            Font = Theme.FontRegular(9, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Warning,
            BackColor = System.Drawing.Color.Transparent
        };
        items.Add(statusLabel);
        _pollStatusLabel = statusLabel;

        var cancel = new System.Windows.Forms.LinkLabel
        {
            Text = "Отменить и выбрать другой способ",
            Left = 24,
            Top = 200,
            Width = W - 48,
            Height = 20,
            Font = Theme.FontRegular(8.5f, System.Drawing.FontStyle.Regular),
            LinkColor = Theme.TextSecondary,
            BackColor = System.Drawing.Color.Transparent
        };
        cancel.LinkClicked += (_, _) =>
        {
            // Removes the stored payment first, so polls still in flight drop their answer when
            // they compare ids.
            ClearPendingPayment();
            // After a resume no tariff has been chosen in this session, so cancelling goes to the
            // tariff list.
            if (_selectedTariff != null)
            {
                _ = ShowMethodStepAsync(_selectedTariff);
            }
            else
            {
                _ = ShowTariffStepAsync();
            }
        };
        items.Add(cancel);

        SetContent(items);

        // "bybit" status is checked every 8 seconds and every other method every 4.
        _pollTimer.Interval = result.Method == "bybit" ? 8000 : 4000;
        _pollTimer.Start();
        // Polls once right away instead of waiting a full interval for the first result.
        _ = PollTickAsync();
    }

    private async System.Threading.Tasks.Task ShowResumeStepAsync()
    {
        // Восстанавливаем незавершённый платёж из того, что сохранили в AppSettings.
        var result = new PaymentCreateResult
        {
            Ok = true,
            Method = _settings.PendingPaymentMethod!,
            PaymentId = _settings.PendingPaymentId!,
            PaymentUrl = _settings.PendingPaymentUrl,
            BybitUid = _settings.PendingPaymentBybitUid,
            BybitUsdtAmount = _settings.PendingPaymentBybitUsdtAmount,
            BybitRubRate = _settings.PendingPaymentBybitRubRate,
            StatusToken = _settings.PendingPaymentStatusToken
        };
        ShowProcessingStep(result);
        await System.Threading.Tasks.Task.CompletedTask;
    }

    private async System.Threading.Tasks.Task PollTickAsync()
    {
        // A missing pending id also covers ticks that arrive after the payment was cleared.
        if (_pollInFlight || _settings.PendingPaymentId == null)
        {
            return;
        }
        _pollInFlight = true;
        try
        {
            var id = _settings.PendingPaymentId;
            // "bybit" payments are checked with their status token. Other methods use the general
            // status call, where a null response becomes a null status.
            var status = _activeMethod == "bybit"
                ? await _payments.GetBybitStatusAsync(id, _activeBybitToken)
                : (await _payments.GetStatusAsync(id))?.Status;

            // The form may have been closed, or the payment cancelled or replaced, while the request
            // was pending; an answer about another payment is dropped. A null status means no
            // usable answer, so the screen stays as it is and the next tick tries again.
            if (!IsHandleCreated || IsDisposed || status == null || id != _settings.PendingPaymentId)
            {
                return;
            }

            switch (status)
            {
                // Clears the stored payment so the next launch starts at the tariff list instead
                // of resuming.
                case "PAID":
                    _pollTimer.Stop();
                    PaymentCompleted = true;
                    ClearPendingPayment();
                    ShowDoneStep("Оплата получена — подписка продлена!");
                    break;
                // Both outcomes end the payment. The waiting screen stays with an error message,
                // and its cancel link leads back to a new choice.
                case "FAILED":
                case "EXPIRED":
                    _pollTimer.Stop();
                    ClearPendingPayment();
                    if (_pollStatusLabel != null)
                    {
                        _pollStatusLabel.ForeColor = Theme.Danger;
                        _pollStatusLabel.Text = "Платёж не прошёл. Попробуйте снова.";
                    }
                    break;
                // Any other status counts as still waiting, and the next tick asks again.
                default:
                    if (_pollStatusLabel != null)
                    {
                        _pollStatusLabel.Text = "Ожидаем оплату...";
                    }
                    break;
            }
        }
        finally
        {
            // Cleared even when the request throws, so later ticks can still poll.
            _pollInFlight = false;
        }
    }

    private void ShowDoneStep(string message)
    {
        // Stops polling here too, because the instant-payment path reaches this step without the
        // poll loop stopping the timer.
        _pollTimer.Stop();
        _statusLine.Text = "Готово";
        var icon = new System.Windows.Forms.Label
        {
            Text = "✓",
            Left = 24,
            Top = 16,
            Width = W - 48,
            Height = 48,
            Font = Theme.Heading(28, System.Drawing.FontStyle.Bold),
            ForeColor = Theme.Success,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            BackColor = System.Drawing.Color.Transparent
        };
        var msg = new System.Windows.Forms.Label
        {
            Text = message,
            Left = 24,
            Top = 76,
            Width = W - 48,
            Height = 48,
            Font = Theme.FontRegular(10, System.Drawing.FontStyle.Regular),
            ForeColor = Theme.TextPrimary,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            BackColor = System.Drawing.Color.Transparent
        };
        var okBtn = new PillButton { Text = "Готово", Left = 24, Top = 136, Width = W - 48, Height = 44, FillColor = Theme.Success };
        // Closing the form leaves PaymentCompleted for the caller to read.
        okBtn.Clicked += (_, _) => Close();

        SetContent(new System.Windows.Forms.Control[] { icon, msg, okBtn });
    }

    /// <summary>
    /// Writes every field ShowResumeStepAsync needs to rebuild the waiting screen, then saves at
    /// once so a restart finds them.
    /// </summary>
    private void SavePendingPayment(PaymentCreateResult result)
    {
        _settings.PendingPaymentId = result.PaymentId;
        _settings.PendingPaymentMethod = result.Method;
        _settings.PendingPaymentUrl = result.PaymentUrl;
        _settings.PendingPaymentBybitUid = result.BybitUid;
        _settings.PendingPaymentBybitUsdtAmount = result.BybitUsdtAmount;
        _settings.PendingPaymentBybitRubRate = result.BybitRubRate;
        _settings.PendingPaymentStatusToken = result.StatusToken;
        _settings.Save();
    }

    /// <summary>
    /// The numeric amounts are reset to 0 because they are not nullable, and the id becomes null,
    /// which is what the Load handler and PollTickAsync check.
    /// </summary>
    private void ClearPendingPayment()
    {
        _settings.PendingPaymentId = null;
        _settings.PendingPaymentMethod = null;
        _settings.PendingPaymentUrl = null;
        _settings.PendingPaymentBybitUid = null;
        _settings.PendingPaymentBybitUsdtAmount = 0;
        _settings.PendingPaymentBybitRubRate = 0;
        _settings.PendingPaymentStatusToken = null;
        _settings.Save();
    }

    /// <summary>
    /// Used for both the automatic open and the manual button on the waiting screen.
    /// </summary>
    private void TryOpenUrl(string? url) => Theme.TryOpenExternalUrl(url);
}
