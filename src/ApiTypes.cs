/*
 * The results that AuthClient and AuthRegister hand to the launcher: a game server from the list,
 * a login answer mapped to a LoginStatus, the captcha and sign-up statuses, and the exception for
 * a server list that cannot be had.
 */
using System;

namespace SolvoVel
{
    /// <summary>Một máy chủ game trong danh sách. Chỉ máy chủ "online" cho đăng nhập.</summary>
    public sealed record ServerInfo(int Id, string Name, string Status, string? Description)
    {
        public bool IsOnline => string.Equals(Status, "online", StringComparison.OrdinalIgnoreCase);
    }

    public enum LoginStatus { Success, LoginFailed, RateLimited, ServerUnavailable, ServiceUnavailable, NetworkError, BadResponse }

    /// <summary>
    /// PlayUrl, Token and ExpiresIn come only with Success, RetryAfterSeconds only with RateLimited and
    /// Error only with NetworkError.
    /// </summary>
    public sealed class LoginResult
    {
        public LoginStatus Status { get; init; }
        public string? Message { get; init; }
        public string? PlayUrl { get; init; }
        public string? Token { get; init; }
        public int ExpiresIn { get; init; }
        public int RetryAfterSeconds { get; init; }
        public Exception? Error { get; init; }
    }

    public enum CaptchaFetchStatus { Ok, RateLimited, BadResponse, NetworkError }

    public enum RegisterStatus { Success, Rejected, RateLimited, ServiceUnavailable, NetworkError, BadResponse }

    /// <summary>Lỗi khi tải danh sách máy chủ (HTTP, mạng hoặc nội dung hỏng).</summary>
    public sealed class LauncherApiException : Exception
    {
        public LauncherApiException(string message) : base(message) { }
        public LauncherApiException(string message, Exception inner) : base(message, inner) { }
    }
}
