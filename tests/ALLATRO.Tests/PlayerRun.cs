using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

// Player runs keep real time and the server tests wait on the wire: one test at a time keeps them from starving each other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALLATRO.Tests
{
    /// <summary>Runs the player (stubs/Player) as its own process, feeds it commands, returns what it printed.</summary>
    static class PlayerRun
    {
        /// <summary>
        /// A fresh temp folder per call keeps accounts and prefs apart between runs; it is not
        /// deleted afterwards.
        /// </summary>
        public static string NewData() => Directory.CreateTempSubdirectory("allatro-test-").FullName;

        /// <summary>The game's folder under a data folder (the stand-in's persistentDataPath).</summary>
        public static string Folder(string data) => Path.Combine(data, "DefaultCompany", "ALLATRO");

        /// <summary>Feeds the commands; with <paramref name="waitFor"/>, waits until the output shows it, runs
        /// <paramref name="whenSeen"/>, then feeds <paramref name="then"/>.</summary>
        public static string Run(string data, string[] commands, string server = null, int timeoutSeconds = 300,
            string waitFor = null, Action whenSeen = null, string[] then = null)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" --data \"{data}\"" + (server != null ? " --server " + server : ""))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            var output = new StringBuilder();
            using var p = new Process { StartInfo = info };
            // Both streams go into one buffer; the handlers run on other threads, hence the lock.
            p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            string Text() { lock (output) return output.ToString(); }
            var watch = Stopwatch.StartNew();
            // All commands are written up front and the player reads them in order.
            foreach (string c in commands) p.StandardInput.WriteLine(c);
            if (waitFor != null)
            {
                while (!Text().Contains(waitFor) && !p.HasExited && watch.Elapsed.TotalSeconds < timeoutSeconds) Thread.Sleep(50);
                // Runs even when the wait ended by timeout or exit.
                whenSeen?.Invoke();
                foreach (string c in then ?? new string[0]) p.StandardInput.WriteLine(c);
            }
            // Closing the input tells the player no more commands follow.
            p.StandardInput.Close();
            // On timeout the process tree is killed and the output so far goes into the exception.
            if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException(Text()); }
            // The wait without a timeout also waits until the redirected output has been read to
            // the end.
            p.WaitForExit();
            return Text();
        }
    }
}
