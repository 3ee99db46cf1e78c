/*
 * Runs one update pass. RunAsync fetches the signed manifest with a 10-second limit and drops
 * ignored entries. ScanFilesCore then hashes the local files in parallel to build the pending
 * list. DownloadAndInstallAsync downloads the pending files three at a time into sibling files
 * ending in TempSuffix, checking each against its signed size and SHA256, while a timer reports
 * the shared byte and file counters. Only if every file staged cleanly does CommitStaged swap them
 * in as a batch, keeping backup copies so a failure restores the earlier set. VisualStyleStore
 * separately reads and writes the interface style ini file, with strict parsing and a temp-file
 * swap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Elnolix.Launcher.Services
{
    /// <summary>
    /// Пайплайн обновления: скачать подписанный манифест → сравнить SHA256 → скачать отличия.
    /// Всё асинхронное, с прогрессом, без UI-зависаний. Файлы заменяются пакетом
    /// (скачиваются во временный файл, проверяются по хэшу, потом перемещаются).
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>Одновременных закачек.</summary>
        const int Parallelism = 3;
        /// <summary>
        /// Every staged download is the target path plus this suffix. CleanupTempFiles can
        /// therefore find leftovers from an interrupted run by pattern, and the other methods
        /// derive the temp name from Target alone.
        /// </summary>
        const string TempSuffix = ".mvdl";  // заведомо не рабочие игровые файлы

        /// <summary>
        /// Закачка жива, пока идут байты; тишина 40 секунд обрывает её.
        /// </summary>
        static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(40);

        /// <summary>
        /// Имя, под которым рядом кладётся новая версия самого лаунчера.
        /// </summary>
        public const string NewLauncherName = "NewLauncher.exe";

        /// <summary>
        /// Процесс живёт весь сеанс → один HttpClient на всех (HttpClient
        /// потокобезопасен, не пересоздавать на запрос).
        /// Кэш ответов выключен.
        /// </summary>
        static readonly HttpClient Http = CreateClient();

        /// <summary>
        /// Runs once, from the static initializer of Http, so the ServicePointManager changes apply
        /// process-wide before the first request. The connection limit is only ever raised: a limit
        /// of 2 becomes 8, and a limit of 12 stays 12.
        /// </summary>
        static HttpClient CreateClient()
        {
            // Пул соединений по умолчанию — 2; параллельные закачки делили бы их.
            ServicePointManager.DefaultConnectionLimit =
                Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
            // Systems at version 6.3 or later keep the OS default protocols; older ones get TLS
            // 1.2 OR-ed into the already enabled set rather than replacing it.
            if (Environment.OSVersion.Version < new Version(6, 3))
            {
                // Setting the flag can throw on runtimes that lack it; the error is ignored and
                // the previous protocol set stays.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                catch { /* старый .NET без флага Tls12 */ }
            }
            // Redirects are not followed, so a manifest or file URL answering with a 3xx status
            // fails EnsureSuccessStatusCode instead of being fetched from elsewhere.
            var h = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false,
                AllowAutoRedirect = false
            })
            {
                // Each call carries its own limit: 10 seconds for the manifest, and the sliding
                // stall timer in DownloadAsync for files. The 16 MB buffer cap applies to fully
                // buffered reads such as the manifest, not to the streamed file bodies.
                Timeout = System.Threading.Timeout.InfiniteTimeSpan, // таймауты — свои, на каждый запрос
                MaxResponseContentBufferSize = 16 * 1024 * 1024,
            };
            h.DefaultRequestHeaders.UserAgent.ParseAdd("ELNOLIX-Launcher/2.2");
            // No-cache asks intermediate caches to revalidate, so a freshly published manifest is
            // not served stale.
            h.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
            return h;
        }

        /// <summary>
        /// Hands the same client to other callers so they share its connection pool and default
        /// headers.
        /// </summary>
        public static HttpClient SharedHttp => Http;

        /// <summary>
        /// One file that needs downloading. For the launcher itself, Target is NewLauncherName in
        /// the game root rather than the running executable.
        /// </summary>
        sealed class PendingFile
        {
            public UpdateEntry Entry;
            public string Target;
            public bool IsSelf;
        }

        /// <summary>
        /// Counters shared by all scan workers and read only after Parallel.For returns, for the
        /// scan log line. Sums use Interlocked; the maximum hash time and its file name are updated
        /// together under _gate so they always describe the same file.
        /// </summary>
        sealed class ScanMeasurements
        {
            readonly object _gate = new object();
            internal int HashedFiles;
            internal int SlowHashes;
            internal long HashedBytes;
            internal long PathTicks;
            internal long HashTicks;
            internal long MaxHashMilliseconds;
            internal string MaxHashFile = "";
            /// <summary>
            /// Ticks become milliseconds through Stopwatch.Frequency. At a frequency of 10,000,000,
            /// for example, 25,000,000 ticks give 2500 ms; multiplying before dividing keeps
            /// sub-second precision.
            /// </summary>
            internal long PathMilliseconds => PathTicks * 1000 / Stopwatch.Frequency;
            internal long HashMilliseconds => HashTicks * 1000 / Stopwatch.Frequency;

            internal void RecordHash(string name, long size, long ticks)
            {
                Interlocked.Increment(ref HashedFiles);
                Interlocked.Add(ref HashedBytes, size);
                Interlocked.Add(ref HashTicks, ticks);
                long ms = ticks * 1000 / Stopwatch.Frequency;
                // A single hash taking 250 ms or more counts as slow.
                if (ms >= 250) Interlocked.Increment(ref SlowHashes);
                lock (_gate)
                    if (ms > MaxHashMilliseconds)
                    { MaxHashMilliseconds = ms; MaxHashFile = name; }
            }
        }

        /// <summary>Что случилось с одним файлом.</summary>
        enum FileOutcome { Installed, Failed, Locked, AccessDenied }

        readonly LauncherConfig _cfg;

        /// <summary>
        /// _cfg supplies UpdateUrl, GameRoot and UpdateIgnore. UpdateUrl is joined to names by
        /// plain string concatenation, so it has to end with a slash.
        /// </summary>
        public UpdateService(LauncherConfig cfg)
        {
            _cfg = cfg;
        }

        /// <summary>
        /// Only a null UpdateUrl counts as unconfigured.
        /// </summary>
        public bool IsConfigured => _cfg.UpdateUrl != null;

        /// <summary>
        /// Полный проход обновления: манифест, сканирование файлов,
        /// скачивание отличий и установка пакетом.
        /// </summary>
        public async Task<UpdateResult> RunAsync(bool fullCheck,
            IProgress<UpdateProgress> progress,
            System.Threading.CancellationToken ct)
        {
            // Every early return below hands back this object with whatever flags have been set up
            // to that point.
            var result = new UpdateResult();
            string root = _cfg.GameRoot;
            // Only the file name of the running launcher is kept. When its path is unknown, a
            // top-level manifest entry named Launcher.exe is treated as the launcher.
            string selfName = Path.GetFileName(AppPaths.LauncherExe ?? "Launcher.exe");

            // хвосты прошлых падений — чтобы недокачанные файлы не копились у клиента
            CleanupTempFiles(root);

            // 1. подписанный манифест
            progress?.Report(new UpdateProgress { Phase = UpdatePhase.Manifest });
            List<UpdateEntry> entries;
            try
            {
                // Манифест маленький: если сервер молчит десять секунд, дальше не ждём.
                byte[] signed;
                // The linked source cancels either on a caller cancel or after 10 seconds. The
                // catch below only handles the case where the caller did not cancel, so the
                // 10-second timeout becomes a manifest error, while a user cancel propagates.
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    cts.CancelAfter(TimeSpan.FromSeconds(10));
                    using (var resp = await Http.GetAsync(_cfg.UpdateUrl + "update.signed", cts.Token).ConfigureAwait(false))
                    {
                        resp.EnsureSuccessStatusCode();
                        signed = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                // A bad signature or malformed content throws here and is reported as a manifest
                // error before any local file is touched.
                entries = SignedManifest.Parse(signed, root); // проверяет подпись
                result.ManifestLoaded = true;
                Log.Info($"update.signed: {entries.Count} entries from {_cfg.UpdateUrl}");
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Any manifest failure ends the pass before scanning, and ManifestLoaded stays
                // false.
                result.Error = "manifest: " + ex.Message;
                Log.Warn($"update.signed download failed: {ex.Message}");
                return result;
            }

            // 2. фильтр модов/ignore
            var ignoreSet = new HashSet<string>(_cfg.UpdateIgnore, StringComparer.OrdinalIgnoreCase);
            // The file written by VisualStyleStore is always skipped, so a manifest entry can
            // never overwrite the player's choice.
            ignoreSet.Add("ELNOLIX.UI.ini"); // клиентский файл, сервер его не знает

            // An ignore entry matches either a bare file name anywhere in the tree or an exact
            // relative path, case-insensitively: "a.dll" drops both "a.dll" and "sub\a.dll".
            entries = entries.Where(e =>
                !ignoreSet.Contains(Path.GetFileName(e.RelativePath)) &&
                !ignoreSet.Contains(e.RelativePath)).ToList();

            // 3. сравнение хэшей (параллельно — хэширование быстрее диска)
            var watch = Stopwatch.StartNew();
            var measurements = new ScanMeasurements();
            ScanStoragePolicy storage = null;
            // storage is assigned inside the worker lambda and read after the await, which orders
            // the two, so the log line sees the detected policy and its worker count.
            var pending = await Task.Run(() =>
            {
                storage = ScanStoragePolicy.Detect(root);
                return ScanFilesCore(entries, root, selfName, AppPaths.LauncherExe,
                    progress, ct, storage.Workers, measurements);
            }, ct).ConfigureAwait(false);
            // FilesChecked counts the entries left after filtering, not the whole manifest.
            result.FilesChecked = entries.Count;
            Log.Info($"File scan: checked={entries.Count}, pending={pending.Count}, elapsedMs={watch.ElapsedMilliseconds}, " +
                     $"workers={storage.Workers}, medium={storage.Medium}, SHA256=CNG, full=True, hashed={measurements.HashedFiles}, " +
                     $"hashedBytes={measurements.HashedBytes}, pathWorkMs={measurements.PathMilliseconds}, " +
                     $"hashWorkMs={measurements.HashMilliseconds}, slowHashes={measurements.SlowHashes}, " +
                     $"maxHashMs={measurements.MaxHashMilliseconds}, maxHashFile={measurements.MaxHashFile}");

            // When nothing differs there is nothing to write, so the folder's write access is
            // never probed in this case.
            if (pending.Count == 0)
            {
                RetiredTextures.Cleanup(root, entries);
                Log.Info("Update check: all files up to date.");
                return result;
            }

            // 4. скачивание (только если есть права писать в папку)
            if (!CanWrite(root))
            {
                // Write access is probed once before any download, so an unwritable folder yields
                // a single AccessDenied result instead of a failure for every file.
                result.AccessDenied = true;
                Log.Warn("Game folder is not writable, elevation required: " + root);
                return result;
            }

            // Each file counts as at least one byte so zero-size files still move the progress
            // bar: files of 0 and 500 bytes give a total of 501.
            long totalBytes = pending.Sum(p => Math.Max(1, p.Entry.Size));
            long doneBytes = 0;
            int doneFiles = 0;
            // pending is non-empty here, so the first timer tick already has a file name to show.
            string current = pending[0].Entry.RelativePath;
            Log.Info($"Update: {pending.Count} file(s), {totalBytes} bytes to download.");

            // The timer fires at once and then every 120 ms on a pool thread, reading the shared
            // counters through Volatile and Interlocked. Disposing it ends the ticks, though a
            // callback already running may still finish.
            using (new System.Threading.Timer(_ => progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Downloading,
                FilesDone = Volatile.Read(ref doneFiles),
                FilesTotal = pending.Count,
                BytesDone = Math.Min(Interlocked.Read(ref doneBytes), totalBytes),
                BytesTotal = totalBytes,
                CurrentFile = Volatile.Read(ref current)
            }), null, 0, 120))
            using (var gate = new System.Threading.SemaphoreSlim(Parallelism))
            {
                // Every pending file gets a task immediately, but the semaphore lets only
                // Parallelism of them run at a time. WaitAsync throws on cancel before the try, so
                // Release only runs for a slot that was actually taken.
                await Task.WhenAll(pending.Select(async p =>
                {
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        Volatile.Write(ref current, p.Entry.RelativePath);
                        // credited tracks what this file has added to doneBytes, including the
                        // negative amounts from rejected attempts. Adding max(1, Size) minus
                        // credited afterwards makes each file contribute exactly its share. For
                        // example, a 1000-byte file whose only attempt streamed 600 bytes and was
                        // then taken back leaves credited at 0, so 1000 is added.
                        long credited = 0;
                        Action<long> onBytes = n => { credited += n; Interlocked.Add(ref doneBytes, n); };

                        FileOutcome outcome = await DownloadAndInstallAsync(p, onBytes, ct).ConfigureAwait(false);
                        Interlocked.Add(ref doneBytes, Math.Max(1, p.Entry.Size) - credited);
                        Interlocked.Increment(ref doneFiles);

                        // Tasks finish on pool threads in any order, so the counters and lists on
                        // result are changed only under its lock.
                        lock (result)
                        {
                            switch (outcome)
                            {
                                case FileOutcome.Installed:
                                    result.FilesUpdated++;
                                    result.BytesDownloaded += p.Entry.Size;
                                    // Самообновление считается подготовленным только после установки пакета.
                                    if (p.IsSelf) result.SelfUpdateStaged = false;
                                    break;
                                case FileOutcome.Locked: result.LockedFiles.Add(p.Entry.RelativePath); break;
                                // AccessDenied is not tied to a file name; a single such file sets
                                // the flag for the whole run.
                                case FileOutcome.AccessDenied: result.AccessDenied = true; break;
                                default: result.FailedFiles.Add(p.Entry.RelativePath); break;
                            }
                        }
                    }
                    finally { gate.Release(); }
                })).ConfigureAwait(false);
            }

            // The Finishing report shows full totals even when some files failed; result holds the
            // real counts.
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Finishing,
                FilesDone = pending.Count,
                FilesTotal = pending.Count,
                BytesDone = totalBytes,
                BytesTotal = totalBytes
            });
            // The batch is committed only when result reports Success after all downloads.
            // Otherwise every staged temp is deleted below, and the installed files stay as they
            // were.
            if (result.Success)
            {
                // Несколько заменяемых файлов не могут меняться атомарно на NTFS.
                // Поэтому старые корректные копии лежат рядом: если любая последующая
                // установка не удалась, все уже выполненные возвращаются назад.
                try
                {
                    CommitStaged(root, pending);
                    // SelfUpdateStaged is set only after the commit has moved NewLauncherName into
                    // place. Texture cleanup is skipped while a new launcher copy is waiting.
                    result.SelfUpdateStaged = pending.Any(p => p.IsSelf);
                    if (!result.SelfUpdateStaged) RetiredTextures.Cleanup(root, entries);
                }
                catch (Exception ex)
                {
                    result.Error = "Update commit: " + ex.Message;
                    // After a rolled-back commit no file counts as updated.
                    result.FilesUpdated = 0;
                    result.SelfUpdateStaged = false;
                }
            }
            // Any failure, including a failed commit, removes the staged temps that are still
            // left. After a good commit they have already been moved away.
            if (!result.Success)
                foreach (var p in pending) TryDelete(p.Target + TempSuffix);
            Log.Info($"Update finished: updated={result.FilesUpdated}, failed={result.FailedFiles.Count}, " +
                     $"locked={result.LockedFiles.Count}, self={result.SelfUpdateStaged}");
            return result;
        }

        /// <summary>
        /// The same scan without measurements, detecting the worker count itself.
        /// </summary>
        static List<PendingFile> ScanFiles(List<UpdateEntry> entries, string root,
            string selfName, string selfPath, IProgress<UpdateProgress> progress,
            System.Threading.CancellationToken ct)
            => ScanFilesCore(entries, root, selfName, selfPath, progress, ct,
                ScanStoragePolicy.Detect(root).Workers, null);

        /// <summary>
        /// Each worker writes its result into its own slot of pending, so the list needs no lock
        /// and keeps manifest order rather than completion order. An entry whose path SafeCombine
        /// rejects throws and aborts the whole scan.
        /// </summary>
        static List<PendingFile> ScanFilesCore(List<UpdateEntry> entries, string root,
            string selfName, string selfPath, IProgress<UpdateProgress> progress,
            System.Threading.CancellationToken ct, int workers, ScanMeasurements measurements)
        {
            var pending = new PendingFile[entries.Count];
            int scanned = 0;
            // Starting at -80 lets the first finished file report at once. After that, reports are
            // at least 80 ms apart, for example at 0, 85 and 170 ms.
            long lastReport = -80;
            var watch = Stopwatch.StartNew();
            var reportGate = new object();
            Parallel.For(0, entries.Count,
                new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = ct },
                i =>
            {
                ct.ThrowIfCancellationRequested();
                var e = entries[i];
                string basePath = AppPaths.SafeCombine(root, e.RelativePath)
                    ?? throw new InvalidDataException("Unsafe update target");
                // Only a top-level entry whose name matches the launcher counts as the launcher;
                // "bin\Launcher.exe" stays an ordinary file. Its local copy is read from the
                // running executable's path, or from the entry's own path when that is unknown.
                bool isSelf = !e.RelativePath.Contains("\\") &&
                              e.RelativePath.Equals(selfName, StringComparison.OrdinalIgnoreCase);
                string localPath = isSelf ? selfPath ?? basePath : basePath;

                if (NeedsDownloadMeasured(root, e, localPath, ct, measurements))
                {
                    pending[i] = new PendingFile
                    {
                        Entry = e,
                        Target = isSelf ? System.IO.Path.Combine(root, NewLauncherName) : basePath,
                        IsSelf = isSelf
                    };
                }
                // The counter is bumped before the report, so the reported count includes this
                // file.
                Interlocked.Increment(ref scanned);
                if (progress != null)
                {
                    lock (reportGate)
                        if (watch.ElapsedMilliseconds - lastReport >= 80)
                        {
                            lastReport = watch.ElapsedMilliseconds;
                            progress.Report(new UpdateProgress
                            {
                                Phase = UpdatePhase.Scanning,
                                FilesDone = Volatile.Read(ref scanned),
                                FilesTotal = entries.Count,
                                CurrentFile = e.RelativePath
                            });
                        }
                }
            });
            // Catches a cancel that arrives after the last item has finished but before the final
            // report.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Scanning,
                FilesDone = entries.Count,
                FilesTotal = entries.Count
            });
            // Null slots are the entries that already match the manifest.
            return pending.Where(p => p != null).ToList();
        }

        /// <summary>
        /// Заменяет пакет: каждый стадированный файл перепроверяется, прежние копии
        /// сохраняются, а при ошибке посередине прежний набор возвращается целиком.
        /// </summary>
        static void CommitStaged(string root, List<PendingFile> files)
        {
            // Backup copies go into a fresh, uniquely named folder under root, each file named by
            // its index in files.
            string rollbackRoot = System.IO.Path.Combine(root,
                ".elnolix-update-" + Guid.NewGuid().ToString("N"));
            // Each item records the target, its backup path and whether an original existed, in
            // commit order, so the catch can undo the items in reverse.
            var committed = new List<Tuple<string, string, bool>>();
            Directory.CreateDirectory(rollbackRoot);
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    var p = files[i];
                    // Each staged file is checked for size and hash again just before the swap; a
                    // mismatch throws and rolls back everything committed so far.
                    SignedManifest.RefuseReparsePoints(root, p.Target);
                    string temp = p.Target + TempSuffix;
                    if (new FileInfo(temp).Length != p.Entry.Size ||
                        SignedManifest.FileHash(temp) != p.Entry.Sha256)
                        throw new IOException("Staged update changed");
                    bool hadOriginal = File.Exists(p.Target);
                    string rollback = System.IO.Path.Combine(rollbackRoot, i.ToString());
                    // The backup copy is taken first because Replace is called without a backup
                    // file of its own. The last argument of Replace ignores metadata merge errors.
                    if (hadOriginal) File.Copy(p.Target, rollback, false);
                    if (hadOriginal) File.Replace(temp, p.Target, null, true);
                    else File.Move(temp, p.Target);
                    committed.Add(Tuple.Create(p.Target, rollback, hadOriginal));
                }
            }
            catch
            {
                // Undo runs newest first. An original is restored through a ".rollback" sibling
                // file and Replace, and a file that did not exist before is deleted. The original
                // exception is then rethrown, unless a restore step throws first.
                for (int i = committed.Count - 1; i >= 0; i--)
                {
                    var done = committed[i];
                    if (done.Item3)
                    {
                        string restore = done.Item1 + ".rollback";
                        File.Copy(done.Item2, restore, true);
                        File.Replace(restore, done.Item1, null, true);
                    }
                    else
                    {
                        File.Delete(done.Item1);
                    }
                }
                throw;
            }
            finally
            {
                // The backup folder is deleted only after a full commit and remains on disk with
                // its copies after any failure.
                if (committed.Count == files.Count)
                    Directory.Delete(rollbackRoot, true);
            }
        }

        /// <summary>
        /// Unmeasured form of the check below.
        /// </summary>
        static bool NeedsDownload(string root, UpdateEntry e, string localPath,
            System.Threading.CancellationToken ct)
            => NeedsDownloadMeasured(root, e, localPath, ct, null);

        /// <summary>
        /// A missing file, or a length mismatch when Size is known, returns true without hashing. A
        /// Size of 0 skips the length test, so such files are always hashed. Read errors other than
        /// cancellation are logged and count as needing a download.
        /// </summary>
        static bool NeedsDownloadMeasured(string root, UpdateEntry e, string localPath,
            System.Threading.CancellationToken ct, ScanMeasurements measurements)
        {
            var fi = new FileInfo(localPath);
            if (!fi.Exists) return true;
            if (e.Size > 0 && fi.Length != e.Size) return true;
            try
            {
                // Timestamps are taken only when measurements is present; the path check and the
                // hashing are timed separately.
                long started = measurements == null ? 0 : Stopwatch.GetTimestamp();
                SignedManifest.RefuseReparsePoints(root, localPath);
                if (measurements != null)
                    Interlocked.Add(ref measurements.PathTicks, Stopwatch.GetTimestamp() - started);
                started = measurements == null ? 0 : Stopwatch.GetTimestamp();
                string localHash = SignedManifest.FileHash(localPath, ct);
                measurements?.RecordHash(e.RelativePath, fi.Length, Stopwatch.GetTimestamp() - started);
                return localHash != e.Sha256;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { Log.Warn("Cannot read " + localPath + ": " + ex.Message); return true; }
        }

        /// <summary>
        /// Returning Installed only means the file is staged at Target plus TempSuffix;
        /// CommitStaged performs the swap. Up to three attempts are made: a size or hash mismatch
        /// retries at once, other errors wait 500, 1000 and then 1500 ms, and access denied stops
        /// immediately.
        /// </summary>
        async Task<FileOutcome> DownloadAndInstallAsync(PendingFile p,
            Action<long> onBytes, System.Threading.CancellationToken ct)
        {
            // Backslash-separated manifest paths become URL segments, each escaped on its own:
            // "data\my file.pak" becomes "data/my%20file.pak" after UpdateUrl.
            string url = _cfg.UpdateUrl + string.Join("/",
                p.Entry.RelativePath.Split('\\').Select(Uri.EscapeDataString));
            string temp = p.Target + TempSuffix;

            const int maxAttempts = 3;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                long attemptBytes = 0;
                try
                {
                    // The target and temp paths are checked for reparse points before writing, and
                    // the temp again after the download, before it is hashed.
                    SignedManifest.RefuseReparsePoints(_cfg.GameRoot, p.Target);
                    Directory.CreateDirectory(Path.GetDirectoryName(p.Target));
                    SignedManifest.RefuseReparsePoints(_cfg.GameRoot, temp);
                    await DownloadAsync(url, temp, p.Entry.Size, n => { attemptBytes += n; onBytes(n); }, ct).ConfigureAwait(false);

                    SignedManifest.RefuseReparsePoints(_cfg.GameRoot, temp);
                    if (new FileInfo(temp).Length != p.Entry.Size ||
                        SignedManifest.FileHash(temp) != p.Entry.Sha256)
                    {
                        Log.Warn($"SHA256 or size mismatch for {p.Entry.RelativePath} (attempt {attempt})");
                        TryDelete(temp);
                        // The bytes of a rejected attempt are taken back from the shared progress,
                        // so a retry does not count them twice.
                        onBytes(-attemptBytes);
                        continue;
                    }

                    // Сейчас только стадируем; установка — позже, всем пакетом в CommitStaged.
                    return FileOutcome.Installed;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only a caller cancel is rethrown. A stall or an HttpClient cancellation
                    // while ct is untouched falls through to the generic catch and is retried.
                    TryDelete(temp);
                    throw; // отмена — не ошибка файла
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Warn($"Access denied writing {p.Target}: {ex.Message}");
                    TryDelete(temp);
                    return FileOutcome.AccessDenied;
                }
                catch (Exception ex)
                {
                    Log.Warn($"Download {url} failed (attempt {attempt}): {ex.Message}");
                    TryDelete(temp);
                    onBytes(-attemptBytes);
                    // The delay observes ct, so a cancel during the back-off ends the method with
                    // OperationCanceledException.
                    await Task.Delay(500 * attempt, ct).ConfigureAwait(false);
                }
            }
            return FileOutcome.Failed;
        }

        /// <summary>
        /// Streams the body in 128 KB chunks into a new or truncated temp file. The stall timer is
        /// re-armed after every chunk, so only 40 seconds without data cancels, not a long total
        /// time. More bytes than expectedSize throw before the excess is written; a short body is
        /// left to the caller's size check.
        /// </summary>
        static async Task DownloadAsync(string url, string tempPath, long expectedSize,
            Action<long> onBytes, System.Threading.CancellationToken ct)
        {
            // Закачка живёт, пока текут байты; тишина в 40 секунд рвёт её.
            using (var stall = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                stall.CancelAfter(StallTimeout);
                using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false))
                {
                    // A non-success status throws before any temp file is created.
                    resp.EnsureSuccessStatusCode();
                    // Dispose обрывает зависшее чтение тела ответа.
                    using (stall.Token.Register(() => resp.Dispose()))
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write,
                                                    FileShare.None, 128 * 1024, true))
                    {
                        var buf = new byte[128 * 1024];
                        long received = 0;
                        int read;
                        while ((read = await src.ReadAsync(buf, 0, buf.Length, stall.Token).ConfigureAwait(false)) > 0)
                        {
                            received += read;
                            if (received > expectedSize)
                                throw new InvalidDataException("Download exceeds signed size");
                            // The write observes only ct, so the stall timer interrupts reading
                            // but not a write.
                            await dst.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);
                            onBytes(read);
                            stall.CancelAfter(StallTimeout);
                        }
                    }
                }
                // A stall that cuts a read short throws inside the loop. If the loop instead ends
                // normally after the timer has fired, the download is still reported as a timeout,
                // and a caller cancel is left to its own exception.
                if (stall.IsCancellationRequested && !ct.IsCancellationRequested)
                    throw new TimeoutException("download stalled");
            }
        }

        /// <summary>Подменяет файл; открытый процессом файл заменить не удастся — это штатная ситуация.</summary>
        static FileOutcome Install(string temp, string target, string label)
        {
            // Attributes are cleared first so a read-only target can be replaced. An access error
            // counts as Locked if the target cannot be opened exclusively and as AccessDenied
            // otherwise; any other IO error counts as Locked. The temp file is removed on every
            // failure.
            try
            {
                if (File.Exists(target))
                {
                    File.SetAttributes(target, FileAttributes.Normal);
                    File.Replace(temp, target, null, true);
                }
                else
                {
                    File.Move(temp, target);
                }
                return FileOutcome.Installed;
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Warn($"Cannot replace {label}: {ex.Message}");
                TryDelete(temp);
                return IsInUse(target) ? FileOutcome.Locked : FileOutcome.AccessDenied;
            }
            catch (IOException ex)
            {
                Log.Warn($"Cannot replace {label} (in use?): {ex.Message}");
                TryDelete(temp);
                return FileOutcome.Locked;
            }
        }

        static bool IsInUse(string path)
        {
            try
            {
                // The file is opened with no sharing, so success means no other handle holds it.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (UnauthorizedAccessException) { return false; } // нет прав, но не занят
            catch (IOException) { return true; }
        }

        static bool CanWrite(string folder)
        {
            // Only an access error counts as unwritable; the probe file gets a short random name
            // so it cannot collide with a game file.
            string probe = Path.Combine(folder, ".mvz-write-test-" +
                                                Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                File.WriteAllText(probe, "ok");
                File.Delete(probe);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return true; } // read-only-диск и т.п. — попробуем, отдельная ошибка
        }

        static void CleanupTempFiles(string root)
        {
            try
            {
                // Any exception from this root check, the enumeration or a vanished folder ends
                // the whole sweep silently.
                SignedManifest.RefuseReparsePoints(root, Path.Combine(root, ".layout-probe"));
                // The walk is iterative, using a stack. Each temp file and each subfolder is
                // checked for reparse points first, and one failing with an IO error is skipped,
                // so a folder refused by the check is neither cleaned nor entered.
                var dirs = new Stack<string>();
                dirs.Push(root);
                while (dirs.Count > 0)
                {
                    string d = dirs.Pop();
                    foreach (string f in Directory.EnumerateFiles(d, "*" + TempSuffix))
                        try { SignedManifest.RefuseReparsePoints(root, f); TryDelete(f); }
                        catch (IOException) { }
                    foreach (string sub in Directory.EnumerateDirectories(d))
                        try { SignedManifest.RefuseReparsePoints(root, sub); dirs.Push(sub); }
                        catch (IOException) { }
                }
            }
            catch { /* root мог исчезнуть — не наша забота */ }
        }

        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { /* удалить не удалось — не критично */ }
        }
    }

    /// <summary>
    /// Stores the player's interface style as a one-key ini file in the game root. Any doubt about
    /// the file's content yields the default style.
    /// </summary>
    public static class VisualStyleStore
    {
        public const string FileName = "ELNOLIX.UI.ini";

        /// <summary>
        /// Строгий разбор: слишком большой файл, не-ASCII байт, битая секция,
        /// повтор ключа Style или неизвестное значение дают стиль по умолчанию.
        /// </summary>
        public static GameInterfaceStyle Parse(byte[] bytes)
        {
            // The 1024-byte cap matches the size check in Load.
            if (bytes == null || bytes.Length > 1024) return GameInterfaceStyle.Elnolix;
            // A NUL byte or any byte above 0x7F rejects the whole file, so the ASCII decoding
            // below never has to substitute characters.
            foreach (var b in bytes) if (b == 0 || b > 0x7f) return GameInterfaceStyle.Elnolix;
            // Splitting on "\n" and then trimming "\r" accepts both LF and CRLF line ends.
            var lines = System.Text.Encoding.ASCII.GetString(bytes).Split('\n');
            bool inside = false, found = false;
            var selected = GameInterfaceStyle.Elnolix;
            foreach (var raw in lines)
            {
                var line = raw.Trim(' ', '\t', '\r');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    // A header without a closing bracket invalidates the whole file. Any other
                    // section name turns inside off, so its keys are ignored: "[interface]"
                    // matches, "[Other]" does not.
                    if (line[line.Length - 1] != ']') return GameInterfaceStyle.Elnolix;
                    inside = string.Equals(line.Substring(1, line.Length - 2), "Interface", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inside) continue;
                int sep = line.IndexOf('=');
                // Only the Style key counts, with spaces allowed before "=": "Style = classic"
                // yields "classic". Trailing spaces after the value were already trimmed along
                // with the line.
                if (sep < 0 || !string.Equals(line.Substring(0, sep).TrimEnd(' ', '\t'), "Style", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A second Style line returns the default, even when it repeats the same value or
                // sits in a second Interface section.
                if (found) return GameInterfaceStyle.Elnolix;
                found = true;
                string value = line.Substring(sep + 1).TrimStart(' ', '\t');
                if (string.Equals(value, "classic-gold", StringComparison.OrdinalIgnoreCase)) selected = GameInterfaceStyle.ClassicGold;
                else if (string.Equals(value, "classic", StringComparison.OrdinalIgnoreCase)) selected = GameInterfaceStyle.Classic;
                else if (string.Equals(value, "elnolix", StringComparison.OrdinalIgnoreCase)) selected = GameInterfaceStyle.Elnolix;
                else return GameInterfaceStyle.Elnolix;
            }
            // With no Style line at all, selected is still the default.
            return selected;
        }

        public static GameInterfaceStyle Load(string gameRoot)
        {
            try
            {
                string path = Path.Combine(gameRoot, FileName);
                // The size is checked before reading, so an oversized file is never read.
                if (!File.Exists(path) || new FileInfo(path).Length > 1024)
                    return GameInterfaceStyle.Elnolix;
                return Parse(File.ReadAllBytes(path));
            }
            catch (IOException) { return GameInterfaceStyle.Elnolix; }
            catch (UnauthorizedAccessException) { return GameInterfaceStyle.Elnolix; }
        }

        /// <summary>
        /// Сохраняет выбор стиля. Временный файл предотвращает частичную запись
        /// при перерыве посередине.
        /// </summary>
        public static bool TrySave(string gameRoot, GameInterfaceStyle style,
            out string error)
        {
            // The new content goes to a uniquely named temp file, flushed through to disk, and is
            // then swapped in with Replace or Move. Any style other than ClassicGold or Classic is
            // written as "elnolix", which Parse reads back.
            error = string.Empty;
            string temp = null;
            try
            {
                string path = Path.Combine(gameRoot, FileName);
                temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes("[Interface]\r\nStyle=" +
                    (style == GameInterfaceStyle.ClassicGold ? "classic-gold" :
                     style == GameInterfaceStyle.Classic ? "classic" : "elnolix") + "\r\n");
                using (var stream = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) сбрасывает данные до диска.
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
                // Clearing temp tells the finally block the file has been moved and must not be
                // deleted.
                temp = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                // Only IO, access and security errors produce a false return; any other exception
                // propagates after finally has removed the temp file.
                error = "Не удалось сохранить интерфейс. Проверьте доступ к папке игры.";
                return false;
            }
            finally
            {
                if (temp != null) try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
