/*
 * Keeps a table of Windows Terminal Services session IDs and their user names. GetSessionList
 * fills the table from an enumeration of the local machine, while AddSession and DeleteSession
 * change one entry at a time, and all of them get names through QueryUserName. Entries are added,
 * overwritten or removed one at a time and never cleared as a whole. Every buffer returned by the
 * WTS API is freed with WTSFreeMemory.
 */
using MngnTimeCommon.Constants;
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// ログオン中のセッション管理(WTS API)
    /// </summary>
    public class ClsWTService
    {
        /// <summary>
        /// ログオン中のセッション(セッションID(int) → ユーザ名)。
        /// 呼出し側がSyncRootをロックして使う
        /// </summary>
        public Hashtable Sessions { get; } = new();

        /// <summary>
        /// 現在のセッション一覧を取得し、ユーザのいるセッションをSessionsに登録する
        /// </summary>
        public void GetSessionList()
        {
            // IntPtr.Zero means the local server, 0 is the reserved argument and 1 is the
            // structure version; if the call fails, Sessions is left unchanged.
            if (!Win32Api.WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr objSessionInfo, out int intCount))
                return;

            try
            {
                // The returned buffer is an array of WTS_SESSION_INFO, so entry i starts at i
                // times the marshaled size.
                var intSize = Marshal.SizeOf(typeof(Win32Api.WTS_SESSION_INFO));
                for (var i = 0; i < intCount; i++)
                {
                    var objInfo = (Win32Api.WTS_SESSION_INFO)Marshal.PtrToStructure(
                        IntPtr.Add(objSessionInfo, i * intSize), typeof(Win32Api.WTS_SESSION_INFO));

                    // ユーザのいるセッションのみ登録する
                    if (QueryUserName(objInfo.SessionID, out string strUserName) && strUserName.Length > 0)
                        Sessions[objInfo.SessionID] = strUserName;
                }
            }
            finally
            {
                // The buffer is freed even when marshaling or a name query throws.
                Win32Api.WTSFreeMemory(objSessionInfo);
            }
        }

        /// <summary>
        /// セッションのユーザ名を取得してSessionsに登録する(ユーザ名が空でも登録する)
        /// </summary>
        /// <param name="intSessionId">セッションID</param>
        /// <returns>ユーザ名の取得に成功したときにTrueを返す</returns>
        public bool AddSession(int intSessionId)
        {
            if (!QueryUserName(intSessionId, out string strUserName))
                return false;

            Sessions[intSessionId] = strUserName;
            return true;
        }

        /// <summary>
        /// セッションをSessionsから削除する
        /// </summary>
        /// <param name="intSessionId">セッションID</param>
        /// <returns>登録されていたときにTrueを返す</returns>
        public bool DeleteSession(int intSessionId)
        {
            // Boxed int keys compare by value, so an int ID finds the entry that AddSession or
            // GetSessionList stored.
            if (!Sessions.ContainsKey(intSessionId))
                return false;

            Sessions.Remove(intSessionId);
            return true;
        }

        /// <summary>
        /// セッションのユーザ名を取得する(WTSQuerySessionInformation)
        /// </summary>
        /// <param name="intSessionId">セッションID</param>
        /// <param name="strUserName">ユーザ名(失敗時は空文字)</param>
        /// <returns>取得に成功したときにTrueを返す</returns>
        private static bool QueryUserName(int intSessionId, out string strUserName)
        {
            strUserName = "";
            // IntPtr.Zero targets the local server; the byte count is discarded because the buffer
            // holds a null-terminated string.
            if (!Win32Api.WTSQuerySessionInformation(IntPtr.Zero, intSessionId, Win32Api.WTS_INFO_CLASS.WTSUserName, out IntPtr objBuffer, out _))
                return false;

            try
            {
                // A null result becomes an empty string, so a successful query can still report an
                // empty name.
                strUserName = Marshal.PtrToStringAuto(objBuffer) ?? "";
            }
            finally
            {
                Win32Api.WTSFreeMemory(objBuffer);
            }
            return true;
        }
    }
}
