// Stand-in for the hosts HEALER talks to that no machine here has: the HEALER server (MySocket's
// JSON-over-TCP server, HealerServer.cs), the Telegram Bot API and the DeepSeek chat-completions
// API (HttpHosts.cs). Start: mono StandInServer.exe [--data DIR] [--port 39190] [--http-port 39191]
// The data lives in plain tab-separated files under DIR (default: stubs/data/server found from the
// working directory or the exe); what is saved is written back there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null; int port = 39190, httpPort = 39191;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--http-port") httpPort = int.Parse(args[i + 1]);
                else { Console.Error.WriteLine("사용법: StandInServer.exe [--data DIR] [--port N] [--http-port N]"); return 2; }
            }
            data = data ?? FindDefaultData();
            if (data == null || !Directory.Exists(data)) { Console.Error.WriteLine("자료 폴더 없음: " + data); return 2; }
            var host = StandIn.Start(data, port, httpPort);
            Console.WriteLine($"HEALER stand-in server: tcp 127.0.0.1:{port}, http 127.0.0.1:{httpPort}, data {Path.GetFullPath(data)}");
            Console.WriteLine("Telegram messages → " + host.TelegramLog);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            host.Stop();
            return 0;
        }

        private static string FindDefaultData()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppDomain.CurrentDomain.BaseDirectory })
                for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    string p = Path.Combine(d.FullName, "stubs", "data", "server");
                    if (Directory.Exists(p)) return p;
                }
            return null;
        }
    }

    /// <summary>The whole stand-in: the HEALER server and the HTTP hosts over one data folder.</summary>
    public sealed class StandIn
    {
        public HealerServer Healer { get; private set; }
        public HttpHosts Http { get; private set; }
        public string TelegramLog => Http.TelegramLog;

        public static StandIn Start(string dataDir, int port = 39190, int httpPort = 39191)
        {
            var s = new StandIn();
            s.Healer = new HealerServer(dataDir, port);
            s.Http = new HttpHosts(dataDir, httpPort);
            return s;
        }

        public void Stop()
        {
            Healer.Stop();
            Http.Stop();
        }
    }

    /// <summary>One data file: '#' comment lines on top, a tab-separated header, then rows.</summary>
    public sealed class TsvTable
    {
        private readonly string _path;
        private readonly List<string> _comments = new List<string>();
        public readonly string[] Cols;
        public readonly List<Dictionary<string, string>> Rows = new List<Dictionary<string, string>>();

        public TsvTable(string dir, string name, params string[] cols)
        {
            _path = Path.Combine(dir, name);
            Cols = cols;
            if (!File.Exists(_path)) return;
            string[] header = null;
            foreach (string line in File.ReadAllLines(_path, Encoding.UTF8))
            {
                if (header == null && line.StartsWith("#")) { _comments.Add(line); continue; }
                if (line.Trim().Length == 0) continue;
                string[] f = line.Split('\t');
                if (header == null) { header = f; continue; }
                var row = cols.ToDictionary(c => c, c => "");
                for (int i = 0; i < header.Length && i < f.Length; i++) row[header[i]] = f[i];
                Rows.Add(row);
            }
        }

        public int NextId(string col) => Rows.Count == 0 ? 1 : Rows.Max(r => int.Parse(r[col])) + 1;

        /// <summary>Writes the file again (through a temporary file, so a crash leaves the old one).</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (string c in _comments) sb.Append(c).Append('\n');
            sb.Append(string.Join("\t", Cols)).Append('\n');
            foreach (var r in Rows)
                sb.Append(string.Join("\t", Cols.Select(c => (r[c] ?? "").Replace('\t', ' ').Replace('\n', ' ')))).Append('\n');
            File.WriteAllText(_path + ".tmp", sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(_path)) File.Delete(_path);
            File.Move(_path + ".tmp", _path);
        }
    }
}
