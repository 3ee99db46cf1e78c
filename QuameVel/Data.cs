/*
 * Small shared helpers: the check that stops an operation with a message for the user, JSON through
 * the .NET Framework's JavaScriptSerializer, SHA-256 fingerprints of snapshots and files, and the
 * key under which two spellings of one client's path compare equal.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace QuameVel
{
    public static class Data
    {
        /// <summary>Throws InvalidOperationException with the message, meant for the user, when the condition fails.</summary>
        public static void Need(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); }
        public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static string Json(object value) { return Serializer().Serialize(value); }
        private static string Hex(byte[] data) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", ""); }
        /// <summary>Uppercase SHA-256 hex of the value's JSON; equal snapshots give equal fingerprints.</summary>
        public static string Fingerprint(object value) { return Hex(Encoding.UTF8.GetBytes(Json(value))); }
        public static string FileHash(string path) { return Hex(File.ReadAllBytes(path)); }
        /// <summary>The full path in upper case, as Windows compares paths without regard to case.</summary>
        public static string Key(string path) { return Path.GetFullPath(path).ToUpperInvariant(); }
    }
}
