/*
 * Signs players in, lists game servers and prepares request payloads for the account service. Each
 * outgoing payload is a JSON object of credentials, a timestamp and a random nonce, serialized to
 * UTF-8, split into RSA PKCS#1 blocks and Base64-encoded into one form field named param. Every
 * response goes through ReadLimitedAsync and is then mapped to a status value instead of an
 * exception, except for caller cancellation. A rate-limit answer stores a time in _blockedUntil,
 * and later LoginAsync calls refuse locally until that time passes on the injected clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrilaTroCompat;

namespace SolvoVel
{
    public sealed partial class AuthClient : IDisposable
    {
        /// <summary>
        /// With a 2048-bit key, k is 256 and each block holds up to 245 plaintext bytes, so a JSON
        /// payload of up to 980 bytes fits; a longer one raises error.payloadTooLong.
        /// </summary>
        public const int MaxChunks = 4;
        public const int DefaultRetryAfterSeconds = 60;
        public const int MaxRetryAfterSeconds = 3600;
        private const int MaxBodyBytes = 64 * 1024;
        private readonly LauncherConfig _cfg;
        private readonly Strings _s;
        private readonly HttpClient _http;
        private readonly bool _ownsHttp;
        private readonly Func<DateTimeOffset> _clock;
        private readonly RSA _rsa;
        /// <summary>
        /// Modulus length in bytes, rounded up from KeySize; a 2048-bit key gives 256. Every
        /// ciphertext block must be exactly this long.
        /// </summary>
        private readonly int _k;
        /// <summary>
        /// Login-only block time, written by Interpret on a rate-limit answer and read by
        /// LoginAsync before any request is built; MinValue means no block.
        /// </summary>
        private DateTimeOffset _blockedUntil = DateTimeOffset.MinValue;

        /// <summary>
        /// Created on first use and reused by every instance built without a handler; Dispose never
        /// disposes it. Redirects are off, so a 3xx answer reaches Interpret with its own status
        /// and usually maps to BadResponse.
        /// </summary>
        private static readonly Lazy<HttpClient> _sharedHttp = new Lazy<HttpClient>(() =>
            CreateClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, AllowAutoRedirect = false }));

        public AuthClient(LauncherConfig cfg, Strings? strings = null, HttpMessageHandler? handler = null,
            Func<DateTimeOffset>? clock = null)
        {
            _cfg = cfg; _s = strings ?? new Strings(new Dictionary<string, string>(), ""); _clock = clock ?? (() => DateTimeOffset.UtcNow);
            if (string.IsNullOrWhiteSpace(cfg.ApiBaseUrl) || !Uri.TryCreate(cfg.ApiBaseUrl, UriKind.Absolute, out Uri? u)
                || (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
                throw new InvalidOperationException(_s.Get("error.httpsRequired"));
            if (string.IsNullOrWhiteSpace(cfg.Rsa1PublicN))
                throw new InvalidOperationException(_s.Get("error.rsaMissing"));
            try
            {
                _rsa = RSA.Create();
                // DecimalToBigEndian turns the decimal strings into unsigned big-endian bytes; the
                // exponent defaults to 65537 when blank, and any parse or import failure of either
                // number becomes error.rsaInvalid.
                _rsa.ImportParameters(new RSAParameters
                {
                    Modulus = DecimalToBigEndian(cfg.Rsa1PublicN),
                    Exponent = DecimalToBigEndian(string.IsNullOrWhiteSpace(cfg.Rsa1PublicE) ? "65537" : cfg.Rsa1PublicE)
                });
                _k = (_rsa.KeySize + 7) / 8;
            }
            catch (Exception ex) when (ex is System.FormatException or CryptographicException or ArgumentException or OverflowException)
            { throw new InvalidOperationException(_s.Get("error.rsaInvalid")); }
            // A caller-supplied handler gets its own client, which Dispose releases; CreateClient
            // passes false, so the handler itself is never disposed here.
            if (handler == null) { _http = _sharedHttp.Value; }
            else { _http = CreateClient(handler); _ownsHttp = true; }
        }

        /// <summary>
        /// The 20-second timeout surfaces as TaskCanceledException while the caller's token is not
        /// cancelled, which the public methods report as NetworkError.
        /// </summary>
        private static HttpClient CreateClient(HttpMessageHandler h) => new HttpClient(h, false)
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        public void Dispose() { _rsa.Dispose(); if (_ownsHttp) _http.Dispose(); }

        public DateTimeOffset BlockedUntil => _blockedUntil;

        public async Task<LoginResult> LoginAsync(string username, string password, string serverId,
            string deviceId, CancellationToken ct = default)
        {
            var now = _clock();
            // Refused without a request; a remaining 12.3 seconds is reported as 13.
            if (now < _blockedUntil)
                return new LoginResult { Status = LoginStatus.RateLimited, RetryAfterSeconds = (int)Math.Ceiling((_blockedUntil - now).TotalSeconds) };
            // Built outside the try, so a payload-too-long InvalidOperationException reaches the
            // caller instead of becoming NetworkError.
            string param = BuildParam(username, password, serverId, deviceId);
            try
            {
                using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("param", param) });
                using var req = new HttpRequestMessage(HttpMethod.Post, Combine(_cfg.ApiBaseUrl, _cfg.LoginPath)) { Content = content };
                // Headers-only completion lets ReadLimitedAsync stream the body under its 64 KiB
                // cap instead of buffering it whole.
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                string body = await ReadLimitedAsync(resp, ct).ConfigureAwait(false);
                return Interpret(resp, body);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
            { return new LoginResult { Status = LoginStatus.NetworkError, Error = ex }; }
        }

        /// <summary>
        /// Fields are read leniently: a missing or wrongly typed field keeps its null or zero
        /// default, and a non-JSON body leaves parsedJson false so only the HTTP status decides.
        /// </summary>
        private LoginResult Interpret(HttpResponseMessage resp, string body)
        {
            int http = (int)resp.StatusCode;
            string? code = null, message = null, playUrl = null, token = null;
            bool success = false;
            int expiresIn = 0;
            bool parsedJson = false;
            try
            {
                using var doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    parsedJson = true;
                    success = root.TryGetProperty("success", out JsonElement sEl) && sEl.ValueKind == JsonValueKind.True;
                    if (root.TryGetProperty("code", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.String)
                        code = cEl.GetString();
                    if (root.TryGetProperty("message", out JsonElement mEl) && mEl.ValueKind == JsonValueKind.String)
                        message = mEl.GetString();
                    if (root.TryGetProperty("data", out JsonElement dEl) && dEl.ValueKind == JsonValueKind.Object)
                    {
                        if (dEl.TryGetProperty("playUrl", out JsonElement pEl) && pEl.ValueKind == JsonValueKind.String)
                            playUrl = pEl.GetString();
                        if (dEl.TryGetProperty("token", out JsonElement tEl) && tEl.ValueKind == JsonValueKind.String)
                            token = tEl.GetString();
                        if (dEl.TryGetProperty("expiresIn", out JsonElement eEl) && eEl.ValueKind == JsonValueKind.Number && eEl.TryGetInt32(out int seconds))
                            expiresIn = seconds;
                    }
                }
            }
            catch (JsonException) { /* thân lỗi/không phải JSON */ }

            if (http == 200 && parsedJson && success)
            {
                // A success answer without playUrl is not treated as a sign-in.
                if (string.IsNullOrEmpty(playUrl)) return new LoginResult { Status = LoginStatus.BadResponse };
                return new LoginResult { Status = LoginStatus.Success, PlayUrl = playUrl, Token = token, ExpiresIn = expiresIn };
            }
            // Checked before the other codes, and either signal is enough; for example a 401
            // carrying too_many_requests is RateLimited and blocks later calls.
            if (code == "too_many_requests" || http == 429)
            {
                int retry = ParseRetryAfter(resp);
                _blockedUntil = _clock().AddSeconds(retry);
                return new LoginResult { Status = LoginStatus.RateLimited, Message = message, RetryAfterSeconds = retry };
            }
            // The code is checked before the status, so a 503 with server_unavailable yields
            // ServerUnavailable rather than ServiceUnavailable.
            if (code == "server_unavailable") return new LoginResult { Status = LoginStatus.ServerUnavailable, Message = message };
            if (code == "service_unavailable" || http >= 500) return new LoginResult { Status = LoginStatus.ServiceUnavailable, Message = message };
            if (code == "login_failed" || http == 401) return new LoginResult { Status = LoginStatus.LoginFailed, Message = message };
            // Everything else, such as 3xx, a 403 with no known code, or success:true on a non-200
            // status, ends here.
            return new LoginResult { Status = LoginStatus.BadResponse };
        }

        /// <summary>
        /// Delta takes precedence over Date, a date is measured against the injected clock, and a
        /// missing header means 60. The result is rounded up and clamped: 90.2 gives 91, a past
        /// date gives 1, two hours gives 3600.
        /// </summary>
        private int ParseRetryAfter(HttpResponseMessage resp)
        {
            System.Net.Http.Headers.RetryConditionHeaderValue? ra = resp.Headers.RetryAfter;
            double seconds = DefaultRetryAfterSeconds;
            if (ra?.Delta is TimeSpan d) seconds = d.TotalSeconds;
            else if (ra?.Date is DateTimeOffset date) seconds = (date - _clock()).TotalSeconds;
            return (int)Compat.Clamp(Math.Ceiling(seconds), 1, MaxRetryAfterSeconds);
        }

        public async Task<IReadOnlyList<ServerInfo>> GetServersAsync(CancellationToken ct = default)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, Combine(_cfg.ApiBaseUrl, _cfg.ServerListPath));
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                string body = await ReadLimitedAsync(resp, ct).ConfigureAwait(false);
                // The status becomes the message, for example "HTTP 503", and the catch below
                // rethrows it unchanged.
                if (!resp.IsSuccessStatusCode) throw new LauncherApiException($"HTTP {(int)resp.StatusCode}");
                return ParseServers(body);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (LauncherApiException) { throw; }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
            { throw new LauncherApiException("Lỗi mạng khi tải danh sách máy chủ.", ex); }
        }

        /// <summary>
        /// The whole answer is rejected unless success is true and data.servers is an array; single
        /// bad entries are only skipped.
        /// </summary>
        public static IReadOnlyList<ServerInfo> ParseServers(string body)
        {
            var list = new List<ServerInfo>();
            try
            {
                using var doc = JsonDocument.Parse(body);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("success", out JsonElement sEl) || sEl.ValueKind != JsonValueKind.True
                    || !root.TryGetProperty("data", out JsonElement dEl) || dEl.ValueKind != JsonValueKind.Object
                    || !dEl.TryGetProperty("servers", out JsonElement arr) || arr.ValueKind != JsonValueKind.Array)
                    throw new LauncherApiException("serverlist");
                foreach (JsonElement item in arr.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object) continue;
                    // Entries without an integer id are dropped silently.
                    if (!item.TryGetProperty("id", out JsonElement idEl) || !idEl.TryGetInt32(out int id)) continue;
                    string name = item.TryGetProperty("name", out JsonElement nEl) && nEl.ValueKind == JsonValueKind.String ? nEl.GetString() ?? "" : "";
                    string status = item.TryGetProperty("status", out JsonElement stEl) && stEl.ValueKind == JsonValueKind.String ? stEl.GetString() ?? "" : "";
                    string? desc = item.TryGetProperty("description", out JsonElement desEl) && desEl.ValueKind == JsonValueKind.String ? desEl.GetString() : null;
                    // A blank name is replaced by the id, so {"id":7} lists as "7".
                    list.Add(new ServerInfo(id, string.IsNullOrWhiteSpace(name) ? id.ToString(CultureInfo.InvariantCulture) : name, status, desc));
                }
            }
            catch (JsonException jex) { throw new LauncherApiException("serverlist", jex); }
            return list;
        }

        /// <summary>
        /// param    = BASE64( C_1 || C_2 || … ), Cᵢ = RSA/PKCS#1 (MSB‑first).
        /// </summary>
        public string BuildParam(string username, string password, string serverId, string deviceId)
        {
            // NumberStyles.None turns only plain digits into a JSON number: "12" becomes 12, while
            // "+12", " 12" or a value too large for int is sent as a string.
            object serverField = int.TryParse(serverId, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : serverId;
            var jo = new Dictionary<string, object?>
            {
                ["username"] = username,
                ["password"] = password,
                ["serverid"] = serverField,
                ["deviceid"] = deviceId,
                ["ts"] = _clock().ToUnixTimeSeconds(),
                ["nonce"] = NewNonce()
            };
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(jo, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            return Convert.ToBase64String(EncryptChunks(jsonBytes));
        }

        public static string NewNonce() => Compat.ToHexLower(Compat.RandomBytes(16));

        /// <summary>Chia theo byte: mỗi đoạn ≤ k−11, mã hóa RSA, nối thành param duy nhất.</summary>
        private byte[] EncryptChunks(byte[] data)
        {
            // PKCS#1 v1.5 padding takes 11 bytes per block; 300 JSON bytes under a 2048-bit key
            // need (300+244)/245 = 2 blocks, giving 512 output bytes.
            int maxPlain = _k - 11;
            int chunkCount = (data.Length + maxPlain - 1) / maxPlain;
            if (chunkCount > MaxChunks) throw new InvalidOperationException(_s.Get("error.payloadTooLong"));
            using var ms = new MemoryStream(chunkCount * _k);
            for (int off = 0; off < data.Length; off += maxPlain)
            {
                byte[] plain = data.AsSpan(off, Math.Min(maxPlain, data.Length - off)).ToArray();
                byte[] enc = _rsa.Encrypt(plain, RSAEncryptionPadding.Pkcs1);
                // The blocks are concatenated without separators, so each must be exactly k bytes
                // for the payload to split back into blocks.
                if (enc.Length != _k) throw new CryptographicException();
                ms.Write(enc);
            }
            return ms.ToArray();
        }

        private static string Combine(string baseUrl, string path) => baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

        private static async Task<string> ReadLimitedAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            using Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[8192];
            int read;
            while ((read = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
            {
                // The read that would pass 64 KiB and everything after it are discarded; a
                // truncated JSON body then fails to parse and is reported as BadResponse.
                if (ms.Length + read > MaxBodyBytes) break; // vượt giới hạn thì cắt, coi như BAD_RESPONSE
                ms.Write(buf, 0, read);
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>Decimal ASCII → big‑endian.</summary>
        private static byte[] DecimalToBigEndian(string dec)
            => BigInteger.Parse("0" + dec.Trim(), CultureInfo.InvariantCulture).ToByteArray(true, true);
    }
}
