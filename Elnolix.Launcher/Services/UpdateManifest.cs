/*
 * Reads and writes the legacy list file update.info: length-prefixed BinaryWriter strings whose
 * characters are each XORed with a fixed key. Generate walks a folder, computes a CRC32 and size
 * per file, and writes a count, a total size and one path/CRC/size triple per file. Parse reads
 * the same layout back into UpdateEntry values that carry Crc instead of Sha256. UpdateProgress
 * and UpdateResult hold the progress and outcome of an update run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Elnolix.Launcher.Services
{
    /// <summary>
    /// The signed path fills Sha256 and Size; the legacy path fills Crc and Size.
    /// </summary>
    public sealed class UpdateEntry
    { public string RelativePath; public uint Crc; public string Sha256; public long Size; }

    public static class UpdateManifest
    {
        const int XorKey = 0x63;

        /// <summary>
        /// Each UTF-16 character is XORed with XorKey; XOR undoes itself, so the same method both
        /// encodes and decodes.
        /// </summary>
        static string Xor(string s)
        {
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++) c[i] = (char)(c[i] ^ XorKey);
            return new string(c);
        }

        public static List<UpdateEntry> Parse(byte[] data)
        {
            var list = new List<UpdateEntry>();
            using (var ms = new MemoryStream(data))
            using (var br = new BinaryReader(ms, Encoding.UTF8))
            {
                // Both header strings are read and discarded; entries are then read until the
                // stream ends.
                br.ReadString(); // count header
                br.ReadString(); // total size header
                while (ms.Position < ms.Length)
                {
                    string relative, hex, sizeText;
                    try
                    {
                        relative = Xor(br.ReadString());
                        hex      = Xor(br.ReadString());
                        sizeText = Xor(br.ReadString());
                    }
                    catch (EndOfStreamException) { break; }
                    if (!Crc32.TryParseHex(hex, out uint crc))
                        throw new System.IO.InvalidDataException("bad CRC for " + relative);
                    // An unparsable size leaves size at 0, and Math.Max turns negatives into 0.
                    long.TryParse(sizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out long size);
                    list.Add(new UpdateEntry {
                        RelativePath = relative.Replace('/', '\\').TrimStart('\\'),
                        Crc = crc, Size = Math.Max(0, size) });
                }
            }
            return list;
        }

        /// <summary>
        /// Matched by file name anywhere in the tree, ignoring case; update.info is included, so a
        /// previous list is never listed.
        /// </summary>
        public static readonly string[] DefaultGeneratorIgnore = {
            "update.info", "LauncherUpdate.exe", "Thumbs.db", "desktop.ini",
            "Launcher.log", "launcher_update.log"
        };

        public static int Generate(string folder, out long totalBytes)
        {
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            var ignore = new HashSet<string>(DefaultGeneratorIgnore, StringComparer.OrdinalIgnoreCase);
            // Files ending in .mvdl are also skipped; sorting ignoring case gives a stable entry
            // order.
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(f => !ignore.Contains(Path.GetFileName(f)) &&
                            !f.EndsWith(".mvdl", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            totalBytes = 0;
            var entries = new List<Tuple<string, string, long>>();
            foreach (var full in files)
            {
                var fi = new FileInfo(full);
                // Strips the folder and its separator; for example, folder C:\G and file
                // C:\G\Data\a.bin give Data\a.bin.
                string rel = full.Substring(folder.Length + 1);
                entries.Add(Tuple.Create(rel, Crc32.ToHex(Crc32.ComputeFile(full)), fi.Length));
                totalBytes += fi.Length;
            }
            string path = Path.Combine(folder, "update.info");
            string temp = path + ".tmp";
            // The list is written in full to update.info.tmp before it takes the final name.
            using (var bw = new BinaryWriter(File.Create(temp), Encoding.UTF8))
            {
                // The count and total are XORed like the entries, matching the two strings Parse
                // skips.
                bw.Write(Xor(entries.Count.ToString(CultureInfo.InvariantCulture)));
                bw.Write(Xor(totalBytes.ToString(CultureInfo.InvariantCulture)));
                foreach (var e in entries) { bw.Write(Xor(e.Item1)); bw.Write(Xor(e.Item2)); bw.Write(Xor(e.Item3.ToString(CultureInfo.InvariantCulture))); }
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            return entries.Count;
        }
    }

    public sealed class UpdateProgress
    {
        public UpdatePhase Phase;
        public int FilesDone, FilesTotal;
        public long BytesDone, BytesTotal;
        public string CurrentFile;
    }

    public sealed class UpdateResult
    {
        public bool ManifestLoaded;
        public int FilesChecked, FilesUpdated;
        public long BytesDownloaded;
        public readonly List<string> FailedFiles = new List<string>();
        public readonly List<string> LockedFiles = new List<string>();
        public bool SelfUpdateStaged;
        public bool AccessDenied;
        public string Error;
        /// <summary>
        /// Requires a loaded manifest, no error or access denial, and no failed or locked files;
        /// SelfUpdateStaged has no effect on it.
        /// </summary>
        public bool Success { get { return ManifestLoaded && Error == null && !AccessDenied
            && FailedFiles.Count == 0 && LockedFiles.Count == 0; } }
    }
}
