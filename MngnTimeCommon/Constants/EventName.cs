namespace MngnTimeCommon.Constants
{
    /// <summary>
    /// ログに出力するイベント名称
    /// </summary>
    public static class EventName
    {
        /// <summary>起動時</summary>
        public const string Start = "START";
        /// <summary>ログオン</summary>
        public const string SessionLogon = "WTS_SESSION_LOGON";
        /// <summary>ログオフ</summary>
        public const string SessionLogoff = "WTS_SESSION_LOGOFF";
        /// <summary>ログオフ(検知無効)</summary>
        public const string SessionLogoffIgnoreFlg = "WTS_SESSION_LOGOFF(IGNORE)";
        /// <summary>ロック</summary>
        public const string SessionLock = "WTS_SESSION_LOCK";
        /// <summary>ロック解除</summary>
        public const string SessionUnlock = "WTS_SESSION_UNLOCK";
        /// <summary>リモート制御</summary>
        public const string SessionRemoteControl = "WTS_SESSION_REMOTE_CONTROL";
        /// <summary>コンソール接続</summary>
        public const string ConsoleConnect = "WTS_CONSOLE_CONNECT";
        /// <summary>コンソール切断</summary>
        public const string ConsoleDisconnect = "WTS_CONSOLE_DISCONNECT";
        /// <summary>リモート接続</summary>
        public const string RemoteConnect = "WTS_REMOTE_CONNECT";
        /// <summary>リモート切断</summary>
        public const string RemoteDisconnect = "WTS_REMOTE_DISCONNECT";
        /// <summary>終了問合せ(ログオフ)</summary>
        public const string QueryEndSessionLogoff = "WM_QUERYENDSESSION_LOGOFF";
        /// <summary>終了問合せ(シャットダウン)</summary>
        public const string QueryEndSessionShutdown = "WM_QUERYENDSESSION_SHUTDOWN";
        /// <summary>セッション終了(ログオフ)</summary>
        public const string SessionEndingLogoff = "SESSION_ENDING_LOGOFF";
        /// <summary>セッション終了(その他)</summary>
        public const string SessionEndingOther = "SESSION_ENDING_OTHER";
        /// <summary>シャットダウン横取(有効)</summary>
        public const string SessionEndingShutdownHijackOn = "SESSION_ENDING_SHUTDOWN_HIJACK_ON";
        /// <summary>シャットダウン横取(ログオン者なし)</summary>
        public const string SessionEndingShutdownHijackOnNobodyLoggedOn = "SESSION_ENDING_SHUTDOWN_HIJACK_ON_NOBODY_LOGGED_ON";
        /// <summary>シャットダウン横取(無効)</summary>
        public const string SessionEndingShutdownHijackOff = "SESSION_ENDING_SHUTDOWN_HIJACK_OFF";
        /// <summary>シャットダウンスレッド</summary>
        public const string ShutdownThread = "WIN_SHUTDOWN";
        /// <summary>電源状態変化</summary>
        public const string PowerModeChange = "POWER_MODE_CHANGE";
        /// <summary>スリープ</summary>
        public const string PowerModeSuspend = "POWER_MODE_SUSPEND";
        /// <summary>スリープ復帰</summary>
        public const string PowerModeResume = "POWER_MODE_RESUME";
    }
}
