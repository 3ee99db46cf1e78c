/*
 * Stages the one change QuameVel makes: the OpenGL/Vulkan present method setting set to its
 * compatibility value for one executable only. The change is made on the session it is given and
 * not saved. The before and after hashes are fingerprints of that session's snapshots, and the
 * staging holds nothing random or time-based, so staging again on a fresh session gives the same
 * after hash.
 */
using System.Collections.Generic;
using System.IO;

namespace QuameVel
{
    public sealed class Plan
    {
        internal const uint PresentId = 0x20D690F8u;
        /// <summary>Prefer native presentation: 0 as the 4-byte little-endian hex NvidiaDriver reads.</summary>
        private const string PreferNative = "00000000";
        public bool AlreadyEnabled;
        public string BeforeHash;
        public string AfterHash;

        /// <summary>
        /// Sets the value in the executable's own profile when it is bound there by its full path
        /// alone. Otherwise it creates a profile named after the path's key, copies in the settings
        /// of the profile the executable used, moves a full-path binding out of that shared profile,
        /// binds the full path and sets the value there; shared and global profiles keep their settings.
        /// </summary>
        public static Plan Stage(IDriver driver, string target)
        {
            SortedDictionary<string, Profile> before = driver.Snapshot();
            Plan plan = new Plan { BeforeHash = Data.Fingerprint(before) };
            Binding bound = driver.Find(target);
            string profile = bound == null ? "@global" : bound.Profile;
            Setting current;
            if (driver.Effective(profile).TryGetValue(PresentId, out current) && current.Type == 0 && current.Current == PreferNative) { plan.AlreadyEnabled = true; plan.AfterHash = plan.BeforeHash; return plan; }
            bool byPath = bound != null && Path.IsPathRooted(bound.App.Name) && Data.Key(bound.App.Name) == Data.Key(target);
            if (!byPath || before[profile].Apps.Count != 1)
            {
                string own = "QuameVel " + Data.Fingerprint(Data.Key(target)).Substring(0, 16);
                driver.Create(own);
                if (bound != null) foreach (Setting s in before[profile].Settings) driver.Set(own, s);
                if (byPath) driver.RemoveApp(profile, bound.App);
                driver.AddApp(own, new ApplicationBinding { Name = target });
                profile = own;
            }
            driver.Set(profile, new Setting { Id = PresentId, Type = 0, Current = PreferNative });
            plan.AfterHash = Data.Fingerprint(driver.Snapshot());
            return plan;
        }
    }
}
