/*
 * QuameVel's two jobs through Transaction, with a factory over the real NvidiaDriver on the NVAPI
 * stand-in (stubs/nvapi). Mono maps kernel32.dll to the process itself, so the stand-in is loaded
 * into the process with RTLD_GLOBAL before any driver is made. Each test keeps its stored settings
 * in its own temp folder, named by the process-wide NVAPI_STUB_SETTINGS, so tests run one at a time.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using QuameVel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuameVel.Tests
{
    public sealed class TransactionTests : IDisposable
    {
        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string path, int flags);
        static TransactionTests() { Assert.NotEqual(IntPtr.Zero, dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libnvapi_stub.so"), 0x102)); }
        private readonly string dir = Path.Combine(Path.GetTempPath(), "quamevel-" + Guid.NewGuid().ToString("N"));
        private readonly string exe, journal;
        public TransactionTests()
        {
            Directory.CreateDirectory(dir);
            exe = Path.Combine(dir, "Main.exe"); File.WriteAllText(exe, "client");
            journal = Path.Combine(dir, "journal");
            Environment.SetEnvironmentVariable("NVAPI_STUB_SETTINGS", Path.Combine(dir, "settings.txt"));
        }
        public void Dispose() { Directory.Delete(dir, true); }
        private static string Stored() { using (NvidiaDriver d = new NvidiaDriver()) return Data.Fingerprint(d.Snapshot()); }
        private string Apply(string target) { return Transaction.Apply(() => new NvidiaDriver(true), target, journal, () => { }); }
        private string Restore(string target) { return Transaction.Restore(() => new NvidiaDriver(true), target, journal, () => { }); }
        private static string Fails(Func<string> job) { return Assert.Throws<InvalidOperationException>(() => job()).Message; }

        [Fact]
        public void ApplyThenRestore()
        {
            string before = Stored();
            Assert.Equal("Режим совместимости NVIDIA включён только для этого клиента. Можно запустить игру обычным способом.", Apply(exe));
            Assert.Equal("applied-verified", Data.Serializer().Deserialize<Receipt>(File.ReadAllText(Path.Combine(journal, "receipt.json"))).State);
            using (NvidiaDriver d = new NvidiaDriver()) Assert.Equal("00000000", d.Effective(d.Find(exe).Profile)[0x20D690F8u].Current);
            // A receipt write that was cut short leaves its temp file; the next write replaces it.
            File.WriteAllText(Path.Combine(journal, "receipt.tmp"), "");
            // Another spelling of the same path finds the same client.
            Assert.Equal("Прежние настройки NVIDIA восстановлены и проверены.", Restore(Path.Combine(dir, ".", "MAIN.EXE")));
            Assert.Equal(before, Stored());
            Assert.False(Directory.Exists(journal));
            Assert.Single(Directory.GetDirectories(dir, "journal.restored-*"));
        }

        [Fact]
        public void RefusalsChangeNothing()
        {
            Assert.Equal("Нет сохранённого изменения этой утилиты для данного клиента.", Fails(() => Restore(exe)));
            Directory.CreateDirectory(journal);
            Assert.Equal("Сохранена предыдущая операция. Сначала восстановите её или передайте журнал поддержке.", Fails(() => Apply(exe)));
            Directory.Delete(journal);
            Apply(exe);
            // Another tool then enables the value for every program through the global profile.
            using (NvidiaDriver d = new NvidiaDriver(true)) { d.Set("@global", new Setting { Id = 0x20D690F8u, Type = 0, Current = "00000000" }); d.Save(); }
            Assert.Equal("После включения менялись настройки NVIDIA. Автоматическое восстановление отменено, чтобы сохранить эти изменения.", Fails(() => Restore(exe)));
            Assert.True(File.Exists(Path.Combine(journal, "receipt.json")));
            string stored = Stored();
            string other = Path.Combine(dir, "Other.exe"); File.WriteAllText(other, "other");
            Assert.Equal("Режим совместимости NVIDIA уже включён. Настройки не изменены.", Apply(other));
            Assert.Equal(stored, Stored());
        }
    }
}
