/*
 * Reads the options from the registry, starts ClsBgMain's background thread and blocks until
 * Ctrl+C. It then switches to the shutdown priority, asks ClsBgMain to stop and waits until it
 * reports it is no longer running.
 */
using MngnTimeCommon.Lib;
using MngnTimeCommon.Model;
using System;
using System.Diagnostics;
using System.Threading;

namespace MngnTimeService
{
    /// <summary>
    /// LOGON/LOGOFF打刻サービスの起動
    /// </summary>
    internal static class Program
    {
        /// <summary>アプリ名(オプション設定はHKEY_LOCAL_MACHINE\SOFTWARE\MngnTime)</summary>
        private const string AppName = "MngnTime";

        /// <summary>
        /// 監視を開始し、Ctrl+Cで終了する
        /// </summary>
        /// <param name="args">[0]：利用者ID(省略時はセッションのユーザ名で打刻する)</param>
        private static void Main(string[] args)
        {
            var objParam = new ClsParam(AppName, new OptionConfigRegistory(AppName));
            if (args.Length > 0)
            {
                objParam.Idm = args[0];
                objParam.IsUseArgIdm = true;
            }
            objParam.ServiceState = "Running";

            var objStopSignal = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Setting Cancel keeps the process alive after Ctrl+C so that the shutdown steps
                // below still run; the handler only signals the main thread.
                e.Cancel = true;
                objStopSignal.Set();
            };

            var objBgMain = new ClsBgMain(objParam);
            objBgMain.StartBgMainThread();
            objStopSignal.WaitOne();

            // 停止処理：優先度を停止時のものにし、監視の終了を待つ
            objParam.ServiceState = "StopPending";
            try
            {
                // A failure to change the priority is logged, and shutdown continues.
                Process.GetCurrentProcess().PriorityClass = objParam.AppShutdownPriorityClass;
            }
            catch (SystemException objExp)
            {
                objParam.ObjLog.Error("プロセス優先度の設定：" + objParam.GetPriorityName(objParam.AppShutdownPriorityClass), objExp);
            }
            // The flag asks ClsBgMain to finish; Main then checks IsRunning every 200 ms and
            // returns only after it becomes false.
            objBgMain.IsDoTerminate = true;
            while (objBgMain.IsRunning) Thread.Sleep(200);
        }
    }
}
