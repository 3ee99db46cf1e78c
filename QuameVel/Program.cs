/*
 * The start of QuameVel.exe "<game exe path>", run by the launcher's NVIDIA button. It enables the
 * compatibility setting for that executable, or restores the earlier settings when this client's
 * journal directory exists, and shows the outcome in a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QuameVel
{
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Data.Need(args.Length == 1 && File.Exists(args[0]), "Укажите путь к исполняемому файлу клиента.");
                string target = Path.GetFullPath(args[0]);
                // One journal directory per client, named from the path's key so that every
                // spelling of the path finds the same journal.
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuameVel", Data.Fingerprint(Data.Key(target)).Substring(0, 16));
                Func<IDriver> factory = () => new NvidiaDriver(true);
                Action ensureClosed = () => Data.Need(!Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)).Any(p => Runs(p, target)), "Закройте клиент игры и повторите.");
                string message = Directory.Exists(directory) ? Transaction.Restore(factory, target, directory, ensureClosed) : Transaction.Apply(factory, target, directory, ensureClosed);
                MessageBox.Show(message, "QuameVel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message, "QuameVel", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// A process of that name whose path cannot be read counts as running, so an elevated
        /// client is not missed.
        /// </summary>
        private static bool Runs(Process p, string target)
        {
            try { return Data.Key(p.MainModule.FileName) == Data.Key(target); }
            catch { return true; }
            finally { p.Dispose(); }
        }
    }
}
