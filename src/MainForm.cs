/*
 * Builds the launcher's main window and drives sign-in. Picking a saved account fills the username
 * and password boxes. The server list loads in the background. A successful login saves the
 * account, remembers the play host and starts the client executable with an overlay controller
 * attached to its process. Every control is registered with a function that computes its rectangle
 * from a LauncherLayout, so ApplyLayout can rebuild bounds, fonts and the painted background
 * whenever the DPI changes. The flags _busy, _updating, _loadingServers and _clearingCache are
 * shared by the async handlers and read by UpdateLoginState to enable buttons. Status text from
 * any thread goes through SetStatus, which marshals to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SolvoVel;

public sealed class MainForm : Form
{
    private readonly LauncherConfig _cfg;
    private readonly Strings _s;
    private readonly AccountStore _store;
    private readonly CacheCleaner _cache;
    /// <summary>
    /// Field initializers run before the constructor body, so the brand is ready when Strings.Load
    /// and the colour setup use it.
    /// </summary>
    private readonly Brand _brand = Brand.Load();
    /// <summary>
    /// When true, the constructor uses a built-in config, never creates an AuthClient, skips
    /// account, server and update loading, and the window is never re-centred.
    /// </summary>
    private readonly bool _demo;
    /// <summary>
    /// Replaces dpi / 96 in ApplyLayout and also stops OnDpiChanged from rebuilding the layout, so
    /// a forced scale stays fixed on every monitor.
    /// </summary>
    private readonly float? _scaleOverride;
    private AuthClient? _auth;
    private LauncherLayout _layout = null!;
    private Image? _bgSource;
    private Image? _logo;
    private Bitmap? _bgComposite;
    private readonly List<Font> _fonts = new();
    /// <summary>
    /// ShowAlways lets tips appear even when the form is not the active window; AutoPopDelay keeps
    /// a tip up for 20 seconds.
    /// </summary>
    private readonly ToolTip _tips = new() { AutoPopDelay = 20000, InitialDelay = 400, ReshowDelay = 200, ShowAlways = true };
    // mỗi control + cách định vị nó theo hệ số khi DPI đổi
    private readonly List<(Control Ctrl, Func<LauncherLayout, Rectangle> Where)> _placed = new();

    private ComboBox _cboAccount = null!, _cboServer = null!;
    private TextBox _txtUser = null!, _txtPass = null!;
    private Button _btnRefresh = null!;
    private CheckBox _chkRemember = null!;
    private PillButton _btnLogin = null!, _btnRegister = null!, _btnShotTable = null!, _btnHome = null!, _btnZalo = null!;
    private LinkLabel _lnkForgot = null!, _lnkClearAccounts = null!, _lnkClearCache = null!;
    private Label _lblStatus = null!;
    /// <summary>
    /// The controller that the shot-table button toggles; it is created lazily by the Overlay
    /// property and replaced when a second game launches while this one is still attached.
    /// </summary>
    private Overlay.OverlayController? _overlay;
    /// <summary>
    /// Every controller attached to a launched game, including the current one, so several clients
    /// can run with their own overlays; HasGame scans this list.
    /// </summary>
    private readonly List<Overlay.OverlayController> _gameOverlays = new();

    private bool _busy, _updating, _loadingServers, _clearingCache;
    /// <summary>
    /// Holds the exact text of the update-check message so ClearCheckingStatus can tell whether the
    /// label still shows it.
    /// </summary>
    private string _checkingText = "";
    /// <summary>
    /// Ticks twice a second only while a login cooldown is running; UpdateLoginState starts and
    /// stops it and redraws the countdown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _cooldownTimer = new() { Interval = 500 };
    // Mật khẩu đã lưu phải xoá ngay khi gõ lại username.
    private readonly SavedPasswordGuard _savedPass = new();
    // ô bị chương trình tự điền — xoá chữ mật khẩu thì không được coi là "gõ"
    private bool _filling;
    /// <summary>
    /// Set in OnShown; until then a DPI change re-centres the window for its new size.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Receives a predicate that reads _busy and HasGame live on each call, and is told through
    /// SessionChanged whenever a login finishes or a game ends.
    /// </summary>
    private readonly GameSessionLifetime _lifetime;

    public MainForm() : this(false, null, null) { }

    internal MainForm(bool demo, float? scaleOverride, string? dataDir) : this(demo, scaleOverride, dataDir, null) { }

    /// <summary>
    /// A non-null testConfig replaces LauncherConfig.Load and also suppresses the startup update
    /// check.
    /// </summary>
    internal MainForm(bool demo, float? scaleOverride, string? dataDir, LauncherConfig? testConfig)
    {
        _demo = demo;
        _scaleOverride = scaleOverride;
        _cfg = demo
            ? new LauncherConfig
            {
                ApiBaseUrl = "https://launcher.brilatro.example",
                HomeUrl = "https://brilatro.example",
                ZaloUrl = "https://zalo.me/g/brilatro-demo",
            }
            : testConfig ?? LauncherConfig.Load();
        _store = new AccountStore(dataDir);
        _cache = new CacheCleaner(dataDir: dataDir);
        _s = Strings.Load(_brand);

        Text = _s.Get("window.title");
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        DoubleBuffered = true;
        BackColor = _brand.Background;
        ForeColor = _brand.Text;

        if (_brand.LoadIcon() is { } icon) Icon = icon;
        _bgSource = _brand.LoadBackground();
        _logo = _brand.LoadLogo();

        // BuildUi must come first: ApplyLayout walks _placed and sets fonts on the control fields
        // that BuildUi assigns.
        BuildUi();
        ApplyLayout(BrilaTroCompat.Compat.DeviceDpi(this));                         // dựng cỡ ban đầu + vẽ cảnh

        _lifetime = new GameSessionLifetime(this,
            () => _busy || HasGame,
            _brand.DisplayName,
            _s.Get("tray.restore"));

        // Demo mode stops here, so _auth stays null; PrepareDemo fills the controls instead.
        if (demo) return;

        try
        {
            // If this throws, _auth stays null. The login and refresh buttons then stay disabled,
            // LoadServersAsync returns at once, and Register falls back to opening RegisterLink.
            _auth = new AuthClient(_cfg, _s);
        }
        catch (Exception ex)
        {
            // Cấu hình hỏng/thiếu: nói thẳng vào ô trạng thái.
            LauncherLog.Error("dựng AuthClient", ex);
            SetStatus(_s.Get("status.configError",
                ("error", ErrorText.Own(ex) ?? _s.Get("error.configInvalid"))),
                true);
        }

        // Đồng hồ đếm ngược cập nhật nút đăng nhập trong lúc phải chờ.
        _cooldownTimer.Tick += (_, _) => UpdateLoginState();

        LoadAccounts();
        UpdateLoginState();
        // The task is not awaited; its first await hands control back, so the constructor finishes
        // and the window can show while the list loads.
        _ = LoadServersAsync();                          // không chặn cửa sổ hiện lên
        if (testConfig is null) _ = CheckUpdatesAsync();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The current overlay is disposed directly and skipped in the loop by reference,
            // because it is normally also in _gameOverlays; fonts and images are owned by the
            // form.
            _lifetime.Dispose();
            _cooldownTimer.Dispose();
            _auth?.Dispose();
            _overlay?.Dispose();
            _tips.Dispose();
            foreach (var game in _gameOverlays)
                if (!ReferenceEquals(game, _overlay)) game.Dispose();
            _bgComposite?.Dispose();
            _bgSource?.Dispose();
            _logo?.Dispose();
            foreach (var f in _fonts) f.Dispose();
        }
        base.Dispose(disposing);
    }

    private Color PanelText => _brand.Text;

    // ------------------------------------------------------------------ build

    private void BuildUi()
    {
        // Labels are created here and kept only in _placed and Controls; no field refers to them.
        Label Lbl(string key, Func<LauncherLayout, Rectangle> where)
        {
            var l = new Label { Text = _s.Get(key), BackColor = Color.Transparent, ForeColor = PanelText, AutoSize = false, TextAlign = ContentAlignment.BottomLeft };
            Place(l, where);
            return l;
        }

        LinkLabel Link(string key, Func<LauncherLayout, Rectangle> where, ContentAlignment align)
        {
            var l = new LinkLabel
            {
                Text = _s.Get(key), BackColor = Color.Transparent, AutoSize = false,
                TextAlign = align,
                LinkColor = SolvoVel.Overlay.OverlayTheme.Mix(_brand.Accent, _brand.Text, 0.35), ActiveLinkColor = _brand.Accent, VisitedLinkColor = SolvoVel.Overlay.OverlayTheme.Mix(_brand.Accent, _brand.Text, 0.35),
                LinkBehavior = LinkBehavior.HoverUnderline,
            };
            Place(l, where);
            return l;
        }

        // --- tài khoản đã lưu
        Lbl("label.savedAccounts", L => L.LblSaved);
        _cboAccount = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Also fires when code changes SelectedIndex; OnPickSaved returns early while _filling is
        // set.
        _cboAccount.SelectedIndexChanged += (_, _) => OnPickSaved();
        Place(_cboAccount, L => L.CboSaved);

        // --- tên đăng nhập
        Lbl("label.username", L => L.LblUser);
        _txtUser = new TextBox();
        // Fires for programmatic changes too; OnUserEdited ignores them while _filling is set.
        _txtUser.TextChanged += (_, _) => OnUserEdited();
        Place(_txtUser, L => L.TxtUser);

        // --- mật khẩu
        Lbl("label.password", L => L.LblPass);
        _txtPass = new TextBox { UseSystemPasswordChar = true };
        // Gõ tay mật khẩu = không còn là mật khẩu đã lưu.
        _txtPass.TextChanged += (_, _) => { if (!_filling) _savedPass.PasswordTyped(); };
        Place(_txtPass, L => L.TxtPass);

        // --- máy chủ + nút nạp lại
        Lbl("label.server", L => L.LblServer);
        _cboServer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // Only an online selected server allows login, so every selection change re-evaluates the
        // login button.
        _cboServer.SelectedIndexChanged += (_, _) => UpdateLoginState();
        Place(_cboServer, L => L.CboServer);
        _btnRefresh = new Button
        {
            Text = _s.Get("button.refreshServers"),
            FlatStyle = FlatStyle.Flat, BackColor = _brand.Surface, ForeColor = _brand.Text,
            Cursor = Cursors.Hand,
        };
        _btnRefresh.FlatAppearance.BorderColor = _brand.Muted;
        // Repeated clicks during a load are ignored by the _loadingServers guard inside
        // LoadServersAsync.
        _btnRefresh.Click += async (_, _) => await LoadServersAsync();
        Place(_btnRefresh, L => L.BtnRefresh);

        // --- ghi nhớ + quên mật khẩu
        _chkRemember = new CheckBox
        {
            Text = _s.Get("check.remember"), Checked = true,
            BackColor = Color.Transparent, ForeColor = PanelText, AutoSize = false,
        };
        Place(_chkRemember, L => L.ChkRemember);

        _lnkForgot = Link("link.forgotPassword", L => L.LnkForgot, ContentAlignment.MiddleRight);
        _lnkForgot.LinkClicked += (_, _) => OpenLink(_cfg.ForgotPasswordLink);
        // Hidden when the link is not configured; OpenLink also ignores a null URL.
        _lnkForgot.Visible = _cfg.ForgotPasswordLink is not null;
        Tip(_lnkForgot, "tip.forgotPassword");

        // --- hai nút chính
        _btnLogin = new PillButton
        {
            Text = _s.Get("button.login"),
            Fill = _brand.Accent, FillHover = SolvoVel.Overlay.OverlayTheme.Mix(_brand.Accent, Color.Black, 0.12),
            TextColor = _brand.AccentText, Border = SolvoVel.Overlay.OverlayTheme.Mix(_brand.Accent, Color.Black, 0.25), Radius = 10,
        };
        _btnLogin.Click += async (_, _) => await DoLoginAsync();
        Place(_btnLogin, L => L.BtnLogin);
        // Pressing Enter in any box of the form clicks the login button.
        AcceptButton = _btnLogin;

        // Secondary buttons use the surface colour at alpha 240 and turn fully opaque, slightly
        // tinted toward the accent, on hover.
        var pill = Color.FromArgb(240, _brand.Surface);
        var pillHover = Color.FromArgb(255, SolvoVel.Overlay.OverlayTheme.Mix(_brand.Surface, _brand.Accent, 0.12));

        _btnRegister = new PillButton
        {
            Text = _s.Get("button.register"),
            Fill = pill, FillHover = pillHover, Border = _brand.Accent,
            TextColor = SolvoVel.Overlay.OverlayTheme.Mix(_brand.Accent, _brand.Text, 0.35), Radius = 8,
        };
        _btnRegister.Click += async (_, _) => await OpenRegisterAsync();
        Tip(_btnRegister, "tip.register");
        Place(_btnRegister, L => L.BtnRegister);

        _btnShotTable = new PillButton
        {
            Text = _s.Get("button.shotTable"),
            Fill = pill, FillHover = pillHover, Border = _brand.Muted,
            TextColor = _brand.Text, Radius = 8,
        };
        // The Overlay property creates the controller on first use, so the table can be toggled
        // before any game has been launched.
        _btnShotTable.Click += (_, _) => Overlay.ToggleTable();
        Tip(_btnShotTable, "tip.shotTable");
        Place(_btnShotTable, L => L.BtnShotTable);

        // --- gỡ bỏ
        _lnkClearAccounts = Link("link.clearAccounts", L => L.LnkClearAccounts, ContentAlignment.MiddleLeft);
        _lnkClearAccounts.LinkClicked += (_, _) => ClearSavedAccounts();
        Tip(_lnkClearAccounts, "tip.clearAccounts");

        _lnkClearCache = Link("link.clearCache", L => L.LnkClearCache, ContentAlignment.MiddleRight);
        _lnkClearCache.LinkClicked += async (_, _) => await ClearCacheAsync();
        Tip(_lnkClearCache, "tip.clearCache");

        // --- trạng thái (chồng lên thanh dưới, chỉ hiện khi có chữ)
        _lblStatus = new Label
        {
            BackColor = Color.Transparent, ForeColor = _brand.Muted,
            AutoSize = false, Visible = false,
        };
        // Visibility follows the text: an empty string hides the label, which ClearCheckingStatus
        // relies on.
        _lblStatus.TextChanged += (_, _) => _lblStatus.Visible = _lblStatus.Text.Length > 0;
        Place(_lblStatus, L => L.Status);

        // --- nút góc: trang chủ
        _btnHome = new PillButton
        {
            Text = "\uE80F",                              // Home
            Fill = Color.FromArgb(225, _brand.Surface), FillHover = Color.White,
            Border = _brand.Muted, TextColor = _brand.Text, Radius = 8,
            Visible = _cfg.HomeLink is not null, TabStop = false,
        };
        _btnHome.Click += (_, _) => OpenLink(_cfg.HomeLink);
        _tips.SetToolTip(_btnHome, _s.Get("tip.home"));
        Place(_btnHome, L => L.Home);

        // --- nút góc: Zalo hỗ trợ
        _btnZalo = new PillButton
        {
            Text = _s.Get("button.zalo"),
            Fill = Color.FromArgb(0, 104, 255), FillHover = Color.FromArgb(0, 85, 214),
            TextColor = Color.White, Radius = 8,
            Visible = _cfg.ZaloLink is not null, TabStop = false,
        };
        _btnZalo.Click += (_, _) => OpenLink(_cfg.ZaloLink);
        _tips.SetToolTip(_btnZalo, _s.Get("tip.zalo"));
        Place(_btnZalo, L => L.Zalo);

        // Thứ tự Tab giống thứ tự đọc: tài khoản → mật khẩu → máy chủ → đăng nhập.
        int tab = 0;
        foreach (var c in new Control[] { _cboAccount, _txtUser, _txtPass, _cboServer, _btnRefresh,
                                          _chkRemember, _btnLogin, _lnkForgot, _btnRegister, _btnShotTable,
                                          _lnkClearAccounts, _lnkClearCache })
            c.TabIndex = tab++;
    }

    /// <summary>Thêm control + cách định vị nó theo hệ số và lưu để đổi cỡ khi DPI đổi.</summary>
    private void Place(Control c, Func<LauncherLayout, Rectangle> where)
    {
        _placed.Add((c, where));
        Controls.Add(c);
    }

    private void Tip(Control c, string key) => _tips.SetToolTip(c, _s.Get(key));

    // ----------------------------------------------------------------- layout

    /// <summary>
    /// Font tạo từ pixel chứ không từ point.
    /// </summary>
    private Font PxFont(float px, FontStyle style = FontStyle.Regular, string family = "Segoe UI")
    {
        var f = new Font(family, px, style, GraphicsUnit.Pixel);
        _fonts.Add(f);
        return f;
    }

    private void ApplyLayout(int dpi)
    {
        // Example: at 144 DPI with no override, s = 144 / 96 = 1.5.
        float s = _scaleOverride ?? dpi / 96f;
        // Before the handle exists, the screen under the cursor is used, the same screen
        // CenterOnScreen picks.
        var workArea = (IsHandleCreated ? Screen.FromControl(this) : Screen.FromPoint(Cursor.Position)).WorkingArea;
        // The last argument is the window frame size: for a window of 116×139 around a 100×100
        // client area, it yields 16×39.
        _layout = new LauncherLayout(s, _bgSource?.Size, _brand.PanelLeft, workArea.Size, SizeFromClientSize(new Size(100, 100)) - new Size(100, 100));
        var t = _layout;

        SuspendLayout();

        // Tạo font mới TRƯỚC khi vứt font cũ: Font đang gán cho Control bị Dispose
        // sẽ ném ArgumentException ở lần vẽ kế tiếp.
        var oldFonts = _fonts.ToList();
        _fonts.Clear();
        Font = PxFont(t.FontLabel);
        var inputFont = PxFont(t.FontInput);
        var linkFont = PxFont(t.FontLink);
        foreach (var (ctrl, where) in _placed)
        {
            ctrl.Bounds = where(t);
            // Text boxes and combo boxes get the input font, links get the link font and
            // everything else the form font; specific buttons are overridden right after the loop.
            ctrl.Font = ctrl is TextBox or ComboBox ? inputFont
                : ctrl is LinkLabel ? linkFont
                : Font;
        }
        _btnLogin.Font = PxFont(t.FontLogin, FontStyle.Bold);
        _btnRegister.Font = _btnShotTable.Font = PxFont(t.FontButton, FontStyle.Bold);
        _btnRefresh.Font = PxFont(t.FontLink);
        _btnHome.Font = PxFont(t.FontIcon, family: "Segoe MDL2 Assets");
        _btnZalo.Font = PxFont(t.FontLink, FontStyle.Bold);
        _lblStatus.Font = linkFont;

        // Căn giữa dọc các ô nhập trong hộp của chúng.
        foreach (var c in new Control[] { _txtUser, _txtPass, _cboAccount, _cboServer })
        {
            var r = c == _txtUser ? t.TxtUser : c == _txtPass ? t.TxtPass
                  : c == _cboAccount ? t.CboSaved : t.CboServer;
            // Text boxes and combo boxes size their own height from the font and ignore the
            // rectangle height. Example: a 40 px box holding a 29 px control gives Top = r.Top +
            // 11 / 2 = r.Top + 5. Math.Max keeps a taller control from rising above its box.
            c.Top = r.Top + Math.Max(0, (r.Height - c.Height) / 2);
        }

        // BuildBackground sizes its bitmap from _layout.Client, not from ClientSize.
        ClientSize = t.Client;
        BuildBackground();
        ResumeLayout(true);

        foreach (var f in oldFonts) f.Dispose();        // control đã đổi sang font mới
    }

    /// <summary>
    /// Paints one bitmap at client size: background colour, the cover-scaled background image, the
    /// logo, then the rounded panel. It is used as BackgroundImage so controls with a transparent
    /// BackColor show it through.
    /// </summary>
    private void BuildBackground()
    {
        var t = _layout;
        var bmp = new Bitmap(t.Client.Width, t.Client.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.Clear(_brand.Background);

            // Ảnh nền phủ kín, cắt lẹm theo tâm: giống Stretch = UniformToFill.
            if (_bgSource is not null)
            {
                // Cover scaling takes the larger ratio. Example: a 900×600 client and a 1200×900
                // image give max(0.75, 0.667) = 0.75, a 900×675 draw at y = -37, and the top and
                // bottom are cropped.
                float fill = Math.Max((float)t.Client.Width / _bgSource.Width, (float)t.Client.Height / _bgSource.Height);
                float dw = _bgSource.Width * fill, dh = _bgSource.Height * fill;
                using var ia = new System.Drawing.Imaging.ImageAttributes();
                ia.SetWrapMode(System.Drawing.Drawing2D.WrapMode.TileFlipXY); // không hở viền do làm tròn
                g.DrawImage(_bgSource,
                    new Rectangle((int)((t.Client.Width - dw) / 2), (int)((t.Client.Height - dh) / 2),
                        (int)Math.Ceiling(dw), (int)Math.Ceiling(dh)),
                    0, 0, _bgSource.Width, _bgSource.Height, GraphicsUnit.Pixel, ia);
            }

            // Logo vẽ trong vùng logo, giữ tỉ lệ.
            if (_logo is not null)
            {
                var area = t.Logo;
                // The logo is fitted with the smaller ratio and drawn at the area's top-left
                // corner. Example: area 300×100 and logo 600×150 give min(0.5, 0.667) = 0.5, so it
                // is drawn at 300×75.
                float ls = Math.Min((float)area.Width / _logo.Width, (float)area.Height / _logo.Height);
                int lw = (int)(_logo.Width * ls), lh = (int)(_logo.Height * ls);
                g.DrawImage(_logo, area.Left, area.Top, lw, lh);
            }

            // Tấm panel bo góc + viền mảnh.
            using (var card = PillButton.Rounded(t.Panel, t.PanelRadius))
            {
                // The panel is translucent (alpha 196) over a background image and opaque when
                // there is none.
                using (var fill = new SolidBrush(Color.FromArgb(_bgSource is not null ? 196 : 255, _brand.Surface)))
                    g.FillPath(fill, card);
                // The border is 1.5 × K pixels wide, but never thinner than 1 pixel.
                using (var pen = new Pen(Color.FromArgb(230, Color.White), Math.Max(1f, 1.5f * t.K)))
                    g.DrawPath(pen, card);
            }
        }

        // The new bitmap is assigned before the old one is disposed, so the form never paints a
        // disposed image.
        var old = _bgComposite;
        _bgComposite = bmp;
        BackgroundImage = bmp;
        BackgroundImageLayout = ImageLayout.None;
        old?.Dispose();
    }

    /// <summary>
    /// Khi kéo sang màn hình có DPI khác, dựng lại bố cục theo DPI mới.
    /// </summary>
#if !MONO
    protected override void OnDpiChanged(DpiChangedEventArgs e)
    {
        base.OnDpiChanged(e);
        if (_scaleOverride is null)                       // test giữ cố định
            ApplyLayout(e.DeviceDpiNew);
        // Chưa hiện lần nào thì căn giữa lại theo cỡ mới.
        if (!_shown && !_demo) CenterOnScreen();
    }
#endif

    protected override void OnLoad(EventArgs e)
    {
        // Centring happens before base.OnLoad raises Load; demo windows keep their given location.
        if (!_demo) CenterOnScreen();
        base.OnLoad(e);
    }

    protected override void OnShown(EventArgs e)
    {
        _shown = true;
        base.OnShown(e);
    }

    /// <summary>
    /// Đặt giữa vùng làm việc của màn hình có con trỏ chuột; không có thì
    /// dùng màn hình chính.
    /// </summary>
    private void CenterOnScreen()
    {
        var screen = Screen.FromPoint(Cursor.Position) ?? Screen.PrimaryScreen;
        if (screen is null) return;
        // Centres the whole window, frame included, by using Size rather than ClientSize.
        Location = LauncherLayout.CenterIn(screen.WorkingArea, Size);
    }

    // --------------------------------------------------------------- overlay

    private Overlay.OverlayController Overlay
    {
        // Creates the controller on first access. The handlers capture the local instance and
        // compare it with _overlay, so a controller that was replaced after a second launch no
        // longer changes the shot-table button text. GameEnded from any controller still notifies
        // the lifetime object.
        get
        {
            if (_overlay is null)
            {
                _overlay = new Overlay.OverlayController(_brand, _s, null, null, _cfg.HideProjectorMenu);
                var overlay = _overlay;
                overlay.TableOpenChanged += open =>
                {
                    if (ReferenceEquals(_overlay, overlay))
                        _btnShotTable.Text = _s.Get(open ? "button.shotTableHide" : "button.shotTable");
                };
                overlay.GameEnded += () => _lifetime.SessionChanged();
            }
            return _overlay;
        }
    }

    /// <summary>
    /// True while any tracked controller still has a game attached; it blocks cache clearing and
    /// updates and feeds the lifetime predicate.
    /// </summary>
    private bool HasGame => _gameOverlays.Any(game => game.GameAttached);

    private void OpenLink(string? url)
    {
        if (url is null) return;
        try
        {
            // UseShellExecute hands the URL to the default handler; any returned Process object is
            // disposed at once because nothing waits on it.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex)
        {
            LauncherLog.Error("mở trình duyệt", ex);
            SetStatus(_s.Get("status.openLinkFailed", ("url", url)), true);
        }
    }

    // -------------------------------------------------------------- register

    /// <summary>
    /// Đăng ký tại chỗ: mở hộp thoại, đăng ký xong thì điền tài khoản và đăng nhập luôn.
    /// </summary>
    private async Task OpenRegisterAsync()
    {
        // Registration is refused during a login or an update, the same flags that disable the
        // login button.
        if (_busy || _updating) return;
        if (_auth is null)
        {
            OpenLink(_cfg.RegisterLink);                 // chỉ khi config hỏng; ngược lại tại chỗ
            return;
        }

        string? user, pass;
        // The username and password are copied out before the dialog is disposed; Cancel or any
        // other result returns without changes.
        using (var dlg = new RegisterForm(_brand, _s, _auth, _cfg, OpenLink))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            user = dlg.CreatedUsername;
            pass = dlg.CreatedPassword;
        }
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass)) return;

        await AfterRegisteredAsync(user, pass);
    }

    /// <summary>
    /// Điền user/pass vừa tạo rồi đăng nhập luôn nếu máy chủ đang chọn online;
    /// không thì chỉ báo đã tạo tài khoản.
    /// </summary>
    internal async Task AfterRegisteredAsync(string user, string pass)
    {
        // Selecting the new-account entry under _filling stops OnPickSaved from clearing the
        // boxes; Fill then writes the new credentials and resets the guard.
        _filling = true;
        try { _cboAccount.SelectedIndex = 0; }
        finally { _filling = false; }
        Fill(user, pass);

        // Without an online server the credentials stay filled, so the user can log in by hand
        // once a server is up.
        if (_cboServer.SelectedItem is not ServerItem { Info.IsOnline: true })
        {
            SetStatus(_s.Get("register.status.createdNoLogin", ("user", user)), false);
            return;
        }

        SetStatus(_s.Get("register.status.created", ("user", user)), false);
        await DoLoginAsync();
    }

    // ---------------------------------------------------------- gỡ bỏ / cache

    /// <summary>
    /// Chỉ gỡ dấu lưu trên máy này, tài khoản thật trên server không mất gì.
    /// Hỏi trước khi xoá.
    /// </summary>
    private void ClearSavedAccounts()
    {
        int count = _store.Accounts.Count;
        if (count == 0)
        {
            SetStatus(_s.Get("status.noSavedAccounts"), false);
            return;
        }
        // Button2 makes No the default answer, so pressing Enter keeps the accounts.
        if (MessageBox.Show(this, _s.Get("confirm.clearAccounts", ("count", count)), _brand.DisplayName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        ClearSavedAccountsConfirmed();
    }

    internal void ClearSavedAccountsConfirmed()
    {
        try
        {
            // After clearing, LoadAccounts leaves only the new-account entry at index 0; the
            // explicit Fill empties both boxes whichever selection events fired.
            _store.Clear();
            LoadAccounts();
            Fill("", "");
            SetStatus(_s.Get("status.accountsCleared"), false);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("xoá danh sách tài khoản", ex);
            SetStatus(_s.Get("status.unexpected"), true);
        }
    }

    private async Task ClearCacheAsync()
    {
        // Guards re-entry; the link is also disabled until the finally block runs.
        if (_clearingCache) return;
        // Game đang chạy giữ file cache: bắt đóng game trước.
        if (HasGame)
        {
            SetStatus(_s.Get("status.cacheGameRunning"), true);
            return;
        }
        if (MessageBox.Show(this, _s.Get("confirm.clearCache"), _brand.DisplayName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        _clearingCache = true;
        _lnkClearCache.Enabled = false;
        SetStatus(_s.Get("status.clearingCache"), false);
        try
        {
            // Runs on the thread pool. Example results: 10 deleted with 2 failed gives the partial
            // warning, 0 with 0 gives the empty message, 12 with 0 reports 12 cleared.
            var result = await Task.Run(() => _cache.Clear(_cfg));
            LauncherLog.Write($"Xoá cache: {result.Deleted} mục, {result.Failed} lỗi");
            if (result.Failed > 0)
                SetStatus(_s.Get("status.cachePartial", ("count", result.Deleted), ("failed", result.Failed)), true);
            else if (result.Deleted == 0)
                SetStatus(_s.Get("status.cacheEmpty"), false);
            else
                SetStatus(_s.Get("status.cacheCleared", ("count", result.Deleted)), false);
        }
        catch (Exception ex)
        {
            LauncherLog.Error("xoá cache", ex);
            SetStatus(_s.Get("status.unexpected"), true);
        }
        finally
        {
            _clearingCache = false;
            _lnkClearCache.Enabled = true;
        }
    }

    // ------------------------------------------------------------ tài khoản

    private void LoadAccounts(string? select = null)
    {
        // Index 0 is always the new-account entry, and saved accounts follow newest LastLogin
        // first. Example: A logged in yesterday and B today with select null gives [new, B, A] and
        // selects index 1, which is B.
        _cboAccount.Items.Clear();
        _cboAccount.Items.Add(_s.Get("item.newAccount"));
        int keep = 0;
        foreach (var a in _store.Accounts.OrderByDescending(a => a.LastLogin))
        {
            int index = _cboAccount.Items.Add(a.Username);
            // Only the first match is kept; an account index is never 0, so keep == 0 still means
            // no match. A select value with no match leaves the new-account entry selected.
            if (keep == 0 && select is not null && SavedPasswordGuard.SameUser(a.Username, select)) keep = index;
        }
        if (select is null && _cboAccount.Items.Count > 1) keep = 1; // mặc định: tài khoản gần nhất
        _cboAccount.SelectedIndex = keep;
    }

    private void Fill(string user, string pass)
    {
        // _filling silences both TextChanged handlers while the boxes are written; Reset
        // afterwards makes the guard forget any previous fill, and OnPickSaved re-arms it with
        // Filled.
        _filling = true;
        try { _txtUser.Text = user; _txtPass.Text = pass; }
        finally { _filling = false; }
        // Do chương trình điền, không phải gõ tay.
        _savedPass.Reset();
    }

    /// <summary>Chọn tài khoản đã lưu → điền user/pass đã GIẢI MÃ + khôi phục máy chủ.</summary>
    private void OnPickSaved()
    {
        if (_filling) return;
        // Index 0 (new account) or -1 (empty list) clears both boxes.
        if (_cboAccount.SelectedIndex <= 0) { Fill("", ""); return; }      // "-- Thêm --"

        var acc = _store.Find(_cboAccount.SelectedItem!.ToString()!);
        if (acc is null) return;

        var pass = _store.PasswordFor(acc.Username);
        Fill(acc.Username, pass);
        // Filled is told whether a password was actually filled. An empty result while EncPassword
        // is stored is reported as unreadable.
        _savedPass.Filled(acc.Username, pass.Length > 0);
        // Có mật khẩu lưu mà không đọc ra được: nói thẳng cho người dùng.
        if (pass.Length == 0 && !string.IsNullOrEmpty(acc.EncPassword))
            SetStatus(_s.Get("status.savedPasswordUnreadable"), true);

        // Does nothing if the saved server id is empty or not in the currently loaded list.
        SelectServer(acc.ServerId);                  // máy chủ đã ghi nhớ
    }

    /// <summary>Gõ username sau khi đã điền sẵn: mật khẩu đã lưu không còn dùng được, phải xoá.</summary>
    private void OnUserEdited()
    {
        // Only an edit that the guard counts as a username change wipes the password. Both writes
        // happen under _filling so neither text handler nor OnPickSaved reacts to them.
        if (_filling || !_savedPass.UserChanged(_txtUser.Text)) return;
        _filling = true;
        try
        {
            _txtPass.Text = "";
            _cboAccount.SelectedIndex = 0;                               // quay lại "-- Thêm --"
        }
        finally { _filling = false; }
        SetStatus(_s.Get("status.savedPasswordCleared"), false);
    }

    // --------------------------------------------------------------- server

    private sealed class ServerItem
    {
        /// <summary>
        /// ToString gives the combo box its display text, which is formatted once when the list is
        /// loaded.
        /// </summary>
        public ServerInfo Info { get; }
        private readonly string _text;
        public ServerItem(ServerInfo info, string text) { Info = info; _text = text; }
        public override string ToString() => _text;
    }

    private string ServerText(ServerInfo i)
    {
        // Matching ignores case; any other status string maps to the unknown key.
        var status = i.Status.ToLowerInvariant() switch
        {
            "online" => "server.status.online",
            "maintenance" => "server.status.maintenance",
            "offline" => "server.status.offline",
            _ => "server.status.unknown",
        };
        return _s.Get(status, ("name", i.Name));
    }

    private async Task LoadServersAsync()
    {
        // A load already in progress makes a second call return at once.
        if (_auth is null || _loadingServers) return;
        _loadingServers = true;
        // The selected server id is captured before the items are replaced, so a refresh can
        // reselect the same server.
        var previous = (_cboServer.SelectedItem as ServerItem)?.Info.Id.ToString();
        // Run with _loadingServers set, this disables the refresh button for the duration of the
        // load.
        UpdateLoginState();
        try
        {
            var list = await _auth.GetServersAsync();
            _cboServer.Items.Clear();
            foreach (var i in list) _cboServer.Items.Add(new ServerItem(i, ServerText(i)));
            // Selection order: the previously selected server, then the server of the most recent
            // account, then the first online server, and finally index 0 when none is online.
            if (list.Count == 0) SetStatus(_s.Get("server.none"), true);
            else if (!SelectServer(previous))
                // Ưu tiên máy chủ của tài khoản gần nhất, rồi máy chủ online đầu tiên.
                if (!SelectServer(_store.Accounts.OrderByDescending(a => a.LastLogin).FirstOrDefault()?.ServerId))
                {
                    var first = _cboServer.Items.Cast<ServerItem>().ToList().FindIndex(i => i.Info.IsOnline);
                    _cboServer.SelectedIndex = first >= 0 ? first : 0;
                }
        }
        catch (LauncherApiException ex)
        {
            LauncherLog.Error("tải danh sách máy chủ", ex);
            // On an API error the list is emptied, so no stale server stays selectable and login
            // stays disabled.
            _cboServer.Items.Clear();
            SetStatus(ErrorText.ServerListFailed(_s, ex), true);
        }
        finally
        {
            _loadingServers = false;
            UpdateLoginState();
        }
    }

    private bool SelectServer(string? id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        for (int i = 0; i < _cboServer.Items.Count; i++)
        {
            // Ids are compared as strings because saved accounts store ServerId as a string.
            if (((ServerItem)_cboServer.Items[i]!).Info.Id.ToString() == id)
            {
                _cboServer.SelectedIndex = i;
                return true;
            }
        }
        return false;
    }

    // ----------------------------------------------------------------- login

    private void UpdateLoginState()
    {
        // Callers may run off the UI thread, so the call is re-posted with BeginInvoke.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdateLoginState));
            return;
        }
        // Example: with BlockedUntil 2.3 seconds ahead, the button shows Ceiling(2.3) = 3 seconds.
        // The timer keeps refreshing until the time left reaches zero, and that refresh stops it.
        var left = _auth is null ? TimeSpan.Zero : _auth.BlockedUntil - DateTimeOffset.UtcNow;
        bool waiting = left > TimeSpan.Zero;

        if (waiting)
        {
            _btnLogin.Text = _s.Get("button.loginWait", ("seconds", (int)Math.Ceiling(left.TotalSeconds)));
            if (!_cooldownTimer.Enabled) _cooldownTimer.Start();
        }
        else
        {
            _btnLogin.Text = _s.Get("button.login");
            _cooldownTimer.Stop();
        }
        bool online = _cboServer.SelectedItem is ServerItem { Info.IsOnline: true };
        // Login needs every condition: an AuthClient, no login or update running, no cooldown and
        // an online server selected.
        _btnLogin.Enabled = _auth is not null && !_busy && !_updating && !waiting && online;
        _btnRefresh.Enabled = _auth is not null && !_loadingServers && !_busy;
    }

    private async Task DoLoginAsync()
    {
        if (_auth is null || _busy || _updating) return;

        // A false result means the password in the box was filled for a different username; the
        // box is cleared and nothing is sent.
        if (!_savedPass.MaySend(_txtUser.Text))
        {
            // Không ghép username mới với mật khẩu đã lưu của tài khoản khác.
            _savedPass.Reset();
            Fill(_txtUser.Text, "");
            SetStatus(_s.Get("status.savedPasswordCleared"), true);
            return;
        }

        // A username of only spaces is rejected, but the password is checked and sent untrimmed,
        // while the username is trimmed before sending.
        if (string.IsNullOrWhiteSpace(_txtUser.Text) || string.IsNullOrEmpty(_txtPass.Text))
        {
            SetStatus(_s.Get("status.enterCredentials"), true);
            return;
        }
        if (_cboServer.SelectedItem is not ServerItem { Info: { } server })
        {
            SetStatus(_s.Get("status.pickServer"), true);
            return;
        }
        // Máy chủ không online: không gửi đăng nhập.
        if (!server.IsOnline)
        {
            SetStatus(_s.Get("server.notPlayable"), true);
            return;
        }

        // _busy is set before the first await, so a second Enter press returns early and the login
        // button turns disabled.
        _busy = true;
        UpdateLoginState();
        SetStatus(_s.Get("status.loggingIn"), false);
        try
        {
            var user = _txtUser.Text.Trim();
            var serverId = server.Id.ToString();
            var password = _txtPass.Text;
            var result = await _auth.LoginAsync(user, password, serverId, DeviceId.Get());
            switch (result.Status)
            {
                case LoginStatus.Success:
                    bool saved = true;
                    // A failure to save does not undo the login; it only chooses the warning
                    // message. The remember flag is passed through to the store.
                    try { _store.Save(user, password, serverId, _chkRemember.Checked); }
                    catch (Exception ex) { saved = false; LauncherLog.Error("lưu tài khoản", ex); }
                    // Reloads the list and selects the account just used, matched by SameUser.
                    LoadAccounts(user);
                    SetStatus(_s.Get(saved ? "status.loginOkLaunching" : "status.loginOkSaveFailed"), !saved);
                    // Runs before LaunchClient, so the host is remembered even when the client
                    // executable is missing.
                    _cache.RememberHostOf(result.PlayUrl);
                    LaunchClient(result.PlayUrl);
                    break;
                case LoginStatus.LoginFailed:
                    SetStatus(ErrorText.LoginFailed(_s, result.Message), true);
                    break;
                case LoginStatus.RateLimited:
                    SetStatus(_s.Get("status.rateLimited", ("seconds", result.RetryAfterSeconds)), true);
                    break;
                case LoginStatus.ServerUnavailable:
                    SetStatus(_s.Get("status.serverUnavailable"), true);
                    // The server list is refreshed without awaiting, so the status shown here
                    // appears at once.
                    _ = LoadServersAsync();              // cập nhật ngay trạng thái máy chủ
                    break;
                case LoginStatus.ServiceUnavailable:
                    SetStatus(_s.Get("status.serviceUnavailable"), true);
                    break;
                case LoginStatus.NetworkError:
                    if (result.Error is not null) LauncherLog.Error("đăng nhập (mạng)", result.Error);
                    SetStatus(_s.Get("status.networkError"), true);
                    break;
                default:
                    SetStatus(_s.Get("status.badResponse"), true);
                    break;
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("đăng nhập", ex);
            SetStatus(ErrorText.Own(ex) ?? _s.Get("status.unexpected"), true);
        }
        finally
        {
            // Runs on every outcome, including exceptions, so the buttons re-enable and the
            // lifetime object sees that the login has ended.
            _busy = false;
            UpdateLoginState();
            _lifetime.SessionChanged();
        }
    }

    private void LaunchClient(string playUrl)
    {
        // The executable is resolved relative to the launcher's own directory; if it is missing,
        // the user is told and nothing is started.
        var exe = Path.Combine(AppContext.BaseDirectory, _cfg.ClientExe);
        if (!File.Exists(exe))
        {
            SetStatus(_s.Get("status.clientMissing", ("client", _cfg.ClientExe)), true);
            return;
        }
        // Không chờ client thoát.
        try
        {
            // Cấp hạn mức lưu trữ Flash cho host máy chủ vừa đăng nhập.
            FlashStorageQuota.Ensure(new[] { FlashStorageQuota.HostOf(playUrl) });
        }
        catch (Exception ex) { LauncherLog.Error("cấp hạn mức lưu trữ Flash", ex); }
        // A failure to set the Flash storage quota is only logged, and the launch continues.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
            };
            BrilaTroCompat.Compat.SetArguments(psi, new[] { playUrl });
            var p = Process.Start(psi);
            // With no Process object there is nothing to attach an overlay to, so it returns
            // silently.
            if (p is null) return;
            // Controllers whose game has exited, other than the current one, are removed and
            // disposed; ToArray takes a snapshot because the list changes inside the loop.
            try
            {
                // Dọn lớp phủ của các game đã thoát.
                foreach (var stale in _gameOverlays.Where(game => !game.GameAttached && !ReferenceEquals(game, _overlay)).ToArray())
                {
                    _gameOverlays.Remove(stale);
                    stale.Dispose();
                }
                // The current controller still serves a running game, so it is left in
                // _gameOverlays and only dropped from _overlay. The Overlay property then builds a
                // fresh one, and the button label is reset to its default.
                if (_overlay?.GameAttached == true)
                {
                    // Lớp phủ hiện tại còn gắn game đang chạy: game mới dùng lớp phủ mới.
                    _overlay = null;
                    _btnShotTable.Text = _s.Get("button.shotTable");
                }

                var game = Overlay;
                game.AttachGame(p, Screen.FromControl(this).WorkingArea);
                // A reused controller is already in the list, and the Contains check keeps it from
                // being added twice.
                if (!_gameOverlays.Contains(game)) _gameOverlays.Add(game);
            }
            catch (Exception ex)
            {
                LauncherLog.Error("gắn lớp phủ công thức", ex);
                // If attaching fails, only the Process handle is released; the game itself keeps
                // running but has no overlay.
                p.Dispose();
            }
        }
        catch (Exception ex)
        {
            LauncherLog.Error("mở client " + _cfg.ClientExe, ex);
            SetStatus(_s.Get("status.clientFailed", ("client", _cfg.ClientExe)), true);
        }
    }

    // ---------------------------------------------------------------- update

    /// <summary>
    /// Kiểm tra cập nhật khi mở. Có bản mới thì tải về, tự cài và khởi động lại.
    /// Tải/cài lỗi thì chạy tiếp bản hiện có.
    /// </summary>
    private async Task CheckUpdatesAsync()
    {
        // Tells whether a failure happened while checking or while installing, which picks the log
        // text and the status message.
        bool applying = false;
        try
        {
            _checkingText = _s.Get("status.checkingUpdate");
            SetStatus(_checkingText, false);
            var up = new Updater(_cfg);
            var pkg = await up.CheckAndDownloadAsync(Updater.CurrentVersion);
            // A null package means nothing to install. Only the launcher's own checking message is
            // cleared.
            if (pkg is null) { ClearCheckingStatus(); return; }          // đã mới nhất

            // Đang đăng nhập, đang có game hoặc đang ẩn vào khay thì không cài.
            if (_busy || HasGame || _lifetime.InTray) { ClearCheckingStatus(); return; }

            // An update found while a login, a game or the tray is active is not installed in this
            // run.
            applying = true;
            _updating = true;
            UpdateLoginState();
            SetStatus(_s.Get("status.updating"), false);
            await Task.Run(() => up.ApplyAndRestart(pkg));        // không quay lại nếu thành công
        }
        catch (Exception ex)
        {
            // _updating is reset only here, because a successful install does not return.
            _updating = false;
            UpdateLoginState();
            LauncherLog.Error(applying ? "cài bản cập nhật" : "kiểm tra cập nhật", ex);
            SetStatus(_s.Get(applying ? "status.updateFailed" : "status.updateSkipped",
                ("error", ErrorText.UpdateReason(_s, ex))), true);
        }
    }

    /// <summary>Chỉ xoá thông báo kiểm tra của CHÍNH MÌNH (không động vào lỗi của BỘ PHẬN KHÁC).</summary>
    private void ClearCheckingStatus()
    {
        if (InvokeRequired) { BeginInvoke(new Action(ClearCheckingStatus)); return; }
        // A newer message from another operation has replaced the checking text, so the label is
        // left as it is.
        if (_lblStatus.Text == _checkingText) _lblStatus.Text = "";
    }

    private void SetStatus(string msg, bool warn)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetStatus(msg, warn)));
            return;
        }
        // Warnings use the brand's error colour and other messages the muted colour.
        _lblStatus.ForeColor = warn ? _brand.Error : _brand.Muted;
        _lblStatus.Text = msg;
    }

    // ----------------------------------------------- demo / soi bố cục

    /// <summary>
    /// Điền dữ liệu giả vào TỪNG ô bằng chính code hiển thị thật, không qua đăng nhập.
    /// </summary>
    internal void PrepareDemo(bool withStatus)
    {
        LoadAccounts();
        _cboServer.Items.Clear();
        _cboServer.Items.Add(new ServerItem(new ServerInfo(1, "Gà Con 1", "online", null), ServerText(new ServerInfo(1, "Gà Con 1", "online", null))));
        _cboServer.SelectedIndex = 0;
        _txtUser.Text = "meomun99";
        _txtPass.Text = "matkhau-mau";
        // Forced on because in demo mode _auth is null, which would otherwise keep the button
        // disabled.
        _btnLogin.Enabled = true;
        if (withStatus) SetStatus(_s.Get("status.cacheCleared", ("count", 12)), false);
        ActiveControl = _txtPass;                        // tiêu điểm vào ô mật khẩu
    }

    /// <summary>Hiện bong bóng gợi ý của liên kết xoá cache.</summary>
    internal void ShowClearCacheTip()
    {
        // Tắt hiệu ứng để bong bóng hiện ngay.
        _tips.UseFading = false;
        _tips.UseAnimation = false;
        // The link's point 4 px below its bottom edge is converted into form coordinates. Only its
        // Y is used; X comes from _layout.S(150), and the tip stays for 6000 ms.
        var at = PointToClient(_lnkClearCache.PointToScreen(
            new Point(0, _lnkClearCache.Height + 4)));
        _tips.Show(_tips.GetToolTip(_lnkClearCache), this, _layout.S(150), at.Y, 6000);
    }

    /// <summary>
    /// Kiểm tra bố cục thật của cửa sổ vừa dựng. Ghi từng dòng vào
    /// <paramref name="log"/> và trả về việc có đạt hay không.
    /// <para>
    /// Kiểm tra bằng số đo: chữ phải vừa chiều ngang ô, mỗi ô phải gói trọn
    /// trong vùng trống, không chồng lên nhau.
    /// </para>
    /// </summary>
    internal bool CheckLayout(System.IO.TextWriter log)
    {
        bool ok = true;
        var t = _layout;
        // Every visible control except the two corner buttons must lie fully inside this rectangle
        // and must not overlap any other.
        var free = t.FreeZone;

        // Các ô đang hiện, trừ hai nút góc.
        var ours = _placed.Where(p => p.Ctrl.Visible && p.Ctrl != _btnHome && p.Ctrl != _btnZalo).ToList();

        // a) không ô nào chìa ra ngoài vùng trống
        foreach (var (ctrl, _) in ours)
        {
            // Contains demands the whole rectangle inside; touching an edge counts as inside, but
            // one pixel past it fails.
            if (!free.Contains(ctrl.Bounds))
            {
                ok = false;
                log.WriteLine($"KHÔNG ĐẠT {ctrl.GetType().Name} '{ctrl.Text}' {ctrl.Bounds} ra ngoài vùng trống {free}");
            }
        }

        // b) hai ô không đè lên nhau
        for (int i = 0; i < ours.Count; i++)
            for (int j = i + 1; j < ours.Count; j++)
                if (ours[i].Ctrl.Bounds.IntersectsWith(ours[j].Ctrl.Bounds))
                {
                    ok = false;
                    log.WriteLine($"KHÔNG ĐẠT chồng nhau: '{ours[i].Ctrl.Text}' {ours[i].Ctrl.Bounds} và '{ours[j].Ctrl.Text}' {ours[j].Ctrl.Bounds}");
                }

        // c) chữ vừa trong ô
        foreach (var ctrl in new Control[] { _chkRemember, _lnkForgot, _lnkClearAccounts, _lnkClearCache, _btnRegister, _btnShotTable, _btnLogin, _btnRefresh })
        {
            var textSize = TextRenderer.MeasureText(ctrl.Text, ctrl.Font);
            // Check boxes get S(20) added for the box glyph. Example: 120 px of text plus 20 px of
            // padding in a 130 px box fails.
            int padding = ctrl is CheckBox ? t.S(20) : 0;            // chừa hộp tích
            if (textSize.Width + padding > ctrl.Width)
            {
                ok = false;
                log.WriteLine($"KHÔNG ĐẠT chữ '{ctrl.Text}' rộng {textSize.Width + padding} > ô {ctrl.Width}");
            }
        }

        // d) hai hàng đều nhau, thẳng cột
        if (_cboAccount.Width != _txtUser.Width || _txtUser.Width != _txtPass.Width)
        {
            ok = false;
            log.WriteLine($"KHÔNG ĐẠT ô tài khoản đã lưu rộng {_cboAccount.Width}, ô nhập {_txtUser.Width}/{_txtPass.Width}");
        }
        // Tỉ lệ cửa sổ phải khớp tỉ lệ ảnh nền.
        float wantRatio = _bgSource is null ? 0f : (float)_bgSource.Height / _bgSource.Width;
        // The window ratio must be within 0.004 of the image ratio. Example: a 1600×900 image
        // gives 0.5625 and a 1000×560 client gives 0.56, a difference of 0.0025, which passes.
        // Without a background image this check is skipped.
        float gotRatio = (float)ClientSize.Height / ClientSize.Width;
        if (_bgSource is not null && Math.Abs(wantRatio - gotRatio) > 0.004f)
        {
            ok = false;
            log.WriteLine($"KHÔNG ĐẠT tỉ lệ cửa sổ {gotRatio:F4} khác ảnh {wantRatio:F4}");
        }

        // tóm tắt để đọc nhanh
        log.WriteLine($"{(ok ? "ĐẠT" : "KHÔNG ĐẠT")} hệ số {t.K:F2}: cửa sổ {ClientSize.Width}×{ClientSize.Height} (tỉ lệ {gotRatio:F4}, ảnh {wantRatio:F4}), " +
               $"vùng trống x≥{free.Left}, cột ô {_txtUser.Left}..{_txtUser.Right}, ô tài khoản đã lưu = ô nhập = {_txtUser.Width}px");
        return ok;
    }
}
