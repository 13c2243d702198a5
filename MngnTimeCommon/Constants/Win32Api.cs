/*
 * Declares the Windows constants, enums, structures and P/Invoke signatures used for
 * session-change notifications, session queries, token duplication and privilege changes, starting
 * a process as a user, and powering off. DwFlags selects the scope passed to
 * WTSRegisterSessionNotification. The WTS_* integers are the session-change codes that arrive with
 * WM_WTSSESSION_CHANGE, while GET_EVENT_NAME and SESSION_END_TYPE are the program's own tags for
 * what started a logoff path and how a session ends. Structures use sequential or explicit layout
 * so the marshaller builds the memory the native functions expect, and buffers returned by the WTS
 * query and enumerate functions are released with WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;

namespace MngnTimeCommon.Constants
{
    /// <summary>
    /// セッション通知の登録範囲(WTSRegisterSessionNotification)
    /// </summary>
    public enum DwFlags
    {
        /// <summary>自セッションのみ</summary>
        NOTIFY_FOR_THIS_SESSION = 0,
        /// <summary>全セッション</summary>
        NOTIFY_FOR_ALL_SESSIONS = 1,
    }

    /// <summary>
    /// Win32 APIの定義
    /// </summary>
    public static class Win32Api
    {
        #region 定数

        /// <summary>セッション状態変化メッセージ</summary>
        public const int WM_WTSSESSION_CHANGE = 0x2B1;
        /// <summary>セッション終了問合せメッセージ</summary>
        public const int WM_QUERYENDSESSION = 0x11;
        /// <summary>セッション終了メッセージ</summary>
        public const int WM_ENDSESSION = 0x16;

        /// <summary>コンソール接続</summary>
        public const int WTS_CONSOLE_CONNECT = 1;
        /// <summary>コンソール切断</summary>
        public const int WTS_CONSOLE_DISCONNECT = 2;
        /// <summary>リモート接続</summary>
        public const int WTS_REMOTE_CONNECT = 3;
        /// <summary>リモート切断</summary>
        public const int WTS_REMOTE_DISCONNECT = 4;
        /// <summary>ログオン</summary>
        public const int WTS_SESSION_LOGON = 5;
        /// <summary>ログオフ</summary>
        public const int WTS_SESSION_LOGOFF = 6;
        /// <summary>ロック</summary>
        public const int WTS_SESSION_LOCK = 7;
        /// <summary>ロック解除</summary>
        public const int WTS_SESSION_UNLOCK = 8;
        /// <summary>リモート制御</summary>
        public const int WTS_SESSION_REMOTE_CONTROL = 9;

        /// <summary>トークンの特権変更</summary>
        public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        /// <summary>トークンの照会</summary>
        public const uint TOKEN_QUERY = 0x0008;
        /// <summary>特権の有効化</summary>
        public const uint SE_PRIVILEGE_ENABLED = 0x0002;
        /// <summary>シャットダウン特権</summary>
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        #endregion

        #region 列挙型

        /// <summary>ExitWindowsExの終了方法</summary>
        public enum EXIT_WINDOWS : uint
        {
            /// <summary>電源断</summary>
            EWX_POWEROFF = 0x00000008,
        }

        /// <summary>偽装レベル</summary>
        public enum SECURITY_IMPERSONATION_LEVEL
        {
            /// <summary>
            /// Passed to DuplicateTokenEx as plain integers, so these numeric values must stay as
            /// they are.
            /// </summary>
            SecurityAnonymous = 0,
            SecurityIdentification = 1,
            SecurityImpersonation = 2,
            SecurityDelegation = 3,
        }

        /// <summary>トークン種別</summary>
        public enum TOKEN_TYPE
        {
            /// <summary>
            /// Token kinds for DuplicateTokenEx; a primary token is the kind CreateProcessAsUser
            /// accepts.
            /// </summary>
            TokenPrimary = 1,
            TokenImpersonation = 2,
        }

        /// <summary>WTSQuerySessionInformationの取得項目</summary>
        public enum WTS_INFO_CLASS
        {
            /// <summary>ユーザ名</summary>
            WTSUserName = 5,
        }

        /// <summary>ログオフスレッドを起動するイベント</summary>
        public enum GET_EVENT_NAME
        {
            /// <summary>
            /// Values start at zero in declaration order, and each name spells the same text as the
            /// EventName constant for that event, for example WIN_SHUTDOWN and
            /// EventName.ShutdownThread.
            /// </summary>
            WM_QUERYENDSESSION_LOGOFF,
            WM_QUERYENDSESSION_SHUTDOWN,
            WTS_SESSION_LOGOFF,
            WTS_CONSOLE_DISCONNECT,
            SESSION_ENDING_LOGOFF,
            WIN_SHUTDOWN,
        }

        /// <summary>セッションの終了種別</summary>
        public enum SESSION_END_TYPE
        {
            /// <summary>
            /// LogOff is 0 and ShutDown is 1 by declaration order.
            /// </summary>
            LogOff,
            ShutDown,
        }

        #endregion

        #region 構造体

        /// <summary>起動したプロセスの情報</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_INFORMATION
        {
            /// <summary>
            /// Filled by CreateProcessAsUser; both handles belong to the caller and stay open until
            /// each is passed to CloseHandle.
            /// </summary>
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>プロセスの起動情報</summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct STARTUPINFO
        {
            /// <summary>
            /// Field order mirrors the native structure, and cb must hold this structure's
            /// marshalled size before the call; CharSet.Auto marshals the string fields as UTF-16
            /// on Windows.
            /// </summary>
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>セキュリティ属性</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            /// <summary>
            /// Length is the structure size in bytes; a bool field marshals by default as a 4-byte
            /// BOOL, matching the native field.
            /// </summary>
            public int Length;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        /// <summary>特権のLUIDと属性</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct LUID_AND_ATTRIBUTES
        {
            /// <summary>
            /// The LUID is held as one 64-bit value instead of two 32-bit halves; Pack = 4 puts
            /// Attributes right after it, so the structure is 8 + 4 = 12 bytes.
            /// </summary>
            public ulong Luid;
            public uint Attributes;
        }

        /// <summary>
        /// トークンの特権(1件)。Privilegesと、Luid・Attributesは同じ位置を指す
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct TOKEN_PRIVILEGES
        {
            /// <summary>
            /// Explicit offsets describe a one-entry privilege list: the count at 0, then the
            /// 12-byte entry at 4, so Luid covers its first 8 bytes and Attributes sits at 4 + 8 =
            /// 12. Setting either Privileges or Luid and Attributes writes the same bytes.
            /// </summary>
            [FieldOffset(0)] public uint PrivilegeCount;
            [FieldOffset(4)] public LUID_AND_ATTRIBUTES Privileges;
            [FieldOffset(4)] public long Luid;
            [FieldOffset(12)] public uint Attributes;
        }

        /// <summary>セッション情報(WTSEnumerateSessions)</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            /// <summary>
            /// One element of the array WTSEnumerateSessions returns, so the array is walked in
            /// steps of this structure's marshalled size; State holds the connection state as a
            /// plain int.
            /// </summary>
            public int SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        #endregion

        #region wtsapi32.dll

        /// <summary>
        /// Registers hWnd to receive WM_WTSSESSION_CHANGE for this session or all sessions; the
        /// same window is unregistered with WTSUnRegisterSessionNotification.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSRegisterSessionNotification(IntPtr hWnd, DwFlags dwFlags);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        /// <summary>
        /// Gives the primary token of the user logged on to sessionId; the caller owns phToken and
        /// closes it with CloseHandle.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        /// <summary>
        /// IntPtr.Zero as hServer means the local server; the returned array of pCount
        /// WTS_SESSION_INFO entries is freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSEnumerateSessions(IntPtr hServer, int reserved, int version, out IntPtr ppSessionInfo, out int pCount);

        /// <summary>
        /// With WTSUserName the buffer holds the user name as a null-terminated string; the buffer
        /// is allocated by the API and freed with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Title and message lengths are byte counts, not character counts; with bWait false the
        /// call returns at once without waiting for the timeout or a response.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool WTSSendMessage(IntPtr hServer, int sessionId, string pTitle, int titleLength, string pMessage, int messageLength, int style, int timeout, out int pResponse, bool bWait);

        #endregion

        #region kernel32.dll

        /// <summary>
        /// Returns the session attached to the physical console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Returns a pseudo-handle for the current process that needs no CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Blocks until the handle is signalled or dwMilliseconds pass.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        #endregion

        #region advapi32.dll

        /// <summary>
        /// The desired access is a bit mask such as TOKEN_ADJUST_PRIVILEGES combined with
        /// TOKEN_QUERY.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        /// <summary>
        /// The impersonation level and token type chosen here decide whether the copy can be handed
        /// to CreateProcessAsUser.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, ref SECURITY_ATTRIBUTES lpTokenAttributes, SECURITY_IMPERSONATION_LEVEL impersonationLevel, TOKEN_TYPE tokenType, out IntPtr phNewToken);

        /// <summary>
        /// Two overloads return the LUID either by ref as ulong or out as long; both fill the same
        /// 8 bytes, matching the two LUID fields of TOKEN_PRIVILEGES.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref ulong lpLuid);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        /// <summary>
        /// Passing zero length and IntPtr.Zero for the last two arguments skips returning the
        /// previous state. A true result can still leave privileges unassigned; that case shows
        /// only in the last Win32 error.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// Starts a program in the security context of hToken; an environment from
        /// CreateEnvironmentBlock is Unicode and needs the matching creation flag, and both handles
        /// in the returned PROCESS_INFORMATION are the caller's to close.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        #endregion

        #region userenv.dll

        /// <summary>
        /// Builds the environment block of the token's user; it is released with
        /// DestroyEnvironmentBlock after use.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        public static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        #endregion

        #region user32.dll

        /// <summary>
        /// EWX_POWEROFF needs SeShutdownPrivilege enabled on the process token first, which the
        /// token and privilege declarations above make possible; dwReason is the shutdown reason
        /// code.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool ExitWindowsEx(EXIT_WINDOWS uFlags, uint dwReason);

        #endregion
    }
}
