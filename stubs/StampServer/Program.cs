// Stands in for the stamping server (打刻サーバ) that ClsSrvrConn sends stamps to: an HTTP
// listener at the address given as the argument (e.g. http://127.0.0.1:8080/) that takes a
// stamp's fields cid, idm, tid, sts, tim from the query string and/or an url-encoded form body,
// prints each stamp to stdout and answers 200; it answers 400 when one of cid, idm, sts, tim is
// absent. Tests use the StampServer class in process (Stamps, RequestCount, FailNext).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;

namespace MngnTime.Stubs
{
    /// <summary>The stamping server stand-in on HttpListener (one request at a time, on its own thread).</summary>
    public class StampServer : IDisposable
    {
        /// <summary>The fields a stamp must carry (tid may be absent).</summary>
        private static readonly string[] RequiredFields = { "cid", "idm", "sts", "tim" };

        private readonly HttpListener _listener = new();
        private readonly Thread _thread;

        /// <summary>The stamps answered 200, in arrival order.</summary>
        public ConcurrentQueue<NameValueCollection> Stamps { get; } = new();

        /// <summary>Answer 500 to this many of the next requests (they are not kept as stamps).</summary>
        public int FailNext { get; set; }

        /// <summary>Every request received, answered or failed.</summary>
        public int RequestCount { get; private set; }

        /// <summary>Where each stamp is printed (null: nowhere).</summary>
        public TextWriter Output { get; set; }

        /// <summary>The address listened on.</summary>
        public string Prefix { get; }

        /// <summary>Starts listening at the prefix, e.g. http://127.0.0.1:8080/.</summary>
        public StampServer(string prefix)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            _listener.Prefixes.Add(Prefix);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "StampServer" };
            _thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception)
                {
                    if (!_listener.IsListening) return;
                    continue;
                }

                try { Answer(context); }
                catch (Exception ex) { Output?.WriteLine($"error: {ex.Message}"); }
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            RequestCount++;

            var fields = new NameValueCollection();
            AddFields(fields, context.Request.Url.Query);
            if (context.Request.HasEntityBody)
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    AddFields(fields, reader.ReadToEnd());

            if (FailNext > 0)
            {
                FailNext--;
                context.Response.StatusCode = 500;
                Output?.WriteLine("500 (FailNext)");
                return;
            }

            var missing = new List<string>();
            foreach (var name in RequiredFields)
                if (fields[name] is null) missing.Add(name);
            if (missing.Count > 0)
            {
                context.Response.StatusCode = 400;
                Output?.WriteLine("400 missing: " + string.Join(", ", missing));
                return;
            }

            Stamps.Enqueue(fields);
            context.Response.StatusCode = 200;
            Output?.WriteLine($"cid={fields["cid"]} idm={fields["idm"]} tid={fields["tid"]} sts={fields["sts"]} tim={fields["tim"]}");
        }

        /// <summary>Adds the pairs of a query string or url-encoded form body.</summary>
        private static void AddFields(NameValueCollection fields, string text)
        {
            foreach (var pair in text.TrimStart('?').Split('&'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                string name = WebUtility.UrlDecode(equals < 0 ? pair : pair.Substring(0, equals));
                string value = equals < 0 ? "" : WebUtility.UrlDecode(pair.Substring(equals + 1));
                fields.Add(name, value);
            }
        }

        public void Dispose()
        {
            if (!_listener.IsListening) return;
            _listener.Stop();
            _listener.Close();
            _thread.Join(5000);
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: StampServer.exe http://127.0.0.1:8080/");
                return 2;
            }

            using (new StampServer(args[0]) { Output = Console.Out })
            {
                Console.WriteLine("listening on " + args[0]);
                // Runs until the process is killed.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
