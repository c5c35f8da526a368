using System;
using System.Collections.Generic;
using System.IO;

namespace CanCommon
{
    /// <summary>
    /// Writes each line to the console and the log, and the run's figures as a row of summary.csv
    /// beside the log, after a row of the keys when the file is new.
    /// </summary>
    public sealed class RunLogger : IDisposable
    {
        private readonly StreamWriter _writer;

        public RunLogger(string path)
        {
            Path = path;
            _writer = new StreamWriter(path) { AutoFlush = true };
        }

        public string Path { get; }

        public static string BuildPath(string resultsDir, string role, string iface, int bitrate)
        {
            Directory.CreateDirectory(resultsDir);
            return $"{resultsDir}/{role}_{iface}_{bitrate}_{DateTime.Now:yyyyMMdd_HHmmss}.log";
        }

        public void Line(string text)
        {
            Console.WriteLine(text);
            _writer.WriteLine(text);
        }

        public void Summary(IDictionary<string, string> values)
        {
            string file = new FileInfo(Path).DirectoryName + "/summary.csv";
            string keys = File.Exists(file) ? "" : string.Join(",", values.Keys) + "\n";
            File.AppendAllText(file, keys + string.Join(",", values.Values) + "\n");
        }

        public void Dispose() => _writer.Dispose();
    }
}
