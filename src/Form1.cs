/*
 * Runs the client window. On Load it checks the kept session through AuthService, then either
 * shows the sign-in controls or fills the account labels from MeResult and rebuilds the server
 * list from the downloaded subscription, measured by PingService. The two views are arrays of
 * controls that ShowView switches together. _selected, _connectedNode and _connecting are shared
 * by ConnectAsync, Disconnect, the tray menu and the painted connect circle, and
 * UpdateConnectionState runs after each change to them so the status line, tray items and hero
 * agree. Sign-in, account refresh and server refresh run in that order, and the server refresh
 * ends in the one-time auto-connect.
 */
using System.Drawing.Drawing2D;
using TalroVan.Controls;

namespace TalroVan;

/// <summary>
/// The main window: sign-in while there is no session, otherwise the account summary, the connect
/// button over the globe, today's traffic and the server list. Borderless like the other forms,
/// every control at fixed pixel coordinates against the width W, moved by dragging the header.
/// </summary>
public sealed class Form1 : Form
{
    /// <summary>
    /// W is the width that every right-aligned or centred coordinate is measured from. For example,
    /// ConnectCircle's X is 380 / 2 − 56 = 134, so the 112 px circle spans 134 to 246 around the
    /// centre line at 190.
    /// </summary>
    private const int W = 380;
    /// <summary>
    /// Bounds both the painted header band in OnPaint and the strip of the form where EnableDrag
    /// lets a press start a drag.
    /// </summary>
    private const int HeaderHeight = 56;
    /// <summary>
    /// The area DrawHero paints and UpdateConnectionState invalidates. It spans y 150 to 340, which
    /// encloses the circle (189 to 301) and the shield drawn 12 px below it (313 to 335).
    /// </summary>
    private static readonly Rectangle HeroRect = new(0, 150, W, 190);
    private static readonly Rectangle ConnectCircle = new(W / 2 - 56, 189, 112, 112);

    /// <summary>
    /// Fixed at construction: the first hides the window after Load, the second keeps
    /// RefreshServersAsync from auto-connecting.
    /// </summary>
    private readonly bool _minimized;
    private readonly bool _designPreview;
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly AuthService _auth = new();
    private readonly PaymentService _payments;
    private readonly VpnCore _core = new();
    private readonly TrafficMonitor _traffic;
    private readonly NotifyIcon _tray;
    private readonly ToolStripMenuItem _trayConnect;
    private readonly ToolStripMenuItem _trayDisconnect;

    private readonly Control[] _signInControls;
    private readonly Control[] _accountControls;
    private readonly DarkTextBox _emailBox;
    private readonly DarkTextBox _passwordBox;
    private readonly PillButton _signInBtn;
    private readonly Label _signInError;
    private readonly Label _identityLabel;
    private readonly Label _subscriptionLabel;
    private readonly Label _devicesLabel;
    private readonly Label _announcementLabel;
    private readonly Label _statusLabel;
    private readonly Label _trafficLabel;
    private readonly Label _serversHint;
    private readonly PillButton _renewBtn;
    private readonly Panel _serverBox;
    private readonly FlowLayoutPanel _serverList;
    private readonly LoadingSpinner _spinner;

    /// <summary>
    /// Null exactly when the sign-in view is showing, so RenderServers, OnMouseClick,
    /// OpenAccountAsync and OnPaint use it to tell which view is active.
    /// </summary>
    private MeResult? _me;
    private List<VlessNode> _nodes = new();
    /// <summary>
    /// The row chosen in the list. It is kept across refreshes by matching Host and Port.
    /// </summary>
    private VlessNode? _selected;
    /// <summary>
    /// Set only after the core has started successfully, and cleared on stop or on the core's exit,
    /// so everywhere in the form "connected" means this is non-null.
    /// </summary>
    private VlessNode? _connectedNode;
    /// <summary>
    /// Blocks a second ConnectAsync and the circle click while a start is in progress, and chooses
    /// the status colour in UpdateConnectionState.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Stops overlapping RefreshServersAsync calls, for example a refresh click while a download is
    /// still running.
    /// </summary>
    private bool _refreshing;
    // Auto-connect fires once a sign-in (the start included), not on every refresh of the list.
    private bool _autoConnectPending = true;
    /// <summary>
    /// The mouse-down point in the coordinates of whichever control received it; the form and the
    /// title label share this one field.
    /// </summary>
    private Point _dragStart;

