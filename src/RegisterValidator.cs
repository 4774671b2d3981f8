/*
 * Checks sign-up input on the client and returns a map from field name to localized message, where
 * an empty map means the form passed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SolvoVel
{
    /// <summary>
    /// 가입 폼 입력 검증(클라이언트 측). 비번 bcrypt 한계는 72byte(바이트).
    /// </summary>
    public static class RegisterValidator
    {
        /// <summary>
        /// This limit is in bytes, not characters, because it is checked with the UTF-8 byte count:
        /// 30 Korean syllables at 3 bytes each make 90 bytes, which fails even though that is far
        /// under 128 characters.
        /// </summary>
        public const int PasswordMaxBytes = 72;
        public const int InputMaxChars = 128;

        /// <summary>
        /// 아이디: /^[a-z0-9_]+$/, 4-20자(자모는 소문자로 받음).
        /// 통과된 name만 반환하며, 아니면 null.
        /// </summary>
        public static string NormalizeUserName(string input)
        {
            // The length cap is applied before Trim, so surrounding spaces count toward the 128
            // characters.
            if (input == null || input.Length > InputMaxChars) return null;
            // Lowercasing comes before matching, so "User_01" becomes "user_01" and passes, and
            // callers get back this normalized form rather than the raw input.
            var normalized = input.Trim().ToLowerInvariant();
            return UserNamePattern.IsMatch(normalized) ? normalized : null;
        }

        /// <summary>필드별 검증 오류 메시지(로컬라이즈 key로 얻음). 비어 있으면 통과.</summary>
        public static Dictionary<string, string> Validate(
            Strings s, string username, string password, string confirm,
            bool ageConfirmed, bool captchaRequired, string captchaCode)
        {
            // Each field gets at most one message. For the password, the first failing rule wins
            // in this order: empty, too long, control characters, same as the user name.
            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            var normalized = NormalizeUserName(username);
            if (normalized == null)
                errors["username"] = s.Get("register.err.username");

            // A null password is treated as empty. A null confirm also becomes "" below, so two
            // nulls give an empty-password error but no mismatch error.
            if (password == null) password = "";
            if (password.Length == 0)
                errors["password"] = s.Get("register.err.passwordEmpty");
            else if (password.Length > InputMaxChars ||
                     Encoding.UTF8.GetByteCount(password) > PasswordMaxBytes)
                errors["password"] = s.Get("register.err.passwordLong");
            else if (HasControl(password))
                errors["password"] = s.Get("register.err.passwordChars");
            else if (normalized != null &&
                     string.Equals(password.Trim(), normalized, StringComparison.OrdinalIgnoreCase))
                errors["password"] = s.Get("register.err.passwordSame");

            // The mismatch check runs even when the password already failed, so one submit can
            // show both errors. The comparison is exact, with no trimming.
            if (!string.Equals(password, confirm ?? "", StringComparison.Ordinal))
                errors["passwordConfirm"] = s.Get("register.err.mismatch");

            // When a captcha is required, the trimmed code must be 4 to 6 ASCII digits, so "12345
            // " passes and "12a4" fails.
            if (captchaRequired && !CaptchaPattern.IsMatch((captchaCode ?? "").Trim()))
                errors["captcha"] = s.Get("register.err.captcha");

            if (!ageConfirmed)
                errors["age"] = s.Get("register.err.age");

            return errors;
        }

        /// <summary>
        /// Returns true on the first char.IsControl character, such as a tab or a newline.
        /// </summary>
        private static bool HasControl(string s)
        {
            foreach (var c in s)
                if (char.IsControl(c)) return true;
            return false;
        }

        // 아이디: /^[a-z0-9_]+$/, 4-20자. 확인코드: 숫자 4-6자리.
        private static readonly Regex UserNamePattern =
            new Regex("^[a-z0-9_]{4,20}$", RegexOptions.CultureInvariant);
        private static readonly Regex CaptchaPattern =
            new Regex("^[0-9]{4,6}$", RegexOptions.CultureInvariant);
    }
}
