/*
 * Chooses how many files the update scan hashes at once, from the kind of drive the game folder is
 * on: a fixed drive takes up to four workers, any other drive (network, removable, unknown) one, so
 * a slow medium is read in order. Medium names the drive type for the scan log line.
 */
using System;
using System.IO;

namespace Elnolix.Launcher.Services
{
    public sealed class ScanStoragePolicy
    {
        public int Workers { get; private set; }
        public string Medium { get; private set; }

        /// <summary>A root whose drive cannot be read, such as a UNC share, counts as Unknown.</summary>
        public static ScanStoragePolicy Detect(string root)
        {
            DriveType type;
            try { type = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))).DriveType; }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException) { type = DriveType.Unknown; }
            return new ScanStoragePolicy
            {
                Workers = type == DriveType.Fixed ? Math.Min(4, Environment.ProcessorCount) : 1,
                Medium = type.ToString()
            };
        }
    }
}
