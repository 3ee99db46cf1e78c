/*
 * The usual CRC-32 (reflected polynomial 0xEDB88320, as in zip), for the legacy update.info list.
 */
using System.Globalization;
using System.IO;

namespace Elnolix.Launcher.Services
{
    /// <summary>
    /// Computes a file's CRC-32 from a 256-entry table built once when the class loads, reading the
    /// file 64 KB at a time; ToHex and TryParseHex turn the value into text and back.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] Table = CreateTable();

        private static uint[] CreateTable()
        {
            var table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // Each entry is its byte run through eight shift steps, xoring in the polynomial
                // whenever a set low bit falls out.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }

        public static uint ComputeFile(string path)
        {
            // Starting from all ones and inverting at the end means an empty file gives 0.
            uint crc = 0xFFFFFFFFu;
            var buffer = new byte[1 << 16];
            using (var stream = File.OpenRead(path))
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++) crc = Table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        /// <summary>Eight uppercase hex digits, such as CBF43926.</summary>
        public static string ToHex(uint crc) => crc.ToString("X8", CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes hex digits in either case, with no 0x prefix or spaces; more than eight
        /// significant digits fails.
        /// </summary>
        public static bool TryParseHex(string text, out uint crc) =>
            uint.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out crc);
    }
}
