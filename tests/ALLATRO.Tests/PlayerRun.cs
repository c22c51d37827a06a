using System;
using System.Diagnostics;
using System.IO;

// Player runs keep real time and the server tests wait on the wire: one test at a time keeps them from starving each other.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALLATRO.Tests
{
    /// <summary>Runs the player (stubs/Player) as its own process, feeds it commands, returns what it printed.</summary>
    static class PlayerRun
    {
        public static string NewData() => Directory.CreateTempSubdirectory("allatro-test-").FullName;

        public static string Run(string data, string[] commands, string server = null, int timeoutSeconds = 300)
        {
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Player.dll")}\" --data \"{data}\"" + (server != null ? " --server " + server : ""))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            using var p = Process.Start(info);
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            foreach (string c in commands) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); throw new TimeoutException(output.Result); }
            return output.Result + errors.Result;
        }
    }
}
