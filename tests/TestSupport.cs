using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What the host stand-in prints (notifications, subtitles, log and scanner lines), captured in-process.</summary>
    internal static class Lines
    {
        private static readonly List<string> all = new List<string>();
        private static readonly TextWriter original = Console.Out;

        static Lines() { Console.SetOut(new Tee()); Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); }

        public static void Clear() { lock (all) all.Clear(); }

        public static string[] All { get { lock (all) return all.ToArray(); } }

        /// <summary>Waits until a captured line contains every fragment; returns it, or null after the timeout.</summary>
        public static string WaitFor(int ms, params string[] fragments)
        {
            var sw = Stopwatch.StartNew();
            do
            {
                var hit = All.FirstOrDefault(l => fragments.All(f => l.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0));
                if (hit != null) return hit;
                Thread.Sleep(50);
            } while (sw.ElapsedMilliseconds < ms);
            return null;
        }

        private sealed class Tee : TextWriter
        {
            private readonly StringBuilder line = new StringBuilder();
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c)
            {
                lock (all)
                {
                    if (c == '\n') { all.Add(line.ToString()); line.Clear(); }
                    else if (c != '\r') line.Append(c);
                }
                original.Write(c);
            }
        }
    }

    internal static class Repo
    {
        /// <summary>The game folder the build laid (runner, stand-ins, plug-ins): the nearest "game" folder above the tests' own.</summary>
        public static readonly string Game = FindGame();

        private static string FindGame()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "game", "RagePluginHook.exe"))) return Path.Combine(d.FullName, "game");
            throw new InvalidOperationException("no game folder above the test folder: build Plugins.sln first");
        }

        /// <summary>Runs the host stand-in in the game folder the build laid, feeding it the commands; returns what it printed.</summary>
        public static string RunGame(int timeoutMs, params string[] commands)
        {
            var psi = new ProcessStartInfo("mono", "RagePluginHook.exe")
            {
                WorkingDirectory = Game, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            var output = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                foreach (var c in commands) p.StandardInput.WriteLine(c);
                p.StandardInput.Close();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); output.AppendLine("[test] runner timed out"); }
                p.WaitForExit();
            }
            lock (output) return output.ToString();
        }
    }

    /// <summary>Starts the local server stand-ins (AI service, activation, VoIP relay) once for the tests that need them.</summary>
    public sealed class ServersFixture : IDisposable
    {
        private readonly Process process;

        public ServersFixture()
        {
            if (PortOpen(18080)) return;
            var exe = Path.Combine(Repo.Game, "LocalServers.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            var sw = Stopwatch.StartNew();
            while (!PortOpen(18082) && sw.ElapsedMilliseconds < 20000) Thread.Sleep(100);
        }

        private static bool PortOpen(int port)
        {
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } }
            catch { return false; }
        }

        public void Dispose()
        {
            try { process?.Kill(); } catch { }
        }
    }

    [CollectionDefinition("servers")]
    public sealed class ServersCollection : ICollectionFixture<ServersFixture> { }
}
