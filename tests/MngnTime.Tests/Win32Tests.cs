/*
 * Tests process start and the background main loop against the session list in the file named by
 * WIN32STUB_SESSIONS. WithSessions writes that file for one action and then restores the
 * variable's previous value. StartProcess is expected to run a shell command as the session user,
 * block until it exits, and fail with a message when no session exists.
 */
using MngnTimeCommon.Lib;
using System;
using System.IO;
using Xunit;

namespace MngnTime.Tests
{
    /// <summary>ClsCreateProcess and ClsBgMain over the Win32 stand-in (stubs/win32).</summary>
    public class Win32Tests
    {
        /// <summary>Runs the action with WIN32STUB_SESSIONS naming a new file holding these sessions ("id user" lines).</summary>
        private static void WithSessions(string sessions, Action action)
        {
            // Kept so the variable returns to its earlier value even when the action throws.
            var strOld = Environment.GetEnvironmentVariable("WIN32STUB_SESSIONS");
            var strFile = Path.Combine(TestUtil.NewFolder(), "sessions");
            File.WriteAllText(strFile, sessions);
            Environment.SetEnvironmentVariable("WIN32STUB_SESSIONS", strFile);
            try { action(); }
            finally { Environment.SetEnvironmentVariable("WIN32STUB_SESSIONS", strOld); }
        }

        [Fact]
        public void StartProcessRunsTheCommandAsTheSessionUserAndWaitsForItButFailsWithoutASession()
        {
            var strOut = Path.Combine(TestUtil.NewFolder(), "out.txt");
            WithSessions("1 alice\n", () =>
            {
                // The sleep makes the file appear late: it is there only if StartProcess waited.
                // USERNAME comes from the session user's environment block.
                Assert.True(ClsCreateProcess.StartProcess($"sleep 1; echo \"$USERNAME\" > '{strOut}'", out string strMessage));
                Assert.Equal("", strMessage);
                // echo adds the trailing newline.
                Assert.Equal("alice\n", File.ReadAllText(strOut));
            });

            WithSessions("", () =>
            {
                // With an empty session list no user token is found. The message names
                // WTSQueryUserToken, and the command never runs.
                Assert.False(ClsCreateProcess.StartProcess($"echo ran > '{strOut}.2'", out string strMessage));
                Assert.Contains("WTSQueryUserToken", strMessage);
                Assert.False(File.Exists(strOut + ".2"));
            });
        }

        [Fact]
        public void BgMainStartsTheHandlerAndStopsOnIsDoTerminate()
        {
            WithSessions("", () =>
            {
                // Wait "0" is read as a DelayTime of 0.
                var objParam = TestUtil.NewParam(c => c.Wait = "0");
                Assert.Equal(0, objParam.DelayTime);
                var objMain = new ClsBgMain(objParam);
                try
                {
                    objMain.StartBgMainThread();
                    Assert.True(TestUtil.WaitUntil(() => objMain.ObjMsgHandler is not null && objMain.IsRunning));

                    objMain.IsDoTerminate = true;
                    Assert.True(TestUtil.WaitUntil(() => !objMain.IsRunning));
                    // This log line shows the stop went through the handler's normal end
                    // processing.
                    Assert.Contains("LOGON/LOGOFF監視機能の終了処理を開始します。", TestUtil.ReadLog(objParam));
                }
                finally
                {
                    // IsDoTerminate is set again in finally so the thread stops even after a
                    // failed assertion. The queue folder is removed only once the thread has
                    // stopped.
                    objMain.IsDoTerminate = true;
                    var strQueueFolder = Path.GetDirectoryName(objParam.QueueFilePath);
                    if (!objMain.IsRunning && Directory.Exists(strQueueFolder)) Directory.Delete(strQueueFolder, true);
                }
            });
        }
    }
}
