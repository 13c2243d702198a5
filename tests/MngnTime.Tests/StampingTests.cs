/*
 * Drives ClsBgMain end to end. It starts the background thread, posts window messages into the
 * handler window through the Windows Forms XplatUI PostMessage, and checks which stamps reach an
 * in-process StampServer. The user sessions come from a file named by WIN32STUB_SESSIONS, which is
 * rewritten between steps to model logon and logoff. WndProc handles messages on the pump thread,
 * so each test posts its events and then calls Drain, which posts a marker and waits for its log
 * line before the assertions run.
 */
using Microsoft.Win32;
using MngnTime.Stubs;
using MngnTimeCommon.Constants;
using MngnTimeCommon.Lib;
using MngnTimeCommon.Utils;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace MngnTime.Tests
{
    /// <summary>Stamps sent by ClsMsgHandler (as ClsBgMain makes it) to an in-process StampServer.</summary>
    public class StampingTests
    {
        private const int Wts = Win32Api.WM_WTSSESSION_CHANGE;
        /// <summary>
        /// Every stamp is expected to carry the machine name as tid.
        /// </summary>
        private static readonly string Tid = Environment.MachineName;

        /// <summary>A running ClsBgMain, its sessions file (the Win32 stand-in's) and its stamp server.</summary>
        private sealed class Run : IDisposable
        {
            /// <summary>
            /// Msg and XplatUI are internal to the Windows Forms assembly, so they are reached by
            /// reflection, and the PostMessage overload is picked by its exact parameter types.
            /// </summary>
            private static readonly Type MsgType = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
            private static readonly MethodInfo PostMessage = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")
                .GetMethod("PostMessage", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                           new[] { typeof(IntPtr), MsgType, typeof(IntPtr), typeof(IntPtr) }, null);
            /// <summary>
            /// A shared counter that gives each Drain a unique session id. It starts high so it
            /// never matches the small session ids the tests use.
            /// </summary>
            private static int marker = 9000;

            private readonly string sessionsFile = Path.Combine(TestUtil.NewFolder(), "sessions");
            /// <summary>
            /// Saved so Dispose can restore whatever value was set before this run.
            /// </summary>
            private readonly string oldSessionsVariable = Environment.GetEnvironmentVariable("WIN32STUB_SESSIONS");
            public readonly ClsParam Param;
            public readonly ClsBgMain Main;
            /// <summary>
            /// The port is chosen once, so a server started later by StartServer binds to the same
            /// URL the param already points at.
            /// </summary>
            public readonly string Url = $"http://127.0.0.1:{TestUtil.FreePort()}/";
            public StampServer Server;

            /// <summary>Starts ClsBgMain with these sessions ("id user" lines) and waits for the handler's constructor.</summary>
            public Run(string sessions, Action<MemoryConfig> setUp = null, Action<ClsParam> adjust = null, bool serverUp = true)
            {
                // The sessions file is written before NewParam and ClsBgMain run, so startup
                // already sees this list.
                Sessions = sessions;
                Environment.SetEnvironmentVariable("WIN32STUB_SESSIONS", sessionsFile);
                Param = TestUtil.NewParam(c => { c.Cid = "C001"; setUp?.Invoke(c); });
                Param.ServerUrl = Url;
                adjust?.Invoke(Param);
                // With serverUp false, stamps cannot be sent and stay queued until StartServer is
                // called.
                if (serverUp) StartServer();
                Main = new ClsBgMain(Param);
                Main.StartBgMainThread();
                // ObjMsgHandler is set once its constructor (startup stamps included) has returned.
                Assert.True(TestUtil.WaitUntil(() => Main.ObjMsgHandler is not null));
            }

            public ClsMsgHandler Handler => Main.ObjMsgHandler;
            /// <summary>
            /// Write-only: each assignment replaces the whole file, and the next session lookup
            /// reads the new list.
            /// </summary>
            public string Sessions { set => File.WriteAllText(sessionsFile, value); }
            public void StartServer() => Server = new StampServer(Url);

            /// <summary>"sts idm" of each stamp received, in order.</summary>
            public string[] Received => Server.Stamps.Select(s => $"{s["sts"]} {s["idm"]}").ToArray();

            /// <summary>
            /// _objWTService is a private field of the handler, so its session count is read
            /// through reflection.
            /// </summary>
            public int SessionCount => ((ClsWTService)typeof(ClsMsgHandler)
                .GetField("_objWTService", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Handler)).Sessions.Count;

            /// <summary>Puts a message into the handler window's queue; the pump thread hands it to WndProc.</summary>
            public void Post(int msg, int wParam, long lParam) =>
                PostMessage.Invoke(null, new object[] { Handler.ObjHandle, Enum.ToObject(MsgType, msg), (IntPtr)wParam, (IntPtr)lParam });

            /// <summary>Waits until WndProc has handled every message posted so far (a marker event is logged).</summary>
            public void Drain()
            {
                // The remote-control event is used as the marker because it produces no stamp in
                // these tests. Messages are handled in order, so once its log line with this id
                // appears, every earlier message has been handled.
                int id = ++marker;
                Post(Wts, Win32Api.WTS_SESSION_REMOTE_CONTROL, id);
                Assert.True(TestUtil.WaitUntil(() => TestUtil.ReadLog(Param).Contains($"SessionID={id} 状態={EventName.SessionRemoteControl}")));
            }

            public void Dispose()
            {
                // Signals the background loop to end and waits for IsRunning to fall. Only then is
                // the queue folder removed, so a running thread cannot still be using it.
                Main.IsDoTerminate = true;
                bool stopped = TestUtil.WaitUntil(() => !Main.IsRunning);
                Server?.Dispose();
                if (stopped && Directory.Exists(Path.GetDirectoryName(Param.QueueFilePath)))
                    Directory.Delete(Path.GetDirectoryName(Param.QueueFilePath), true);
                Environment.SetEnvironmentVariable("WIN32STUB_SESSIONS", oldSessionsVariable);
                // Asserted last, so the server, folder and environment variable are still cleaned
                // up when the thread fails to stop.
                Assert.True(stopped, "ClsBgMain did not stop");
            }
        }

        [Fact]
        public void LogonStampsStartForEachUserButNotForAnEmptyUserName()
        {
            // Starting with no sessions means no startup stamps. The list then gains three
            // sessions, the third with an empty user name.
            using var run = new Run("");
            run.Sessions = "1 alice\n2 bob\n3 \n";
            foreach (int id in new[] { 1, 2, 3 }) run.Post(Wts, Win32Api.WTS_SESSION_LOGON, id);
            run.Drain();

            // Session 3 sends nothing because its user name is empty.
            Assert.Equal(new[] { "start alice", "start bob" }, run.Received);
            foreach (var stamp in run.Server.Stamps)
            {
                Assert.Equal("C001", stamp["cid"]);
                Assert.Equal(Tid, stamp["tid"]);
                // This only checks that tim parses; a parse failure throws and fails the test.
                DateUtil.ParseDateTime(stamp["tim"]);
            }
        }

        [Fact]
        public void LogoffStampsEndOnceAndDropsTheSession()
        {
            using var run = new Run("1 alice\n");
            // The one session present at startup is registered by the handler's constructor.
            Assert.Equal(1, run.SessionCount);
            run.Sessions = "";
            run.Post(Wts, Win32Api.WTS_SESSION_LOGOFF, 1);
            // The second logoff for the same session must not send another end stamp, because the
            // session has already been dropped.
            run.Post(Wts, Win32Api.WTS_SESSION_LOGOFF, 1);

            Assert.True(TestUtil.WaitUntil(() => run.Received.Length > 0 && run.SessionCount == 0));
            run.Drain();
            Assert.Equal(new[] { "end alice" }, run.Received);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LockUnlockSuspendAndResumeStampEndThenStartOnlyWithLockSleepStamp(bool lockSleepStamp)
        {
            using var run = new Run("1 alice\n", c => c.LockSleepStamp = lockSleepStamp.ToString());
            run.Post(Wts, Win32Api.WTS_SESSION_LOCK, 1);
            run.Post(Wts, Win32Api.WTS_SESSION_UNLOCK, 1);
            run.Drain();
            // The power handler is a private method, so it is invoked directly with a null sender
            // instead of waiting for a real power event.
            var objOnPowerModeChanged = typeof(ClsMsgHandler).GetMethod("OnSystemEvents_PowerModeChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var mode in new[] { PowerModes.Suspend, PowerModes.Resume })
                objOnPowerModeChanged.Invoke(run.Handler, new object[] { null, new PowerModeChangedEventArgs(mode) });

            var endThenStart = new[] { "end alice", "start alice" };
            // Lock then unlock give an end then a start, and suspend then resume give the same
            // pair again. Without LockSleepStamp, none of the four events sends anything.
            Assert.Equal(lockSleepStamp ? endThenStart.Concat(endThenStart) : new string[0], run.Received);
        }

        [Fact]
        public void StartWithLoggedOnStampsStartForEachLoggedOnUser()
        {
            using var run = new Run("1 alice\n2 bob\n", c => c.LoggedOn = "true");

            // Startup stamps for several sessions may arrive in any order, so they are sorted
            // before comparing.
            Assert.Equal(new[] { "start alice", "start bob" }, run.Received.OrderBy(x => x, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(0L)]
        [InlineData(0x80000000L)] // ENDSESSION_LOGOFF, the high bit of a 32-bit lParam
        public void QueryEndSessionForShutdownOrLogoffStampsEndOnce(long lParam)
        {
            // IsHaltHijack is turned off here; the hijacked shutdown path is tested separately
            // below.
            using var run = new Run("1 alice\n", adjust: p => p.IsHaltHijack = false);
            run.Post(Win32Api.WM_QUERYENDSESSION, 0, lParam);
            // Two queries and one end message are posted, yet for either lParam only a single end
            // stamp is expected.
            run.Post(Win32Api.WM_QUERYENDSESSION, 0, lParam);
            run.Post(Win32Api.WM_ENDSESSION, 1, lParam);
            run.Drain();

            Assert.Equal(new[] { "end alice" }, run.Received);
            // The log shows W and L as decimal numbers, so the high-bit case appears as
            // 2147483648.
            Assert.Contains($"WM_ENDSESSION(W=1/L={lParam})", TestUtil.ReadLog(run.Param));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void HijackedShutdownStampsEndThenPowersOffUnlessSkipped(bool noHalt)
        {
            // MNGNTIME_NO_HALT_ON_HIJACK is read when ClsParam is built, so it is set before Run
            // and cleared in finally.
            Environment.SetEnvironmentVariable("MNGNTIME_NO_HALT_ON_HIJACK", noHalt ? "true" : null);
            try
            {
                // HaltSleep is shortened to 10 for the test.
                using var run = new Run("1 alice\n", adjust: p => p.HaltSleep = 10);
                Assert.Equal(noHalt, run.Param.IsNoHaltOnHijack);

                // DoWinShutdownThread runs on the test thread, so its stamp and its native
                // ExitWindowsEx call are finished when it returns.
                string stderr = CaptureStderr(run.Handler.DoWinShutdownThread);

                Assert.Equal(new[] { "end alice" }, run.Received);
                // When the halt is skipped, the power-off is only logged. Otherwise, ExitWindowsEx
                // is reported on stderr with the EWX_POWEROFF flag in hex.
                Assert.Equal(noHalt, TestUtil.ReadLog(run.Param).Contains(" SKIP : ExitWindows.EWX_POWEROFF"));
                Assert.Equal(!noHalt, stderr.Contains($"ExitWindowsEx(flags 0x{(int)Win32Api.EXIT_WINDOWS.EWX_POWEROFF:x},"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MNGNTIME_NO_HALT_ON_HIJACK", null);
            }
        }

        [Fact]
        public void StampQueuedWhileServerIsDownIsSentLaterAndOldOnesAreDropped()
        {
            // The server is down from the start, so the logon stamp cannot be sent and goes to the
            // queue.
            using var run = new Run("", serverUp: false);
            run.Sessions = "1 alice\n";
            run.Post(Wts, Win32Api.WTS_SESSION_LOGON, 1);
            run.Drain();

            string queued = Assert.Single(run.Param.UnprocessedQueues);
            // A fresh ClsParam sees the same line, so the queued stamp is on disk as well.
            Assert.Equal(new[] { queued }, new ClsParam(run.Param.AppName, new MemoryConfig()).UnprocessedQueues);
            run.Param.SplitQueueCsv(queued, out string[] columns);
            // Taking up to Tim compares the first four columns. The time is checked later against
            // what the server receives.
            Assert.Equal(new[] { "C001", "alice", Tid, "start" }, columns.Take((int)AppEnum.QueueOrder.Tim));

            // This line is one day older than ResendingPeriod and formatted like queued times, so
            // it is expected to be dropped, not sent.
            string oldTime = DateUtil.Now().AddDays(-LogOrNotify.ResendingPeriod - 1).ToString(DateUtil.DateTimeFormat, CultureInfo.InvariantCulture);
            run.Param.AddQueue($"C001,bob,{Tid},end,{oldTime}");
            run.StartServer();
            // ExecAsyncClockOn resends the queue. Only the fresh stamp arrives, carrying its
            // original queued time, and both lines leave the queue and the file.
            run.Handler.ExecAsyncClockOn();

            var stamp = Assert.Single(run.Server.Stamps);
            Assert.Equal(("alice", "start", columns[(int)AppEnum.QueueOrder.Tim]), (stamp["idm"], stamp["sts"], stamp["tim"]));
            Assert.Empty(run.Param.UnprocessedQueues);
            Assert.Empty(new ClsParam(run.Param.AppName, new MemoryConfig()).UnprocessedQueues);
        }

        [Fact]
        public void FailedTriesAreRetriedAndOneStampArrives()
        {
            using var run = new Run("1 alice\n", c => { c.Retry = "2"; c.Delay = "10"; });
            // With Retry 2, the first two tries fail and the third succeeds: three requests, one
            // stamp and nothing queued.
            run.Server.FailNext = 2;
            run.Post(Wts, Win32Api.WTS_SESSION_LOGON, 1);
            run.Drain();

            Assert.Equal(new[] { "start alice" }, run.Received);
            Assert.Equal(3, run.Server.RequestCount);
            Assert.Empty(run.Param.UnprocessedQueues);
        }

        /// <summary>
        /// These libc calls redirect file descriptor 2 itself, which also catches native writes
        /// that bypass Console.Error.
        /// </summary>
        [DllImport("libc")] private static extern int dup(int fd);
        [DllImport("libc")] private static extern int dup2(int fd, int fd2);
        [DllImport("libc")] private static extern int creat(string path, int mode);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>What native code (the Win32 stand-in) writes to stderr while the action runs.</summary>
        private static string CaptureStderr(Action action)
        {
            string path = Path.Combine(TestUtil.NewFolder(), "stderr");
            // saved holds a copy of the original stderr descriptor so it can be put back
            // afterwards.
            int file = creat(path, 0x1A4), saved = dup(2);
            dup2(file, 2);
            try { action(); }
            finally { dup2(saved, 2); close(saved); close(file); }
            // The file is read only after its descriptor is closed, so every write is already in
            // it.
            return File.ReadAllText(path);
        }
    }
}
