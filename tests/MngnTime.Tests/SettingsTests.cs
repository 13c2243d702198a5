/*
 * Checks the two IOptionConfig stores, the registry keyed by app name and the config file beside
 * an exe, for saving and reloading values. It also checks that ClsParam turns each config string
 * into a typed setting, with its defaults. Finally, it checks that a queued stamp line persists in
 * the queue file across ClsParam instances until it is deleted.
 */
using Microsoft.Win32;
using MngnTimeCommon.Lib;
using MngnTimeCommon.Model;
using System;
using System.IO;
using Xunit;
using static MngnTimeCommon.Constants.AppEnum;

namespace MngnTime.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void StoresReadBackWhatWasSavedAndEmptyForTheRest()
        {
            // A new name on each run makes both stores start empty. The finally deletes the
            // registry key, passing false so a missing key is not an error.
            var app = "MngnTimeTest" + Guid.NewGuid().ToString("N");
            var exe = Path.Combine(TestUtil.NewFolder(), "Button.exe");
            File.WriteAllText(exe, "");
            try
            {
                foreach (var store in new IOptionConfig[] { new OptionConfigRegistory(app), new OptionConfigFile(exe) })
                {
                    // A key that was never set reads back as an empty string, not null.
                    Assert.Equal("", store.Cid);
                    store.Cid = "1234";
                    store.SmtpPass = "pw";
                    store.Save();
                }
                // New instances reload from storage, which proves Save persisted the values.
                // Timeout was never set and stays empty.
                foreach (var store in new IOptionConfig[] { new OptionConfigRegistory(app), new OptionConfigFile(exe) })
                {
                    Assert.Equal("1234", store.Cid);
                    Assert.Equal("pw", store.SmtpPass);
                    Assert.Equal("", store.Timeout);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + app, false);
            }
        }

        [Fact]
        public void ParamTakesEachSettingWhereItIsRead()
        {
            Environment.SetEnvironmentVariable("MNGNTIME_URL", "http://stamp.example/");
            try
            {
                var param = TestUtil.NewParam(c =>
                {
                    c.Cid = "77"; c.Timeout = "5000"; c.Delay = "20"; c.Retry = "4"; c.Wait = "300";
                    // An empty QueueCheckWait falls back to 10 minutes, and LockSleepStamp "yes"
                    // reads as false, as the next assertions show.
                    c.LoggedOn = "True"; c.QueueCheckWait = ""; c.LockSleepStamp = "yes"; c.Clean = "7";
                    c.Proxy = "TRUE"; c.ProxyAddress = "http://proxy.example:3128";
                });
                // Wait is exposed as DelayTime, not under its own name.
                Assert.Equal(("77", 5000, 20, 4, 300), (param.Cid, param.Timeout, param.Delay, param.Retry, param.DelayTime));
                Assert.Equal((true, 10, false, 7), (param.IsConnOfLoggedinUser, param.QueueCheckWaitMinutes, param.IsLockSleepStamp, param.CleanTerm));
                Assert.Equal((true, "http://proxy.example:3128"), (param.IsProxy, param.ProxySever));
                // The base URL comes from MNGNTIME_URL, which is set before NewParam, and "dakoku"
                // is appended to it.
                param.GenerateUrl();
                Assert.Equal("http://stamp.example/dakoku", param.ServerUrlDakoku);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MNGNTIME_URL", null);
            }
        }

        [Fact]
        public void QueuedLineIsKeptInTheQueueFileUntilDeleted()
        {
            var param = TestUtil.NewParam();
            var line = "1234,alice,PC01,start,2026/12/15 09:00:00";
            param.AddQueue(line);
            Assert.Equal(new[] { line }, param.UnprocessedQueues);
            // A second ClsParam with the same AppName reads the line back, so it was written to
            // the queue file and not only kept in memory.
            Assert.Equal(new[] { line }, new ClsParam(param.AppName, new MemoryConfig()).UnprocessedQueues);

            // Columns are indexed by QueueOrder, whose order matches the line: cid, idm, tid, sts,
            // tim.
            param.SplitQueueCsv(line, out var columns);
            Assert.Equal(new[] { "1234", "alice", "PC01", "start", "2026/12/15 09:00:00" },
                new[] { columns[(int)QueueOrder.Cid], columns[(int)QueueOrder.Idm], columns[(int)QueueOrder.Tid], columns[(int)QueueOrder.Sts], columns[(int)QueueOrder.Tim] });

            param.DeleteQueue(line, "start");
            Assert.Empty(param.UnprocessedQueues);
            Assert.Empty(new ClsParam(param.AppName, new MemoryConfig()).UnprocessedQueues);
            // Removing the queue folder keeps this line from leaking into other tests' queues.
            Directory.Delete(Path.GetDirectoryName(param.QueueFilePath), true);
        }
    }
}
