/*
 * Fetches captcha images and registers accounts, reusing the login client's HTTP client, RSA
 * chunking and retry parsing. RegisterAsync builds an encrypted param the same way as login, posts
 * it, and InterpretRegister maps the answer to a RegisterStatus, possibly carrying a fresh
 * captcha. Registration keeps its own block time, so a registration limit never blocks login and
 * the reverse. Parse, Str and Bool read JSON tolerantly, turning malformed or mistyped fields into
 * null or false rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrilaTroCompat;

namespace SolvoVel
{
    /// <summary>
    /// Built only by ParseCaptcha; when Enabled is false, Id and Image stay at their default null
    /// despite their non-nullable types.
    /// </summary>
    public sealed class CaptchaChallenge
    {
        /// <summary>false: server chưa cấu hình CAPTCHA (data.enabled == false) —
        /// Id/Image để trống.</summary>
        public bool Enabled { get; set; }
        public string Id { get; set; }
        /// <summary>Ảnh đã giải mã Base64 (không có tiền tố data:).</summary>
        public byte[] Image { get; set; }
        /// <summary>
        /// Zero when the server omits expiresIn or sends a non-integer.
        /// </summary>
        public int ExpiresInSeconds { get; set; }
    }

    /// <summary>
    /// Challenge is set only with Ok and Error only with NetworkError.
    /// </summary>
    public sealed class CaptchaFetchResult
    {
        public CaptchaFetchStatus Status { get; set; }
        public CaptchaChallenge? Challenge { get; set; }
        public string? Message { get; set; }
        /// <summary>1..3600, chỉ meaningful với RateLimited. Mặc định 60 nếu thiếu hoặc sai.</summary>
        public int RetryAfterSeconds { get; set; }
        public Exception? Error { get; set; }
    }

    /// <summary>
    /// BuildRegisterParam copies these values into the encrypted JSON unchanged, leaving out an
    /// empty CaptchaId or CaptchaCode.
    /// </summary>
    public sealed class RegisterInput
    {
        public string Username { get; set; } = "";
        /// <summary>Plain text.</summary>
        public string Password { get; set; } = "";
        public string PasswordConfirm { get; set; } = "";
        public bool AgeConfirmed { get; set; }
        public string? CaptchaId { get; set; }
        public string? CaptchaCode { get; set; }
    }

    public sealed class RegisterResult
    {
        public RegisterStatus Status { get; set; }
        /// <summary>
        /// Derived from Status alone, so it can never disagree with it.
        /// </summary>
        public bool Success => Status == RegisterStatus.Success;
        public string? Code { get; set; }   // mã API thô (lỗi)
        public string? Field { get; set; }  // trường liên quan, mã API thô, chỉ trên Rejected
        public string? Message { get; set; }
        public string? Username { get; set; }
        /// <summary>
        /// Set only on Rejected when the answer includes a usable captcha object.
        /// </summary>
        public CaptchaChallenge? NewCaptcha { get; set; }
        /// <summary>1..3600, chỉ meaningful với RateLimited. Mặc định 60 nếu thiếu hoặc sai.</summary>
        public int RetryAfterSeconds { get; set; }
        public Exception? Error { get; set; }
    }

    public sealed partial class AuthClient
    {
        public DateTimeOffset RegisterBlockedUntil => _registerBlockedUntil;
        /// <summary>
        /// Written only by InterpretRegister and read only by RegisterAsync.
        /// </summary>
        private DateTimeOffset _registerBlockedUntil = DateTimeOffset.MinValue;

        /// <summary>
        /// Neither reads nor sets _registerBlockedUntil, so a 429 here reports a wait but does not
        /// stop the next call from sending.
        /// </summary>
        public async Task<CaptchaFetchResult> GetCaptchaAsync(CancellationToken ct = default)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get,
                    Combine(_cfg.ApiBaseUrl, _cfg.CaptchaPath));
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                string body = await ReadLimitedAsync(resp, ct).ConfigureAwait(false);
                int http = (int)resp.StatusCode;
                JsonElement? root = Parse(body);
                string? msg = root == null ? null : Str(root.Value, "message");
                // A 429 is decided before the body is examined.
                if (http == 429) return new CaptchaFetchResult { Status = CaptchaFetchStatus.RateLimited, Message = msg, RetryAfterSeconds = ParseRetryAfter(resp) };
                // A disabled captcha still counts as Ok, with Enabled false; malformed data yields
                // BadResponse.
                if (http == 200 && root != null && Bool(root.Value, "success")
                    && root.Value.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.Object
                    && ParseCaptcha(d) is { } ch) return new CaptchaFetchResult { Status = CaptchaFetchStatus.Ok, Challenge = ch };
                return new CaptchaFetchResult { Status = CaptchaFetchStatus.BadResponse, Message = msg };
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            { return new CaptchaFetchResult { Status = CaptchaFetchStatus.NetworkError, Error = ex }; }
        }

        public async Task<RegisterResult> RegisterAsync(RegisterInput input, string deviceId,
            CancellationToken ct = default)
        {
            var now = _clock();
            // Refused locally in the same way as LoginAsync, with the remaining time rounded up.
            if (now < _registerBlockedUntil)
                return new RegisterResult { Status = RegisterStatus.RateLimited, RetryAfterSeconds = (int)Math.Ceiling((_registerBlockedUntil - now).TotalSeconds) };
            // Outside the try, so a payload that is too long throws to the caller.
            string param = BuildRegisterParam(input, deviceId);
            try
            {
                using var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("param", param) });
                using var req = new HttpRequestMessage(HttpMethod.Post,
                    Combine(_cfg.ApiBaseUrl, _cfg.RegisterApiPath)) { Content = content };
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                string body = await ReadLimitedAsync(resp, ct).ConfigureAwait(false);
                return InterpretRegister(resp, body);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
            { return new RegisterResult { Status = RegisterStatus.NetworkError, Error = ex }; }
        }

        /// <summary>Ánh xạ phản hồi đăng ký.</summary>
        private RegisterResult InterpretRegister(HttpResponseMessage resp, string body)
        {
            int http = (int)resp.StatusCode;
            JsonElement? root = Parse(body);
            // Without a JSON object a 5xx status still reads as ServiceUnavailable; any other
            // status is BadResponse.
            if (root == null) return new RegisterResult { Status = http >= 500 ? RegisterStatus.ServiceUnavailable : RegisterStatus.BadResponse };
            var r = root.Value;
            string? code = Str(r, "code"), message = Str(r, "message"), field = Str(r, "field");
            if (http == 200 && Bool(r, "success"))
            {
                string? username = r.TryGetProperty("data", out JsonElement d) && d.ValueKind == JsonValueKind.Object ? Str(d, "username") : null;
                // Success without data.username is BadResponse.
                return string.IsNullOrEmpty(username) ? new RegisterResult { Status = RegisterStatus.BadResponse } : new RegisterResult { Status = RegisterStatus.Success, Username = username };
            }
            // Three codes start a block besides 429; a 400 with captcha_blocked and Retry-After of
            // 120 blocks registration for 120 seconds.
            if (http == 429 || code == "too_many_requests" || code == "captcha_blocked" || code == "register_limit")
            {
                int retry = ParseRetryAfter(resp);
                _registerBlockedUntil = _clock().AddSeconds(retry);
                return new RegisterResult { Status = RegisterStatus.RateLimited, Code = code, Message = message, RetryAfterSeconds = retry };
            }
            // Checked after the rate limit, so a 503 carrying register_limit is RateLimited.
            if (code == "service_unavailable" || http >= 500) return new RegisterResult { Status = RegisterStatus.ServiceUnavailable, Code = code, Message = message };
            // A 400 without a code falls through to BadResponse.
            if (http == 400 && code != null) // validation / captcha: mã API thô + thông điệp API thô, có thể kèm captcha mới
            {
                CaptchaChallenge? ch = r.TryGetProperty("captcha", out JsonElement c) && c.ValueKind == JsonValueKind.Object ? ParseCaptcha(c) : null;
                return new RegisterResult { Status = RegisterStatus.Rejected, Code = code, Field = field, Message = message, NewCaptcha = ch };
            }
            return new RegisterResult { Status = RegisterStatus.BadResponse };
        }

        /// <summary>
        /// Tham số đăng ký, cùng JSON → UTF‑8 → chia theo byte → RSA → BASE64 như đăng nhập.
        /// JSON: {username,password,passwordConfirm,ageConfirmed,captchaId,captchaCode,deviceid,ts,nonce}.
        /// </summary>
        public string BuildRegisterParam(RegisterInput input, string deviceId)
        {
            var jo = new Dictionary<string, object?>
            {
                ["username"] = input.Username,
                ["password"] = input.Password,
                ["passwordConfirm"] = input.PasswordConfirm,
                ["ageConfirmed"] = input.AgeConfirmed,
                ["deviceid"] = deviceId,
                ["ts"] = _clock().ToUnixTimeSeconds(),
                ["nonce"] = NewNonce()
            };
            // Left out when empty, so payloads for a disabled captcha carry no captcha keys at
            // all.
            if (!string.IsNullOrEmpty(input.CaptchaId)) jo["captchaId"] = input.CaptchaId;
            if (!string.IsNullOrEmpty(input.CaptchaCode)) jo["captchaCode"] = input.CaptchaCode;
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(jo, new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            return Convert.ToBase64String(EncryptChunks(jsonBytes));
        }

        /// <summary>data hỏng → null (ảnh/id không dùng được), để bên gọi quy về BAD_RESPONSE/lỗi dịch vụ.
        /// data.enabled == false (captcha chưa cấu hình phía server) → CaptchaChallenge tối thiểu Enabled=false.</summary>
        private static CaptchaChallenge? ParseCaptcha(JsonElement data)
        {
            // Only an explicit false disables; a missing enabled field is treated as enabled and
            // then requires both id and image.
            if (data.TryGetProperty("enabled", out JsonElement en) && en.ValueKind == JsonValueKind.False)
                return new CaptchaChallenge { Enabled = false };
            string? id = Str(data, "id"), image = Str(data, "image");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(image)) return null;
            byte[] bytes;
            // Invalid Base64 gives null: GetCaptchaAsync then reports BadResponse, while
            // InterpretRegister stays Rejected without NewCaptcha.
            try { bytes = Convert.FromBase64String(image); } catch (FormatException) { return null; }
            int expiresIn = data.TryGetProperty("expiresIn", out JsonElement e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int t) ? t : 0;
            return new CaptchaChallenge { Enabled = true, Id = id!, Image = bytes, ExpiresInSeconds = expiresIn };
        }

        /// <summary>
        /// Clone lets the returned element outlive the JsonDocument disposed on return; a root that
        /// is not an object, such as an array, gives null.
        /// </summary>
        private static JsonElement? Parse(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                return doc.RootElement.ValueKind == JsonValueKind.Object ? doc.RootElement.Clone() : null;
            }
            catch (JsonException) { return null; }
        }
        /// <summary>
        /// Null when the property is missing or not a string, for example a number.
        /// </summary>
        private static string? Str(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// True only for a JSON true literal; the string "true" or the number 1 gives false.
        /// </summary>
        private static bool Bool(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.True;
    }
}
