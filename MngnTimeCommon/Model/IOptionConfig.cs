namespace MngnTimeCommon.Model
{
    /// <summary>
    /// オプション設定情報
    /// </summary>
    public interface IOptionConfig
    {
        /// <summary>契約主コード</summary>
        string Cid { get; set; }

        /// <summary>タイムアウト(ミリ秒)</summary>
        string Timeout { get; set; }

        /// <summary>再試行の間隔(ミリ秒)</summary>
        string Delay { get; set; }

        /// <summary>再試行の回数</summary>
        string Retry { get; set; }

        /// <summary>打刻待機時間(ミリ秒)</summary>
        string Wait { get; set; }

        /// <summary>起動時にログオン中のユーザを打刻する</summary>
        string LoggedOn { get; set; }

        /// <summary>キュー確認間隔(分)</summary>
        string QueueCheckWait { get; set; }

        /// <summary>ロック・スリープ時に打刻する</summary>
        string LockSleepStamp { get; set; }

        /// <summary>ログフォルダ</summary>
        string Log { get; set; }

        /// <summary>履歴フォルダ</summary>
        string History { get; set; }

        /// <summary>ログ保持日数</summary>
        string Clean { get; set; }

        /// <summary>イベントビューア通知</summary>
        string Eventlog { get; set; }

        /// <summary>ログレベル</summary>
        string LogLevel { get; set; }

        /// <summary>プロキシ使用</summary>
        string Proxy { get; set; }

        /// <summary>プロキシアドレス</summary>
        string ProxyAddress { get; set; }

        /// <summary>通知レベル</summary>
        string NotifyLevel { get; set; }

        /// <summary>通知ポップアップ</summary>
        string NotifyPopup { get; set; }

        /// <summary>メール通知</summary>
        string NotifyMail { get; set; }

        /// <summary>通知先メールアドレス</summary>
        string NotifyMailAddress { get; set; }

        /// <summary>SMTPサーバ</summary>
        string SmtpServer { get; set; }

        /// <summary>SMTPポート</summary>
        string SmtpPort { get; set; }

        /// <summary>SSL/TLSを使用する</summary>
        string SmtpSsltls { get; set; }

        /// <summary>SMTP認証を使用する</summary>
        string SmtpAuth { get; set; }

        /// <summary>SMTPユーザー名</summary>
        string SmtpUser { get; set; }

        /// <summary>SMTPパスワード</summary>
        string SmtpPass { get; set; }

        /// <summary>設定を保存する</summary>
        void Save();
    }
}
