/*
 * Reads the game's older launcher settings from Data\Local\Launcher.bmd under the game folder. The
 * file is Base64 text that is decrypted with a fixed passphrase and vector, then split into lines.
 * A missing file, content that is too short, or any decoding or decryption failure gives null
 * rather than an exception, so callers can treat null as "no legacy settings".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Elnolix.Launcher.Services
{
    public sealed class LegacyLauncherConfig
    {
        /// <summary>
        /// The IV is this string's ASCII bytes and must match the cipher's block size, otherwise
        /// creating the decryptor throws and TryRead returns null.
        /// </summary>
        private const string InitVector = "YOUR_INIT_VECTOR";
        private const string PassPhrase = "YOUR_PASSPHRASE";

        public string RssLink;
        public string ServerIp;
        public int CsPort;
        public string StartFile;

        /// <summary>Read and decrypt Launcher.bmd; null when missing or corrupt.</summary>
        public static LegacyLauncherConfig TryRead(string gameRoot)
        {
            string path = Path.Combine(gameRoot, "Data", "Local", "Launcher.bmd");
            if (!File.Exists(path)) return null;
            try
            {
                string decrypted = Decrypt(File.ReadAllText(path).Trim());
                // Lines are split only on CRLF, so a file that uses bare LF yields one line and is
                // rejected by the length check.
                string[] lines = Regex.Split(decrypted, "\r\n");
                // At least five lines are required because the start file is read from index 4.
                if (lines.Length < 5) return null;
                var config = new LegacyLauncherConfig
                {
                    RssLink = lines[0].Trim(),
                    ServerIp = lines[1].Trim(),
                    StartFile = lines[4].Trim()
                };
                // A port that is not a number leaves CsPort at 0 instead of failing the read.
                int.TryParse(lines[3].Trim(), out config.CsPort);
                return config;
            }
            catch (Exception ex)
            {
                // An unreadable file is logged and ignored.
                Log.Warn("Legacy Launcher.bmd could not be decrypted: " + ex.Message);
                return null;
            }
        }

        private static string Decrypt(string cipherText)
        {
            var iv = Encoding.ASCII.GetBytes(InitVector);
            var cipher = Convert.FromBase64String(cipherText);
            // The 32 derived bytes form a 256-bit key from the passphrase with no salt, so the
            // same passphrase always gives the same key.
            using (var derive = new PasswordDeriveBytes(PassPhrase, null))
            using (var algo = new RijndaelManaged { Mode = CipherMode.CBC })
            using (var decryptor = algo.CreateDecryptor(derive.GetBytes(32), iv))
            {
                // The default PKCS7 padding is checked here, so a wrong key or damaged data
                // normally throws at this point and TryRead catches it.
                var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
