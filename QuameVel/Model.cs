/*
 * The plain data the driver wrapper and the transaction pass around: a profile with its application
 * bindings and settings as NvidiaDriver reads them, the binding Find returns, the receipt kept in the
 * journal directory, and the failure a driver call reports. Setting values are the hex strings
 * NvidiaDriver produces, so all of it serializes to JSON and compares as data.
 */
using System;
using System.Collections.Generic;

namespace QuameVel
{
    public sealed class Profile
    {
        public string Name;
        public uint Gpu;
        public uint IsPredefined;
        public List<ApplicationBinding> Apps = new List<ApplicationBinding>();
        public List<Setting> Settings = new List<Setting>();
    }

    public sealed class ApplicationBinding
    {
        public uint IsPredefined;
        public string Name;
        public string Friendly;
        public string Launcher;
        public string FileInFolder;
        public uint Flags;
        public string CommandLine;
    }

    public sealed class Setting
    {
        public uint Id;
        public uint Type;
        /// <summary>0 when the profile holds the setting itself, 1 from the global profile, 2 from the base profile.</summary>
        public uint Location;
        public uint CurrentPredefined;
        public uint PredefinedValid;
        public string Current;
        public string Predefined;
    }

    /// <summary>The profile an executable is bound to and the application record that matched it.</summary>
    public sealed class Binding
    {
        public string Profile;
        public ApplicationBinding App;
    }

    /// <summary>
    /// The journal record of one Apply. State moves through prepared, commit-intent and then
    /// applied-verified, not-applied or review-required; Restore adds restore-intent and
    /// restored-verified.
    /// </summary>
    public sealed class Receipt
    {
        public int Schema = 1;
        public string Target;
        public string ExeHash;
        public string BeforeHash;
        public string AfterHash;
        public string BackupHash;
        public string State;
        public string At;
    }

    public sealed class DriverFailure : Exception
    {
        public DriverFailure(string operation, int rc) : base("Драйвер NVIDIA отклонил операцию " + operation + " (код " + rc + ").") { }
    }
}
