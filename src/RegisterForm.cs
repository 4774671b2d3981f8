/*
 * Shows a modal account-creation dialog that builds its controls in code, fetches an image
 * challenge once the window is shown, and sends the sign-up through the shared auth client. The
 * challenge fetch and the submit share the _busy flag: each returns at once while the other runs,
 * and SetBusy disables the inputs so nothing changes mid-request. Local checks from
 * RegisterValidator run first, and the request is sent only when they pass. HandleResult then
 * turns the reply into an OK close, an error under one field, or a status line. The challenge id
 * and enabled flag set by ApplyCaptcha decide whether a code is required and sent.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoVel.Overlay;

namespace SolvoVel
{
    /// <summary>
    /// Cửa sổ tạo tài khoản chơi (hộp thoại modal).
    /// </summary>
    internal sealed class RegisterForm : Form
    {
        private readonly Brand _brand;
        private readonly Strings _s;
        private readonly AuthClient _auth;
        /// <summary>
        /// Every link click goes through this callback; the form opens nothing itself.
        /// </summary>
        private readonly Action<string> _openLink;
        /// <summary>
        /// Either may be null, and the matching link is then hidden.
        /// </summary>
        private readonly string? _webLink, _termsLink;

        // controls
        private TextBox _txtUser = null!, _txtPass = null!, _txtConfirm = null!, _txtCaptcha = null!;
        private CheckBox _chkAge = null!;
        private Label _errUser = null!, _errPass = null!, _errConfirm = null!, _errCaptcha = null!, _errAge = null!;
        private Label _lblStatus = null!;
        private Label _lblCaptcha = null!, _hintCaptcha = null!;
        private TableLayoutPanel _captchaRow = null!;
        private PictureBox _pic = null!;
        private LinkLabel _lnkRefresh = null!, _lnkWeb = null!, _lnkTerms = null!;
        private PillButton _btnSubmit = null!, _btnCancel = null!;
        /// <summary>
        /// Created in the constructor and disposed in Dispose; the submit button's own font is
        /// disposed there separately.
        /// </summary>
        private Font _fontLabel = null!, _fontTitle = null!, _fontSmall = null!;

        // state
        private string? _captchaId;
        /// <summary>
        /// Starts true, so until a challenge arrives SubmitAsync demands a code and blocks the
        /// sign-up; ApplyCaptcha overwrites it from the server reply.
        /// </summary>
        private bool _captchaEnabled = true;
        /// <summary>
        /// Set for the whole of a challenge fetch or a sign-up and checked on entry by both, and by
        /// the cancel button, so requests never overlap.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Task of the first challenge fetch started on Shown, kept so tests can await it through
        /// InitialLoad.
        /// </summary>
        private Task? _initial;

        /// <summary>
        /// Width in 96-DPI pixels shared by the text boxes, the wrap limit of every label and the
        /// button row.
        /// </summary>
        private const int ContentWidth = 380;

        /// <summary>Kết quả tạo thành công: username/password đã tạo.</summary>
        public string? CreatedUsername { get; private set; }
        /// <summary>
        /// Set only on success; the password is the one read from the box at submit time, not taken
        /// from the reply.
        /// </summary>
        public string? CreatedPassword { get; private set; }

        public RegisterForm(Brand brand, Strings strings, AuthClient auth, LauncherConfig cfg, Action<string> openLink)
        {
            _brand = brand;
            _s = strings;
            _auth = auth;
            _openLink = openLink;
            _webLink = cfg.RegisterLink;
            _termsLink = cfg.TermsLink;

            Text = _s.Get("register.title");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // Layout values are written for 96 DPI and scaled to the system DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // The form takes its size from the flow panel's content, so hiding labels shrinks the
            // dialog.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = _brand.Surface;
            ForeColor = _brand.Text;
            _fontLabel = new Font("Segoe UI", 9.5F);
            _fontTitle = new Font("Segoe UI", 14F, FontStyle.Bold);
            _fontSmall = new Font("Segoe UI", 8.5F);
            Font = _fontLabel;
            // Keeps the default window icon when the brand supplies none.
            var icon = _brand.LoadIcon();
            if (icon != null) Icon = icon;
            Padding = new Padding(20, 16, 20, 16);

            // Runs after the fonts and colours are set, because the control builders read them.
            BuildUi();

            // The fetch starts only after the window is on screen, so the loading status is
            // visible; the task is stored, not awaited, and LoadCaptchaAsync catches its own
            // failures.
            Shown += (_, _) => _initial = LoadCaptchaAsync();
        }

        /// <summary>
        /// Every control is stacked top-down in one flow panel; the local helpers create a control
        /// and add it in one step, so call order is also the on-screen order.
        /// </summary>
        private void BuildUi()
        {
            var flow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            // The title variant drops the top margin that separates ordinary field headers.
            Label Header(string key, bool title = false)
                => Add(flow, new Label
                {
                    Text = _s.Get(key),
                    AutoSize = true,
                    MaximumSize = new Size(ContentWidth, 0),
                    BackColor = Color.Transparent,
                    Font = title ? _fontTitle : _fontLabel,
                    Margin = new Padding(0, title ? 0 : 8, 0, 2),
                    ForeColor = _brand.Text
                });

            Label Hint(string key)
                => Add(flow, new Label
                {
                    Text = _s.Get(key),
                    AutoSize = true,
                    MaximumSize = new Size(ContentWidth, 0),
                    BackColor = Color.Transparent,
                    Font = _fontSmall,
                    ForeColor = _brand.Muted,
                    Margin = new Padding(0, 0, 0, 0)
                });

            // Error labels start empty and hidden; SetError fills and shows them.
            Label ErrLabel()
                => Add(flow, new Label
                {
                    Text = "",
                    AutoSize = true,
                    MaximumSize = new Size(ContentWidth, 0),
                    BackColor = Color.Transparent,
                    Font = _fontSmall,
                    ForeColor = _brand.Error,
                    Margin = new Padding(0, 2, 0, 0),
                    Visible = false
                });

            TextBox Box(bool password = false, int max = RegisterValidator.InputMaxChars)
                => Add(flow, new TextBox
                {
                    Width = ContentWidth,
                    UseSystemPasswordChar = password,
                    MaxLength = max,
                    Margin = new Padding(0, 0, 0, 0)
                });

            // tiêu đề + tên đăng nhập
            Header("register.heading", true);
            Header("register.username");
            // Usernames are capped at 64 characters; other boxes default to 128.
            _txtUser = Box(false, 64);
            Hint("register.usernameHint");
            _errUser = ErrLabel();

            // mật khẩu + xác nhận
            Header("register.password");
            _txtPass = Box(true);
            _errPass = ErrLabel();
            Header("register.passwordConfirm");
            _txtConfirm = Box(true);
            _errConfirm = ErrLabel();

            // mã xác nhận
            _lblCaptcha = Header("register.captcha");
            // Image and refresh link share a separate panel so ApplyCaptcha can hide both with one
            // Visible switch.
            _captchaRow = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 0, 0, 4)
            };
            _captchaRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _captchaRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Zoom keeps the challenge image's aspect ratio inside the 204×60 frame.
            _pic = new PictureBox
            {
                Size = new Size(204, 60),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0)
            };
            _lnkRefresh = MakeLink("register.captchaRefresh");
            _lnkRefresh.Margin = new Padding(12, 0, 0, 0);
            _lnkRefresh.Anchor = AnchorStyles.Left;
            // Reuses LoadCaptchaAsync, so a click during a sign-up is ignored by its busy check.
            _lnkRefresh.LinkClicked += async (_, _) => await LoadCaptchaAsync();
            _captchaRow.Controls.Add(_pic, 0, 0);
            _captchaRow.Controls.Add(_lnkRefresh, 1, 0);
            flow.Controls.Add(_captchaRow);
            // The code box accepts at most 8 characters.
            _txtCaptcha = Box(false, 8);
            _hintCaptcha = Hint("register.captchaHint");
            _errCaptcha = ErrLabel();

            // tuổi
            _chkAge = Add(flow, new CheckBox
            {
                Text = _s.Get("register.age"),
                AutoSize = true,
                MaximumSize = new Size(ContentWidth, 0),
                BackColor = Color.Transparent,
                ForeColor = _brand.Text,
                Margin = new Padding(0, 10, 0, 0)
            });
            _lnkTerms = MakeLink("register.terms");
            _lnkTerms.Margin = new Padding(20, 0, 0, 0);
            _lnkTerms.Visible = _termsLink != null;
            _lnkTerms.LinkClicked += (_, _) => _openLink(_termsLink!);
            flow.Controls.Add(_lnkTerms);
            _errAge = ErrLabel();

            // trạng thái chung
            _lblStatus = Add(flow, new Label
            {
                Text = "",
                AutoSize = true,
                MaximumSize = new Size(ContentWidth, 0),
                BackColor = Color.Transparent,
                Font = _fontLabel,
                ForeColor = _brand.Muted,
                Margin = new Padding(0, 10, 0, 0),
                Visible = false
            });

            // nút
            var buttonRow = new TableLayoutPanel
            {
                ColumnCount = 2,
                RowCount = 1,
                Width = ContentWidth,
                Height = 46,
                BackColor = Color.Transparent,
                Margin = new Padding(0, 12, 0, 0)
            };
            // Submit takes 62% of the row and cancel 38%.
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));

            _btnSubmit = new PillButton
            {
                Text = _s.Get("register.submit"),
                Fill = _brand.Accent,
                FillHover = OverlayTheme.Mix(_brand.Accent, Color.Black, 0.12),
                TextColor = _brand.AccentText,
                Border = OverlayTheme.Mix(_brand.Accent, Color.Black, 0.25),
                Radius = 10,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold)
            };
            _btnSubmit.Click += async (_, _) => await SubmitAsync();

            // Surface colour at alpha 240, close to opaque.
            var cancelFill = Color.FromArgb(240, _brand.Surface);
            _btnCancel = new PillButton
            {
                Text = _s.Get("register.cancel"),
                Fill = cancelFill,
                FillHover = Color.FromArgb(255, OverlayTheme.Mix(_brand.Surface, _brand.Accent, 0.12)),
                Border = _brand.Muted,
                TextColor = _brand.Text,
                Radius = 10,
                Dock = DockStyle.Fill,
                Margin = new Padding(0)
            };
            _btnCancel.Click += (_, _) =>
            {
                // Setting DialogResult closes the modal dialog; while a request runs the click
                // does nothing.
                if (!_busy) DialogResult = DialogResult.Cancel;
            };

            buttonRow.Controls.Add(_btnSubmit, 0, 0);
            buttonRow.Controls.Add(_btnCancel, 1, 0);
            flow.Controls.Add(buttonRow);
            // Enter clicks submit and Esc clicks cancel, so both keys go through the same busy
            // checks.
            AcceptButton = _btnSubmit;
            CancelButton = _btnCancel;

            _lnkWeb = MakeLink("register.web");
            _lnkWeb.Margin = new Padding(0, 10, 0, 0);
            _lnkWeb.Visible = _webLink != null;
            _lnkWeb.LinkClicked += (_, _) => _openLink(_webLink!);
            flow.Controls.Add(_lnkWeb);

            Controls.Add(flow);

            // thứ tự Tab cho các ô nhập
            int tab = 0;
            // Tab order is set explicitly because the controls sit in different panels; the
            // refresh link comes between the confirm box and the code box, matching the layout.
            foreach (Control c in new Control[]
            {
                _txtUser, _txtPass, _txtConfirm, _lnkRefresh, _txtCaptcha,
                _chkAge, _lnkTerms, _btnSubmit, _btnCancel, _lnkWeb
            }) c.TabIndex = tab++;
        }

        /// <summary>
        /// Returns the control with its own type so a helper can create, add and assign a field in
        /// one expression.
        /// </summary>
        private static T Add<T>(Control parent, T c) where T : Control
        {
            parent.Controls.Add(c);
            return c;
        }

        /// <summary>
        /// Normal and visited colours match: the accent mixed 35% toward the text colour.
        /// </summary>
        private LinkLabel MakeLink(string key) => new LinkLabel
        {
            Text = _s.Get(key),
            AutoSize = true,
            BackColor = Color.Transparent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            LinkColor = OverlayTheme.Mix(_brand.Accent, _brand.Text, 0.35),
            ActiveLinkColor = _brand.Accent,
            VisitedLinkColor = OverlayTheme.Mix(_brand.Accent, _brand.Text, 0.35),
            Font = _fontLabel
        };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The image is detached before it is disposed, so the picture box never holds a
                // disposed image.
                var img = _pic?.Image;
                if (_pic != null) _pic.Image = null;
                img?.Dispose();
                _fontLabel?.Dispose();
                _fontTitle?.Dispose();
                _fontSmall?.Dispose();
                // The submit button's font is created in BuildUi and held by no field, so it is
                // freed here.
                _btnSubmit?.Font?.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- captcha ----------

        internal async Task LoadCaptchaAsync()
        {
            // A refresh during a sign-up or another fetch returns without doing anything.
            if (_busy) return;
            SetBusy(true);
            SetStatus(_s.Get("register.status.loadingCaptcha"), false);
            try
            {
                var r = await _auth.GetCaptchaAsync();
                switch (r.Status)
                {
                    case CaptchaFetchStatus.Ok:
                        SetStatus("", false);
                        ApplyCaptcha(r.Challenge!);
                        break;
                    case CaptchaFetchStatus.RateLimited:
                        // The server's RetryAfterSeconds fills the seconds slot of the message.
                        SetStatus(_s.Get("register.status.captchaThrottled", ("seconds", r.RetryAfterSeconds)), true);
                        break;
                    case CaptchaFetchStatus.NetworkError:
                        // A network failure is logged only when an exception came with it.
                        if (r.Error != null) LauncherLog.Error("xin mã xác nhận (mạng)", r.Error);
                        SetStatus(_s.Get("register.status.networkError"), true);
                        break;
                    default:
                        SetStatus(_s.Get("register.status.captchaFailed"), true);
                        break;
                }
            }
            catch (Exception ex)
            {
                LauncherLog.Error("xin mã xác nhận", ex);
                SetStatus(_s.Get("register.status.captchaFailed"), true);
            }
            finally
            {
                // Runs on every path, so the form is always usable again after a fetch.
                SetBusy(false);
            }
        }

        /// <summary>
        /// A disabled challenge hides every captcha control and clears the id, so SubmitAsync
        /// neither requires nor sends a code. The typed code and its error are cleared because they
        /// belonged to the previous challenge, and the old image is disposed before any
        /// replacement.
        /// </summary>
        private void ApplyCaptcha(CaptchaChallenge c)
        {
            _captchaEnabled = c.Enabled;
            _captchaId = c.Enabled ? c.Id : null;
            bool show = c.Enabled;
            _lblCaptcha.Visible = _captchaRow.Visible = _txtCaptcha.Visible = _hintCaptcha.Visible = show;
            _txtCaptcha.Text = "";
            SetError(_errCaptcha, "");
            if (_pic.Image != null) { var old = _pic.Image; _pic.Image = null; old.Dispose(); }
            // With no image bytes the frame stays empty while the row stays visible.
            if (!show || c.Image == null) return;
            try
            {
                using var ms = new MemoryStream(c.Image);
                using var src = Image.FromStream(ms);
                // Image.FromStream needs its stream for the image's whole life, so a Bitmap copy
                // is kept and both the stream and the source image can be disposed here.
                _pic.Image = new Bitmap(src); // cắt khỏi memory stream
            }
            catch (ArgumentException ex)  { LauncherLog.Error("đọc ảnh mã xác nhận", ex); }
        }

        // ---------- submit ----------

        internal async Task SubmitAsync()
        {
            // Ignored while a fetch or an earlier submit is running.
            if (_busy) return;
            ClearErrors();
            // A code is required only when captcha is enabled and a challenge id is loaded.
            var errors = RegisterValidator.Validate(
                _s, _txtUser.Text, _txtPass.Text, _txtConfirm.Text,
                _chkAge.Checked, _captchaEnabled && _captchaId != null, _txtCaptcha.Text);
            // Covers an enabled captcha with no loaded challenge, such as a failed or throttled
            // first fetch: the validator did not check the code, so this error blocks the request
            // until a refresh succeeds.
            if (_captchaEnabled && _captchaId == null && !errors.ContainsKey("captcha"))
                errors["captcha"] = _s.Get("register.status.captchaFailed");
            if (errors.Count > 0)
            {
                ShowFieldErrors(errors);
                return;
            }

            SetBusy(true);
            SetStatus(_s.Get("register.status.creating"), false);
            // Captured before the await so the password kept on success is exactly what was sent.
            string pass = _txtPass.Text;
            RegisterResult result;
            try
            {
                var input = new RegisterInput
                {
                    Username = _txtUser.Text.Trim(),
                    Password = pass,
                    PasswordConfirm = _txtConfirm.Text,
                    AgeConfirmed = _chkAge.Checked,
                    CaptchaId = _captchaEnabled ? _captchaId : null,
                    CaptchaCode = _captchaEnabled ? _txtCaptcha.Text.Trim() : null
                };
                result = await _auth.RegisterAsync(input, DeviceId.Get());
            }
            catch (Exception ex)
            {
                LauncherLog.Error("tạo tài khoản", ex);
                // Busy is cleared first so the button text and inputs return before the error
                // shows.
                SetBusy(false);
                SetStatus(_s.Get("status.unexpected"), true);
                return;
            }
            // Cleared before HandleResult because FocusField cannot move focus to a disabled
            // control.
            SetBusy(false);
            HandleResult(result, pass);
        }

        private void HandleResult(RegisterResult res, string password)
        {
            switch (res.Status)
            {
                case RegisterStatus.Success:
                    // The caller reads these properties after the OK result closes the dialog.
                    CreatedUsername = res.Username;
                    CreatedPassword = password;
                    SetStatus("", false);
                    DialogResult = DialogResult.OK;
                    break;

                case RegisterStatus.Rejected:
                    // Applied before the field error because ApplyCaptcha clears the captcha
                    // error; the other order would wipe a server-reported code error.
                    if (res.NewCaptcha != null) ApplyCaptcha(res.NewCaptcha);
                    SetStatus("", false);
                    // A known field gets its message under that field; an unknown or missing field
                    // goes to the status line.
                    if (res.Field != null && FieldLabel(res.Field) is Label fl)
                        SetError(fl, res.Message ?? "");
                    else
                        SetStatus(_s.Get("register.status.rejected", ("message", res.Message ?? "")), true);
                    // Does nothing when the field is null or unknown.
                    FocusField(res.Field);
                    break;

                case RegisterStatus.RateLimited:
                    // Without a server message a generic text with the wait time is shown;
                    // otherwise the server's message is included with the seconds.
                    SetStatus(string.IsNullOrWhiteSpace(res.Message)
                        ? _s.Get("register.status.rateLimited", ("seconds", res.RetryAfterSeconds))
                        : _s.Get("register.status.rateLimitedServer", ("message", res.Message!), ("seconds", res.RetryAfterSeconds)), true);
                    break;

                case RegisterStatus.ServiceUnavailable:
                    SetStatus(_s.Get("register.status.serviceUnavailable"), true);
                    break;

                case RegisterStatus.NetworkError:
                    if (res.Error != null) LauncherLog.Error("tạo tài khoản (mạng)", res.Error);
                    SetStatus(_s.Get("register.status.networkError"), true);
                    break;

                default:
                    SetStatus(_s.Get("register.status.badResponse"), true);
                    break;
            }
        }

        /// <summary>
        /// Maps field keys from the validator and the server reply to error labels; unknown keys
        /// give null.
        /// </summary>
        private Label? FieldLabel(string field) => field switch
        {
            "username"        => _errUser,
            "password"        => _errPass,
            "passwordConfirm" => _errConfirm,
            "captcha"         => _errCaptcha,
            "age"             => _errAge,
            _                 => null
        };

        private void FocusField(string? field)
        {
            Control? c = field switch
            {
                "username"        => _txtUser,
                "password"        => _txtPass,
                "passwordConfirm" => _txtConfirm,
                "captcha"         => _txtCaptcha,
                "age"             => _chkAge,
                _                 => null
            };
            // Hidden controls, such as the code box when captcha is off, are not focused.
            if (c != null && c.Visible) c.Focus();
        }

        /// <summary>
        /// Keys with no label are skipped, and focus goes to the first error in display order
        /// whatever the dictionary order.
        /// </summary>
        private void ShowFieldErrors(System.Collections.Generic.Dictionary<string, string> errors)
        {
            foreach (var kv in errors)
                if (FieldLabel(kv.Key) is Label l) SetError(l, kv.Value);
            // đặt focus vào lỗi đầu tiên theo thứ tự dòng
            foreach (var k in new[] { "username", "password", "passwordConfirm", "captcha", "age" })
                if (errors.ContainsKey(k)) { FocusField(k); break; }
        }

        private void ClearErrors()
        {
            // Also clears the status line, so an old network or server message does not linger.
            foreach (var l in new[] { _errUser, _errPass, _errConfirm, _errCaptcha, _errAge }) SetError(l, "");
            SetStatus("", false);
        }

        private static void SetError(Label l, string text)
        {
            l.Text = text;
            // An empty text hides the label, so it takes no space in the flow layout.
            l.Visible = text.Length > 0;
        }

        private void SetStatus(string msg, bool warn)
        {
            // Warnings use the error colour; progress messages use the muted colour.
            _lblStatus.ForeColor = warn ? _brand.Error : _brand.Muted;
            _lblStatus.Text = msg;
            _lblStatus.Visible = msg.Length > 0;
        }

        /// <summary>
        /// Cancel stays enabled, but its handler checks _busy; the submit text switches to its
        /// in-progress wording.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            _btnSubmit.Enabled = !busy;
            _btnSubmit.Text = _s.Get(busy ? "register.submitting" : "register.submit");
            _lnkRefresh.Enabled = !busy;
            foreach (var c in new Control[] { _txtUser, _txtPass, _txtConfirm, _txtCaptcha, _chkAge })
                c.Enabled = !busy;
        }

        // ---------- test hooks (internal) ----------

        internal Task? InitialLoad => _initial;
        /// <summary>
        /// These accessors read and set control state directly so tests can drive the form without
        /// user input.
        /// </summary>
        internal string UserText { get => _txtUser.Text; set => _txtUser.Text = value; }
        internal string PasswordText { get => _txtPass.Text; set => _txtPass.Text = value; }
        internal string ConfirmText { get => _txtConfirm.Text; set => _txtConfirm.Text = value; }
        internal string CaptchaText { get => _txtCaptcha.Text; set => _txtCaptcha.Text = value; }
        internal bool AgeChecked { get => _chkAge.Checked; set => _chkAge.Checked = value; }
        internal string? CaptchaId => _captchaId;
        internal bool CaptchaVisible => _txtCaptcha.Visible;
        internal bool HasCaptchaImage => _pic.Image != null;
        internal string StatusText => _lblStatus.Text;
        internal bool IsBusy => _busy;
        /// <summary>
        /// Returns an empty string for an unknown field key.
        /// </summary>
        internal string FieldError(string field) => FieldLabel(field)?.Text ?? "";
        internal bool WebLinkVisible => _lnkWeb.Visible;
        /// <summary>
        /// Calls the callback directly, whether or not the link is visible.
        /// </summary>
        internal void RaiseWebLink() => _openLink(_webLink!);
    }
}
