/*
 * Starts the game client for Play. The executable is started through the shell from the game
 * folder, so Windows can ask for elevation when the client needs it; declining that prompt is a
 * cancel. The client is then watched for a few seconds: one that has already ended is reported
 * with its exit code, one still running counts as started.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Elnolix.Launcher.Services
{
    public enum LaunchOutcome { Started, ExeMissing, Cancelled, ExitedImmediately, Failed }

    public sealed class LaunchResult
    {
        public LaunchOutcome Outcome;
        public string Error;
        public int ExitCode;
    }

    public static class GameProcess
    {
        /// <summary>How long a client must keep running to count as started.</summary>
        private const int WatchMilliseconds = 3000;
        /// <summary>Windows error ERROR_CANCELLED, given when the elevation prompt is declined.</summary>
        private const int Cancelled = 1223;

        public static async Task<LaunchResult> StartAsync(LauncherConfig cfg)
        {
            if (!File.Exists(cfg.GameExePath)) return new LaunchResult { Outcome = LaunchOutcome.ExeMissing };
            Process process;
            try
            {
                process = Process.Start(new ProcessStartInfo(cfg.GameExePath) { WorkingDirectory = cfg.GameRoot, UseShellExecute = true });
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == Cancelled)
            {
                return new LaunchResult { Outcome = LaunchOutcome.Cancelled };
            }
            catch (Exception ex)
            {
                Log.Error("Game start failed", ex);
                return new LaunchResult { Outcome = LaunchOutcome.Failed, Error = ex.Message };
            }
            // The shell may hand the start to a process it already has, and then gives none back.
            if (process == null) return new LaunchResult { Outcome = LaunchOutcome.Started };
            using (process)
            {
                if (!await Task.Run(() => process.WaitForExit(WatchMilliseconds)).ConfigureAwait(false))
                    return new LaunchResult { Outcome = LaunchOutcome.Started };
                Log.Warn($"Game exited at once with code {process.ExitCode}");
                return new LaunchResult { Outcome = LaunchOutcome.ExitedImmediately, ExitCode = process.ExitCode };
            }
        }
    }
}
