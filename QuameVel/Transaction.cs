/*
 * Applies one staged NVIDIA profile change for a single executable and can reverse it, with a JSON
 * receipt in a per-client directory serving as the journal. Apply stages the change on one driver
 * session. It exports and test-imports a backup through separate sessions, publishes the journal,
 * saves, and then classifies the outcome by comparing fresh snapshot fingerprints with the before
 * and after hashes. Restore requires the live state to still match the after hash before it
 * reloads the backup. Each check opens a new driver from the factory, so it reads stored settings
 * rather than another session's unsaved edits.
 */
using System;
using System.IO;
using System.Text;

namespace QuameVel
{
    public static class Transaction
    {
        /// <summary>
        /// Writes the whole receipt to receipt.tmp and flushes it to disk before swapping it in, so
        /// receipt.json is always either the old complete file or the new one. A receipt.tmp left by
        /// an interrupted write is overwritten. File.Replace needs an existing destination, so the
        /// first write uses File.Move.
        /// </summary>
        public static void WriteReceipt(string directory, Receipt receipt)
        {
            string path = Path.Combine(directory, "receipt.json");
            string tmp = Path.Combine(directory, "receipt.tmp");
            using (FileStream s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] data = Encoding.UTF8.GetBytes(Data.Json(receipt));
                s.Write(data, 0, data.Length);
                s.Flush(true);
            }
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        public static string Apply(Func<IDriver> factory, string target, string directory, Action ensureClosed)
        {
            ensureClosed();
            using (IDriver probe = factory())
            {
                Plan plan = Plan.Stage(probe, target);
                if (plan.AlreadyEnabled) return "Режим совместимости NVIDIA уже включён. Настройки не изменены.";
                // An existing journal directory means an earlier operation was never closed by
                // Restore, so Apply refuses rather than overwrite that backup.
                Data.Need(!Directory.Exists(directory), "Сохранена предыдущая операция. Сначала восстановите её или передайте журнал поддержке.");
                string temp = directory + ".preparing-" + Guid.NewGuid().ToString("N");
                Directory.CreateDirectory(temp);
                string backup = Path.Combine(temp, "before.drs");
                Receipt receipt;
                // A failed preparation removes its directory, so failed attempts leave nothing behind.
                try
                {
                    using (IDriver save = factory())
                    {
                        // The backup comes from a second session, and its fingerprint must match the
                        // one the plan was staged from. Otherwise the file would not hold the state
                        // being replaced.
                        Data.Need(Data.Fingerprint(save.Snapshot()) == plan.BeforeHash, "Настройки NVIDIA изменились во время подготовки.");
                        save.Export(backup);
                    }
                    using (IDriver verify = factory())
                    {
                        // Restaging on a third session must give the same after hash, which shows the
                        // plan is reproducible. Importing the backup into that same session must then
                        // yield the before hash, which proves the file restores it.
                        Data.Need(Plan.Stage(verify, target).AfterHash == plan.AfterHash, "Профили изменились во время проверки восстановления.");
                        verify.Import(backup);
                        Data.Need(Data.Fingerprint(verify.Snapshot()) == plan.BeforeHash, "Не удалось проверить резервную копию профилей.");
                    }
                    receipt = new Receipt { Target = target, ExeHash = Data.FileHash(target), BeforeHash = plan.BeforeHash, AfterHash = plan.AfterHash, BackupHash = Data.FileHash(backup), State = "prepared", At = DateTimeOffset.Now.ToString("O") };
                    WriteReceipt(temp, receipt);
                    Directory.Move(temp, directory);
                }
                catch { if (Directory.Exists(temp)) Directory.Delete(temp, true); throw; }
                ensureClosed();
                Data.Need(Data.FileHash(target) == receipt.ExeHash, "Клиент обновился во время подготовки.");
                using (IDriver close = factory()) Data.Need(Data.Fingerprint(close.Snapshot()) == plan.BeforeHash, "Настройки NVIDIA изменились перед сохранением.");
                // commit-intent is recorded before saving, so an interrupted save still leaves a
                // journal that Restore can act on.
                receipt.State = "commit-intent"; WriteReceipt(directory, receipt);
                Exception saveError = null;
                try { probe.Save(); } catch (Exception e) { saveError = e; }
                using (IDriver after = factory())
                {
                    string now = Data.Fingerprint(after.Snapshot());
                    // A matching after hash means success. A matching before hash means nothing
                    // was written; the journal stays, so Restore's already-restored branch can
                    // close it. Any other hash means profiles were changed by something else, and
                    // the journal is left for review.
                    if (now == plan.AfterHash) { receipt.State = "applied-verified"; WriteReceipt(directory, receipt); }
                    else if (now == plan.BeforeHash) { receipt.State = "not-applied"; WriteReceipt(directory, receipt); throw saveError ?? new InvalidOperationException("Драйвер не сохранил настройку."); }
                    else { receipt.State = "review-required"; WriteReceipt(directory, receipt); throw new InvalidOperationException("Профили изменились одновременно с операцией. Автоматическое восстановление отменено; сохранён журнал."); }
                }
                return "Режим совместимости NVIDIA включён только для этого клиента. Можно запустить игру обычным способом.";
            }
        }

        /// <summary>
        /// Reverses a change recorded by Apply in the same directory, after checking the receipt
        /// schema, the target key and the backup hash.
        /// </summary>
        public static string Restore(Func<IDriver> factory, string target, string directory, Action ensureClosed)
        {
            ensureClosed();
            string path = Path.Combine(directory, "receipt.json");
            string backup = Path.Combine(directory, "before.drs");
            Data.Need(File.Exists(path) && File.Exists(backup), "Нет сохранённого изменения этой утилиты для данного клиента.");
            Receipt r = Data.Serializer().Deserialize<Receipt>(File.ReadAllText(path));
            Data.Need(r.Schema == 1 && Data.Key(r.Target) == Data.Key(target) && Data.FileHash(backup) == r.BackupHash, "Не совпадает путь клиента или резервная копия.");
            using (IDriver check = factory())
            {
                string now = Data.Fingerprint(check.Snapshot());
                // If the stored state already matches the before hash, the receipt is closed
                // without saving. Renaming the directory with a .restored suffix frees the name
                // for a later Apply.
                if (now == r.BeforeHash) { r.State = "restored-verified"; WriteReceipt(directory, r); Directory.Move(directory, directory + ".restored-" + Guid.NewGuid().ToString("N")); return "Прежние настройки уже действуют. Изменение закрыто."; }
                Data.Need(now == r.AfterHash, "После включения менялись настройки NVIDIA. Автоматическое восстановление отменено, чтобы сохранить эти изменения.");
                check.Import(backup);
                Data.Need(Data.Fingerprint(check.Snapshot()) == r.BeforeHash, "Резервная копия не восстанавливает исходное состояние.");
                // A fresh session must still see the after hash, because check now holds the
                // imported backup and no longer reflects the stored state.
                using (IDriver fresh = factory()) Data.Need(Data.Fingerprint(fresh.Snapshot()) == r.AfterHash, "Настройки NVIDIA изменились перед восстановлением.");
                ensureClosed(); r.State = "restore-intent"; WriteReceipt(directory, r);
                check.Save();
                using (IDriver after = factory()) Data.Need(Data.Fingerprint(after.Snapshot()) == r.BeforeHash, "Восстановление не подтверждено; журнал сохранён.");
                r.State = "restored-verified"; WriteReceipt(directory, r);
                Directory.Move(directory, directory + ".restored-" + Guid.NewGuid().ToString("N"));
                return "Прежние настройки NVIDIA восстановлены и проверены.";
            }
        }
    }
}
