/*
 * Backs an option-settings screen: each setting is a ReactiveProperty the view binds to, with
 * attribute checks and cross-field checks wired up in the constructor. GetConfigValue picks a
 * settings store by execution mode, copies its string values into the properties (turning flag
 * strings into booleans and matching level keys to dropdown entries), and keeps that store in
 * optsConfig. SaveConfigValue writes the properties back into that same store and saves it, so it
 * must run after GetConfigValue. Every property and subscription goes into one
 * CompositeDisposable, which Dispose releases.
 */
using MngnTimeCommon.Constants;
using MngnTimeCommon.Model;
using MngnTimeOptionSettings.Attributes;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reactive.Disposables;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTimeOptionSettings.ViewModels
{
    /// <summary>
    /// オプション設定VM
    /// </summary>
    public class OptionSettingViewModel : IDisposable
    {
        #region プロパティ
    
        /// <summary>
        /// オプション設定情報
        /// </summary>
        private IOptionConfig optsConfig;

        /// <summary>
        /// Dispose情報
        /// </summary>
        private CompositeDisposable Disposable { get; } = new CompositeDisposable();

        /// <summary>
        /// タイトル 
        /// </summary>
        public string Title { get; set; } = "MngnTimeOptionSetting";

        /// <summary>
        /// 契約主コード
        /// </summary>
        [Required(ErrorMessage = "指定された契約主コードを入力してください")]
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Cid { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// タイムアウト
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Timeout { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 再試行の間隔
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Delay { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 再試行の回数
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Retry { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 打刻待機時間
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Wait { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// ログオン有効
        /// </summary>
        public ReactiveProperty<bool> IsLoggedOn { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// キュー確認間隔
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> QueueCheckWait { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 外出復帰スタンプ
        /// </summary>
        public ReactiveProperty<bool> IsLockSleepStamp { get; set; } = new ReactiveProperty<bool>(true);

        /// <summary>
        /// ログフォルダ
        /// </summary>
        [Path("フォルダのパスとして使用できない文字が含まれています")]
        public ReactiveProperty<string> Log { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 履歴フォルダ
        /// </summary>
        [Path("フォルダのパスとして使用できない文字が含まれています")]
        public ReactiveProperty<string> History { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// ログ保持日数
        /// </summary>
        [Int("半角整数で入力してください")]
        public ReactiveProperty<string> Clean { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// イベントビューア通知
        /// </summary>
        public ReactiveProperty<bool> IsEventlog { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// ログレベルドロップダウンリスト
        /// </summary>
        public ObservableCollection<LogLevelList> LogLevels { get; set; } = new ObservableCollection<LogLevelList>();

        /// <summary>
        /// ログレベル
        /// </summary>
        public LogLevelList LogLevel { get; set; }
        /// <summary>
        /// プロキシ使用
        /// </summary>
        public ReactiveProperty<bool> IsProxy { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// プロキシアドレス
        /// </summary>
        public ReactiveProperty<string> ProxyAddress { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 通知レベルドロップダウンリスト
        /// </summary>
        public ObservableCollection<LogLevelList> NotifyLevels { get; set; } = new ObservableCollection<LogLevelList>();

        /// <summary>
        /// 通知レベル
        /// </summary>
        public LogLevelList NotifyLevel { get; set; }

        /// <summary>
        /// 通知ポップアップ
        /// </summary>
        public ReactiveProperty<bool> IsNotifyPopup { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// メール通知
        /// </summary>
        public ReactiveProperty<bool> IsNotifyMail { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// 通知先メールアドレス
        /// </summary>
        public ReactiveProperty<string> NotifyMailAddress { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// SMTPサーバ
        /// </summary>
        public ReactiveProperty<string> SmtpServer { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// SMTPポート
        /// </summary>
        public ReactiveProperty<string> SmtpPort { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// SSL/TLSを使用する
        /// </summary>
        public ReactiveProperty<bool> IsSmtpSsltls { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// SMTP認証を使用する
        /// </summary>
        public ReactiveProperty<bool> IsSmtpAuth { get; set; } = new ReactiveProperty<bool>(false);

        /// <summary>
        /// ユーザー名
        /// </summary>
        public ReactiveProperty<string> SmtpUser { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// パスワード
        /// </summary>
        public ReactiveProperty<string> SmtpPass { get; } = new ReactiveProperty<string>();

        /// <summary>
        /// 保存ボタン押下
        /// </summary>
        public ReactiveCommand ExecuteCommand { get; }

        #endregion

        #region コンストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public OptionSettingViewModel()
        {
            // Each validated property is built again here so that its validators attach to the
            // instance the view binds to. SetValidateAttribute evaluates the DataAnnotations
            // attributes declared on the property named in the lambda, so Cid fails when empty
            // (Required) or not an integer (Int). AddTo registers the property for release in
            // Dispose.
            Cid = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Cid)
            .AddTo(Disposable);

            Timeout = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Timeout)
            .AddTo(Disposable);

            Delay = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Delay)
            .AddTo(Disposable);

            Retry = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Retry)
            .AddTo(Disposable);

            Wait = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Wait)
            .AddTo(Disposable);

            QueueCheckWait = new ReactiveProperty<string>()
            .SetValidateAttribute(() => QueueCheckWait)
            .AddTo(Disposable);

            // Log and History are checked only by their Path attribute, so an empty folder raises
            // no error here.
            Log = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Log)
            .AddTo(Disposable);

            History = new ReactiveProperty<string>()
            .SetValidateAttribute(() => History)
            .AddTo(Disposable);

            Clean = new ReactiveProperty<string>()
            .SetValidateAttribute(() => Clean)
            .AddTo(Disposable);

            // IsEventlog declares no validation attributes, so its attribute check has nothing to
            // report.
            IsEventlog = new ReactiveProperty<bool>(false)
            .SetValidateAttribute(() => IsEventlog)
            .AddTo(Disposable);

            // The proxy flag and the address check each other: the flag reports an error when it
            // is on and the address is empty, and the address reports an error when it is empty
            // while the flag is on. A change to either re-runs the other's check (below), as it
            // also does for the mail and SMTP auth flags and their fields.
            IsProxy = new ReactiveProperty<bool>(false)
            .SetValidateNotifyError(v => ProxyValidation(v))
            .SetValidateAttribute(() => IsProxy)
            .AddTo(Disposable);

            // The address check reads IsProxy.Value when it runs rather than taking it as input,
            // so its result only stays current because the loop below runs it again whenever
            // IsProxy changes.
            ProxyAddress = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => ProxyRelateValidation(v))
            .SetValidateAttribute(() => ProxyAddress)
            .AddTo(Disposable);

            IsNotifyPopup = new ReactiveProperty<bool>(false)
            .SetValidateAttribute(() => IsNotifyPopup)
            .AddTo(Disposable);

            // The flag-side check reads the current values of all three mail fields, so one empty
            // field is enough to put an error on the flag.
            IsNotifyMail = new ReactiveProperty<bool>(false)
            .SetValidateNotifyError(v => NotifyMailValidation(v))
            .SetValidateAttribute(() => IsNotifyMail)
            .AddTo(Disposable);

            // NotifyMailAddress, SmtpServer and SmtpPort share one check, so each field reports
            // its own error. For example, with mail on and only SmtpPort empty, SmtpPort and the
            // flag show errors, while the address and server fields do not.
            NotifyMailAddress = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => NotifyMailRelateValidation(v))
            .SetValidateAttribute(() => NotifyMailAddress)
            .AddTo(Disposable);

            SmtpServer = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => NotifyMailRelateValidation(v))
            .SetValidateAttribute(() => SmtpServer)
            .AddTo(Disposable);

            SmtpPort = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => NotifyMailRelateValidation(v))
            .SetValidateAttribute(() => SmtpPort)
            .AddTo(Disposable);

            // IsSmtpSsltls has no cross-field check, because no other field depends on it.
            IsSmtpSsltls = new ReactiveProperty<bool>(false)
            .SetValidateAttribute(() => IsSmtpSsltls)
            .AddTo(Disposable);

            IsSmtpAuth = new ReactiveProperty<bool>(false)
            .SetValidateNotifyError(v => SmtpAuthValidation(v))
            .SetValidateAttribute(() => IsSmtpAuth)
            .AddTo(Disposable);

            // SmtpUser and SmtpPass share the auth check, and each is flagged separately while
            // IsSmtpAuth is on.
            SmtpUser = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => SmtpAuthRelateValidation(v))
            .SetValidateAttribute(() => SmtpUser)
            .AddTo(Disposable);

            SmtpPass = new ReactiveProperty<string>()
            .SetValidateNotifyError(v => SmtpAuthRelateValidation(v))
            .SetValidateAttribute(() => SmtpPass)
            .AddTo(Disposable);

            // 関連項目が変わったらフラグ側と関連項目側のチェックをやり直す
            foreach (var (objFlag, objItems) in new[]
            {
                (IsProxy, new[] { ProxyAddress }),
                (IsNotifyMail, new[] { NotifyMailAddress, SmtpServer, SmtpPort }),
                (IsSmtpAuth, new[] { SmtpUser, SmtpPass }),
            })
            {
                // Each flag and field pair gets two subscriptions, each registered for disposal.
                // Example: mail is on and SmtpServer is empty, so the flag and SmtpServer both
                // show errors. When the user types a server name, SmtpServer emits and the flag's
                // check runs again over all three fields. If the address and port are already
                // filled, the flag's error clears.
                foreach (var objItem in objItems)
                {
                    // Editing a field runs the flag's check again, because the flag's message
                    // depends on every field in its group.
                    objItem.Subscribe(_ => objFlag.ForceValidate()).AddTo(Disposable);
                    // Toggling the flag runs each field's check again. Turning it off clears their
                    // empty-field errors, and turning it on raises them.
                    objFlag.Subscribe(_ => objItem.ForceValidate()).AddTo(Disposable);
                }
            }

            // 保存ボタンは入力チェックのエラーがない間だけ押せる
            ExecuteCommand = new[]
            {
                Cid.ObserveHasErrors, Timeout.ObserveHasErrors, Delay.ObserveHasErrors, Retry.ObserveHasErrors,
                Wait.ObserveHasErrors, QueueCheckWait.ObserveHasErrors, Log.ObserveHasErrors, History.ObserveHasErrors,
                Clean.ObserveHasErrors, IsEventlog.ObserveHasErrors, IsProxy.ObserveHasErrors, ProxyAddress.ObserveHasErrors,
                IsNotifyPopup.ObserveHasErrors, IsNotifyMail.ObserveHasErrors, NotifyMailAddress.ObserveHasErrors,
                SmtpServer.ObserveHasErrors, SmtpPort.ObserveHasErrors, IsSmtpSsltls.ObserveHasErrors,
                IsSmtpAuth.ObserveHasErrors, SmtpUser.ObserveHasErrors, SmtpPass.ObserveHasErrors,
            }
            .CombineLatestValuesAreAllFalse()
            .ToReactiveCommand()
            .AddTo(Disposable);

            // Each dropdown gets its own list from GetLogLevelList. The defaults are the entries
            // with keys "debug" and "error", or null if the list holds no such key.
            LogLevels = LogLevelList.GetLogLevelList();
            LogLevel = LogLevels.FirstOrDefault(a => a.Key == "debug");

            NotifyLevels = LogLevelList.GetLogLevelList();
            NotifyLevel = NotifyLevels.FirstOrDefault(a => a.Key == "error");
        }
        #endregion

        #region メソッド
        /// <summary>
        /// オプション設定を取得
        /// </summary>
        /// <param name="configFilePath">MngnTimeボタン実行プログラムのパス</param>
        public void GetConfigValue(ExecuteMode execMode, string appName = "", string configFilePath = "")
        {
            // Stamp mode reads from OptionConfigRegistory keyed by appName. Every other mode reads
            // from OptionConfigFile at configFilePath. Only the parameter that matches the chosen
            // mode is used.
            if (execMode == ExecuteMode.Stamp)
            {
                this.optsConfig = new OptionConfigRegistory(appName);
            }
            else
            {
                this.optsConfig = new OptionConfigFile(configFilePath);
            }

            // Setting Value runs the property's validators and the cross-check subscriptions, so
            // loaded values show errors right away.
            Cid.Value = this.optsConfig.Cid;

            Timeout.Value = this.optsConfig.Timeout;

            Delay.Value = this.optsConfig.Delay;

            Retry.Value = this.optsConfig.Retry;

            Wait.Value = this.optsConfig.Wait;
            // A flag is true only when the stored string equals "True" ignoring case. So "true"
            // and "TRUE" give true, while "yes", an empty string or null give false.
            IsLoggedOn.Value = bool.TrueString.Equals(this.optsConfig.LoggedOn, StringComparison.OrdinalIgnoreCase);
            QueueCheckWait.Value = this.optsConfig.QueueCheckWait;
            IsLockSleepStamp.Value = bool.TrueString.Equals(this.optsConfig.LockSleepStamp, StringComparison.OrdinalIgnoreCase);

            Log.Value = this.optsConfig.Log;
            History.Value = this.optsConfig.History;
            Clean.Value = this.optsConfig.Clean;
            IsEventlog.Value = bool.TrueString.Equals(this.optsConfig.Eventlog, StringComparison.OrdinalIgnoreCase);
            // Keys are matched without regard to case. A stored value that matches no key falls
            // back to the "debug" entry, as the constructor's default does.
            var logLevel = LogLevels.FirstOrDefault(v => v.Key.ToLower() == this.optsConfig.LogLevel.ToLower());
            if(logLevel == null)
            {
                this.LogLevel = LogLevels.FirstOrDefault(v => v.Key.ToLower() == "debug");
            }
            else
            {
                this.LogLevel = logLevel;
            }

            IsProxy.Value = bool.TrueString.Equals(this.optsConfig.Proxy, StringComparison.OrdinalIgnoreCase);
            ProxyAddress.Value = this.optsConfig.ProxyAddress;
            // Notification level uses the same matching as log level, but falls back to the
            // "error" entry.
            var notifyLevel = NotifyLevels.FirstOrDefault(v => v.Key.ToLower() == this.optsConfig.NotifyLevel.ToLower());
            if (notifyLevel == null)
            {
                this.NotifyLevel = NotifyLevels.FirstOrDefault(v => v.Key.ToLower() == "error");
            }
            else
            {
                this.NotifyLevel = notifyLevel;
            }
            IsNotifyPopup.Value = bool.TrueString.Equals(this.optsConfig.NotifyPopup, StringComparison.OrdinalIgnoreCase);
            IsNotifyMail.Value = bool.TrueString.Equals(this.optsConfig.NotifyMail, StringComparison.OrdinalIgnoreCase);
            NotifyMailAddress.Value = this.optsConfig.NotifyMailAddress;
            SmtpServer.Value = this.optsConfig.SmtpServer;
            SmtpPort.Value = this.optsConfig.SmtpPort;
            IsSmtpSsltls.Value = bool.TrueString.Equals(this.optsConfig.SmtpSsltls, StringComparison.OrdinalIgnoreCase);
            IsSmtpAuth.Value = bool.TrueString.Equals(this.optsConfig.SmtpAuth, StringComparison.OrdinalIgnoreCase);
            // SmtpPass is not filled from the store here. The password only reaches the store
            // through SaveConfigValue's parameter.
            SmtpUser.Value = this.optsConfig.SmtpUser;
        }

        /// <summary>
        /// オプション設定を保存
        /// </summary>
        /// <param name="smtpPass">入力したパスワード</param>
        public void SaveConfigValue(string smtpPass)
        {

            // optsConfig is the store chosen in GetConfigValue. Before that method has run it is
            // still null, and this first write fails.
            optsConfig.Cid = Cid.Value;
            optsConfig.Timeout = Timeout.Value;
            optsConfig.Delay = Delay.Value;
            optsConfig.Retry = Retry.Value;
            optsConfig.Wait = Wait.Value;
            // bool.ToString gives "True" or "False", which is lowercased to "true" or "false".
            // GetConfigValue compares without regard to case, so a saved flag reads back with the
            // same value.
            optsConfig.LoggedOn = IsLoggedOn.Value.ToString().ToLower();
            optsConfig.QueueCheckWait = QueueCheckWait.Value;
            optsConfig.LockSleepStamp = IsLockSleepStamp.Value.ToString().ToLower();
            optsConfig.Log = Log.Value;
            optsConfig.History = History.Value;
            optsConfig.Clean = Clean.Value;
            optsConfig.Eventlog = IsEventlog.Value.ToString().ToLower();
            // A selected entry with a null key is saved as "debug", the same default
            // GetConfigValue falls back to.
            if (LogLevel.Key == null)
            {
                optsConfig.LogLevel = "debug";

            }
            else
            {
                optsConfig.LogLevel = LogLevel.Key;
            }
            optsConfig.Proxy = IsProxy.Value.ToString().ToLower();
            optsConfig.ProxyAddress = ProxyAddress.Value;
            // Same rule as log level: a null key is saved as the "error" default.
            if (NotifyLevel.Key == null)
            {
                optsConfig.NotifyLevel = "error";

            }
            else
            {
                optsConfig.NotifyLevel = NotifyLevel.Key;
            }
            optsConfig.NotifyPopup = IsNotifyPopup.Value.ToString().ToLower();
            optsConfig.NotifyMail = IsNotifyMail.Value.ToString().ToLower();
            optsConfig.NotifyMailAddress = NotifyMailAddress.Value;
            optsConfig.SmtpServer = SmtpServer.Value;
            optsConfig.SmtpPort = SmtpPort.Value;
            optsConfig.SmtpSsltls = IsSmtpSsltls.Value.ToString().ToLower();
            optsConfig.SmtpAuth = IsSmtpAuth.Value.ToString().ToLower();
            optsConfig.SmtpUser = SmtpUser.Value;
            // The password comes from the caller's argument rather than the SmtpPass property, so
            // whatever is passed here is what gets stored.
            optsConfig.SmtpPass = smtpPass;

            // The setters above only change optsConfig. Save is the single step that persists them
            // to the store picked in GetConfigValue.
            optsConfig.Save();

        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Disposes every property and subscription added via AddTo, which also ends the
            // cross-check subscriptions and the save command.
            Disposable.Dispose();
        }

        /// <summary>
        /// プロキシ使用する時の設定をチェック
        /// </summary>
        private string ProxyValidation(bool value)
        {
            // A null result means no error. A returned string becomes the error shown on IsProxy.
            if (value)
            {
                // The check reads ProxyAddress at the moment it runs. The address subscription in
                // the constructor runs it again after each edit.
                if (string.IsNullOrEmpty(ProxyAddress.Value))
                {
                    return "プロキシを使用する場合はプロキシサーバの項目を入力してください";
                }
            }

            return null;
        }

        /// <summary>
        /// プロキシ使用する時の設定をチェック(プロキシアドレス)
        /// </summary>
        private string ProxyRelateValidation(string value)
        {

            // The address may be empty while the proxy is off. Only the combination of proxy on
            // and an empty address is an error.
            if (IsProxy.Value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return "プロキシを使用する場合は入力してください";
                }
            }

            return null;
        }

        /// <summary>
        /// メール通知する時の設定をチェック
        /// </summary>
        private string NotifyMailValidation(bool value)
        {
            // Returns null when mail notification is off, whatever the fields hold.
            if (value)
            {
                // One empty field out of the three is enough. For example, a filled address and
                // server with an empty port still returns the message.
                if (string.IsNullOrEmpty(NotifyMailAddress.Value) || string.IsNullOrEmpty(SmtpServer.Value) || string.IsNullOrEmpty(SmtpPort.Value))
                {
                    return "メール通知を指定する場合はメール通知設定の項目を入力してください";
                }
            }

            return null;
        }

        /// <summary>
        /// メール通知する時の設定をチェック(メール通知関連項目)
        /// </summary>
        private string NotifyMailRelateValidation(string value)
        {

            // Used for all three mail fields, so value is whichever field is being checked. Only
            // emptiness is tested here; format checks come from attributes on the field, if any.
            if (IsNotifyMail.Value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return "メール通知を指定する場合は入力してください";
                }
            }

            return null;
        }

        /// <summary>
        /// SMTP認証する時の設定をチェック
        /// </summary>
        private string SmtpAuthValidation(bool value)
        {
            // Returns null when authentication is off, so empty credentials are then allowed.
            if (value)
            {
                // The check reads the current values of the other properties; a change to either
                // of them runs it again.
                if (string.IsNullOrEmpty(SmtpUser.Value) || string.IsNullOrEmpty(SmtpPass.Value))
                {
                    return "認証が必要な場合はユーザー名・パスワードの項目を入力してください";
                }
            }

            return null;
        }

        /// <summary>
        /// SMTP認証する時の設定をチェック(関連項目)
        /// </summary>
        private string SmtpAuthRelateValidation(string value)
        {

            // Shared by SmtpUser and SmtpPass, and only emptiness is tested. With authentication
            // off, both may be empty without error.
            if (IsSmtpAuth.Value)
            {
                if (string.IsNullOrEmpty(value))
                {
                    return "認証が必要な場合は入力してください";
                }
            }

            return null;
        }
        #endregion

    }
}
