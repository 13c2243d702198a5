/*
 * Watches Windows session, power and network events through a hidden native window and system
 * event hooks. Logon, unlock or resume becomes a start stamp and logoff, lock, suspend or shutdown
 * becomes an end stamp, both sent through the server connection object. The constructor reads the
 * current sessions, logs the settings, can stamp sessions already logged on, tries one resend of
 * queued stamps and starts a background thread that repeats that resend. Window messages and
 * SessionEnding either handle an event inline or hand it to RunLogoffThread, which starts a
 * background worker. Stamping code shares the ObjParam flags IsBusy, IsNeedLogoff and IsLoggedOn,
 * and each place that takes both _objLock and the session table's SyncRoot takes _objLock first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Windows.Networking.Connectivity;
using Microsoft.Win32;
using MngnTimeCommon.Constants;
using MngnTimeCommon.Utils;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// [[撤退予定☆]]ログオン/ログオフ監視 イベントハンドラ
    /// </summary>
    public class ClsMsgHandler : NativeWindow
    {
        // Class vars
        /// <summary>
        /// シャットダウン中であれば真
        /// </summary>
        private volatile bool _blnIsShutdownNow;
        /// <summary>
        /// ログオフ中であれば真
        /// </summary>
        private volatile bool _blnIsLogoffNow;

        /// <summary>
        /// NativeWindowオブジェクトのハンドル
        /// </summary>
        public IntPtr ObjHandle { get => Handle; }

        /// <summary>
        /// パラメータ
        /// </summary>
        public ClsParam ObjParam { get; set; }

        // スレッドセーフ用オブジェクト
        /// <summary>
        /// 既存スレッドの完了を待機するためのオブジェクト
        /// </summary>
        public object ObjThreadFlgLock { get; }

        // サーバとの通信用オブジェクト
        /// <summary>
        /// サーバとの通信を行うクラスのインスタンス
        /// </summary>
        private readonly ClsSrvrConn _objSrvrConn;

        // Win32API SERVICE用オブジェクト
        /// <summary>
        /// Win32API SERVICE用インスタンス
        /// </summary>
        private readonly ClsWTService _objWTService;

        /// <summary>
        /// ClsMsgHandlerクラスのコンストラクタ
        /// </summary>
        /// ******************************************************************************
        /// <method>ClsMsgHandler</method>
        /// <summary>ClsMsgHandlerクラスのコンストラクタ</summary>
        /// <param name="objParam">パラメータクラスのインスタンス</param>
        /// ******************************************************************************
        public ClsMsgHandler(ClsParam objParam)
        {
            // スレッドセーフ用オブジェクト初期化
            _objLock = new();
            // ObjThreadFlgLock only guards RunLogoffThread's decide-and-start step, while
            // _objLock, made just above, serializes stamping, resending and power handling.
            ObjThreadFlgLock = new();

            LogUtil.DebugMethodStart();
            ObjParam = objParam;

            // Both helpers are built before the window and the hooks exist, so any handler that
            // fires later finds _objSrvrConn and _objWTService already set.
            _objSrvrConn = new ClsSrvrConn(ObjParam); // サーバとの通信
            _objWTService = new ClsWTService();       // Win32API SERVICE

            // ウィンドウ作成
            CreateHandle(new() { Caption = "" });

            // Hook
            SystemEvents.SessionEnding += OnSystemEvents_SessionEnding;
            // Handlers are attached before the session list is read and the startup stamping runs,
            // so an event arriving during the rest of the constructor is already handled;
            // Terminate removes the same three handlers.
            SystemEvents.PowerModeChanged += OnSystemEvents_PowerModeChanged;
            // NetworkStatusChanged is a static WinRT event whose handler takes only the sender,
            // which is why the constructor can call the same handler directly with null.
            NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;

            // URLs are generated here only when IsCommonConn is off, and the startup report below
            // prints ServerUrlDakoku after this step.
            if (!objParam.IsCommonConn) ObjParam.GenerateUrl();

            // One builder collects the whole startup report, which is written as a single Info
            // entry once the session list has been added.
            StringBuilder sbMessage;

            // 初期情報読み込み
            _objWTService.GetSessionList();

            // 起動ログ出力
            sbMessage = new();
            sbMessage.AppendLine("LOGON/LOGOFF監視機能を開始しました。");
            sbMessage.AppendLine($"URL\t            ：{ObjParam.ServerUrlDakoku}");
            sbMessage.AppendLine($"CID             ：{ObjParam.Cid}");
            sbMessage.AppendLine($"端末名          ：{ObjParam.Tid}");
            sbMessage.AppendLine($"ログレベル      ：{ObjParam.ObjLog.LogLevelName.ToUpper()}");
            sbMessage.AppendLine($"通知レベル      ：{ObjParam.ObjLog.NotifyLevelName.ToUpper()}");
            sbMessage.AppendLine($"接続TIMEOUT     ：{ObjParam.Timeout} ミリ秒");
            // objParam and ObjParam are used interchangeably here; ObjParam is an auto-property
            // set from the argument at the top of the constructor, so both refer to the same
            // object.
            sbMessage.AppendLine($"キューチェック間隔：{objParam.QueueCheckWaitMinutes} 分");

            if (ObjParam.IsConnOfLoggedinUser)
                sbMessage.AppendLine($"起動追越打刻    ：有効");
            else
                sbMessage.AppendLine($"起動追越打刻    ：無効");

            if (ObjParam.IsLockSleepStamp)
                sbMessage.AppendLine($"ロック・スリープ時の打刻    ：有効");
            else
                sbMessage.AppendLine($"ロック・スリープ時の打刻    ：無効");

            sbMessage.AppendLine($"終了待ち        ：{ObjParam.StopWait} 秒");

            // The retention period is shown only when log or history files are written and
            // CleanTerm is positive; IsDryRun adds the note for the mode that lists instead of
            // deleting.
            if ((objParam.ObjLog.IsHistoryWrite) || (objParam.ObjLog.IsLogWrite))
            {
                if (objParam.CleanTerm > 0)
                {
                    if (objParam.IsDryRun)
                        sbMessage.AppendLine($"保存期間        ：{objParam.CleanTerm} 日 / 非削除一覧表示モード");
                    else
                        sbMessage.AppendLine($"保存期間        ：{objParam.CleanTerm} 日");
                }
            }

            if (ObjParam.ObjLog.IsLogWrite) sbMessage.AppendLine($"ログ            ：{ObjParam.ObjLog.LogWriteFolder}");
            if (ObjParam.ObjLog.IsHistoryWrite) sbMessage.AppendLine($"履歴            ：{ObjParam.ObjLog.HistoryWriteFolder}");
            if (ObjParam.ObjLog.IsEvntlog)
                sbMessage.AppendLine($"イベントログ出力：有効");
            else
                sbMessage.AppendLine($"イベントログ出力：無効");

            if (ObjParam.ObjLog.IsNotifyPopup)
                sbMessage.AppendLine($"ポップアップ通知：有効");
            else
                sbMessage.AppendLine($"ポップアップ通知：無効");

            // Mail details appear only when mail notification is on; the server line is left out
            // when empty and the port line when it is zero or less.
            if (ObjParam.ObjLog.IsNotifyMail)
            {
                sbMessage.AppendLine($"メール通知      ：有効");
                if (!string.IsNullOrEmpty(ObjParam.ObjLog.SmtpServer)) sbMessage.AppendLine($"SMTPサーバー    ：{ObjParam.ObjLog.SmtpServer}");
                if (ObjParam.ObjLog.SmtpPort > 0) sbMessage.AppendLine($"ポート番号      ：{ObjParam.ObjLog.SmtpPort}");

                if (ObjParam.ObjLog.SmtpSsltls)
                    sbMessage.AppendLine($"SSL/TLS         ：有効");
                else
                    sbMessage.AppendLine($"SSL/TLS         ：無効");

                if (ObjParam.ObjLog.SmtpAuth)
                    sbMessage.AppendLine($"SMTP認証        ：有効");
                else
                    sbMessage.AppendLine($"SMTP認証        ：無効");
            }
            else
                sbMessage.AppendLine($"メール通知      ：無効");

            // The proxy server line is added only when proxy use is on and a server name is set.
            if (ObjParam.IsProxy)
            {
                sbMessage.AppendLine($"プロキシ        ：有効");
                if (!string.IsNullOrEmpty(ObjParam.ProxySever)) sbMessage.AppendLine($"プロキシサーバー：{ObjParam.ProxySever}");
            }

            // Running and shutdown priority classes are both reported through GetPriorityName;
            // only the running one is applied in this constructor.
            sbMessage.AppendLine($"プロセス優先度(稼働時)：{ObjParam.GetPriorityName(ObjParam.AppProcessPriorityClass)}");
            sbMessage.AppendLine($"プロセス優先度(停止時)：{ObjParam.GetPriorityName(ObjParam.AppShutdownPriorityClass)}");
            // HaltSleep and IsNoHaltOnHijack reported here are the values DoWinShutdownThread uses
            // after a hijacked shutdown.
            if (ObjParam.IsHaltHijack)
            {
                sbMessage.AppendLine($"シャットダウン横取：有効");
                sbMessage.AppendLine($"シャットダウン待ち：{ObjParam.HaltSleep} ミリ秒");
                if (ObjParam.IsNoHaltOnHijack) sbMessage.AppendLine($"シャットダウン無効：有効");
            }

            if (ObjParam.IsIgnoreTsApiLogoff) sbMessage.AppendLine($"tsapiのlogoff検知無効化：有効");

            sbMessage.AppendLine($"WaitToKillServiceTimeout：{ObjParam.WaitToKillServiceTimeout} ミリ秒");
            sbMessage.AppendLine($"Service Type    ：{ObjParam.ServiceTypeValue}");
            sbMessage.AppendLine($"UserAgent       ：{objParam.UserAgent}");
            sbMessage.AppendLine($"HTTP METHOD     ：{objParam.HttpMethod}");
            sbMessage.AppendLine($"HTTP VERSION    ：{objParam.HttpVersion}");
            sbMessage.AppendLine($"OS              ：{objParam.OsVersion} ({objParam.OsBit})");
            sbMessage.AppendLine($"APP             ：{objParam.AppName} {objParam.AppVersion}");
            sbMessage.AppendLine($".NET Framework  ：{RuntimeInformation.FrameworkDescription}");
            sbMessage.AppendLine($"Timezone        ：{TimeZoneInfo.Local.DisplayName} ({TimeZoneInfo.Local.Id}) / IsDaylightSaving：{TimeZoneInfo.Local.SupportsDaylightSavingTime}");

            // The queue count is followed by each queued entry on its own line, prefixed with " =>
            // ".
            sbMessage.AppendLine($"未処理キュー数  ：{ObjParam.UnprocessedQueues.Count}");
            if (ObjParam.UnprocessedQueues.Count > 0)
            {
                foreach (var queue in ObjParam.UnprocessedQueues)
                    sbMessage.AppendLine($" => {queue}");
            }

            // 現在ログオン中セッションがある場合
            if (_objWTService.Sessions.Count > 0)
            {
                // Any session already present means an end stamp is owed; IsLoggedOn is set inside
                // the loop, and the Count check above guarantees the loop runs at least once.
                ObjParam.IsNeedLogoff = true;
                foreach (int x in _objWTService.Sessions.Keys)
                {
                    ObjParam.IsLoggedOn = true;
                    sbMessage.AppendLine($"LOGON[{x}]：{_objWTService.Sessions[x]}");
                }
            }
            else
            {
                // With no session only IsLoggedOn is cleared; IsNeedLogoff keeps whatever value
                // ObjParam arrived with.
                ObjParam.IsLoggedOn = false;
                sbMessage.AppendLine("LOGON[-]：現在ログオン中のユーザはいません。");
            }

            if (ObjParam.IsDryRun)
                sbMessage.AppendLine($"注意：DRYRUNモードが有効になっています");

            ObjParam.ObjLog.Info(sbMessage.ToString());
            // IsBusy is cleared before the startup stamping and resend below, which set it true
            // and back to false around their own work.
            ObjParam.IsBusy = false;
            string strMethodResult = "";

            // プロセス優先度
            try
            {
                // The priority class is written only when it differs from AppProcessPriorityClass;
                // a SystemException from reading or writing it is logged with the wanted priority
                // name and startup continues.
                Process objApp = Process.GetCurrentProcess();
                if (objApp.PriorityClass != ObjParam.AppProcessPriorityClass)
                    objApp.PriorityClass = ObjParam.AppProcessPriorityClass;
            }
            catch (SystemException objExp)
            {
                strMethodResult = "プロセス優先度の設定：";
                strMethodResult += $"{ObjParam.GetPriorityName(ObjParam.AppProcessPriorityClass)}{Environment.NewLine}";
                strMethodResult += objExp.Message;

                ObjParam.ObjLog.Error(strMethodResult);
            }

            // 起動追越打刻
            if ((ObjParam.IsConnOfLoggedinUser) && (_objWTService.Sessions.Count > 0))
            {
                // Iterates a copy because OnSessionLogon can add sessions to the live table; runs
                // on the constructor thread only with IsConnOfLoggedinUser on, pausing 200 ms
                // before each session's start stamp.
                var htSessions = new Hashtable(_objWTService.Sessions);
                foreach (int x in htSessions.Keys)
                {
                    Thread.Sleep(200);
                    // Passes true so each session's logon line is written at Info.
                    OnSessionLogon(x, EventName.Start, true);
                }
            }

            // ネットワーク接続の確認
            NetworkInformation_NetworkStatusChanged(null);

            // 未処理キューチェック機能を起動
            if (ObjParam.QueueCheckWaitMinutes > 0)
            {
                // The direct handler call just above has already tried one resend if the network
                // is up. This background thread does not keep the process alive; its loop has no
                // exit condition and calls ExecAsyncClockOn once per interval.
                Thread thdCheckNotSendCache = new Thread(ExecCheckClockOn);
                thdCheckNotSendCache.IsBackground = true;
                thdCheckNotSendCache.Start();
            }
            else
            {
                // Zero or a negative interval turns periodic checking off, leaving the network
                // handler as this class's only trigger for resending.
                ObjParam.ObjLog.Debug("キューチェック間隔が指定されていないため、未処理キューチェックを無効化しました。" + $"キューチェック間隔：{ObjParam.QueueCheckWaitMinutes}分");
            }

            // 未処理キュー通知
            ObjParam.ObjLog.ResendingNotify();

            LogUtil.DebugMethodEnd();
        }

        /// <summary>
        /// Serializes the queue resend, session logon and logoff, the forced logoff loop and power
        /// mode handling. Monitor locks are re-entrant, so a thread that already holds it, such as
        /// the power handler calling OnSessionLogoff, can take it again.
        /// </summary>
        private readonly object _objLock;

        /// *********************************************************************************
        /// <method>ExecCheckClockOn</method>
        /// <summary>定期的に未送信スタンプのチェック処理</summary>
        /// *********************************************************************************
        private void ExecCheckClockOn()
        {
            LogUtil.DebugMethodStart();

            // Runs until the process ends, which the background flag allows.
            while (true)
            {
                // Minutes become milliseconds: 5 minutes gives 5 * 60000 = 300000 ms. The wait
                // comes first, so the first check happens one full interval after startup.
                Thread.Sleep(ObjParam.QueueCheckWaitMinutes * 60000);

                ObjParam.ObjLog.Debug("未送信の打刻情報をチェックします。");
                ExecAsyncClockOn();
            }
        }

        /// *********************************************************************************
        /// <method>ExecAsyncClockOn</method>
        /// <summary>非同期の打刻処理</summary>
        /// *********************************************************************************
        public void ExecAsyncClockOn()
        {
            LogUtil.DebugMethodStart();

            // Count is checked outside _objLock; the entries themselves are copied under the locks
            // before anything is sent.
            if (ObjParam.UnprocessedQueues.Count > 0)
            {
                var intMethodResult = ExitCode.Exception;

                // The loop walks this snapshot, taken under both locks, so DeleteQueue calls
                // inside the loop act on the shared queue and not on the list being enumerated.
                List<string> lstWrkQueues = new();

                // スタンプ送信中は割り込まない
                lock (_objLock)
                {
                    // Sending a queued stamp can overwrite the current Idm, Tid and Sts, so they are
                    // saved here and put back after the loop, both under the lock.
                    var strBackupIDM = ObjParam.Idm;
                    var strBackupTID = ObjParam.Tid;
                    var strBackupSTS = ObjParam.Sts;

                    // Same lock order as OnSessionLogon and OnSessionLogoff, so a session event
                    // waits until the whole resend batch has finished.
                    lock (_objWTService.Sessions.SyncRoot)
                    {
                        // キューリストをワーク変数へ移し替え
                        lstWrkQueues.AddRange(ObjParam.UnprocessedQueues);

                        foreach (string strQueue in lstWrkQueues)
                        {
                            // A one-second pause before each entry, including the first, means a
                            // batch of n entries holds both locks for at least n seconds.
                            Thread.Sleep(1000);

                            // Reset for each entry, so a send that throws leaves Exception and the
                            // entry stays queued for a later round.
                            intMethodResult = ExitCode.Exception;
                            // SplitQueueCsv fills strLogTexts with the entry's fields, and the
                            // stamp time is read at the QueueOrder.Tim position.
                            ObjParam.SplitQueueCsv(strQueue, out string[] strLogTexts);

                            var dtmQueueDateTime = DateUtil.ParseDateTime(strLogTexts[(int)QueueOrder.Tim]); // 打刻情報の打刻日時

                            // キューの打刻日時が一定期間以前であれば無視
                            if (dtmQueueDateTime.Date < DateUtil.Now().AddDays(LogOrNotify.ResendingPeriod * -1).Date)
                            {
                                // Only dates are compared. With a period of 7 days on the 10th,
                                // the cutoff is the 3rd: an entry dated the 2nd is dropped, one
                                // dated the 3rd is resent. Dropped entries count as OK, so they
                                // reach DeleteQueue just like a successful send.
                                ObjParam.ObjLog.Debug(string.Format("一定期間({0}日)経過した打刻情報のため再送しませんでした。打刻情報：{1}", LogOrNotify.ResendingPeriod, strQueue));
                                intMethodResult = ExitCode.OK;
                            }
                            else
                            {
                                try
                                {
                                    // 非同期実行
                                    ObjParam.IsBusy = true;
                                    // IsBusy is true only around the send, and RunLogoffThread and
                                    // DoWinShutdownThread read it to decide whether to start
                                    // logoff work.
                                    string strWork = "未送信の打刻情報を再送します。打刻情報：" + strQueue;
                                    ObjParam.ObjLog.Debug(strWork);
                                    // The returned code decides deletion: only ExitCode.OK reaches
                                    // DeleteQueue, and any other code keeps the entry.
                                    intMethodResult = _objSrvrConn.ClockingOnAsync(strQueue);
                                }
                                catch (Exception ex)
                                {
                                    // The exception is logged together with the entry, and
                                    // intMethodResult stays at Exception.
                                    string strWork = "未送信の打刻情報の再送に失敗した可能性があります。打刻情報：" + strQueue;
                                    ObjParam.ObjLog.Error(strWork, ex);
                                }
                                finally
                                {
                                    ObjParam.IsBusy = false;
                                }
                            }

                            // Sts is read after the send, so DeleteQueue receives whatever value
                            // the send left in ObjParam.
                            if (ExitCode.OK == intMethodResult) ObjParam.DeleteQueue(strQueue, ObjParam.Sts);
                        }
                    }
                    // The restore runs after the loop while _objLock is still held, so the next
                    // session event to get the lock sees the values from before the batch.
                    ObjParam.Idm = strBackupIDM;
                    ObjParam.Tid = strBackupTID;
                    ObjParam.Sts = strBackupSTS;
                }
            }
            else ObjParam.ObjLog.Debug("未送信の打刻情報はありませんでした。");
            LogUtil.DebugMethodEnd();
        }

        /// <summary>
        /// イベントハンドルの登録を解除
        /// </summary>
        /// ******************************************************************************
        /// <method>Terminate</method>
        /// <summary>イベントハンドルの登録を解除</summary>
        /// ******************************************************************************
        public void Terminate()
        {
            // Unhook
            SystemEvents.SessionEnding -= OnSystemEvents_SessionEnding;
            // SystemEvents events are static and hold their handlers, so without this removal they
            // would keep calling this instance.
            SystemEvents.PowerModeChanged -= OnSystemEvents_PowerModeChanged;
            NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
        }

        /// <summary>
        /// 強制ログオフ処理
        /// </summary>
        /// ******************************************************************************
        /// <method>DoForceSessionLogoff</method>
        /// <summary>強制ログオフ処理</summary>
        /// <param name="strEventName">ログオフ時名称</param>
        /// <param name="enumEndType">終了種別</param>
        /// <param name="blnIsSkipUnderShutdown">ログオフ時にシャットダウンしていた場合に打刻を行わないようにするかどうか</param>
        /// ******************************************************************************
        public void DoForceSessionLogoff(string strEventName, Win32Api.SESSION_END_TYPE enumEndType, bool blnIsSkipUnderShutdown)
        {
            // 現在ログオン中のユーザはいませんになっていた場合は強制的にログオン中にする
            if (ObjParam.IsLoggedOn) ObjParam.IsNeedLogoff = true;

            // ログオフの必要がない場合は処理をスキップ
            if (!ObjParam.IsNeedLogoff) return;

            // [ログオフ中にシャットダウンしていたら打刻を行わない]が指定されていたら
            if (!blnIsSkipUnderShutdown)
            {
                // The in-progress flags are set only when blnIsSkipUnderShutdown is false;
                // OnSessionLogoff calls made later with true then return early without stamping.
                // Any other end type leaves both flags as they are.
                switch (enumEndType)
                {
                    case Win32Api.SESSION_END_TYPE.LogOff: _blnIsLogoffNow = true; break;
                    case Win32Api.SESSION_END_TYPE.ShutDown: _blnIsShutdownNow = true; break;
                }
            }

            // Held across the copy and every per-session logoff, so no resend or logon runs in
            // between; OnSessionLogoff takes the same lock again on this thread.
            lock (_objLock)
            {
                // A copy is needed because OnSessionLogoff deletes each session it handles from
                // the live table.
                var htSessions = new Hashtable(_objWTService.Sessions);

                if (_objWTService.Sessions.Count > 0)
                {
                    foreach (int x in htSessions.Keys)
                    {
                        ObjParam.ObjLog.Info("SessinID:" + x);
                        OnSessionLogoff(x, strEventName, blnIsSkipUnderShutdown);
                    }
                }
            }
        }

        // ----------------------------------------------------------[[撤退予定☆]]
        //  EFFECT: Adjusts privilege so that we can call ExitWindowsEx
        // RETURNS: nothing
        public static void AdjustToken()
        {
            // Does nothing outside the NT platform family.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return;

            // Get the token for this process.
            Win32Api.OpenProcessToken(Win32Api.GetCurrentProcess(), Win32Api.TOKEN_ADJUST_PRIVILEGES | Win32Api.TOKEN_QUERY, out IntPtr htok);

            // Set privilege to shutdown
            var tkp = new Win32Api.TOKEN_PRIVILEGES
            {
                Attributes = Win32Api.SE_PRIVILEGE_ENABLED,
                PrivilegeCount = 1
            };
            // Looks up the shutdown privilege's LUID into the single-entry TOKEN_PRIVILEGES and
            // enables it on this process's token, which ExitWindowsEx needs in order to power off;
            // the token handle is closed afterwards.
            Win32Api.LookupPrivilegeValue(null, Win32Api.SE_SHUTDOWN_NAME, out tkp.Luid);
            Win32Api.AdjustTokenPrivileges(htok, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);
            Win32Api.CloseHandle(htok);
        }

        // ----------------------------------------------------------[[撤退予定☆]]
        //  EFFECT: shuts down the machine
        // RETURNS: nothing
        //   NOTES: Call ExitWindowsEx to shut down machine
        public void DoWinShutdownThread()
        {
            LogUtil.DebugMethodStart();

            // Cleared first so the SystemShutdown SessionEnding raised by the ExitWindowsEx call
            // below is not cancelled and hijacked a second time.
            ObjParam.IsHaltHijack = false;

            // シャットダウン状態になった時に、ログオン状態だけど他スレッドが処理中でない場合にスタンプを押す
            if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                DoForceSessionLogoff(EventName.ShutdownThread, Win32Api.SESSION_END_TYPE.ShutDown, true);

            // The stamp above runs only when no other stamp is busy and a logoff is still owed;
            // because it passes true, the in-progress flags are left untouched.
            AdjustToken();

            // Waits HaltSleep milliseconds before powering off; with IsNoHaltOnHijack on, only the
            // skip is logged and the machine stays on.
            string strMethodResult = $" ExitWindows.EWX_POWEROFF : WAIT = {ObjParam.HaltSleep}(msec){Environment.NewLine}";
            ObjParam.ObjLog.Info(strMethodResult);

            Thread.Sleep(ObjParam.HaltSleep);
            if (ObjParam.IsNoHaltOnHijack)
            {
                strMethodResult = $" SKIP : ExitWindows.EWX_POWEROFF{Environment.NewLine}";
                ObjParam.ObjLog.Info(strMethodResult);
            }
            else
                Win32Api.ExitWindowsEx(Win32Api.EXIT_WINDOWS.EWX_POWEROFF, 0);
        }

        /// <summary>
        /// セッションログオフスレッド
        /// </summary>
        /// ******************************************************************************
        /// <method>DoWtsSessionLogOffThread</method>
        /// <summary>セッションログオフスレッド</summary>
        /// ******************************************************************************
        public void DoWtsSessionLogOffThread()
        {
            // Each Do...Thread method is a worker entry that calls DoForceSessionLogoff with a
            // fixed event name and end type, and with true so the logoff and shutdown flags are
            // not set.
            DoForceSessionLogoff(EventName.SessionLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// セッションログオフコンソール切断スレッド
        /// </summary>
        /// ******************************************************************************
        /// <method>DoWtsConsoleDisconnectThread</method>
        /// <summary>セッションログオフコンソール切断スレッド</summary>
        /// ******************************************************************************
        public void DoWtsConsoleDisconnectThread()
        {
            // Started by RunLogoffThread for WTS_CONSOLE_DISCONNECT, which WndProc requests only
            // when IsIgnoreTsApiLogoff is on.
            DoForceSessionLogoff(EventName.ConsoleDisconnect, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// セッションログオフスレッド(WM_ENDSESSION)
        /// </summary>
        /// ******************************************************************************
        /// <method>DoSessionEndingLogOffThread</method>
        /// <summary>セッションログオフスレッド(WM_ENDSESSION)</summary>
        /// ******************************************************************************
        public void DoSessionEndingLogOffThread()
        {
            //セッションログオフ（ WM_ENDSESSION 対応）
            DoForceSessionLogoff(EventName.SessionEndingLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// セッションログオフスレッド(WM_QUERYENDSESSION)
        /// </summary>
        /// ******************************************************************************
        /// <method>DoWmQueryEndSessionLogOffThread</method>
        /// <summary>セッションログオフスレッド(WM_QUERYENDSESSION)</summary>
        /// ******************************************************************************
        public void DoWmQueryEndSessionLogOffThread()
        {
            // Runs on a RunLogoffThread worker when IsHaltHijack is on; otherwise WndProc calls it
            // inline on the window thread.
            DoForceSessionLogoff(EventName.QueryEndSessionLogoff, Win32Api.SESSION_END_TYPE.LogOff, true);
        }

        /// <summary>
        /// セッションシャットダウンスレッド(WM_QUERYENDSESSION)
        /// </summary>
        /// ******************************************************************************
        /// <method>DoWmQueryEndSessionShutdownThread</method>
        /// <summary>セッションシャットダウンスレッド(WM_QUERYENDSESSION)</summary>
        /// ******************************************************************************
        public void DoWmQueryEndSessionShutdownThread()
        {
            // シャットダウン状態に遷移する場合
            DoForceSessionLogoff(EventName.QueryEndSessionShutdown, Win32Api.SESSION_END_TYPE.ShutDown, true);
        }

        /// ******************************************************************************
        /// <method>RunLogoffThread</method>
        /// <summary>スレッド呼出処理</summary>
        /// ******************************************************************************
        private void RunLogoffThread(Win32Api.GET_EVENT_NAME enumEventName)
        {
            Thread thdWork = null;
            string strSkipEventName = "";

            // 他のログオフスレッドが終了するまでスレッド呼出を制御
            lock (ObjThreadFlgLock)
            {
                // Deciding and starting both happen under ObjThreadFlgLock, so concurrent callers
                // reach this switch one at a time and each reads IsBusy and IsNeedLogoff fresh.
                switch (enumEventName)
                {
                    case Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_LOGOFF:
                        // Each logoff-type event starts a worker only when no stamp is in progress
                        // and a logoff is owed; otherwise the skip is written to the file at debug
                        // level.
                        if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                        {
                            thdWork = new Thread(DoWmQueryEndSessionLogOffThread);
                        }
                        else
                        {
                            // strSkipEventName starts empty, so += here yields the same text as =
                            // in the other branches.
                            strSkipEventName += $"SKIP NEW Thread : {EventName.QueryEndSessionLogoff}{Environment.NewLine}";
                            ObjParam.ObjLog.WriteFile(strSkipEventName, LogLevel.Debug, null);
                        }
                        break;
                    case Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_SHUTDOWN:
                        if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                        {
                            thdWork = new Thread(DoWmQueryEndSessionShutdownThread);
                        }
                        else
                        {
                            strSkipEventName = $"SKIP NEW Thread : {EventName.QueryEndSessionShutdown}{Environment.NewLine}";
                            ObjParam.ObjLog.WriteFile(strSkipEventName, LogLevel.Debug, null);
                        }
                        break;
                    case Win32Api.GET_EVENT_NAME.WTS_SESSION_LOGOFF:
                        if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                        {
                            thdWork = new Thread(DoWtsSessionLogOffThread);
                        }
                        else
                        {
                            strSkipEventName = $"SKIP NEW Thread : {EventName.SessionLogoff}{Environment.NewLine}";
                            ObjParam.ObjLog.WriteFile(strSkipEventName, LogLevel.Debug, null);
                        }
                        break;
                    case Win32Api.GET_EVENT_NAME.WTS_CONSOLE_DISCONNECT:
                        if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                        {
                            thdWork = new Thread(DoWtsConsoleDisconnectThread);
                        }
                        else
                        {
                            strSkipEventName = $"SKIP NEW Thread : {EventName.ConsoleDisconnect}{Environment.NewLine}";
                            ObjParam.ObjLog.WriteFile(strSkipEventName, LogLevel.Debug, null);
                        }
                        break;
                    case Win32Api.GET_EVENT_NAME.SESSION_ENDING_LOGOFF:
                        if ((!ObjParam.IsBusy) && ObjParam.IsNeedLogoff)
                        {
                            thdWork = new Thread(DoSessionEndingLogOffThread);
                        }
                        else
                        {
                            strSkipEventName = $"SKIP NEW Thread : {EventName.SessionEndingLogoff}{Environment.NewLine}";
                            ObjParam.ObjLog.WriteFile(strSkipEventName, LogLevel.Debug, null);
                        }
                        break;
                    case Win32Api.GET_EVENT_NAME.WIN_SHUTDOWN:
                        // WIN_SHUTDOWN starts without checking IsBusy or IsNeedLogoff, because
                        // DoWinShutdownThread checks both itself before stamping.
                        thdWork = new Thread(DoWinShutdownThread);
                        break;
                    // Unknown event values start nothing.
                    default:
                        break;
                }
                if (thdWork is not null)
                {
                    // Background workers do not hold the process open while the session ends.
                    thdWork.IsBackground = true;
                    thdWork.Start();
                    // Sleeps while still holding ObjThreadFlgLock, so the next RunLogoffThread
                    // call waits at least 200 ms and the started worker gets time to begin first.
                    Thread.Sleep(200);
                }
            }
        }

        /// ******************************************************************************
        /// <method>OnSessionLogon</method>
        /// <summary>LOGONしたときの処理</summary>
        /// <param name="intSessionId">セッションID</param>
        /// <param name="strStatus">LOGONEDON状態</param>
        /// ******************************************************************************
        private void OnSessionLogon(int intSessionId, string strStatus, bool blnIsLogOnMsg)
        {
            // Ends true when a start stamp was attempted or an exception was already logged; false
            // means no stamp was made, which is reported after the locks are released.
            bool blnSkipFlg = false;
            // Placeholder shown in messages when no login name was obtained.
            string strLoginName = "(取得失敗)";
            string strMethodResult = "";

            LogUtil.DebugMethodStart();

            // スレッドの実行完了を待機
            lock (_objLock)
            {
                lock (_objWTService.Sessions.SyncRoot)
                {
                    try
                    {
                        // Set before any work: IsBusy keeps RunLogoffThread from starting logoff
                        // workers meanwhile, and IsNeedLogoff marks that a matching end stamp is
                        // now owed.
                        ObjParam.IsBusy = true;
                        ObjParam.IsNeedLogoff = true;
                        ObjParam.IsLoggedOn = true;
                        ObjParam.TimeStartBusy = DateUtil.GetFormatedDate(DateUtil.DateTimeFormat);
                        strMethodResult = "";
                        strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}";

                        // 該当セッションが取得できなかった場合はハッシュに登録
                        if (!_objWTService.Sessions.ContainsKey(intSessionId))
                            _ = _objWTService.AddSession(intSessionId);

                        // 該当セッションが取得できたら利用者IDを登録
                        if (_objWTService.Sessions.ContainsKey(intSessionId))
                        {
                            // Reached when the session was already known or AddSession managed to
                            // add it; the table value's ToString serves as the login name.
                            strLoginName = _objWTService.Sessions[intSessionId].ToString();
                            strMethodResult += $" LOGON[{intSessionId}]：{strLoginName}";

                            // The logon line is written at Info only when the caller asks; each
                            // call in this class passes true.
                            if (blnIsLogOnMsg) ObjParam.ObjLog.Info(strMethodResult);

                            if (!string.IsNullOrEmpty(strLoginName))    // 利用者IDが空じゃなければ
                            {
                                // With IsUseArgIdm on, the Idm given at startup is kept and the
                                // login name is not written into it.
                                if (!ObjParam.IsUseArgIdm) ObjParam.Idm = strLoginName;

                                // The start stamp's return value is discarded, so reaching this
                                // line counts as an attempt whatever the result.
                                _ = _objSrvrConn.ClockingOnStart();
                                blnSkipFlg = true;
                            }
                        }
                        else
                        {
                            // The session is still unknown after AddSession: an error is logged,
                            // nothing is stamped and blnSkipFlg stays false.
                            strMethodResult += $"LOGON：!_objWTService.htSessions.ContainsKey({intSessionId})";

                            ObjParam.ObjLog.Error(strMethodResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is logged here with its detail, so the generic message
                        // after the locks is suppressed.
                        blnSkipFlg = true;

                        strMethodResult += $"LOGON[{intSessionId}]：{strLoginName} : 打刻に失敗した可能性があります。";
                        ObjParam.ObjLog.Error(strMethodResult, ex);
                    }
                    finally
                    {
                        ObjParam.IsBusy = false;
                        // A logon clears the in-progress logoff and shutdown flags, so the next
                        // OnSessionLogoff called with true stamps again.
                        _blnIsLogoffNow = false;
                        _blnIsShutdownNow = false;
                    }
                }
            }

            if (!blnSkipFlg)
            {
                // Covers an empty login name or an unknown session; written at Info, while the
                // logoff counterpart writes at Error.
                strMethodResult += $"LOGON[{intSessionId}]：{strLoginName} : 打刻に失敗した可能性があります。{Environment.NewLine}";
                ObjParam.ObjLog.Info(strMethodResult);
            }

            LogUtil.DebugMethodEnd();
        }

        /// ******************************************************************************
        /// <method>OnSessionLogoff</method>
        /// <summary>LOGOFFしたときの処理</summary>
        /// <param name="intSessionId">セッションID</param>
        /// <param name="strStatus">イベント状態</param>
        /// <param name="blnIsSkipUnderShutdown">ログオフ時にシャットダウンしていた場合に打刻を行わないようにするかどうか</param>
        /// ******************************************************************************
        private void OnSessionLogoff(int intSessionId, string strStatus, bool blnIsSkipUnderShutdown)
        {
            bool blnSkipFlg = false;
            string strLoginName = "(取得失敗)";
            string strMethodResult = "";

            LogUtil.DebugMethodStart();

            // ログオフ必要フラグが降りていたら何もしない
            if (!ObjParam.IsNeedLogoff) return;

            // ログオオフ=>シャットダウンに移行した場合
            // 環境変数 [ログオフ・シャットダウン時にログオンしていたら打刻する] が指定されてないときは
            // 処理できるのはシャットダウンイベントのスレッドのみ
            if (blnIsSkipUnderShutdown)
            {
                // With true, a shutdown or logoff already marked in progress only logs the event
                // and returns, without stamping or touching the session table.
                if (_blnIsShutdownNow)
                {
                    // TimeStartBusy is refreshed and logged even though no stamp follows.
                    ObjParam.TimeStartBusy = DateUtil.GetFormatedDate(DateUtil.DateTimeFormat);
                    strMethodResult = $@"TimeStartBusy:{ObjParam.TimeStartBusy} ";
                    strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}{Environment.NewLine}";
                    strMethodResult += "SHUTDOWN中";
                    ObjParam.ObjLog.Info(strMethodResult);

                    return;
                }

                if (_blnIsLogoffNow)
                {
                    ObjParam.TimeStartBusy = DateUtil.GetFormatedDate(DateUtil.DateTimeFormat);
                    strMethodResult = $@"TimeStartBusy:{ObjParam.TimeStartBusy} ";
                    strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}{Environment.NewLine}";
                    strMethodResult += "ログオフ中";
                    ObjParam.ObjLog.Info(strMethodResult);

                    return;
                }
            }

            // スレッドの実行完了を待機
            // 終了した直後に別スレッドから呼び出しがあっても打刻はしない
            lock (_objLock)
            {
                lock (_objWTService.Sessions.SyncRoot)
                {
                    try
                    {
                        // IsLoggedOn drops first, so from here on WndProc no longer raises
                        // IsNeedLogoff again from it.
                        ObjParam.IsBusy = true;
                        ObjParam.IsLoggedOn = false;
                        ObjParam.TimeStartBusy = DateUtil.GetFormatedDate(DateUtil.DateTimeFormat);
                        strMethodResult = $@"TimeStartBusy:{ObjParam.TimeStartBusy} ";
                        strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}";

                        // 該当セッションが取得できた場合
                        if (_objWTService.Sessions.ContainsKey(intSessionId))
                        {
                            strLoginName = _objWTService.Sessions[intSessionId].ToString();
                            strMethodResult += $" LOGOFF[{intSessionId}]：{strLoginName}";
                            ObjParam.ObjLog.Info(strMethodResult);

                            if (!string.IsNullOrEmpty(strLoginName))    // 利用者IDが空じゃなければ
                            {
                                // Same IsUseArgIdm rule as on logon.
                                if (!ObjParam.IsUseArgIdm) ObjParam.Idm = strLoginName;

                                // The end stamp's result is discarded, as on logon; the session is
                                // deleted afterwards whether or not a stamp was made.
                                _ = _objSrvrConn.ClockingOnEnd();
                                blnSkipFlg = true;
                            }

                            // セッション情報を解放
                            _ = _objWTService.DeleteSession(intSessionId);
                        }
                        else
                        {
                            // Unknown session: nothing is stamped or deleted, but IsNeedLogoff is
                            // still cleared below.
                            strMethodResult += $"LOGOFF：ログオンセッション管理にこのセッションIDが登録されていません。({intSessionId})";
                            ObjParam.ObjLog.Error(strMethodResult);
                        }

                        // Cleared on both branches; an exception thrown earlier skips this line,
                        // so IsNeedLogoff stays set and a later event can retry the end stamp.
                        ObjParam.IsNeedLogoff = false;
                    }
                    catch (Exception ex)
                    {
                        blnSkipFlg = true;

                        strMethodResult += $"LOGOFF[{intSessionId}]：{strLoginName} : 打刻に失敗した可能性があります。";
                        ObjParam.ObjLog.Error(strMethodResult, ex);
                    }
                    finally
                    {
                        ObjParam.IsBusy = false;
                    }
                }
            }

            // Reached for an empty login name, where the session was deleted without a stamp, and
            // for an unknown session, which has already logged one error above.
            if (!blnSkipFlg)
            {
                strMethodResult += $"LOGOFF[{intSessionId}]：{strLoginName} : 打刻に失敗した可能性があります。{Environment.NewLine}";
                ObjParam.ObjLog.Error(strMethodResult);
            }
            LogUtil.DebugMethodEnd();
        }

        /// ******************************************************************************
        /// <method>OnSessionOther</method>
        /// <summary>LOGON・LOGOFF以外のイベントが発生したときの処理</summary>
        /// <param name="intSessionId">セッションID</param>
        /// <param name="strStatus">イベント状態</param>
        /// ******************************************************************************
        private void OnSessionOther(int intSessionId, string strStatus)
        {
            LogUtil.DebugMethodStart();

            string strMethodResult = "";
            strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}";

            // Only logged through Debug; no flag or session changes.
            ObjParam.ObjLog.Debug(strMethodResult);

            LogUtil.DebugMethodEnd();
        }

        /// ******************************************************************************
        /// <method>OnSessionOtherLog</method>
        /// <summary>LOGON・LOGOFF以外のイベントが発生したときの処理(ログ出力のみ)</summary>
        /// <param name="intSessionId">セッションID</param>
        /// <param name="strStatus">イベント状態</param>
        /// ******************************************************************************
        private void OnSessionOtherLog(int intSessionId, string strStatus)
        {
            LogUtil.DebugMethodStart();

            string strMethodResult = "";
            strMethodResult += $"イベント検知：SessionID={intSessionId} 状態={strStatus}";

            // Same text as OnSessionOther but passed to WriteFile at debug level with no
            // exception; WndProc picks this variant when IsVerbose is off.
            ObjParam.ObjLog.WriteFile(strMethodResult, LogLevel.Debug, null);

            LogUtil.DebugMethodEnd();
        }

        // Event Handler
        /// ******************************************************************************
        /// <method>OnSystemEvents_SessionEnding</method>
        /// <summary>ログオフ処理用エントリメソッド</summary>
        /// <param name="sender">イベント発生源</param>
        /// <param name="e">動作中にログオフもしくはシャットダウンの発生したことを通知</param>
        /// ******************************************************************************
        private void OnSystemEvents_SessionEnding(object sender, SessionEndingEventArgs e)
        {
            LogUtil.DebugMethodStart();

            string strMethodResult = "";

            // Only SystemShutdown can be hijacked. With IsHaltHijack on and a logoff owed, the
            // shutdown is cancelled, the hijack flag cleared so it happens once, and
            // DoWinShutdownThread stamps and then powers off by itself.
            if (e.Reason == SessionEndReasons.SystemShutdown) // ユーザーがシャットダウンを開始
            {
                if (ObjParam.IsHaltHijack)
                {
                    if (ObjParam.IsNeedLogoff)
                    {
                        strMethodResult += $"イベント検知：状態={EventName.SessionEndingShutdownHijackOn}({e.Reason})";
                        ObjParam.ObjLog.Debug(strMethodResult);
                        e.Cancel = true;                                   // シャットダウンをキャンセル
                        ObjParam.IsHaltHijack = false;
                        RunLogoffThread(Win32Api.GET_EVENT_NAME.WIN_SHUTDOWN);    // シャットダウンイベントスレッド
                        // Returns before the shared log write at the end, since the line was
                        // already written through Debug.
                        return;
                    }
                    else
                        strMethodResult += $"イベント検知：状態={EventName.SessionEndingShutdownHijackOnNobodyLoggedOn}({e.Reason})";
                }
                else
                {
                    strMethodResult += $"イベント検知：状態={EventName.SessionEndingShutdownHijackOff}({e.Reason})";
                }
            }
            else if (e.Reason == SessionEndReasons.Logoff)
            {
                // SessionEnding stamps a logoff only with IsIgnoreTsApiLogoff on; otherwise
                // WndProc's WTS_SESSION_LOGOFF path stamps it and this event is only logged. When
                // the worker is started, strMethodResult stays empty.
                if (ObjParam.IsIgnoreTsApiLogoff)
                {
                    RunLogoffThread(Win32Api.GET_EVENT_NAME.SESSION_ENDING_LOGOFF); // SESSION_ENDING_LOGOFF(WM_ENDSESSION)
                }
                else
                    strMethodResult += $"イベント検知：状態={EventName.SessionEndingLogoff}({e.Reason})";
            }
            else
            {
                strMethodResult += $"イベント検知：状態={EventName.SessionEndingOther}({e.Reason})";
            }

            // The debug log level goes through Debug; other levels write the line straight to the
            // file at debug level.
            if (ObjParam.ObjLog.LogLevelCode == (int)LogLevel.Debug)
                ObjParam.ObjLog.Debug(strMethodResult);
            else
                ObjParam.ObjLog.WriteFile(strMethodResult, LogLevel.Debug, null);

            LogUtil.DebugMethodEnd();
        }

        /// ******************************************************************************
        /// <method>OnSystemEvents_PowerModeChanged</method>
        /// <summary>電源状態変化時の処理</summary>
        /// <param name="sender">イベント発生源</param>
        /// <param name="e">イベントデータ</param>
        /// ******************************************************************************
        private void OnSystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            LogUtil.DebugMethodStart();

            string strMethodResult = "";
            strMethodResult += $"イベント検知：状態={EventName.PowerModeChange}({e.Mode})";
            ObjParam.ObjLog.Debug(strMethodResult);

            // スレッドの実行完了を待機
            lock (_objLock)
            {
                // The whole switch runs under _objLock, so suspend and resume stamping cannot
                // interleave with a resend or another session event; the nested logoff and logon
                // calls re-enter the lock.
                switch (e.Mode)
                {
                    case PowerModes.Suspend:
                        // Suspend becomes an end stamp per session only with IsLockSleepStamp on;
                        // otherwise only the debug line above is written.
                        if (ObjParam.IsLockSleepStamp && _objWTService.Sessions.Count > 0)
                        {
                            // A copy is used because OnSessionLogoff removes sessions from the
                            // live table. On resume the table is read again from Windows.
                            var htSessions = new Hashtable(_objWTService.Sessions);
                            foreach (int x in htSessions.Keys)
                                OnSessionLogoff(x, EventName.PowerModeSuspend, true);
                        }
                        break;
                    case PowerModes.Resume:
                        // GetSessionList runs on every resume, whether or not IsLockSleepStamp is
                        // on, so the table is current for later events.
                        _objWTService.GetSessionList();
                        if (ObjParam.IsLockSleepStamp && _objWTService.Sessions.Count > 0)
                        {
                            var htSessions = new Hashtable(_objWTService.Sessions);
                            foreach (int x in htSessions.Keys)
                                OnSessionLogon(x, EventName.PowerModeResume, true);
                        }
                        break;
                    default:
                        break;
                }
            }

            LogUtil.DebugMethodEnd();
        }

        /// <summary>
        /// メッセージを処理するWndProcプロシージャ
        /// </summary>
        /// ******************************************************************************
        /// <method>WndProc</method>
        /// <summary>メッセージを処理するWndProcプロシージャ</summary>
        /// <param name="m">ウィンドウプロシージャ内でメッセージを処理するために使われるメッセージ</param>
        /// ******************************************************************************
        protected override void WndProc(ref Message m)
        {
            LogUtil.DebugMethodStart();

            // Runs for every message the window receives: while IsLoggedOn is true, IsNeedLogoff
            // is raised again before the message is examined.
            if (ObjParam.IsLoggedOn) ObjParam.IsNeedLogoff = true;

            // For WM_WTSSESSION_CHANGE, WParam carries the event code and LParam the session id,
            // and both are passed on to the handlers below.
            if (m.Msg == Win32Api.WM_WTSSESSION_CHANGE)
            {
                // WTS イベント種別に応じて処理
                switch (m.WParam.ToInt32())
                {
                    case Win32Api.WTS_SESSION_LOGON: //5
                        // Logon is stamped inline on the window thread, waiting for _objLock if a
                        // resend or another stamp holds it.
                        OnSessionLogon(m.LParam.ToInt32(), EventName.SessionLogon, true);
                        break;
                    case Win32Api.WTS_SESSION_LOGOFF: //6
                        // With IsIgnoreTsApiLogoff on, the WTS logoff is only logged and
                        // SessionEnding's Logoff reason does the stamping; otherwise a worker is
                        // started when a logoff is owed.
                        if (ObjParam.IsIgnoreTsApiLogoff)
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionLogoffIgnoreFlg);
                        }
                        else if (ObjParam.IsNeedLogoff)
                        {
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WTS_SESSION_LOGOFF);
                        }
                        break;
                    case Win32Api.WTS_CONSOLE_CONNECT: //1
                        OnSessionOther(m.LParam.ToInt32(), EventName.ConsoleConnect);
                        break;
                    case Win32Api.WTS_CONSOLE_DISCONNECT: //2
                        // Console disconnect stamps only with IsIgnoreTsApiLogoff on and a logoff
                        // owed; every other case is just logged.
                        if (ObjParam.IsIgnoreTsApiLogoff && ObjParam.IsNeedLogoff)
                        {
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WTS_CONSOLE_DISCONNECT);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.ConsoleDisconnect);
                        }
                        break;
                    case Win32Api.WTS_REMOTE_CONNECT: //3
                        OnSessionOther(m.LParam.ToInt32(), EventName.RemoteConnect);
                        break;
                    case Win32Api.WTS_REMOTE_DISCONNECT: //4
                        OnSessionOther(m.LParam.ToInt32(), EventName.RemoteDisconnect);
                        break;
                    case Win32Api.WTS_SESSION_LOCK: //7
                        // Lock and unlock act as end and start stamps only with IsLockSleepStamp
                        // on, and run inline like logon.
                        if (ObjParam.IsLockSleepStamp)
                        {
                            OnSessionLogoff(m.LParam.ToInt32(), EventName.SessionLock, true);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionLock);
                        }
                        break;
                    case Win32Api.WTS_SESSION_UNLOCK: //8
                        if (ObjParam.IsLockSleepStamp)
                        {
                            OnSessionLogon(m.LParam.ToInt32(), EventName.SessionUnlock, true);
                        }
                        else
                        {
                            OnSessionOther(m.LParam.ToInt32(), EventName.SessionUnlock);
                        }
                        break;
                    case Win32Api.WTS_SESSION_REMOTE_CONTROL: //9
                        OnSessionOther(m.LParam.ToInt32(), EventName.SessionRemoteControl);
                        break;
                    default:
                        // Unlisted codes are logged with the numeric code as the state text.
                        OnSessionOther(m.LParam.ToInt32(), m.WParam.ToInt32().ToString());
                        break;
                }
            }
            else if (m.Msg == Win32Api.WM_QUERYENDSESSION)
            {
                string strMsg;
                // WM_QUERYENDSESSION
                if (m.LParam == IntPtr.Zero)
                {
                    // An LParam of zero in WM_QUERYENDSESSION means a system shutdown or restart
                    // rather than a logoff, so this branch uses the shutdown event name.
                    strMsg = $"{EventName.QueryEndSessionShutdown}({m.WParam.ToInt32()})";
                    if (ObjParam.IsNeedLogoff)
                    {
                        // With IsHaltHijack on, the stamp runs on a worker through
                        // RunLogoffThread; with it off, it runs inline and finishes before
                        // base.WndProc answers the query.
                        if (ObjParam.IsHaltHijack)
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_SHUTDOWN);
                        else
                            // シャットダウン状態に遷移する場合
                            DoWmQueryEndSessionShutdownThread();
                    }
                    else
                    {
                        // No logoff owed: the query is only logged with session id 0, through
                        // Debug when IsVerbose is on and through WriteFile otherwise.
                        if (ObjParam.IsVerbose)
                            OnSessionOther(0, $"{strMsg}：NOBODY_LOGGED_ON");
                        else
                            OnSessionOtherLog(0, $"{strMsg}：NOBODY_LOGGED_ON");
                    }
                }
                else
                {
                    // Any nonzero LParam is treated as a logoff, with the same inline-or-worker
                    // choice as the shutdown branch.
                    strMsg = $"{EventName.QueryEndSessionLogoff}({m.WParam.ToInt32()})";
                    if (ObjParam.IsNeedLogoff)
                    {
                        if (ObjParam.IsHaltHijack)
                            RunLogoffThread(Win32Api.GET_EVENT_NAME.WM_QUERYENDSESSION_LOGOFF);
                        else
                            DoWmQueryEndSessionLogOffThread();
                    }
                    else
                    {
                        if (ObjParam.IsVerbose)
                            OnSessionOther(0, $"{strMsg}：NOBODY_LOGGED_ON");
                        else
                            OnSessionOtherLog(0, $"{strMsg}：NOBODY_LOGGED_ON");
                    }
                }
            }
            else if (m.Msg == Win32Api.WM_ENDSESSION)
            {
                // 状態の詳細はMS公式ドキュメント参照
                // https://msdn.microsoft.com/ja-jp/library/aa376889.aspx

                // WM_ENDSESSION(W_PARAM,L_PARAM) Debug Line
                if ((m.WParam.ToInt32() == 0)
                 && (m.LParam == IntPtr.Zero)
                    )
                {
                    // WM_ENDSESSION is only logged; this branch covers WParam and LParam both
                    // zero, and the other branch covers every other pair, printing LParam as a
                    // 64-bit value.
                    if (ObjParam.IsVerbose)
                        OnSessionOther(m.LParam.ToInt32(), "WM_ENDSESSION(W=" + m.WParam.ToInt32() + "/L=" + m.LParam.ToInt32() + ")");
                    else
                        OnSessionOtherLog(m.LParam.ToInt32(), "WM_ENDSESSION(W=" + m.WParam.ToInt32() + "/L=" + m.LParam.ToInt32() + ")");
                }
                else
                {
                    if (ObjParam.IsVerbose)
                        OnSessionOther(0, "WM_ENDSESSION(W=" + m.WParam.ToInt32() + "/L=" + m.LParam.ToInt64() + ")");
                    else
                        OnSessionOtherLog(0, "WM_ENDSESSION(W=" + m.WParam.ToInt32() + "/L=" + m.LParam.ToInt64() + ")");

                }
            }

            // Every message, handled above or not, is passed on to the default window procedure.
            base.WndProc(ref m);
        }

        /// ******************************************************************************
        /// <method>NetworkInformation_NetworkStatusChanged</method>
        /// <summary>ネットワーク接続状況変化時の処理</summary>
        /// <param name="sender">イベント発生源</param>
        /// ******************************************************************************
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            LogUtil.DebugMethodStart();

            // GetNetworkConnectivity returns whether the network is usable plus a status text; the
            // resend runs synchronously on the calling thread, which is the constructor thread at
            // startup and the thread that raised the event afterwards.
            if (NetworkUtil.GetNetworkConnectivity(out string strMethodResult))
            {
                // A null status text is logged as empty; when not connected, the text gets a note
                // that stamps are neither sent nor resent.
                ObjParam.ObjLog.Debug(strMethodResult ?? "");
                ExecAsyncClockOn();
            }
            else
                ObjParam.ObjLog.Debug(strMethodResult + "打刻情報は送信または再送されません。");
        }
    }
}
