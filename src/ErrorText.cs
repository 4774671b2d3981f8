/*
 * Maps launcher failures to text for users. Own lets the launcher's own exceptions show their
 * message, IsNetwork sorts the rest into network or other failures by walking the inner-exception
 * chain, and each remaining method picks a Strings key for one situation from those two answers.
 * Callers pass the exception as caught.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SolvoVel
{
    public static class ErrorText
    {
        // The assembly's own name, matched against Exception.Source.
        private static readonly string OwnAssembly = typeof(ErrorText).Assembly.GetName().Name;

        /// <summary>
        /// Returns the message only for exception types whose text is written for users, else null,
        /// so callers can fall back with ??. An InvalidOperationException thrown inside a library
        /// carries that library's Source, so its message is never shown.
        /// </summary>
        public static string Own(Exception ex)
        {
            if (ex is UpdateException || ex is LauncherConfigException)
                return ex.Message;
            // Exactly this type, not subclasses, and only when thrown by this assembly.
            if (ex.GetType() == typeof(InvalidOperationException) && ex.Source == OwnAssembly)
                return ex.Message;
            return null;
        }

        public static bool IsNetwork(Exception ex)
        {
            while (ex != null)
            {
                // TaskCanceledException is counted as a network failure because an HttpClient
                // timeout surfaces as one.
                if (ex is HttpRequestException || ex is TaskCanceledException || ex is SocketException)
                    return true;
                if (ex is IOException && ex.InnerException is SocketException)
                    return true;
                ex = ex.InnerException;
            }
            return false;
        }

        public static string ServerListFailed(Strings s, Exception ex) =>
            s.Get(IsNetwork(ex) ? "server.loadFailedNetwork" : "server.loadFailed");

        public static string UpdateReason(Strings s, Exception ex) =>
            Own(ex) ?? s.Get(IsNetwork(ex) ? "update.reasonNetwork" : "update.reasonUnknown");

        public static string LoginFailed(Strings s, string serverMessage)
        {
            if (string.IsNullOrWhiteSpace(serverMessage))
                return s.Get("status.loginFailedDefault");
            string msg = serverMessage.Trim();
            // Server messages that start with either of these two prefixes are shown trimmed and
            // unwrapped; any other text goes into the status.loginFailed template as its message
            // argument.
            return msg.StartsWith("Đăng nhập", StringComparison.OrdinalIgnoreCase) ||
                   msg.StartsWith("Tài khoản", StringComparison.OrdinalIgnoreCase)
                ? msg
                : s.Get("status.loginFailed", ("message", msg));
        }

        public static string StartupReason(Strings s, Exception ex)
        {
            // Checked before Own, which would otherwise return the config exception's own message
            // instead of the error.configFile text.
            if (ex is LauncherConfigException) return s.Get("error.configFile");
            return Own(ex) ?? s.Get("error.unexpected");
        }
    }
}
