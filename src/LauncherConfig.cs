/*
 * Holds the launcher's settings as read from launcher.config.json by Load. Every property has a
 * default, so a missing file or a missing key still gives a usable config. The link properties go
 * through Link and SafeLink, which turn a configured value or a default path into an absolute web
 * URL, or into null when the link is hidden or unusable.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>
    /// Thrown when launcher.config.json cannot be read; the message is meant for users.
    /// </summary>
    public sealed class LauncherConfigException : Exception
    {
        public LauncherConfigException(string message, Exception inner) : base(message, inner) { }
    }

    public sealed class LauncherConfig
    {
        public string ApiBaseUrl { get; set; } = "https://launcher.brilatro.example";

        public string LoginPath { get; set; } = "/api/lite/login";
        public string ServerListPath { get; set; } = "/api/serverlist";
        public string RegisterApiPath { get; set; } = "/api/lite/register";

        public string Rsa1PublicN { get; set; } = "";
        public string Rsa1PublicE { get; set; } = "65537";
        public string CaptchaPath { get; set; } = "/api/lite/captcha";

        // ---- Website links ----

        public const string RegisterPathDefault = "/dang-ky";
        public const string ForgotPathDefault = "/dang-nhap";
        public const string HomePathDefault = "/";
        /// <summary>Sentinel in launcher.config.json meaning: do not show this link.</summary>
        public const string HideLink = "-";

        public string RegisterUrl { get; set; }
        public string ForgotPasswordUrl { get; set; }
        public string HomeUrl { get; set; }
        public string ZaloUrl { get; set; }

        /// <summary>
        /// Hosts of the game whose Flash storage quota the launcher keeps raised, one settings file per host.
        /// </summary>
        public string[] GameCacheHosts { get; set; }

        public string RegisterLink => Link(RegisterUrl, RegisterPathDefault);
        public string ForgotPasswordLink => Link(ForgotPasswordUrl, ForgotPathDefault);
        public string HomeLink => Link(HomeUrl, HomePathDefault);
        public string TermsLink => Link(null, "/chinh-sach/dieu-khoan");
        /// <summary>
        /// ZaloLink has no default path, so an empty ZaloUrl yields null.
        /// </summary>
        public string ZaloLink => Link(ZaloUrl, null);

        /// <returns>
        /// An absolute http(s) URL, or null for an empty configured value, the hide sentinel, or anything
        /// that is not a safe web link.
        /// </returns>
        private string Link(string configured, string defaultPath)
        {
            // A whitespace-only value counts as unset; a configured value is trimmed before the
            // sentinel and prefix checks.
            string v = string.IsNullOrWhiteSpace(configured) ? defaultPath : configured.Trim();
            if (v == HideLink) return null;
            // Root-relative → against ApiBaseUrl's scheme and authority.
            if (v != null && v.StartsWith('/') && !v.StartsWith("//"))
            {
                // For example, with the default ApiBaseUrl and no RegisterUrl, RegisterPathDefault
                // becomes the base's scheme and host followed by that path. An unparsable
                // ApiBaseUrl gives null, and a value starting with "//" is not joined and reaches
                // SafeLink unchanged.
                v = Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var baseUri)
                    ? baseUri.GetLeftPart(UriPartial.Authority) + v
                    : null;
            }
            return SafeLink(v);
        }

        /// <summary>Absolute http(s) with a host and no userinfo, else null.</summary>
        public static string SafeLink(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri u)) return null;
            // Every scheme but http and https, such as file or javascript, gives null.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return null;
            if (string.IsNullOrEmpty(u.Host) || !string.IsNullOrEmpty(u.UserInfo)) return null;
            // Returns the parsed, normalized form of the URL rather than the input text.
            return u.AbsoluteUri;
        }

        public bool HideProjectorMenu { get; set; } = true;

        public string ClientExe { get; set; } = "Client.exe";

        public string UpdateManifestUrl { get; set; } = "https://launcher.brilatro.example/updates/version.json";

        public string UpdatePublicKeyXml { get; set; } = "";

        public const string FileName = "launcher.config.json";

        public static LauncherConfig Load(string baseDir = null)
        {
            string dir = baseDir ?? AppContext.BaseDirectory;
            string path = Path.Combine(dir, FileName);
            // The embedded copy is used only for the application's own directory.
            string embedded = File.Exists(path) ? null : EmbeddedFiles.IsAppDir(baseDir) ? EmbeddedFiles.ReadText(FileName) : null;
            if (embedded != null || File.Exists(path))
            {
                try
                {
                    // Property names match case-insensitively; the embedded text is parsed when
                    // present, otherwise the file's contents.
                    var cfg = JsonSerializer.Deserialize<LauncherConfig>(embedded ?? File.ReadAllText(path),
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    // A JSON literal null deserializes to null and falls through to the defaults.
                    if (cfg != null) return cfg;
                }
                catch (Exception ex)
                {
                    // Any read or parse failure becomes LauncherConfigException with the original
                    // as its inner exception, and ErrorText.StartupReason maps that type to its
                    // config-file message.
                    throw new LauncherConfigException("Tệp launcher.config.json bị hỏng hoặc sai định dạng. " +
                        "Hãy cài lại launcher.", ex);
                }
            }
            // Reached when there is neither a file nor an embedded copy, or when the JSON was
            // null.
            return new LauncherConfig();
        }
    }
}
