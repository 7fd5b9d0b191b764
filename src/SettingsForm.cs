/*
 * Builds a borderless settings popup in which every control writes straight into the shared
 * AppSettings and calls Save at once, so there is no confirm or cancel step. The constructor
 * creates three toggle rows through BuildToggleRow, each with its own callback, and then the
 * bypass-app section, whose input box and list panel are kept in fields. AddBypassApp and
 * RemoveBypassApp change SplitTunnelBypassApps, save, and then call RefreshBypassList to rebuild
 * the visible rows. All positions are absolute pixels, and right-aligned controls are computed
 * from W. The form closes when the ✕ label is clicked or when it loses activation.
 */
using TalroVan.Controls;

namespace TalroVan;

/// <summary>
/// Borderless "Настройки" screen: three toggles (start with Windows, auto-connect on launch,
/// ad/tracker blocking), a list of applications whose traffic bypasses the tunnel,
/// and an informational note that kill switch is not supported.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// Form width in pixels, which right-aligned controls derive their Left from; for example the
    /// close label sits at 360 - 44 = 316.
    /// </summary>
    private const int W = 360;
    /// <summary>
    /// The settings object shared with the caller; each handler changes it in place and saves
    /// immediately.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Assigned in BuildSplitTunnelSection, which must run before RefreshBypassList or AddBypassApp
    /// use these fields.
    /// </summary>
    private FlowLayoutPanel _bypassList;
    private DarkTextBox _bypassInput;

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Theme.Background;
        ShowInTaskbar = false;
        Width = W;
        // The height leaves room for the version label, which spans from 534 to 550.
        Height = 566;

        var title = new Label
        {
            Text = "Настройки",
            Left = 24, Top = 20, Width = 280, Height = 28,
            Font = Theme.Heading(14, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var close = new Label
        {
            Text = "✕",
            Left = W - 44, Top = 18, Width = 28, Height = 28,
            Font = Theme.FontRegular(11), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Close();

        // The initial state comes from StartupManager.IsEnabled rather than from
        // _settings.LaunchOnStartup, so this toggle follows StartupManager even when the stored
        // flag differs.
        var toggleLaunchStartup = BuildToggleRow(
            label: "Запускать вместе с Windows",
            sub: "Свернуто в трей, без окна",
            top: 64,
            initialOn: StartupManager.IsEnabled(),
            onChanged: isOn =>
            {
                // StartupManager is updated before the stored flag and the save.
                StartupManager.SetEnabled(isOn);
                _settings.LaunchOnStartup = isOn;
                _settings.Save();
            },
            icon: GlyphKind.Power);
        var toggleAutoConnect = BuildToggleRow(
            label: "Подключаться автоматически",
            sub: "Сразу после входа в приложение",
            top: 140,
            initialOn: _settings.AutoConnectOnLaunch,
            onChanged: isOn =>
            {
                _settings.AutoConnectOnLaunch = isOn;
                _settings.Save();
            },
            icon: GlyphKind.Bolt);
        var toggleThreat = BuildToggleRow(
            label: "Блокировка рекламы/трекеров",
            sub: "Фильтрует рекламу и трекеры",
            top: 216,
            initialOn: _settings.ThreatProtectionEnabled,
            onChanged: isOn =>
            {
                _settings.ThreatProtectionEnabled = isOn;
                _settings.Save();
            },
            icon: GlyphKind.Shield);
        // Each toggle row contributes four controls (glyph, title, description and switch), which
        // are added together after the title and close label.
        var controls = new List<Control> { title, close };
        controls.AddRange(toggleLaunchStartup);
        controls.AddRange(toggleAutoConnect);
        controls.AddRange(toggleThreat);
        Controls.AddRange(controls.ToArray());

        // Top 268 places the section below the third row, whose description ends at 216 + 20 + 18
        // = 254.
        BuildSplitTunnelSection(top: 268);

        var note = new Label
        {
            Text = "Kill switch (блокировка трафика при обрыве туннеля) пока не поддержан — корректная реализация на Windows требует низкоуровневого WFP-фильтра, а не просто правил брандмауэра.",
            Left = 24, Top = 460, Width = W - 48, Height = 64,
            Font = Theme.FontRegular(7.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        Controls.Add(note);

        // The assembly version can be null, in which case the label shows "?"; ToString(3) keeps
        // only major.minor.build.
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var versionLabel = new Label
        {
            Text = $"TalroVan v{version?.ToString(3) ?? "?"}",
            Left = 24, Top = 534, Width = W - 48, Height = 16,
            Font = Theme.FontRegular(7.5f), ForeColor = Theme.TextSecondary, TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
        };
        Controls.Add(versionLabel);

        // The region, title-bar styling and fade are applied on Load, once the handle exists and
        // the size has been set.
        Load += (_, _) =>
        {
            Theme.ApplyRoundedRegion(this, 20);
            Theme.TryEnableDarkTitleBarAndRoundedCorners(Handle);
            Theme.FadeIn(this, 140);
        };
        // Losing activation closes the form, so clicking another window dismisses it like a popup.
        Deactivate += (_, _) => Close();
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Adds Theme's drop-shadow bit to the window class style; CreateParams is read when
            // the window handle is created.
            cp.ClassStyle |= Theme.CsDropShadow;
            return cp;
        }
    }

    /// <summary>
    /// Returns the row's controls without adding them, so the caller decides when they join the
    /// form; the constructor spaces rows 76 pixels apart.
    /// </summary>
    private Control[] BuildToggleRow(string label, string sub, int top, bool initialOn, Action<bool> onChanged, GlyphKind icon)
    {
        var glyph = new IconGlyph
        {
            Kind = icon,
            Tint = Theme.TextSecondary,
            Left = 24, Top = top + 2, Width = 18, Height = 18,
        };
        var title = new Label
        {
            Text = label,
            Left = 50, Top = top, Width = W - 126, Height = 20,
            Font = Theme.FontRegular(10, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var desc = new Label
        {
            Text = sub,
            Left = 50, Top = top + 20, Width = W - 126, Height = 18,
            Font = Theme.FontRegular(8), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        var toggle = new ToggleSwitch
        {
            Left = W - 68, Top = top + 4,
            IsOn = initialOn,
        };
        // The handler is attached after IsOn has been set in the initializer, so the initial value
        // does not call onChanged and does not trigger a save.
        toggle.CheckedChanged += (_, _) => onChanged(toggle.IsOn);
        return new Control[] { glyph, title, desc, toggle };
    }

    private void BuildSplitTunnelSection(int top)
    {
        var heading = new Label
        {
            Text = "Приложения мимо VPN",
            Left = 24, Top = top, Width = W - 48, Height = 20,
            Font = Theme.FontRegular(10, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var sub = new Label
        {
            Text = "Их трафик пойдёт напрямую, не через туннель",
            Left = 24, Top = top + 20, Width = W - 48, Height = 16,
            Font = Theme.FontRegular(7.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };

        // The width 360 - 48 - 84 = 228 ends the box at 252, which leaves an 8-pixel gap before
        // the 76-pixel button at 360 - 24 - 76 = 260.
        _bypassInput = new DarkTextBox(false) { Left = 24, Top = top + 42, Width = W - 48 - 84, Height = 34 };
        _bypassInput.Input.Font = Theme.FontRegular(9.5f);
        _bypassInput.Input.PlaceholderText = "chrome.exe";
        var addBtn = new PillButton
        {
            Text = "Добавить", Left = W - 24 - 76, Top = top + 42, Width = 76, Height = 34,
            FillColor = Theme.AccentBlue, Font = Theme.FontRegular(9),
        };
        addBtn.Clicked += (_, _) => AddBypassApp();
        _bypassInput.Input.KeyDown += (_, e) =>
        {
            // Only Enter adds an entry; SuppressKeyPress keeps that keystroke from being processed
            // further by the text box.
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            AddBypassApp();
        };

        var listBorder = new Panel
        {
            Left = 24, Top = top + 84, Width = W - 48, Height = 96,
            BackColor = Theme.Surface,
        };
        // The panel paints its own rounded fill and border with radius 14; the inner list is inset
        // by one pixel on each side so the border stays visible.
        listBorder.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRect(new Rectangle(0, 0, listBorder.Width - 1, listBorder.Height - 1), 14);
            using var fill = new SolidBrush(Theme.Surface);
            e.Graphics.FillPath(fill, path);
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawPath(pen, path);
        };
        _bypassList = new FlowLayoutPanel
        {
            Left = 1, Top = 1,
            Width = listBorder.Width - 2, Height = listBorder.Height - 2,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false, AutoScroll = true,
            BackColor = Theme.Surface,
            Padding = new Padding(8, 6, 8, 6),
        };
        // Scroll-bar theming needs a window handle, so it waits for HandleCreated.
        _bypassList.HandleCreated += (_, _) => Theme.TryEnableDarkScrollBar(_bypassList.Handle);
        listBorder.Controls.Add(_bypassList);

        Controls.AddRange(new Control[] { heading, sub, _bypassInput, addBtn, listBorder });
        // Fills the list once from the settings loaded at construction.
        RefreshBypassList();
    }

    private void AddBypassApp()
    {
        // Surrounding whitespace is trimmed; blank input returns early without clearing the box.
        var name = _bypassInput.Input.Text.Trim();
        if (name.Length == 0) return;
        // "chrome" becomes "chrome.exe", while "Chrome.EXE" already matches case-insensitively and
        // is kept as typed.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name += ".exe";
        // The duplicate check ignores case; a duplicate is neither added nor saved, but the input
        // is still cleared below.
        if (!_settings.SplitTunnelBypassApps.Contains(name, StringComparer.OrdinalIgnoreCase))
        {
            _settings.SplitTunnelBypassApps.Add(name);
            _settings.Save();
            RefreshBypassList();
        }
        _bypassInput.Input.Text = "";
    }

    private void RemoveBypassApp(string name)
    {
        // Removes every entry that matches ignoring case, not just the first one.
        _settings.SplitTunnelBypassApps.RemoveAll(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        _settings.Save();
        RefreshBypassList();
    }

    /// <summary>
    /// The list is rebuilt from scratch each time, and the old rows are disposed. An empty list
    /// shows a "Список пуст" placeholder instead of rows.
    /// </summary>
    private void RefreshBypassList()
    {
        while (_bypassList.Controls.Count > 0) _bypassList.Controls[0].Dispose();
        if (_settings.SplitTunnelBypassApps.Count == 0)
        {
            _bypassList.Controls.Add(new Label
            {
                Text = "Список пуст",
                Width = _bypassList.Width - 20, Height = 24,
                Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
            });
            return;
        }
        foreach (var app in _settings.SplitTunnelBypassApps)
        {
            // The list is 310 pixels wide, so each row is 290 pixels, which fits inside the
            // 8-pixel padding on each side; the name gets 264 pixels and the ✕ starts at 268.
            var row = new Panel
            {
                Width = _bypassList.Width - 20, Height = 24,
                BackColor = Color.Transparent,
            };
            var nameLabel = new Label
            {
                Text = app,
                Left = 0, Top = 2, Width = row.Width - 26, Height = 20,
                Font = Theme.FontRegular(9), ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
            };
            var removeBtn = new LinkLabel
            {
                Text = "✕",
                Left = row.Width - 22, Top = 2, Width = 22, Height = 20,
                TextAlign = ContentAlignment.MiddleCenter,
                LinkColor = Theme.TextSecondary, ActiveLinkColor = Theme.Danger,
                LinkBehavior = LinkBehavior.NeverUnderline,
                BackColor = Color.Transparent,
            };
            // Each iteration captures its own app value, so each ✕ removes the name shown in its
            // own row.
            removeBtn.LinkClicked += (_, _) => RemoveBypassApp(app);
            row.Controls.AddRange(new Control[] { nameLabel, removeBtn });
            _bypassList.Controls.Add(row);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The glow is drawn after the base paint, then the border is drawn over it with radius 20,
        // the same radius passed to ApplyRoundedRegion on Load.
        Theme.DrawAmbientGlow(e.Graphics, ClientRectangle);
        using var border = new Pen(Theme.Border);
        using var path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 20);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(border, path);
    }
}
