using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace CargoZipline.Tests
{
    /// <summary>The host example run as a program of its own, typed at through its standard input.</summary>
    internal sealed class Peer : IDisposable
    {
        private readonly Process _p;
        private readonly StringBuilder _out = new StringBuilder();

        public Peer(string args, string dir = null)
        {
            dir ??= Path.Combine(Path.GetTempPath(), "cargozipline-peer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" {args}")
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            _p = Process.Start(start);
            _p.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _p.BeginOutputReadLine();
        }

        public string Out { get { lock (_out) return _out.ToString(); } }

        /// <summary>Types the lines, then waits (10 s at most) until the output shows the text.</summary>
        public string Until(string text, params string[] lines)
        {
            foreach (string line in lines) _p.StandardInput.WriteLine(line);
            var clock = Stopwatch.StartNew();
            while (!Out.Contains(text) && clock.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
            return Out;
        }

        public void Dispose() => _p.Kill(true);
    }
}
