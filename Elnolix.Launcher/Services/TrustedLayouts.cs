/*
 * Lets the owner approve one redirected Data folder under a game root, and later answers whether a
 * reparse point met during an update is that approved folder. Provision requires a normal root
 * whose Data entry is a reparse point resolving to the owner-named folder, then writes a
 * DPAPI-protected record once per root. Approves reads that record, caching it by file time and
 * length, and accepts only root\Data whose current final path still matches. Physical resolves a
 * path to its final location through the Win32 handle APIs and refuses network targets.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace Elnolix.Launcher.Services
{
    public static class TrustedLayouts
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFile(string name, uint access, uint sharing,
            IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetFinalPathNameByHandle(SafeFileHandle file,
            StringBuilder name, uint length, uint flags);

        /// <summary>
        /// Trimming the trailing backslash makes "C:\Game\" and "C:\Game" compare equal.
        /// </summary>
        static string Full(string value)
        {
            return Path.GetFullPath(value).TrimEnd('\\');
        }
        /// <summary>
        /// Opens with no data access, full sharing, OPEN_EXISTING and FILE_FLAG_BACKUP_SEMANTICS
        /// (needed to open a directory), then asks for the final path, so junctions along the way
        /// are followed.
        /// </summary>
        public static string Physical(string path)
        {
            const uint shareAll = 7u, openExisting = 3u,
                backupSemantics = 0x02000000u, desiredAccess = 0u;
            using (SafeFileHandle h = CreateFile(path, desiredAccess, shareAll, IntPtr.Zero,
                openExisting, backupSemantics, IntPtr.Zero))
            {
                if (h.IsInvalid) throw new IOException("Cannot resolve approved directory");
                var output = new StringBuilder(32768);
                uint length = GetFinalPathNameByHandle(h, output, (uint)output.Capacity, 0);
                // A result of 0 means failure, and a result at or above the buffer size means it
                // did not fit; both throw.
                if (length == 0 || length >= output.Capacity)
                    throw new IOException("Directory resolution failed");
                string value = output.ToString();
                // A \\?\UNC\ result is a network location and is refused; otherwise the \\?\
                // prefix is stripped to leave a drive path.
                if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Network junctions are not allowed");
                if (value.StartsWith("\\\\?\\", StringComparison.Ordinal)) value = value.Substring(4);
                return Full(value);
            }
        }
        static string RecordPath(string root)
        {
            string id;
            using (var hash = SHA256.Create())
                id = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(
                    Full(root).ToUpperInvariant() + "ELNOLIX-MAIN-SECURITY-V1"))).Replace("-", "");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELNOLIX", "TrustedUpdates", id + ".layout.dpapi");
        }
        // Owner action explicitly approving the already-created Data path.
        public static void Provision(string root, string expectedDataDestination)
        {
            // GetAttributes throws if either the root or Data is missing. A reparse-point root is
            // refused so that only Data can be the redirected component.
            root = Full(root);
            string data = Path.Combine(root, "Data");
            bool rootReparse = (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0;
            bool dataReparse = !rootReparse && (File.GetAttributes(data) & FileAttributes.ReparsePoint) != 0;
            if (rootReparse || !dataReparse) throw new IOException(
                "Expected a regular game root and an existing Data junction");
            // Both sides are resolved to final paths, so the owner may name the destination
            // through any route to the same folder.
            string expected = Physical(expectedDataDestination);
            string actual = Physical(data);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Data junction destination differs from owner-approved path");
            // Four LF-separated fields, which is exactly the shape Approves checks.
            string record = "ELNOLIX-LAYOUT-V1\n" + root + "\nData\n" + expected;
            string recordPath = RecordPath(root);
            Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
            // The record is created only once; a differing existing record
            // fails closed instead of being overwritten.
            if (File.Exists(recordPath)) {
                byte[] previousProtected = File.ReadAllBytes(recordPath);
                byte[] previousPlain = ProtectedData.Unprotect(
                    previousProtected, null, DataProtectionScope.CurrentUser);
                try { if (Encoding.UTF8.GetString(previousPlain) != record)
                    throw new IOException("Existing approved layout differs; explicit reprovisioning is required"); }
                finally { Array.Clear(previousPlain, 0, previousPlain.Length); }
            } else {
                byte[] protectedData; byte[] plain = Encoding.UTF8.GetBytes(record);
                try { protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); }
                finally { Array.Clear(plain, 0, plain.Length); }
                // CreateNew throws if the record appeared since the existence check; Flush(true)
                // forces the bytes to disk.
                using (var output = new FileStream(recordPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None)) {
                    output.Write(protectedData, 0, protectedData.Length);
                    output.Flush(true);
                }
            }
        }
        /// <summary>
        /// Returns true only for exactly root\Data with a matching record. Any exception, including
        /// a missing folder or an unreadable record, yields false.
        /// </summary>
        public static bool Approves(string root, string directory)
        {
            try {
                root = Full(root);
                if (!string.Equals(Full(directory), Path.Combine(root, "Data"),
                    StringComparison.OrdinalIgnoreCase)) return false;
                string record = RecordPath(root);
                var info = new FileInfo(record);
                // Records larger than 8192 bytes are refused before they are read.
                if (!info.Exists || info.Length > 8192) return false;
                string[] fields;
                lock (CacheGate) {
                    CachedRecord cachedRecord;
                    // A cached decode is reused only while the file's last-write time and length
                    // are unchanged; otherwise the record is decrypted again and cached. The lock
                    // guards the shared dictionary.
                    if (Cache.TryGetValue(record, out cachedRecord) &&
                        cachedRecord.Written == info.LastWriteTimeUtc &&
                        cachedRecord.Length == info.Length) fields = cachedRecord.Fields;
                    else {
                        byte[] protectedData = File.ReadAllBytes(record);
                        byte[] plain = ProtectedData.Unprotect(protectedData, null,
                            DataProtectionScope.CurrentUser);
                        try { fields = new UTF8Encoding(false, true).GetString(plain).Split('\n'); }
                        finally { Array.Clear(plain, 0, plain.Length); }
                        Cache[record] = new CachedRecord { Written = info.LastWriteTimeUtc,
                            Length = info.Length, Fields = fields };
                    }
                }
                // Physical(directory) is resolved on every call, so a junction retargeted after
                // provisioning fails even when the record comes from the cache.
                return fields.Length == 4 && fields[0] == "ELNOLIX-LAYOUT-V1" &&
                    string.Equals(fields[1], root, StringComparison.OrdinalIgnoreCase) &&
                    fields[2] == "Data" && string.Equals(fields[3], Physical(directory),
                        StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }
        static readonly object CacheGate = new object();
        static readonly Dictionary<string, CachedRecord> Cache =
            new Dictionary<string, CachedRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decoded record fields, stored with the file time and length that key their freshness.
        /// </summary>
        sealed class CachedRecord { public DateTime Written; public long Length;
            public string[] Fields; }
    }
}
