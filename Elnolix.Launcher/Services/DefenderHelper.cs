/*
 * Adds the game folder to Windows Defender's exclusions through Defender's PowerShell command
 * Add-MpPreference, run elevated, so the player confirms it at the system prompt.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Elnolix.Launcher.Services
{
    public enum DefenderResult { Added, Cancelled, Failed }

    public static class DefenderHelper
    {
        /// <summary>
        /// Exit code 0 is Added, a declined elevation prompt is Cancelled, anything else Failed. The
        /// folder goes in single quotes, with any single quote in it doubled.
        /// </summary>
        public static async Task<DefenderResult> AddExclusionAsync(string root)
        {
            var info = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Add-MpPreference -ExclusionPath '" + root.Replace("'", "''") + "'\"")
            {
                Verb = "runas",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            try
            {
                using (Process process = Process.Start(info))
                {
                    await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                    if (process.ExitCode == 0) return DefenderResult.Added;
                    Log.Warn("Defender exclusion failed with code " + process.ExitCode);
                    return DefenderResult.Failed;
                }
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return DefenderResult.Cancelled;
            }
            catch (Exception ex)
            {
                Log.Warn("Defender exclusion failed: " + ex.Message);
                return DefenderResult.Failed;
            }
        }
    }
}