    public Form1(bool minimized, bool designPreview)
    {
        _minimized = minimized;
        _designPreview = designPreview;
        // PaymentService is given this window's AuthService instance, so both work with the same
        // token.
        _payments = new PaymentService(_auth);
        // TrafficMonitor totals into the same settings object that UpdateTrafficLabel reads
        // TotalBytesToday from.
        _traffic = new TrafficMonitor(_settings, VpnCore.InterfaceName);

        FormBorderStyle = FormBorderStyle.None;
        BackColor = Theme.Background;
        Text = "TalroVan";
        Width = W;
        Height = 656;
        // Both values are written in FormClosing. If either is missing, the window is centred
        // instead.
        if (_settings.WindowX is int x && _settings.WindowY is int y)
        {
            StartPosition = FormStartPosition.Manual;
            Location = new Point(x, y);
        }
        else
        {
            StartPosition = FormStartPosition.CenterScreen;
        }

        var title = new Label
        {
            Text = "TalroVan",
            Left = 24, Top = 16, Width = 150, Height = 28,
            Font = Theme.Heading(14, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var close = new Label
        {
            Text = "✕",
            Left = W - 44, Top = 16, Width = 28, Height = 28,
            Font = Theme.FontRegular(11), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
            TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand,
        };
        close.Click += (_, _) => Close();
        EnableDrag(this);
        EnableDrag(title);

        // Sign-in view.
        var signInTitle = new Label
        {
            Text = "Вход в аккаунт",
            Left = 24, Top = 96, Width = W - 48, Height = 30,
            Font = Theme.Heading(16, FontStyle.Bold),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var signInHint = new Label
        {
            Text = "E-mail и пароль от аккаунта vpn-service.example",
            Left = 24, Top = 128, Width = W - 48, Height = 18,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        // A height of 40 overrides DarkTextBox's default of 34; setting it triggers OnResize,
        // which re-centres the inner box.
        _emailBox = new DarkTextBox(false) { Left = 24, Top = 164, Width = W - 48, Height = 40 };
        _emailBox.Input.PlaceholderText = "E-mail";
        _passwordBox = new DarkTextBox(true) { Left = 24, Top = 214, Width = W - 48, Height = 40 };
        _passwordBox.Input.PlaceholderText = "Пароль";
        _signInBtn = new PillButton { Text = "Войти", Left = 24, Top = 270, Width = W - 48, Height = 44, FillColor = Theme.AccentBlue };
        _signInBtn.Clicked += async (_, _) => await SignInAsync();
        _passwordBox.Input.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // As in SettingsForm, suppressing the key stops the single-line box from beeping.
            e.SuppressKeyPress = true;
            await SignInAsync();
        };
        _signInError = new Label
        {
            Text = "",
            Left = 24, Top = 322, Width = W - 48, Height = 40,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.Danger, BackColor = Color.Transparent,
        };
        // Shown only while signed out; ShowView toggles them as a group.
        _signInControls = new Control[] { signInTitle, signInHint, _emailBox, _passwordBox, _signInBtn, _signInError };

        // Signed-in view: header buttons, account summary, hero, traffic and servers.
        var accountBtn = new PillButton
        {
            Text = "Аккаунт", Left = W - 180, Top = 14, Width = 88, Height = 30,
            FillColor = Theme.AccentBlue, Outline = true, Font = Theme.FontRegular(8.5f),
        };
        accountBtn.Clicked += async (_, _) => await OpenAccountAsync();
        var gear = new IconGlyph { Kind = GlyphKind.Gear, Tint = Theme.TextSecondary, Left = W - 78, Top = 19, Width = 20, Height = 20, Cursor = Cursors.Hand };
        // The dialog gets this window's AppSettings object, which ConnectAsync and the
        // auto-connect check read later.
        gear.Click += (_, _) =>
        {
            using var settingsForm = new SettingsForm(_settings);
            settingsForm.ShowDialog(this);
        };
        _identityLabel = new Label
        {
            Left = 24, Top = 64, Width = W - 48, Height = 20,
            Font = Theme.FontRegular(10, FontStyle.Bold), ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        _subscriptionLabel = new Label
        {
            Left = 24, Top = 84, Width = W - 48, Height = 18,
            Font = Theme.FontRegular(8.5f), BackColor = Color.Transparent,
        };
        _devicesLabel = new Label
        {
            Left = 24, Top = 102, Width = W - 48, Height = 18,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        _announcementLabel = new Label
        {
            Left = 24, Top = 120, Width = W - 48, Height = 30,
            Font = Theme.FontRegular(8), ForeColor = Theme.Cyan, BackColor = Color.Transparent,
        };
        // The spinner covers the connect circle while the core starts.
        _spinner = new LoadingSpinner
        {
            Left = ConnectCircle.X - 8, Top = ConnectCircle.Y - 8,
            Width = ConnectCircle.Width + 16, Height = ConnectCircle.Height + 16,
            Visible = false,
        };
        _statusLabel = new Label
        {
            Left = 24, Top = 342, Width = W - 48, Height = 22,
            Font = Theme.FontRegular(10, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent,
        };
        var trafficIcon = new IconGlyph { Kind = GlyphKind.Database, Tint = Theme.TextSecondary, Left = 112, Top = 369, Width = 16, Height = 16 };
        _trafficLabel = new Label
        {
            Left = 134, Top = 368, Width = 180, Height = 18,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        var serversTitle = new Label
        {
            Text = "Серверы",
            Left = 24, Top = 396, Width = 200, Height = 22,
            Font = Theme.FontRegular(10, FontStyle.Bold), ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var refresh = new IconGlyph { Kind = GlyphKind.Refresh, Tint = Theme.TextSecondary, Left = W - 44, Top = 398, Width = 20, Height = 20, Cursor = Cursors.Hand };
        refresh.Click += async (_, _) => await RefreshServersAsync();
        _serversHint = new Label
        {
            Left = 24, Top = 424, Width = W - 48, Height = 36,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        _renewBtn = new PillButton { Text = "Продлить подписку", Left = 24, Top = 466, Width = W - 48, Height = 40, FillColor = Theme.AccentBlue };
        _renewBtn.Clicked += async (_, _) => await OpenAccountAsync();
        // The list sits in a rounded frame like SettingsForm's bypass list.
        _serverBox = new Panel { Left = 24, Top = 424, Width = W - 48, Height = 208, BackColor = Theme.Surface };
        _serverBox.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = Theme.RoundedRect(new Rectangle(0, 0, _serverBox.Width - 1, _serverBox.Height - 1), 14);
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawPath(pen, path);
        };
        // Inset 1 px on every side so the rounded border painted on _serverBox is not covered.
        _serverList = new FlowLayoutPanel
        {
            Left = 1, Top = 1, Width = _serverBox.Width - 2, Height = _serverBox.Height - 2,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true,
            BackColor = Theme.Surface, Padding = new Padding(6, 6, 6, 6),
        };
        _serverList.HandleCreated += (_, _) => Theme.TryEnableDarkScrollBar(_serverList.Handle);
        _serverBox.Controls.Add(_serverList);
        // _spinner is in this group, but ShowView then overrides its visibility with _connecting.
        _accountControls = new Control[]
        {
            accountBtn, gear, _identityLabel, _subscriptionLabel, _devicesLabel, _announcementLabel, _spinner,
            _statusLabel, trafficIcon, _trafficLabel, serversTitle, refresh, _serversHint, _renewBtn, _serverBox,
        };

        Controls.AddRange(new Control[] { title, close });
        Controls.AddRange(_signInControls);
        Controls.AddRange(_accountControls);

        // Whether these two items are enabled is set in UpdateConnectionState, not here.
        _trayConnect = new ToolStripMenuItem("Подключить", null, async (_, _) => await ConnectAsync());
        _trayDisconnect = new ToolStripMenuItem("Отключить", null, (_, _) => Disconnect());
        var trayMenu = new ContextMenuStrip();
        trayMenu.Items.AddRange(new ToolStripItem[]
        {
            new ToolStripMenuItem("Открыть", null, (_, _) => ShowFromTray()),
            _trayConnect,
            _trayDisconnect,
            new ToolStripMenuItem("Выход", null, (_, _) => Close()),
        });
        // The application has no icon of its own yet, so the system one stands in.
        _tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "TalroVan", ContextMenuStrip = trayMenu, Visible = true };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        _traffic.Updated += (_, _) => UpdateTrafficLabel();
        // The core's exit arrives on a pool thread; the window changes on its own thread.
        _core.Exited += (_, _) => BeginInvoke(new Action(() =>
        {
            _traffic.Stop();
            _connectedNode = null;
            UpdateConnectionState("Соединение прервано");
        }));

        // The form starts in the signed-out view; Load decides the real view once the session has
        // been checked.
        ShowView(signedIn: false);
        UpdateConnectionState(null);
        UpdateTrafficLabel();

        Load += async (_, _) =>
        {
            Theme.ApplyRoundedRegion(this, 20);
            Theme.TryEnableDarkTitleBarAndRoundedCorners(Handle);
            if (_minimized)
            {
                // Hiding after Load rather than overriding SetVisibleCore keeps the form's timers
                // running; only the tray icon shows.
                Opacity = 0;
                // BeginInvoke delays Hide until Load has finished showing the form, and Opacity 0
                // keeps it invisible in between.
                BeginInvoke(new Action(Hide));
            }
            else
            {
                Theme.FadeIn(this, 140);
            }
            // Awaiting here means a kept session reaches the account view, and possibly
            // auto-connect, without any user input.
            await RefreshAccountAsync();
        };
        FormClosing += (_, _) =>
        {
            // The tunnel is stopped before the process ends, so no core outlives the window.
            _traffic.Stop();
            _core.Stop();
            // Saved from Location so the constructor can restore the same place on the next start.
            _settings.WindowX = Location.X;
            _settings.WindowY = Location.Y;
            _settings.Save();
            _tray.Visible = false;
        };
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // Adds Theme.CsDropShadow to the class style when the window handle is created.
            cp.ClassStyle |= Theme.CsDropShadow;
            return cp;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The tray icon, traffic monitor and core are created by this form and disposed with
            // it.
            _tray.Dispose();
            _traffic.Dispose();
            _core.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Records the press point relative to the handle. Each move shifts the window by the cursor's
    /// offset from that point: pressing at (30, 20) and moving to (35, 22) moves the window by (5,
    /// 2). The control then moves under the cursor, so e.Location returns near the start. On the
    /// title label Y is label-relative and at most 28, so the header check never blocks it.
    /// </summary>
    private void EnableDrag(Control handle)
    {
        handle.MouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) _dragStart = e.Location;
        };
        handle.MouseMove += (_, e) =>
        {
            // Only the header drags; on the form itself a press below it does nothing.
            if (e.Button != MouseButtons.Left || (handle == this && _dragStart.Y > HeaderHeight)) return;
            Location = new Point(Location.X + e.X - _dragStart.X, Location.Y + e.Y - _dragStart.Y);
        };
    }

    private void ShowFromTray()
    {
        // This is also how a window started minimized first becomes visible; FadeIn runs as it
        // does on a normal Load.
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
        Theme.FadeIn(this, 140);
    }

    private void ShowView(bool signedIn)
    {
        foreach (var c in _signInControls) c.Visible = !signedIn;
        foreach (var c in _accountControls) c.Visible = signedIn;
        // The spinner belongs to the account group, but it stays hidden unless a connection is
        // starting.
        _spinner.Visible = signedIn && _connecting;
        Invalidate();
    }

    private async Task SignInAsync()
    {
        // Only the e-mail is trimmed; spaces in the password are sent as typed.
        string email = _emailBox.Input.Text.Trim();
        string password = _passwordBox.Input.Text;
        // Empty fields are answered here, without a request.
        if (email.Length == 0 || password.Length == 0)
        {
            _signInError.Text = "Введите e-mail и пароль.";
            return;
        }
        _signInError.Text = "";
        // Set while the request runs and cleared before the result is checked, so it is reset on
        // both outcomes.
        _signInBtn.IsLoading = true;
        var (ok, error) = await _auth.SignInAsync(email, password);
        _signInBtn.IsLoading = false;
        if (!ok)
        {
            _signInError.Text = error;
            return;
        }
        // On success the password is cleared and auto-connect is armed again, so the first server
        // list after this sign-in may connect.
        _passwordBox.Input.Text = "";
        _autoConnectPending = true;
        await RefreshAccountAsync();
    }

    /// <summary>
    /// Loads MeResult and shows the signed-in view, or the sign-in view when there is no session
    /// or the server refused it.
    /// </summary>
    private async Task RefreshAccountAsync()
    {
        // With no token no request is made. GetMeAsync returns null on any failure; after a 401
        // IsSignedIn is false too, so no error text is set below.
        _me = _auth.IsSignedIn ? await _auth.GetMeAsync() : null;
        if (_me == null)
        {
            // A kept session that failed without a 401 is a network problem, not a sign-out.
            if (_auth.IsSignedIn) _signInError.Text = "Не удалось связаться с сервером.";
            // The tunnel is dropped together with the account view, since the controls that stop
            // it are hidden.
            Disconnect();
            ShowView(signedIn: false);
            return;
        }

        _identityLabel.Text = _me.DisplayIdentity;
        // AccountForm supplies both the text and its colour for the subscription line.
        var (subText, subColor) = AccountForm.FormatSubscription(_me);
        _subscriptionLabel.Text = subText;
        _subscriptionLabel.ForeColor = subColor;
        // For example, DeviceCount 2 with DeviceLimit 3 gives "Устройства: 2 из 3"; without a
        // limit only the count is shown.
        _devicesLabel.Text = _me.DeviceLimit is int limit
            ? $"Устройства: {_me.DeviceCount} из {limit}"
            : $"Устройства: {_me.DeviceCount}";
        _announcementLabel.Text = _me.Announcement ?? "";
        ShowView(signedIn: true);
        // Called after ShowView so RenderServers sees _me set and can show the hint or the list.
        await RefreshServersAsync();
    }

    /// <summary>
    /// Both conditions are needed: an expiry later than DateTime.UtcNow and a non-empty
    /// subscription URL. A missing ExpiresAt counts as inactive.
    /// </summary>
    private bool SubscriptionActive =>
        _me?.ExpiresAt is DateTime expires && expires > DateTime.UtcNow && !string.IsNullOrEmpty(_me.SubscriptionUrl);

    /// <summary>
    /// Downloads the subscription, measures every node and keeps the reachable ones, favourites
    /// first, then by ping.
    /// </summary>
    private async Task RefreshServersAsync()
    {
        // A second call is dropped rather than queued, and returning here also skips the
        // auto-connect block.
        if (_me == null || _refreshing) return;
        _refreshing = true;
        try
        {
            if (!SubscriptionActive)
            {
                _nodes = new List<VlessNode>();
                _selected = null;
                // Without a subscription nothing is left to connect to, so any running tunnel is
                // stopped.
                Disconnect();
                RenderServers("Нет активной подписки — серверы недоступны. Продлите её в аккаунте.");
                return;
            }

            // The previous rows stay in place while downloading; the loading text is visible only
            // if the list was empty.
            RenderServers("Загружаем серверы и измеряем пинг...");
            string? body = await AuthService.DownloadAsync(_me.SubscriptionUrl!);
            // A failed download becomes an empty list, so the steps below run unchanged and end
            // with the download error text.
            var nodes = body == null ? new List<VlessNode>() : VlessNode.ParseSubscription(body);
            await PingService.MeasureAllAsync(nodes);
            // Nodes whose ping got no answer (PingMs null) are dropped from the list.
            _nodes = nodes.Where(n => n.PingMs != null).ToList();
            SortNodes();
            // The old selection is matched by Host and Port in the new objects. For example, if
            // host A port 443 is still in the list it stays selected; otherwise the first node is
            // chosen, which after sorting is the fastest favourite or the fastest node.
            _selected = _nodes.FirstOrDefault(n => _selected != null && n.Host == _selected.Host && n.Port == _selected.Port)
                        ?? _nodes.FirstOrDefault();
            // This text only shows when _nodes is empty; it tells a failed download apart from a
            // list where nothing answered.
            RenderServers(body == null ? "Не удалось загрузить серверы." : "Нет доступных серверов.");
        }
        finally
        {
            _refreshing = false;
        }

        // This runs after the finally, so _refreshing is already false. The flag is cleared only
        // when a node is selected, so a sign-in with no reachable server leaves auto-connect
        // pending for a later refresh.
        if (_autoConnectPending && _selected != null)
        {
            _autoConnectPending = false;
            if (_settings.AutoConnectOnLaunch && !_designPreview && _connectedNode == null) await ConnectAsync();
        }
    }

    /// <summary>
    /// Favourites are matched by Host alone, so all nodes on one host share the star.
    /// </summary>
    private bool IsFavorite(VlessNode node) => _settings.FavoriteServerHosts.Contains(node.Host);

    /// <summary>
    /// Favourites come first, then ascending ping. OrderBy is stable, so a favourite at 120 ms is
    /// listed before a non-favourite at 40 ms.
    /// </summary>
    private void SortNodes() => _nodes = _nodes.OrderBy(n => IsFavorite(n) ? 0 : 1).ThenBy(n => n.PingMs).ToList();

    /// <summary>
    /// Rebuilds the list from _nodes, disposing the old rows as SettingsForm's bypass list does; with
    /// none, the hint says why, and renewal is offered while the subscription is not active.
    /// </summary>
    private void RenderServers(string emptyText)
    {
        // When called while signed out, all three controls below are hidden.
        bool signedIn = _me != null;
        _serversHint.Text = emptyText;
        _serversHint.Visible = signedIn && _nodes.Count == 0;
        _renewBtn.Visible = signedIn && !SubscriptionActive;
        _serverBox.Visible = signedIn && _nodes.Count > 0;
        while (_serverList.Controls.Count > 0) _serverList.Controls[0].Dispose();
        foreach (var node in _nodes)
        {
            // Rows are rebuilt on every render so the selected highlight and the star state come
            // from current state.
            _serverList.Controls.Add(BuildServerRow(node));
        }
        // Called after a rebuild because _selected may have changed, and that decides whether the
        // tray's connect item is enabled.
        UpdateConnectionState(null);
    }

    private Control BuildServerRow(VlessNode node)
    {
        // _serverList is 330 px wide (380 − 48 − 2), so each row is 298 px. The name gets 298 −
        // 110 = 188 px from x 32, and the glyph and ping take x 224 to 294.
        var row = new Panel
        {
            Width = _serverList.Width - 32, Height = 36,
            Margin = new Padding(0, 0, 0, 4),
            BackColor = node == _selected ? Theme.SurfaceAlt : Theme.Surface,
            Cursor = Cursors.Hand,
        };
        var star = new Label
        {
            Text = IsFavorite(node) ? "★" : "☆",
            Left = 4, Top = 6, Width = 24, Height = 24,
            Font = Theme.FontRegular(11), ForeColor = IsFavorite(node) ? Theme.Warning : Theme.TextSecondary,
            TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent,
        };
        var name = new Label
        {
            Text = node.Name,
            Left = 32, Top = 9, Width = row.Width - 110, Height = 20,
            Font = Theme.FontRegular(9, node == _selected ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = Theme.TextPrimary, BackColor = Color.Transparent,
        };
        var speed = new IconGlyph { Kind = GlyphKind.Speedometer, Tint = Theme.Cyan, Left = row.Width - 74, Top = 10, Width = 16, Height = 16 };
        var ping = new Label
        {
            Text = $"{node.PingMs} мс",
            Left = row.Width - 54, Top = 9, Width = 50, Height = 20,
            Font = Theme.FontRegular(8.5f), ForeColor = Theme.TextSecondary, BackColor = Color.Transparent,
        };
        row.Controls.AddRange(new Control[] { star, name, speed, ping });
        // As in PaymentForm's tariff rows, the children take their own clicks, so each gets the
        // handler; the star toggles the favourite instead.
        foreach (var child in new Control[] { row, name, speed, ping })
        {
            child.Click += (_, _) => SelectNode(node);
        }
        star.Click += (_, _) => ToggleFavorite(node);
        return row;
    }

    private void SelectNode(VlessNode node)
    {
        // An empty hint is passed because the list is not empty when a row can be clicked.
        _selected = node;
        RenderServers("");
        // A different server chosen while connected is switched to at once.
        if (_connectedNode != null && _connectedNode != node) _ = ConnectAsync();
    }

    private void ToggleFavorite(VlessNode node)
    {
        // Remove returns false when the host was not a favourite, so a single click adds or
        // removes it; the change is saved at once and the row moves in the sorted order.
        if (!_settings.FavoriteServerHosts.Remove(node.Host)) _settings.FavoriteServerHosts.Add(node.Host);
        _settings.Save();
        SortNodes();
        RenderServers("");
    }

    private async Task ConnectAsync()
    {
        if (_selected == null || _connecting) return;
        // The node is captured before the await, so a selection change during start-up does not
        // change which node is recorded as connected.
        var node = _selected;
        _connecting = true;
        _traffic.Stop();
        // Cleared before starting so the hero and status show "not connected" while the start is
        // in progress. On failure it stays null, and because _connecting is false by then, the
        // message turns red.
        _connectedNode = null;
        _spinner.Visible = true;
        _spinner.Resume();
        UpdateConnectionState("Подключение...");
        bool ok = await _core.StartAsync(node, _settings);
        _spinner.Pause();
        _spinner.Visible = false;
        _connecting = false;
        if (ok)
        {
            _connectedNode = node;
            _traffic.Start();
        }
        UpdateConnectionState(ok ? null : "Не удалось запустить VPN");
    }

    private void Disconnect()
    {
        // Returns without touching the status when nothing runs, so RefreshAccountAsync and
        // RefreshServersAsync can call it freely.
        if (_connectedNode == null && !_core.IsRunning) return;
        _core.Stop();
        _traffic.Stop();
        _connectedNode = null;
        UpdateConnectionState(null);
    }

    private void UpdateConnectionState(string? message)
    {
        bool connected = _connectedNode != null;
        _statusLabel.Text = message ?? (connected ? $"Подключено · {_connectedNode!.Name}" : "Не подключено");
        // Green when connected. For a message: grey while connecting, red after a failure or an
        // exit. Grey when idle with no message.
        _statusLabel.ForeColor = connected ? Theme.Success : message != null && !_connecting ? Theme.Danger : Theme.TextSecondary;
        // Connect from the tray is offered only when idle with a node selected.
        _trayConnect.Enabled = !connected && !_connecting && _selected != null;
        _trayDisconnect.Enabled = connected;
        _tray.Text = connected ? "TalroVan · подключено" : "TalroVan";
        Invalidate(HeroRect);
    }

    /// <summary>
    /// Reads the running daily total from settings; TrafficMonitor's Updated event calls this.
    /// </summary>
    private void UpdateTrafficLabel() => _trafficLabel.Text = "Сегодня: " + TrafficMonitor.FormatBytes(_settings.TotalBytesToday);

    private async Task OpenAccountAsync()
    {
        if (_me == null) return;
        bool changed;
        using (var account = new AccountForm(_me, _auth, _payments, _settings))
        {
            account.ShowDialog(this);
            // Read before the dialog is disposed; the account is reloaded only if the dialog
            // reports a subscription change.
            changed = account.SubscriptionChanged;
        }
        if (changed) await RefreshAccountAsync();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (_me == null || _connecting) return;
        // The hit test uses the ellipse, so clicks in the corners of the circle's square are
        // ignored. It is skipped while signed out or while connecting.
        using var circle = new GraphicsPath();
        circle.AddEllipse(ConnectCircle);
        if (!circle.IsVisible(e.Location)) return;
        if (_connectedNode != null) Disconnect();
        else _ = ConnectAsync();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Painted in layers: glow, header, the hero when signed in, then the window border last so
        // it stays on top.
        Theme.DrawAmbientGlow(g, ClientRectangle);
        Theme.DrawHeaderBackground(g, new Rectangle(0, 0, W, HeaderHeight));
        if (_me != null)
        {
            DrawHero(g);
        }
        using var border = new Pen(Theme.Border);
        using var path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 20);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.DrawPath(border, path);
    }

    /// <summary>
    /// The globe behind the connect button, then the button: blue when off, green when on, with
    /// the Power glyph and a shield that shows the state below it.
    /// </summary>
    private void DrawHero(Graphics g)
    {
        // The circle's centre, (190, 245). The Power glyph's 40 px square starts at (170, 223),
        // and the shield starts 12 px below the circle at (181, 313).
        var center = new PointF(ConnectCircle.X + ConnectCircle.Width / 2f, ConnectCircle.Y + ConnectCircle.Height / 2f);
        Theme.DrawHeroGlow(g, HeroRect, center);
        Theme.DrawWorldMapDots(g, new RectangleF(HeroRect.X + 20, HeroRect.Y + 10, HeroRect.Width - 40, HeroRect.Height - 30));
        Theme.DrawGlobeLimbArcs(g, HeroRect, center);

        bool connected = _connectedNode != null;
        using (var fill = new LinearGradientBrush(ConnectCircle, connected ? Theme.Success : Theme.BrandGradientStart, connected ? Theme.Cyan : Theme.BrandGradientEnd, LinearGradientMode.ForwardDiagonal))
            g.FillEllipse(fill, ConnectCircle);
        using (var ring = new Pen(Color.FromArgb(150, Color.White), 2f))
            g.DrawEllipse(ring, ConnectCircle);
        IconGlyph.Draw(g, GlyphKind.Power, new RectangleF(center.X - 20, center.Y - 22, 40, 40), Color.White);
        IconGlyph.DrawShieldState(g, new RectangleF(center.X - 9, ConnectCircle.Bottom + 12, 18, 22), connected ? Theme.Success : Theme.TextSecondary, connected);
    }
}
