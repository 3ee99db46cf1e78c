/*
 * Verifies a signed update envelope, turns its text body into update entries, and records the
 * accepted release so that a later envelope can never be older. Parse checks the envelope's size
 * and RSA signature against a built-in public key before it reads any text. It then validates the
 * header lines, the validity window and every entry, using SafePath for each path. Only after
 * every check passes does it give the release number and a SHA-256 of the body to
 * TrustedState.Accept, which keeps one protected record per game root under a cross-process mutex.
 * RefuseReparsePoints and FileHash serve later install steps: the first rejects redirected folders
 * between a target and the root unless TrustedLayouts.Approves them, and the second hashes files
 * in the uppercase hex form the entries use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;

namespace Elnolix.Launcher.Services
{
    // ELNOLIX-MAIN-SECURITY-V1 authenticates the update manifest itself and
    // binds the authority, manifest, release epoch, expiry, exact file set,
    // hashes and sizes.
    public static class SignedManifest
    {
        /// <summary>
        /// Strict decoder: invalid UTF-8 throws instead of being replaced, so a malformed body or
        /// entry path is rejected rather than silently altered.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Upper bound on the whole envelope, 16 &lt;&lt; 20 = 16,777,216 bytes, checked before any
        /// copy or signature work.
        /// </summary>
        const int MaxBytes = 16 << 20;
        /// <summary>
        /// Base64 modulus of the update signing key; Parse pairs it with exponent 65537 to rebuild
        /// the public key on every call.
        /// </summary>
        const string UpdateModulus =
            "vtRO8J3Tji9ydXLnvZJUwP6tWW/lk4foFjBsS1d0h0FkTfTvBxS81z+eIn0plLeaa8UhnjlwmgExE8HAnx4VhkHJC6qjiH2Fd9X5IxFn8dFeY4Wg8PUsS3DUrRrhr4/qG57Eywk1WUG53S6qbt4ULoNY12Muph2wDIniDJMXiYF/1yssjygq8lmaLaoRHLTYgkTsTB9aUwwO6jZSFtAZbSbLcVYVDVynp8jLj3jBkow1q14DravDqhzjJhlHcNIS/rP1BEoT0H6zL3NoIR82QPu8CO8ucGayZiKZLHEvR+0utN/IdGYNGliNBp61FOD3vaRJXivAX459DhnmWNvaSuBYsmi2NwFpEVXaUbLzQnrWZLLsKN5Sb4NrpcaqVV7R6r7aIvHy9Uv0sHZ0hOoPsyXYVNm7ijNAI28SmSjISwBoS7PSpKhxg0EEhautiEZvYkDFkzwTzc2B0hTj/8AuHw1FEArsvCO4HLgG4RFz5+rxvuQ3BbpT4KkqA+bV3/FJ";
        /// <summary>
        /// The envelope is a 4-byte signature length read by BitConverter, which must be 384, then
        /// the 384-byte signature, then the signed body. Every failure throws, and nothing is
        /// recorded until the last check has passed.
        /// </summary>
        public static List<UpdateEntry> Parse(byte[] envelope, string root)
        {
            // 392 is 4 + 384 + 4, so at least four body bytes must follow the signature.
            if (envelope == null || envelope.Length < 392 || envelope.Length > MaxBytes)
                throw new InvalidDataException("Signed update size");
            if (BitConverter.ToInt32(envelope, 0) != 384)
                throw new InvalidDataException("Update signature size");
            byte[] signature = new byte[384];
            // The body is everything after byte 388; for example, a 1000-byte envelope yields a
            // 612-byte payload.
            byte[] payload = new byte[envelope.Length - 4 - signature.Length];
            Buffer.BlockCopy(envelope, 4, signature, 0, signature.Length);
            Buffer.BlockCopy(envelope, 388, payload, 0, payload.Length);
            var parameters = new RSAParameters
            {
                Modulus = Convert.FromBase64String(UpdateModulus),
                Exponent = new byte[] { 1, 0, 1 }
            };
            using (var rsa = new RSACng())
            {
                rsa.ImportParameters(parameters);
                // PKCS#1 v1.5 over SHA-256 of the whole body; no byte of the body is interpreted
                // before this check succeeds.
                if (!rsa.VerifyData(payload, signature,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    throw new CryptographicException("Untrusted update signature");
            }
            string text = Utf8.GetString(payload);
            // LF-only text ending in a newline makes the split produce a trailing empty string, so
            // the line count is fixed at count + 7.
            if (text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal))
                throw new InvalidDataException("Update encoding");
            // The lines are: 0 format, 1 security tag, 2 version, 3 created, 4 expires, 5 count,
            // then count entry lines, then the empty tail; for example, count 2 gives 9 lines.
            string[] lines = text.Split(new[] { '\n' });
            if (lines.Length < 8 || lines[0] != "ELNOLIX-UPDATE-V1" ||
                lines[1] != "ELNOLIX-MAIN-SECURITY-V1")
                throw new InvalidDataException("Update release");
            // NumberStyles.None accepts bare digits only, so signs, spaces and negatives fail. The
            // version must reach the fixed minimum, and count must be between 1 and 100000.
            if (!long.TryParse(lines[2], NumberStyles.None, CultureInfo.InvariantCulture, out long version) ||
                version < 2026110501 ||
                !long.TryParse(lines[3], NumberStyles.None, CultureInfo.InvariantCulture, out long created) ||
                !long.TryParse(lines[4], NumberStyles.None, CultureInfo.InvariantCulture, out long expires) ||
                !int.TryParse(lines[5], NumberStyles.None, CultureInfo.InvariantCulture, out int count) ||
                count < 1 || count > 100000 || lines.Length != count + 7)
                throw new InvalidDataException("Update metadata");
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Created may be up to 300 seconds ahead of this clock. Expiry must lie in the future
            // and after creation, and the window may be at most 31 days (2,678,400 s). For
            // example, created = now - 100 and expires = now + 86400 passes.
            if (created > now + 300 || expires <= now || expires <= created ||
                expires - created > 31L * 24 * 60 * 60)
                throw new InvalidDataException("Update expired or not yet valid");
            var result = new List<UpdateEntry>();
            // Case-insensitive, so two paths that differ only in letter case count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            // Take(count) stops before the trailing empty line.
            foreach (string authenticated in lines.Skip(6).Take(count))
            {
                string[] parts = authenticated.Split('\t');
                if (parts.Length != 3) throw new InvalidDataException("Update entry");
                // Each entry is Base64 of the UTF-8 path, a tab, the hash, a tab and the size;
                // invalid Base64 throws from Convert.
                string path = Utf8.GetString(Convert.FromBase64String(parts[0]));
                // Hashes must be exactly 64 uppercase hex characters, so lowercase is rejected.
                // Sizes must be between 0 and 512 << 20 = 536,870,912 bytes.
                if (!SafePath(path) || !seen.Add(path) ||
                    parts[1].Length != 64 || parts[1].Any(c =>
                        !((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) ||
                    !long.TryParse(parts[2], NumberStyles.None,
                        CultureInfo.InvariantCulture, out long size) ||
                    size < 0 || size > 512L << 20)
                    throw new InvalidDataException("Unsafe signed update entry");
                total = checked(total + size);
                // Caps the sum of all entry sizes at 16 GiB (17,179,869,184 bytes).
                if (total > 16L << 30) throw new InvalidDataException("Update total size");
                result.Add(new UpdateEntry { RelativePath = path, Sha256 = parts[1], Size = size });
            }
            string digest;
            // Uppercase 64-character hex of the signed body, which is the form TrustedState stores
            // and compares.
            using (var md = SHA256.Create())
                digest = BitConverter.ToString(md.ComputeHash(payload)).Replace("-", "");
            // Runs last, so a rejected manifest never advances the stored state, and a rollback
            // refused here returns no entries.
            TrustedState.Accept(root, version, digest);
            return result;
        }
        /// <summary>
        /// Accepts only relative, backslash-separated, printable-ASCII paths of at most 220
        /// characters; forward slashes are refused outright, leaving one separator form. For
        /// example, "Data\maps\a.bin" passes, while "C:\x" fails on the colon.
        /// </summary>
        public static bool SafePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 220 ||
                path.IndexOf('/') >= 0 ||
                path.Any(c => c < 32 || c > 126 || ":*?\"<>|".IndexOf(c) >= 0) ||
                Path.IsPathRooted(path)) return false;
            foreach (string part in path.Split('\\'))
            {
                // Empty segments (leading, trailing or doubled backslashes), dot segments, and
                // names ending in a dot or space all fail; for example, "..\x" is rejected.
                if (part.Length == 0 || part == "." || part == ".." ||
                    part.EndsWith(".") || part.EndsWith(" ")) return false;
                // Reserved device names are matched on the text before the first dot, so "nul.txt"
                // and "lpt3.dat" fail. "COM10" passes because its length is 5.
                string nameOnly = part.Split('.')[0].ToUpperInvariant();
                if (new[] { "CON", "PRN", "AUX", "NUL", "CLOCK$" }.Contains(nameOnly) ||
                    (nameOnly.Length == 4 && (nameOnly.StartsWith("COM") || nameOnly.StartsWith("LPT")) &&
                     nameOnly[3] >= '0' && nameOnly[3] <= '9')) return false;
            }
            return true;
        }
        /// <summary>
        /// The target must resolve strictly inside the root. The trailing backslash in the prefix
        /// test keeps "C:\Game2" from matching "C:\Game". The method then walks upward through
        /// every path component down to and including the root itself.
        /// </summary>
        public static void RefuseReparsePoints(string root, string target)
        {
            string fullRoot = Path.GetFullPath(root).TrimEnd('\\');
            string current = Path.GetFullPath(target);
            if (!current.StartsWith(fullRoot + "\\", StringComparison.OrdinalIgnoreCase))
                throw new IOException("Update escapes root");
            while (current != null && current.Length >= fullRoot.Length)
            {
                FileAttributes attrs = 0;
                // Components that do not exist yet keep attrs at 0 and pass; other errors, such as
                // access denial, propagate.
                try { attrs = File.GetAttributes(current); }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
                if ((attrs & FileAttributes.ReparsePoint) != 0 &&
                    !TrustedLayouts.Approves(fullRoot, current))
                    throw new IOException("Update reparse point");
                current = Path.GetDirectoryName(current);
            }
        }
        /// <summary>
        /// ThreadStatic fields start null on every thread, so each thread lazily creates and then
        /// reuses its own 128 KiB buffer.
        /// </summary>
        [ThreadStatic] static byte[] _hashBuffer;
        public static string FileHash(string file) { return FileHash(file, CancellationToken.None); }
        /// <summary>
        /// Cancellation is checked before opening, after each chunk and before finishing.
        /// FileShare.Read lets other readers in but blocks writers while the file is hashed.
        /// </summary>
        public static string FileHash(string file, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            byte[] buf = _hashBuffer ?? (_hashBuffer = new byte[1 << 17]);
            using (var sha = new SHA256Cng())
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.Read, buf.Length, FileOptions.SequentialScan))
            {
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                { ct.ThrowIfCancellationRequested(); sha.TransformBlock(buf, 0, n, buf, 0); }
                ct.ThrowIfCancellationRequested();
                // All data has already been fed, so this only completes the hash.
                sha.TransformFinalBlock(buf, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }
    }

    public static class TrustedState
    {
        /// <summary>
        /// Keeps the highest accepted release per game root as "version:digest", DPAPI-protected
        /// for the current user. A lower version, or the same version with a different digest,
        /// throws. An identical release returns without writing, and a higher one replaces the
        /// record.
        /// </summary>
        public static void Accept(string root, long version, string digest)
        {
            string rootId;
            // Uppercasing the full root path makes different letter cases of the same root share
            // one record and one mutex.
            using (var md = SHA256.Create()) rootId = BitConverter.ToString(
                md.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant() +
                    "ELNOLIX-MAIN-SECURITY-V1"))).Replace("-", "");
            // Local\ scope serializes the read-compare-write among processes in the same session
            // for the same root.
            using (var mutex = new Mutex(false, "Local\\ElnolixTrustedUpdate-" + rootId))
            {
                bool owned = false;
                try {
                    try
                    {
                        owned = mutex.WaitOne(10000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex still passes ownership to this thread, so it is
                        // treated as acquired.
                        owned = true;
                    }
                    if (!owned) throw new IOException("Update state busy");
                    string dir = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "ELNOLIX", "TrustedUpdates");
                    Directory.CreateDirectory(dir);
                    string record = Path.Combine(dir, rootId + ".dpapi");
                    if (File.Exists(record))
                    {
                        // An unreadable or altered record makes Unprotect throw, which blocks
                        // acceptance.
                        byte[] previousBytes = ProtectedData.Unprotect(
                            File.ReadAllBytes(record), null, DataProtectionScope.CurrentUser);
                        string[] parts;
                        try { parts = Encoding.ASCII.GetString(previousBytes).Split(':'); }
                        finally { Array.Clear(previousBytes, 0, previousBytes.Length); }
                        if (parts.Length != 2 || !long.TryParse(parts[0], out long oldVersion) ||
                            parts[1].Length != 64 ||
                            version < oldVersion || (version == oldVersion && digest != parts[1]))
                            throw new InvalidDataException("Update rollback or state corruption");
                        // Nothing to write; the finally block still releases the mutex.
                        if (version == oldVersion) return;
                    }
                    byte[] plain = Encoding.ASCII.GetBytes(version.ToString(CultureInfo.InvariantCulture) + ":" + digest);
                    byte[] protectedData;
                    try { protectedData = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); }
                    finally { Array.Clear(plain, 0, plain.Length); }
                    // Writing to a unique temporary file and then replacing or moving it keeps the
                    // record from being left half-written. The finally block removes the temporary
                    // file if the swap failed.
                    string temp = record + "." + Guid.NewGuid().ToString("N");
                    try
                    {
                        File.WriteAllBytes(temp, protectedData);
                        if (File.Exists(record))
                            File.Replace(temp, record, null);
                        else
                            File.Move(temp, record);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                }
                finally { if (owned) mutex.ReleaseMutex(); }
            }
        }
    }
}
