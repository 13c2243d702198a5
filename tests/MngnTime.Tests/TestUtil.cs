using MngnTimeCommon.Lib;
using MngnTimeCommon.Model;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The tests share environment variables and the stand-ins' files, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MngnTime.Tests
{
    /// <summary>An option store kept in memory.</summary>
    public class MemoryConfig : OptionConfigBase
    {
        public override void Save() { }
    }

    public static class TestUtil
    {
        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), "mngntime-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>A ClsParam for a new app name, logging at debug into a new Log folder.</summary>
        public static ClsParam NewParam(Action<MemoryConfig> setUp = null)
        {
            var config = new MemoryConfig { Log = NewFolder(), LogLevel = "debug", QueueCheckWait = "0", Delay = "0", Retry = "0" };
            setUp?.Invoke(config);
            return new ClsParam("MngnTimeTest" + Guid.NewGuid().ToString("N"), config);
        }

        /// <summary>The text of every file in the param's Log folder.</summary>
        public static string ReadLog(ClsParam param)
        {
            var text = "";
            foreach (var file in Directory.GetFiles(param.ObjLog.LogWriteFolder))
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    text += reader.ReadToEnd();
            return text;
        }

        /// <summary>A TCP port on 127.0.0.1 that nothing listens on.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits until the condition holds; false when it never does.</summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
