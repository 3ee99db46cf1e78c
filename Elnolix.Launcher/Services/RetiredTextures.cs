/*
 * Removes textures the game no longer ships. After an update pass leaves the folder matching the
 * signed manifest, a texture file (.ozj, .ozt, .ozb) under the game's Data folder that the manifest
 * does not list is a retired one and is deleted. A file is kept when the manifest lists it, when
 * the launcher's UpdateIgnore matches its name or relative path (the same test as the update's own
 * filter), or when SignedManifest.RefuseReparsePoints refuses its path. The entries handed in are
 * already filtered by UpdateIgnore, so the ignore list is read again from the launcher's settings
 * file rather than inferred from what is missing. Failures are logged and never stop the update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elnolix.Launcher.Services
{
    public static class RetiredTextures
    {
        private static readonly string[] Extensions = { ".ozj", ".ozt", ".ozb" };

        public static void Cleanup(string root, List<UpdateEntry> entries)
        {
            try
            {
                string fullRoot = Path.GetFullPath(root).TrimEnd('\\');
                string data = Path.Combine(fullRoot, "Data");
                if (!Directory.Exists(data)) return;
                var listed = new HashSet<string>(entries.Select(e => e.RelativePath), StringComparer.OrdinalIgnoreCase);
                var ignore = new HashSet<string>(LauncherConfig.Load(root, AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).UpdateIgnore,
                    StringComparer.OrdinalIgnoreCase);
                int removed = 0;
                foreach (string file in Directory.EnumerateFiles(data, "*", SearchOption.AllDirectories).ToList())
                {
                    string relative = file.Substring(fullRoot.Length + 1);
                    if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase) ||
                        listed.Contains(relative) || ignore.Contains(relative) || ignore.Contains(Path.GetFileName(file)))
                        continue;
                    try
                    {
                        SignedManifest.RefuseReparsePoints(fullRoot, file);
                        File.Delete(file);
                        removed++;
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        Log.Warn("Retired texture kept " + relative + ": " + ex.Message);
                    }
                }
                if (removed > 0) Log.Info($"Retired textures removed: {removed}");
            }
            catch (Exception ex)
            {
                Log.Warn("Retired texture cleanup failed: " + ex.Message);
            }
        }
    }
}
