/*
 * Tests the logger reached through ClsParam.ObjLog. It covers four behaviours: level filtering
 * against the configured LogLevel, mail at NotifyLevel through a small local SMTP server, removal
 * or dry-run listing of old log and history files while a ClsParam is built, and the resend-count
 * line. Each test builds its own ClsParam through TestUtil and reads the written log back as one
 * string, so every assertion is a substring check on that text.
 */
using MngnTimeCommon.Lib;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTime.Tests
{
    public class ClsLogTests
    {
        [Fact]
        public void LogLevelFiltersLinesButWriteFileAlwaysWrites()
        {
            // With LogLevel Info, the Debug line is dropped and the Info and Error lines pass.
            // WriteFile is given LogLevel.Debug yet is still expected in the file, so it is not
            // filtered by the level.
            var param = TestUtil.NewParam(c => c.LogLevel = "Info");

            param.ObjLog.Debug("debug-line");
            param.ObjLog.Info("info-line");
            // The exception's own message is expected in the log beside the Error text.
            param.ObjLog.Error("error-line", new InvalidOperationException("cause-of-error"));
            param.ObjLog.WriteFile("file-line", LogLevel.Debug, null);

            var log = TestUtil.ReadLog(param);
            Assert.DoesNotContain("debug-line", log);
            Assert.Contains("info-line", log);
            Assert.Contains("error-line", log);
            Assert.Contains("cause-of-error", log);
            Assert.Contains("file-line", log);
        }

        [Fact]
        public void MailGoesAtNotifyLevelAndAFailingServerIsOnlyLogged()
        {
            // Disposing the responder at the end of the test stops its listener, which ends the
            // Serve loop.
            using var smtp = new SmtpResponder();
            var param = TestUtil.NewParam(c => MailTo(c, smtp.Port));

            param.ObjLog.Info("info-no-mail");
            param.ObjLog.Error("error-with-mail");

            // Mails is checked as soon as Error returns, so the mail is expected to be sent before
            // Error returns. Only the Error call reaches NotifyLevel error, so the count is
            // exactly one.
            Assert.Equal(1, smtp.Mails);
            // The recipient keeps its angle brackets, because the responder stores the trimmed
            // text after the colon as it came.
            Assert.Equal("<notice@example.com>", smtp.LastRecipient);

            // A refused connection: Error returns and the failure is in the log.
            var closed = TestUtil.NewParam(c => MailTo(c, TestUtil.FreePort()));
            // FreePort gives a port with no listener, so the connection is refused. Error must
            // still return normally and log both the line and the mail failure message.
            closed.ObjLog.Error("error-mail-refused");
            var log = TestUtil.ReadLog(closed);
            Assert.Contains("error-mail-refused", log);
            Assert.Contains("メールで通知できませんでした。", log);
        }

        [Fact]
        public void RetentionDeletesOldFilesOrListsThemInDryRun()
        {
            // Deleting: old log and history files go, newer ones stay.
            var (logs, history) = (TestUtil.NewFolder(), TestUtil.NewFolder());
            // Clean is 5 days in NewRetentionParam, so a file 10 days old is past the term and one
            // 1 day old is within it.
            var oldLog = Touch(logs, "Ret_20000101.log", 10);
            var newLog = Touch(logs, "Ret_20000102.log", 1);
            var oldHistory = Touch(history, "Ret_history_20000101.log", 10);
            // Retention runs inside the ClsParam constructor, so building the param is all that is
            // needed to trigger it.
            NewRetentionParam(logs, history);
            Assert.False(File.Exists(oldLog));
            Assert.False(File.Exists(oldHistory));
            Assert.True(File.Exists(newLog));

            // Dry run: nothing goes, the old ones are listed in the log.
            (logs, history) = (TestUtil.NewFolder(), TestUtil.NewFolder());
            oldLog = Touch(logs, "Ret_20000101.log", 10);
            oldHistory = Touch(history, "Ret_history_20000101.log", 10);
            // MNGNTIME_DRYRUN is read during construction, so it is set only around that call. It
            // is cleared in finally so later tests never see it set.
            Environment.SetEnvironmentVariable("MNGNTIME_DRYRUN", "true");
            ClsParam param;
            try { param = NewRetentionParam(logs, history); }
            finally { Environment.SetEnvironmentVariable("MNGNTIME_DRYRUN", null); }
            Assert.True(File.Exists(oldLog));
            Assert.True(File.Exists(oldHistory));
            var log = TestUtil.ReadLog(param);
            // The dry run writes the full path of each file it would delete.
            Assert.Contains(oldLog, log);
            Assert.Contains(oldHistory, log);
        }

        [Fact]
        public void ResendingNotifyLogsTheQueuedCountOnlyWhenThereAreStamps()
        {
            var param = TestUtil.NewParam();
            // With an empty queue nothing at all is written to the log.
            param.ObjLog.ResendingNotify();
            Assert.Equal("", TestUtil.ReadLog(param));

            param.UnprocessedQueues.Add("C1,I1,T1,start,2024/01/01 09:00:00");
            param.UnprocessedQueues.Add("C1,I1,T1,end,2024/01/01 18:00:00");
            param.ObjLog.ResendingNotify();
            // Two queued stamp lines are expected to be reported as a count of 2.
            Assert.Contains("2件", TestUtil.ReadLog(param));
        }

        private static void MailTo(MemoryConfig c, int port)
        {
            c.NotifyLevel = "error";
            c.NotifyMail = "TRUE";
            c.NotifyMailAddress = "notice@example.com";
            c.SmtpServer = "127.0.0.1";
            c.SmtpPort = port.ToString();
        }

        private static string Touch(string folder, string name, int daysOld)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, "x");
            // Retention is decided by this back-dated write time, not by the name: the newer
            // file's name carries an equally old date, yet it is kept.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        private static ClsParam NewRetentionParam(string logs, string history)
        {
            // Log and History point at the test's own folders, so retention only touches the files
            // created here.
            return new ClsParam("Ret", new MemoryConfig { Log = logs, History = history, Clean = "5", QueueCheckWait = "0" });
        }

        /// <summary>A minimal SMTP server on 127.0.0.1 that counts the mails it takes.</summary>
        private sealed class SmtpResponder : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS choose a free port, and Port reads the chosen one back from
            /// LocalEndpoint after Start.
            /// </summary>
            private readonly TcpListener listener = new(IPAddress.Loopback, 0);
            /// <summary>
            /// Serve increments this with Interlocked on its pool thread, and the test thread reads
            /// it through Volatile.
            /// </summary>
            private int mails;
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
            public int Mails => Volatile.Read(ref mails);
            public string LastRecipient { get; private set; }

            public SmtpResponder()
            {
                listener.Start();
                // Serve runs on a pool thread for the life of the responder. Because Start has
                // already run, a client can connect as soon as the constructor returns.
                Task.Run(Serve);
            }

            private void Serve()
            {
                // Dispose stops the listener, which makes AcceptTcpClient throw; the empty catch
                // turns that exception into the normal end of Serve.
                try
                {
                    // Clients are served one at a time: each connection is answered until QUIT or
                    // end of stream before the next one is accepted.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            // SMTP replies end in CRLF, and AutoFlush sends each reply at once so
                            // the client never waits on buffered output.
                            var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                            writer.WriteLine("220 localhost");
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // Commands are matched case-insensitively, but the recipient is
                                // cut from the original line, skipping the 8 characters of "RCPT
                                // TO:".
                                var command = line.ToUpperInvariant();
                                if (command.StartsWith("RCPT TO:")) LastRecipient = line.Substring(8).Trim();
                                if (command == "DATA")
                                {
                                    writer.WriteLine("354 go ahead");
                                    // The message body is read and discarded up to the lone "."
                                    // line that ends DATA.
                                    while ((line = reader.ReadLine()) != null && line != ".") { }
                                    Interlocked.Increment(ref mails);
                                    writer.WriteLine("250 queued");
                                }
                                else if (command == "QUIT") { writer.WriteLine("221 bye"); break; }
                                else writer.WriteLine("250 ok");
                            }
                        }
                }
                catch (Exception) { }   // stopped
            }

            public void Dispose() => listener.Stop();
        }
    }
}
