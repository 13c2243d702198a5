/*
 * Gathers the run-time settings the rest of the code reads from one object: option values with
 * numeric and flag defaults, MNGNTIME_ environment variables, machine and OS facts, and mutable
 * state for the current stamp. The constructor fills settings first, then creates ClsLog with this
 * object, and only then loads the unprocessed queue from queue.csv under the common application
 * data folder. The queue is a list of CSV lines held in memory and rewritten whole to that file on
 * every add and every delete that removes something, with the list itself as the lock. Malformed
 * numbers and flags never throw; they fall back to defaults.
 */
using Microsoft.Win32;
using MngnTimeCommon.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// Dll起動パラメータ(オプション設定・環境変数・端末情報と動作中の状態)
    /// </summary>
    public class ClsParam
    {
        #region オプション設定から

        /// <summary>契約主コード</summary>
        public string Cid { get; set; }
        /// <summary>接続タイムアウト(ミリ秒)</summary>
        public int Timeout { get; set; }
        /// <summary>再試行の間隔(ミリ秒)</summary>
        public int Delay { get; set; }
        /// <summary>再試行の回数</summary>
        public int Retry { get; set; }
        /// <summary>LOGON/LOGOFF監視機能の起動待ち(ミリ秒)</summary>
        public int DelayTime { get; set; }
        /// <summary>起動時にログオン中のユーザを打刻する(起動追越打刻)</summary>
        public bool IsConnOfLoggedinUser { get; set; }
        /// <summary>未処理キューのチェック間隔(分)</summary>
        public int QueueCheckWaitMinutes { get; set; }
        /// <summary>ロック・スリープ時に打刻する</summary>
        public bool IsLockSleepStamp { get; set; }
        /// <summary>ログ・履歴の保存期間(日)</summary>
        public int CleanTerm { get; set; }
        /// <summary>プロキシ使用</summary>
        public bool IsProxy { get; set; }
        /// <summary>プロキシサーバ</summary>
        public string ProxySever { get; set; }
        /// <summary>ログ・通知</summary>
        public ClsLog ObjLog { get; set; }

        #endregion

        #region 環境変数から

        /// <summary>打刻サーバのアドレス(MNGNTIME_URL)</summary>
        public string ServerUrl { get; set; }
        /// <summary>打刻URL</summary>
        public string ServerUrlDakoku { get; set; }
        /// <summary>シャットダウン横取(MNGNTIME_HALT_HIJACK)</summary>
        public bool IsHaltHijack { get; set; }
        /// <summary>シャットダウン待ち(ミリ秒、MNGNTIME_HALT_SLEEP)</summary>
        public int HaltSleep { get; set; }
        /// <summary>横取後にシャットダウンしない(MNGNTIME_NO_HALT_ON_HIJACK)</summary>
        public bool IsNoHaltOnHijack { get; set; }
        /// <summary>tsapiのlogoff検知無効化(MNGNTIME_IGNORE_TSAPI_LOGOFF)</summary>
        public bool IsIgnoreTsApiLogoff { get; set; }
        /// <summary>詳細ログ(MNGNTIME_VERBOSE)</summary>
        public bool IsVerbose { get; set; }
        /// <summary>DRYRUNモード(MNGNTIME_DRYRUN)</summary>
        public bool IsDryRun { get; set; }
        /// <summary>終了待ち(秒、MNGNTIME_STOP_WAIT)</summary>
        public int StopWait { get; set; }

        #endregion

        #region 端末情報

        /// <summary>アプリ名</summary>
        public string AppName { get; }
        /// <summary>アプリのバージョン</summary>
        public string AppVersion { get; }
        /// <summary>OSのバージョン</summary>
        public string OsVersion { get; }
        /// <summary>OSのビット数</summary>
        public string OsBit { get; }
        /// <summary>サービス終了の待ち時間(ミリ秒)</summary>
        public int WaitToKillServiceTimeout { get; }
        /// <summary>未処理キューのファイル</summary>
        public string QueueFilePath { get; }

        #endregion

        #region 動作中の状態

        /// <summary>サービス状態(ホストが設定する)</summary>
        public string ServiceState { get; set; } = "";
        /// <summary>打刻処理中</summary>
        public bool IsBusy { get; set; }
        /// <summary>ログオフの打刻が必要</summary>
        public bool IsNeedLogoff { get; set; }
        /// <summary>ログオン中のユーザがいる</summary>
        public bool IsLoggedOn { get; set; }
        /// <summary>利用者ID</summary>
        public string Idm { get; set; } = "";
        /// <summary>端末名</summary>
        public string Tid { get; set; }
        /// <summary>打刻状態(start/end)</summary>
        public string Sts { get; set; } = "";
        /// <summary>打刻処理の開始日時</summary>
        public string TimeStartBusy { get; set; } = "";
        /// <summary>利用者IDを起動引数で指定した</summary>
        public bool IsUseArgIdm { get; set; }
        /// <summary>共通の接続を使う(打刻URLを生成しない)</summary>
        public bool IsCommonConn { get; set; }
        /// <summary>サービス種別</summary>
        public string ServiceTypeValue { get; set; } = "";
        /// <summary>UserAgent</summary>
        public string UserAgent { get; set; }
        /// <summary>HTTPメソッド</summary>
        public string HttpMethod { get; set; } = "POST";
        /// <summary>HTTPバージョン</summary>
        public string HttpVersion { get; set; } = "1.1";
        /// <summary>プロセス優先度(稼働時)</summary>
        public ProcessPriorityClass AppProcessPriorityClass { get; set; } = ProcessPriorityClass.Normal;
        /// <summary>プロセス優先度(停止時)</summary>
        public ProcessPriorityClass AppShutdownPriorityClass { get; set; } = ProcessPriorityClass.High;
        /// <summary>未処理キュー(QueueOrder順のCSV)</summary>
        public List<string> UnprocessedQueues { get; } = new();

        #endregion

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="appName">アプリ名</param>
        /// <param name="optsConfig">オプション設定情報</param>
        public ClsParam(string appName, IOptionConfig optsConfig)
        {
            Cid = optsConfig.Cid;
            // When a setting is empty or not an integer the defaults apply: a 10000 ms timeout,
            // 1000 ms between retries and 3 retries.
            Timeout = ToInt(optsConfig.Timeout, 10000);
            Delay = ToInt(optsConfig.Delay, 1000);
            Retry = ToInt(optsConfig.Retry, 3);
            // Wait becomes DelayTime, defaulting to 0 ms.
            DelayTime = ToInt(optsConfig.Wait, 0);
            IsConnOfLoggedinUser = IsTrue(optsConfig.LoggedOn);
            // Defaults to a check every 10 minutes.
            QueueCheckWaitMinutes = ToInt(optsConfig.QueueCheckWait, 10);
            IsLockSleepStamp = IsTrue(optsConfig.LockSleepStamp);
            // Defaults to 0, which ClsLog's CleanFiles treats as no cleanup.
            CleanTerm = ToInt(optsConfig.Clean, 0);
            IsProxy = IsTrue(optsConfig.Proxy);
            ProxySever = optsConfig.ProxyAddress;

            // A missing MNGNTIME_URL becomes an empty string, so GenerateUrl still yields
            // "/dakoku" instead of throwing.
            ServerUrl = Environment.GetEnvironmentVariable("MNGNTIME_URL") ?? "";
            // A flag is set only when the variable equals true in any letter case; 1, yes or an
            // unset variable all read as false.
            IsHaltHijack = IsTrue(Environment.GetEnvironmentVariable("MNGNTIME_HALT_HIJACK"));
            // Defaults of 3000 ms for the halt sleep here and 10 seconds for StopWait below apply
            // when unset or not numeric.
            HaltSleep = ToInt(Environment.GetEnvironmentVariable("MNGNTIME_HALT_SLEEP"), 3000);
            IsNoHaltOnHijack = IsTrue(Environment.GetEnvironmentVariable("MNGNTIME_NO_HALT_ON_HIJACK"));
            IsIgnoreTsApiLogoff = IsTrue(Environment.GetEnvironmentVariable("MNGNTIME_IGNORE_TSAPI_LOGOFF"));
            IsVerbose = IsTrue(Environment.GetEnvironmentVariable("MNGNTIME_VERBOSE"));
            IsDryRun = IsTrue(Environment.GetEnvironmentVariable("MNGNTIME_DRYRUN"));
            StopWait = ToInt(Environment.GetEnvironmentVariable("MNGNTIME_STOP_WAIT"), 10);

            AppName = appName;
            // The library's assembly version, also used in UserAgent as AppName/version.
            AppVersion = typeof(ClsParam).Assembly.GetName().Version.ToString();
            OsVersion = Environment.OSVersion.VersionString;
            // Describes the OS, not the process: a 32-bit process on 64-bit Windows still gets
            // 64bit.
            OsBit = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
            Tid = Environment.MachineName;
            UserAgent = $"{appName}/{AppVersion}";
            // The registry value is read as text; a missing key or value, or a non-numeric one,
            // gives 5000 ms, and the key is disposed after the read.
            using (var objKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control"))
                WaitToKillServiceTimeout = ToInt(objKey?.GetValue("WaitToKillServiceTimeout")?.ToString(), 5000);

            // Created after AppName, CleanTerm and IsDryRun are set, because ClsLog's constructor
            // reads them through this object and runs cleanup at once; QueueFilePath and the queue
            // are only set below.
            ObjLog = new ClsLog(this, optsConfig);

            // A fixed path per app under the common application data folder, so the queue is
            // shared by every user of the machine and outlasts restarts.
            QueueFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "queue.csv");
            // Empty lines are skipped on load; each other line is taken as one queue CSV, the same
            // form SaveQueue writes.
            if (File.Exists(QueueFilePath))
                UnprocessedQueues.AddRange(File.ReadAllLines(QueueFilePath).Where(line => line.Length > 0));
        }

        /// <summary>打刻URLを生成する</summary>
        public void GenerateUrl()
        {
            // All trailing slashes are trimmed first, so a URL ending in one or more slashes gets
            // exactly one slash before dakoku.
            ServerUrlDakoku = ServerUrl.TrimEnd('/') + "/dakoku";
        }

        /// <summary>プロセス優先度の名称</summary>
        public string GetPriorityName(ProcessPriorityClass priorityClass)
        {
            return priorityClass.ToString();
        }

        /// <summary>未処理キューのCSVを項目(QueueOrder順)に分割する</summary>
        public void SplitQueueCsv(string queue, out string[] strTexts)
        {
            // A plain split on commas, so a field holding a comma becomes two items.
            strTexts = queue.Split(',');
        }

        /// <summary>未処理キューに追加する</summary>
        /// <param name="queue">QueueOrder順のCSV</param>
        public void AddQueue(string queue)
        {
            // The list itself is the lock, shared with DeleteQueue, so the file is written from a
            // consistent list; every add rewrites the whole file.
            lock (UnprocessedQueues)
            {
                UnprocessedQueues.Add(queue);
                SaveQueue();
            }
        }

        /// <summary>未処理キューから削除する</summary>
        /// <param name="queue">QueueOrder順のCSV</param>
        /// <param name="sts">打刻状態</param>
        public void DeleteQueue(string queue, string sts)
        {
            lock (UnprocessedQueues)
            {
                // Remove drops only the first equal line, so duplicates need one delete each, and
                // the file is rewritten only when a line was removed.
                if (UnprocessedQueues.Remove(queue)) SaveQueue();
            }
            // Logged even when no line matched and nothing was removed.
            ObjLog.Debug($"未処理キューから削除しました。({sts}) {queue}");
        }

        /// <summary>未処理キューをファイルに書き込む</summary>
        private void SaveQueue()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(QueueFilePath));
                // Overwrites the file with every queued line; an empty queue leaves an empty file
                // in place.
                File.WriteAllLines(QueueFilePath, UnprocessedQueues);
            }
            catch (Exception ex)
            {
                // A failed save leaves the in-memory queue as it is and only logs, so the file can
                // lag behind memory until the next successful save.
                ObjLog.Error("未処理キューを保存できませんでした。" + QueueFilePath, ex);
            }
        }

        /// <summary>数値の設定値(空・数値以外は既定値)</summary>
        internal static int ToInt(string value, int defaultValue)
        {
            // TryParse allows surrounding whitespace and a sign; null, empty, decimal or
            // overflowing text all give the default.
            return int.TryParse(value, out var intValue) ? intValue : defaultValue;
        }

        /// <summary>フラグの設定値(大文字小文字を区別しない"true"のみ有効)</summary>
        internal static bool IsTrue(string value)
        {
            // Null never equals true, so an unset option or variable reads as false; "TRUE" and
            // "True" read as true, while " true" with spaces does not.
            return bool.TrueString.Equals(value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
