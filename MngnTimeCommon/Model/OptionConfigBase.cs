/*
 * Holds every option as a string in one dictionary keyed by property name, so each IOptionConfig
 * property is just a named slot. Keys lists the interface's property names through reflection.
 * Derived classes loop over Keys to load every value in their constructor and to write every value
 * in Save, so a property added both to IOptionConfig and here is loaded and saved with no further
 * code. Each getter and setter passes its own name through CallerMemberName. Values may hold null
 * for settings missing from the store, but reads never return null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace MngnTimeCommon.Model
{
    /// <summary>
    /// オプション設定情報の共通部分(項目名をキーに文字列で保持する)
    /// </summary>
    public abstract class OptionConfigBase : IOptionConfig
    {
        /// <summary>設定項目名の一覧</summary>
        protected static readonly string[] Keys = typeof(IOptionConfig).GetProperties().Select(p => p.Name).ToArray();

        /// <summary>項目名ごとの設定値</summary>
        protected readonly Dictionary<string, string> Values = new();

        /// <summary>契約主コード</summary>
        public string Cid { get => Get(); set => Set(value); }

        /// <summary>タイムアウト(ミリ秒)</summary>
        public string Timeout { get => Get(); set => Set(value); }

        /// <summary>再試行の間隔(ミリ秒)</summary>
        public string Delay { get => Get(); set => Set(value); }

        /// <summary>再試行の回数</summary>
        public string Retry { get => Get(); set => Set(value); }

        /// <summary>打刻待機時間(ミリ秒)</summary>
        public string Wait { get => Get(); set => Set(value); }

        /// <summary>起動時にログオン中のユーザを打刻する</summary>
        public string LoggedOn { get => Get(); set => Set(value); }

        /// <summary>キュー確認間隔(分)</summary>
        public string QueueCheckWait { get => Get(); set => Set(value); }

        /// <summary>ロック・スリープ時に打刻する</summary>
        public string LockSleepStamp { get => Get(); set => Set(value); }

        /// <summary>ログフォルダ</summary>
        public string Log { get => Get(); set => Set(value); }

        /// <summary>履歴フォルダ</summary>
        public string History { get => Get(); set => Set(value); }

        /// <summary>ログ保持日数</summary>
        public string Clean { get => Get(); set => Set(value); }

        /// <summary>イベントビューア通知</summary>
        public string Eventlog { get => Get(); set => Set(value); }

        /// <summary>ログレベル</summary>
        public string LogLevel { get => Get(); set => Set(value); }

        /// <summary>プロキシ使用</summary>
        public string Proxy { get => Get(); set => Set(value); }

        /// <summary>プロキシアドレス</summary>
        public string ProxyAddress { get => Get(); set => Set(value); }

        /// <summary>通知レベル</summary>
        public string NotifyLevel { get => Get(); set => Set(value); }

        /// <summary>通知ポップアップ</summary>
        public string NotifyPopup { get => Get(); set => Set(value); }

        /// <summary>メール通知</summary>
        public string NotifyMail { get => Get(); set => Set(value); }

        /// <summary>通知先メールアドレス</summary>
        public string NotifyMailAddress { get => Get(); set => Set(value); }

        /// <summary>SMTPサーバ</summary>
        public string SmtpServer { get => Get(); set => Set(value); }

        /// <summary>SMTPポート</summary>
        public string SmtpPort { get => Get(); set => Set(value); }

        /// <summary>SSL/TLSを使用する</summary>
        public string SmtpSsltls { get => Get(); set => Set(value); }

        /// <summary>SMTP認証を使用する</summary>
        public string SmtpAuth { get => Get(); set => Set(value); }

        /// <summary>SMTPユーザー名</summary>
        public string SmtpUser { get => Get(); set => Set(value); }

        /// <summary>SMTPパスワード</summary>
        public string SmtpPass { get => Get(); set => Set(value); }

        /// <summary>設定を保存する</summary>
        public abstract void Save();

        /// <summary>設定値を取得する(未保存は空文字)</summary>
        protected string Get([CallerMemberName] string name = "")
        {
            // When a property calls this with no argument, name is that property's name; derived
            // classes pass a key explicitly. A missing key and a null value both read as an empty
            // string, for example Timeout before anything has been loaded.
            return Values.TryGetValue(name, out var value) && value is not null ? value : "";
        }

        /// <summary>設定値を設定する</summary>
        private void Set(string value, [CallerMemberName] string name = "")
        {
            // The value is stored as given, including null, and the key is added if absent; only
            // the properties here can call this because it is private.
            Values[name] = value;
        }
    }
}
