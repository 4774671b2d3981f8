/*
 * Remembers which user name a stored password was auto-filled for, so the launcher can refuse to
 * send it after the name field changes. Filled records the name. PasswordTyped and Reset clear it,
 * and UserChanged also clears it when the typed name differs. MaySend then allows sending when
 * nothing is recorded or the names match.
 */
using System;

namespace SolvoVel
{
    /// <summary>
    /// 『저장된 비번 자동 사용』의 안전장치. 저장된 비번은 그것을 채운 ID에만 쓰며,
    /// 입력칸의 ID가 채운 뒤 바뀌었으면 보내지 않는다.
    /// </summary>
    internal sealed class SavedPasswordGuard
    {
        /// <summary>비번을 채운 원래의 ID. null 는 '우리가 채운 비번 없음'.</summary>
        public string FilledFor { get; private set; }

        /// <summary>
        /// 저장된 비번을 채움. 비번이 비어 ID만 있던 경우는 채운 ID를 기록하지 않는다.
        /// </summary>
        public void Filled(string username, bool hasPassword)
        {
            // Recording null when no password was filled means MaySend later allows any name,
            // since there is nothing filled to protect.
            FilledFor = hasPassword ? username : null;
        }

        /// <summary>사용자가 비번을 직접 입력/편집.</summary>
        public void PasswordTyped() { FilledFor = null; }

        public void Reset() { FilledFor = null; }

        /// <summary>
        /// ID칸이 바뀌었는지 판정(대소문자 무시, 앞뒤 공백 무시 비교). 채운 ID와 다를 때만
        /// 기록을 지우고 true를 반환한다.
        /// </summary>
        public bool UserChanged(string typed)
        {
            // With nothing recorded there is nothing to invalidate, so this reports no change.
            if (FilledFor == null || SameUser(typed, FilledFor)) return false;
            FilledFor = null;
            return true;
        }

        /// <summary>지금 ID로 채운 비번을 써도 되는지.</summary>
        public bool MaySend(string username)
        {
            // A null FilledFor means the password was typed by the user or never filled, so any
            // name may go with it.
            return FilledFor == null || SameUser(username, FilledFor);
        }

        public static bool SameUser(string a, string b)
        {
            // Null counts as empty, so " Alice " and "alice" are the same user.
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
