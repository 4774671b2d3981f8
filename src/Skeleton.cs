// TEMPORARY compile skeleton: every class here is replaced by its own file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SolvoVel
{
    public sealed class Strings
    {
        public Strings(IDictionary<string, string> table, string language) => throw new NotImplementedException();
        public static Strings Load(Brand brand) => throw new NotImplementedException();
        public string Get(string key, params (string Name, object Value)[] args) => throw new NotImplementedException();
    }
    public sealed class Brand
    {
        public static Brand Load() => throw new NotImplementedException();
        public string DisplayName { get; private set; } = "";
        public Color Background, Surface, Text, Muted, Accent, AccentText, Error;
        public float PanelLeft { get; private set; } = 0.66f;
        public Icon? LoadIcon() => throw new NotImplementedException();
        public Image? LoadBackground() => throw new NotImplementedException();
        public Image? LoadLogo() => throw new NotImplementedException();
    }
    public static class EmbeddedFiles
    {
        public static string? ReadText(string name) => throw new NotImplementedException();
        public static bool IsAppDir(string? dir) => throw new NotImplementedException();
    }
    public sealed class PillButton : Control, IButtonControl
    {
        public Color Fill { get; set; }
        public Color FillHover { get; set; }
        public Color TextColor { get; set; }
        public Color Border { get; set; }
        public int Radius { get; set; }
        public static GraphicsPath Rounded(Rectangle r, int radius) => throw new NotImplementedException();
        public DialogResult DialogResult { get; set; }
        public void NotifyDefault(bool value) => throw new NotImplementedException();
        public void PerformClick() => throw new NotImplementedException();
    }
    public sealed class SavedAccount
    {
        public string Username { get; set; } = "";
        public string ServerId { get; set; } = "";
        public DateTime LastLogin { get; set; }
        public string? EncPassword { get; set; }
    }
    public sealed class AccountStore
    {
        public static string DefaultDataDir => throw new NotImplementedException();
        public AccountStore(string? dataDir) => throw new NotImplementedException();
        public IReadOnlyList<SavedAccount> Accounts => throw new NotImplementedException();
        public void Save(string username, string password, string serverId, bool remember) => throw new NotImplementedException();
        public SavedAccount? Find(string username) => throw new NotImplementedException();
        public string PasswordFor(string username) => throw new NotImplementedException();
        public void Clear() => throw new NotImplementedException();
    }
    public static class DeviceId
    {
        public static string Get() => throw new NotImplementedException();
    }
    public sealed class CacheCleaner
    {
        public sealed class ClearResult { public int Deleted { get; set; } public int Failed { get; set; } }
        public static string DefaultFlashRoot => throw new NotImplementedException();
        public CacheCleaner(string? flashRoot = null, string? dataDir = null) => throw new NotImplementedException();
        public static string? NormalizeHost(string? raw) => throw new NotImplementedException();
        public void RememberHostOf(string? playUrl) => throw new NotImplementedException();
        public ClearResult Clear(LauncherConfig cfg) => throw new NotImplementedException();
    }
    public static class UpdateApply
    {
        public sealed class ApplyResult { }
        public static Version Normalize(Version v) => throw new NotImplementedException();
        public static Version ParseVersion(string s) => throw new NotImplementedException();
        public static bool IsAllowedUpdateUrl(string url) => throw new NotImplementedException();
        public static System.Security.Cryptography.RSA LoadPublicKey(string xml) => throw new NotImplementedException();
        public static string Sha256Hex(byte[] data) => throw new NotImplementedException();
        public static UpdatePackageInfo Validate(byte[] package, byte[] signature, string publicKeyXml, Version current, string? expectedVersion, UpdateLimits? limits) => throw new NotImplementedException();
        public static string WorkDir(string appDir) => throw new NotImplementedException();
        public static void Log(string appDir, string text) => throw new NotImplementedException();
        public static ApplyResult Apply(byte[] package, byte[] signature, string publicKeyXml, Version current, string appDir, string? expectedVersion, UpdateLimits limits) => throw new NotImplementedException();
        public static void StartNewAndConfirm(ApplyResult result, string[]? args) => throw new NotImplementedException();
        public static void Rollback(string appDir) => throw new NotImplementedException();
        public static void Commit(string appDir) => throw new NotImplementedException();
    }
}

namespace SolvoVel.Overlay
{
    internal enum OverlayMode { Hidden }
    internal readonly record struct OverlayDecision(OverlayMode Mode, bool Toggle, bool Table, bool Ruler);
    internal static class OverlayVisibility
    {
        public static OverlayDecision Decide(bool tableOpen, bool rulerOn, bool attached, bool found, bool minimized, bool foreground) => throw new NotImplementedException();
    }
    public sealed class OverlayTheme
    {
        public OverlayTheme(Brand brand) => throw new NotImplementedException();
        public static Color Mix(Color a, Color b, double t) => throw new NotImplementedException();
    }
    internal sealed class OverlaySettings
    {
        public static OverlaySettings Load(string? dataDir) => throw new NotImplementedException();
        public void Save() => throw new NotImplementedException();
        public bool? RulerOn { get; set; }
        public int? TableX { get; set; }
        public int? TableY { get; set; }
        public string? TableMonitor { get; set; }
        public int TableDpi { get; set; }
        public void RememberPosition(Point location, string monitor, Rectangle workArea, int dpi) => throw new NotImplementedException();
        public Point? RestorePosition(Rectangle? workArea, int dpi) => throw new NotImplementedException();
    }
    internal sealed class ProjectorMenu : IDisposable
    {
        public ProjectorMenu(bool hide) => throw new NotImplementedException();
        public void Start() => throw new NotImplementedException();
        public void Stop() => throw new NotImplementedException();
        public void Poll(IntPtr hwnd) => throw new NotImplementedException();
        public void Dispose() => throw new NotImplementedException();
    }
    internal sealed class ToggleButtonForm : Form
    {
        public ToggleButtonForm(OverlayTheme theme, string text) => throw new NotImplementedException();
        public bool Active { get; set; }
        public event Action? Clicked;
        public Size Measure(int height) => throw new NotImplementedException();
    }
    internal sealed class RulerForm : Form
    {
        public RulerForm(RulerSpec spec, OverlayTheme theme) => throw new NotImplementedException();
        public void Place(Rectangle r) => throw new NotImplementedException();
        public void SetSpec(RulerSpec spec) => throw new NotImplementedException();
        public static Bitmap Draw(Size size, RulerSpec spec, OverlayTheme theme) => throw new NotImplementedException();
    }
    internal sealed class ShotTableForm : Form
    {
        public ShotTableForm(ShotTable table, OverlayTheme theme, Strings strings) => throw new NotImplementedException();
        public bool RulerOn { get; set; }
        public double Wind => throw new NotImplementedException();
        public Point WindUpPoint => throw new NotImplementedException();
        public Point ResetPoint => throw new NotImplementedException();
        public Rectangle InputBounds => throw new NotImplementedException();
        public event Action? CloseClicked, RulerClicked, ResetClicked;
        public event Action<Point>? Moved;
        public void StepWind(int delta) => throw new NotImplementedException();
        public void SetTable(ShotTable table) => throw new NotImplementedException();
        public void SetDemoScale(float? scale) => throw new NotImplementedException();
        public void KeepInputOnTop() => throw new NotImplementedException();
    }
}
