/*
 * Opens the NVIDIA compatibility tool for the game client: QuameVel.exe from the game folder,
 * given the client's executable path. The tool ships with the game files, so a missing one means
 * the files need verifying.
 */
using System.Diagnostics;
using System.IO;

namespace Elnolix.Launcher.Services
{
    public static class DisplayCompatibility
    {
        private const string ToolName = "QuameVel.exe";

        public static void Open(string gameRoot, string exePath)
        {
            string tool = Path.Combine(gameRoot, ToolName);
            if (!File.Exists(tool))
                throw new FileNotFoundException(ToolName + " is missing; verify the game files.", tool);
            Process.Start(new ProcessStartInfo(tool, "\"" + exePath + "\"") { WorkingDirectory = gameRoot, UseShellExecute = true })?.Dispose();
        }
    }
}
