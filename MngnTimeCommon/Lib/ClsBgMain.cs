/*
 * Runs a background loop that logs the environment, waits for an optional start delay, and then
 * starts a second thread that creates a ClsMsgHandler and runs a Windows Forms message loop. Next,
 * the loop registers that handler's handle for session change notifications from all sessions.
 * After that it polls isDoTerminate every 500 ms. Once the flag is set, Terminate waits a bounded
 * time for IsBusy to clear, unregisters the notifications, stops the handler, clears isRunning and
 * calls Application.Exit. objMsgSignal orders the two threads, so ObjMsgHandler exists before its
 * handle is read.
 */
using MngnTimeCommon.Constants;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace MngnTimeCommon.Lib
{
    /// <summary>
    /// OSでログオン/ログオフしたタイミングを取得し、
    /// サーバサービスに通知する処理のクラス
    /// </summary>
    public class ClsBgMain
    {
        /// <summary>Dll起動パラメータ</summary>
        private readonly ClsParam objParam;

        /// <summary>動作中のスレッドにシグナルを送信する通知オブジェクト</summary>
        private AutoResetEvent objMsgSignal;

        /// <summary>MsgHandle。</summary>
        public ClsMsgHandler ObjMsgHandler { get; set; }

        /// <summary>処理終了中フラグ。</summary>
        private volatile bool isDoTerminate;

        /// <summary>処理終了中フラグGET/SET用プロパティ。</summary>
        public bool IsDoTerminate
        {
            // The field is volatile, so the polling loop in DoBgMainLoop sees a value set from
            // another thread. Setting it true makes that loop end within about 500 ms and run
            // Terminate.
            get { return this.isDoTerminate; }
            set { this.isDoTerminate = value; }
        }

        /// <summary>処理中フラグ(Dllから終了できることを知らせるために使用する)。</summary>
        private volatile bool isRunning;

        /// <summary>処理中フラグGET/SET用プロパティ。</summary>
        public bool IsRunning
        {
            // True from the start of DoBgMainLoop until the end of Terminate, just before
            // Application.Exit, so a caller polling it learns when shutdown has finished.
            get { return this.isRunning; }
            set { this.isRunning = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="objParam">Dll起動パラメータ</param>
        public ClsBgMain(ClsParam objParam)
        {
            // Nothing starts here; StartBgMainThread must be called to run the loop.
            this.objParam = objParam;
        }

        /// <summary>メッセージPump用のスレッドを開始する。</summary>
        public void StartBgMainThread()
        {
            // メインループを開始する
            var objThread = new Thread(this.DoBgMainLoop);
            // A background thread does not keep the process alive, so the process can end even if
            // this loop never reaches Terminate.
            objThread.IsBackground = true;
            objThread.Start();
        }

        /// <summary>メインループ</summary>
        public void DoBgMainLoop()
        {
            // Used only as the prefix of the registration error message below.
            var methodName = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()]";

            // ====================================================================
            // [処理中フラグ]をONにする
            this.isRunning = true;
            // ====================================================================

            // 完了メッセージ
            var message = "サービス状態：" + this.objParam.ServiceState + Environment.NewLine;
            message += "OS\t：" + this.objParam.OsVersion + " (" + this.objParam.OsBit + ")" + Environment.NewLine;
            message += "APP\t：" + this.objParam.AppName + " " + this.objParam.AppVersion + Environment.NewLine;
            message += ".NET\t：" + RuntimeInformation.FrameworkDescription + Environment.NewLine;
            // DelayTime is logged as milliseconds because it is passed straight to Thread.Sleep.
            message += @"LOGON/LOGOFF監視機能の起動待ち：" + this.objParam.DelayTime.ToString() + " msec" + Environment.NewLine;

            this.objParam.ObjLog.Info(message);

            // ============================================================
            // 指定された待ち時間が経過するまで待機する
            // ============================================================
            if (this.objParam.DelayTime > 0)
            {
                // Zero or negative values skip the wait, which also keeps negative numbers away
                // from Thread.Sleep. For example, 30000 delays session monitoring by 30 seconds.
                Thread.Sleep(this.objParam.DelayTime);
            }

            // ================================================
            // メッセージWindowからメッセージを受け取るスレッドの開始
            // ================================================

            // メッセージPumpスレッドの終了を知るオブジェクトの生成
            this.objMsgSignal = new AutoResetEvent(false);

            // スレッド開始前のメッセージが覗けないのでPumpスクレッドが起動する前にイベントハンドルを取得
            StartMsgPumpThread();

            // Windowsからのメッセージを受け取るため変更を登録
            if (Win32Api.WTSRegisterSessionNotification(this.ObjMsgHandler.Handle, DwFlags.NOTIFY_FOR_ALL_SESSIONS) == false)
            {
                // A failed registration is only logged. The loop below still runs and waits for
                // termination, so the service keeps running without session notifications.
                message = methodName + Environment.NewLine;
                message += "Wondowsから通知されるイベントを取得する処理の登録に失敗しました。" + Environment.NewLine;
                message += "Windowsの状態が正常ではありません。";
                message += @"ERROR：WTSRegisterSessionNotification：" + Marshal.GetLastWin32Error().ToString() + Environment.NewLine;
                this.objParam.ObjLog.Error(message);
            }

            // サービス停止要求が来るまで待機する
            while (!this.isDoTerminate)
            {
                // With a 500 ms poll, termination is noticed up to half a second after
                // IsDoTerminate is set.
                Thread.Sleep(500);
            }

            // ============================================================
            // サービス終了処理
            // ============================================================
            Terminate();
        }

        /// <summary>Bgの主処理を終了する</summary>
        public void Terminate()
        {
            // The same environment summary as at startup opens the shutdown log entry.
            var message = "";
            var intWaitCount = 0;
            var methodName = "[" + this.GetType().Name + "." + MethodBase.GetCurrentMethod().Name + "()]";
            message = message + "サービス状態：" + this.objParam.ServiceState + Environment.NewLine;
            message = message + "OS   ：" + this.objParam.OsVersion + " (" + this.objParam.OsBit + ")" + Environment.NewLine;
            message = message + "APP\t：" + this.objParam.AppName + " " + this.objParam.AppVersion + Environment.NewLine;
            message = message + ".NET\t：" + RuntimeInformation.FrameworkDescription + Environment.NewLine;

            // もし、打刻処理中フラグがONだったら処理完了を少しまつ
            if (this.objParam.IsBusy)
            {
                message = message + "打刻処理中フラグ：" + this.objParam.IsBusy.ToString() + Environment.NewLine;
                message = message + "打刻処理が終了していません。" + Environment.NewLine;
                message = message + "打刻処理の終了を待ちます：最大=" + this.objParam.StopWait.ToString() + "(秒)" + Environment.NewLine;
                this.objParam.ObjLog.Info(message);
                message = "";

                // The loop ends as soon as IsBusy turns false, or when the counter passes StopWait
                // * 5. For example, StopWait = 10 gives a limit of 50; the counter reaches 51
                // after 51 sleeps of 200 ms, about 10.2 seconds, then breaks.
                while (this.objParam.IsBusy)
                {
                    var intMaxWaitCount = (this.objParam.StopWait * 5);
                    if (intWaitCount > intMaxWaitCount || this.objParam.IsBusy == false)
                    {
                        // 指定秒数以上の待ち合わせたら終了もしくは打刻処理終了
                        break;
                    }

                    intWaitCount++;
                    Thread.Sleep(200);
                }

                // Logged the same way whether the wait ended by timeout or because IsBusy cleared;
                // the text does not show which.
                message = message + @"サービス状態：" + this.objParam.ServiceState + Environment.NewLine;
            }
            else
            {
                message = message + "打刻処理中フラグはOFFです。" + Environment.NewLine;
            }

            // Shutdown continues from here even if a stamp is still in progress after the timeout.
            message = message + "LOGON/LOGOFF監視機能の終了処理を開始します。" + Environment.NewLine;
            this.objParam.ObjLog.Info(message);

            // ============================================================
            // Windowsからのセッション通知の登録を削除する
            // ============================================================
            if (Win32Api.WTSUnRegisterSessionNotification(this.ObjMsgHandler.Handle) == false)
            {
                // A failed unregistration is only logged, and shutdown continues.
                message = methodName ?? "";
                message = message + "Wondowsから通知されるイベントを取得する処理の削除に失敗しました。" + Environment.NewLine;
                message = message + "Windowsの状態が正常ではありません。" + Environment.NewLine;
                message = message + @"ERROR：WTSUnRegisterSessionNotification：" + Marshal.GetLastWin32Error().ToString() + Environment.NewLine;
                this.objParam.ObjLog.Error(message);
            }

            // 通知Window用のスレッドに終了を伝える
            this.ObjMsgHandler.Terminate();

            // Gives the pump thread one second after ObjMsgHandler.Terminate before isRunning is
            // cleared.
            Thread.Sleep(1000);

            // ============================================================
            // [処理中フラグ]をOFFにする：このフラグによってサービスがWindowsへ終了したことを
            // 応答する処理を実行する
            // ============================================================
            this.isRunning = false;

            // ============================================================
            // サービスを終了する
            // ============================================================
            Application.Exit();
        }

        #region "Windowsからの通知を受けるWindow関連"

        /// <summary>MessagePumpスレッドを開始する。</summary>
        public void StartMsgPumpThread()
        {
            // ==============================================================
            // メッセージPump用のスレッドを開始する
            // ==============================================================
            var objThread = new Thread(this.DoMessagePump);
            // Like the main loop thread, the pump thread is a background thread.
            objThread.IsBackground = true;
            // The wait that follows blocks until DoMessagePump has assigned ObjMsgHandler and set
            // objMsgSignal. objMsgSignal must already exist, so this method is only usable after
            // DoBgMainLoop has created it.
            objThread.Start();

            // メッセージPumpが正常に動くためにスレッド起動処理を待つ
            this.objMsgSignal.WaitOne();
        }

        /// <summary>Pump用のスレッドが通知先になるオブジェクト生成し、Pumpを開始する。</summary>
        private void DoMessagePump()
        {
            // メッセージ受取用オブジェクト生成
            this.ObjMsgHandler = new ClsMsgHandler(this.objParam);

            // ［結果を返す］のイベントハンドルにシグナルを送信して［結果を待つ］の処理まで待たせる
            this.objMsgSignal.Set();

            // サービス停止要求があるまでメッセージPump処理を継続する
            Application.Run();
        }

        #endregion
    }
}
