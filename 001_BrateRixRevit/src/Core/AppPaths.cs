using System;
using System.IO;

namespace BrateRix.Revit.Core
{
    /// <summary>Shared, per-user data locations. Kept pure-.NET so the Core library does not depend on WPF.</summary>
    public static class AppPaths
    {
        /// <summary>Root is overridable for tests; defaults to %AppData%\BrateRix-th.</summary>
        public static string Root { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateRix-th");

        /// <summary>Where the add-in stores its small settings file.</summary>
        public static string SettingsFile
        {
            // All paths follow Root, so changing Root in a test redirects every file.
            get { return Path.Combine(Root, "boq-settings.json"); }
        }

        /// <summary>Legacy: a single integer mode flag (0 = Project, 1 = Contract). Mode is now
        /// derived from the selected library; this survives only as a one-shot migration source.</summary>
        public static string WorkModeFile
        {
            get { return Path.Combine(Root, "boq_mode.txt"); }
        }

        /// <summary>The cloud-account session file (refresh_token + email) that keeps
        /// the extension signed in across Revit restarts.</summary>
        public static string SessionFile
        {
            get { return Path.Combine(Root, "session.dat"); }
        }

        /// <summary>Create <see cref="Root"/> on demand.</summary>
        public static void EnsureRoot()
        {
            // CreateDirectory also creates missing parents, and the Exists check only skips a
            // redundant call.
            if (!Directory.Exists(Root))
                Directory.CreateDirectory(Root);
        }
    }
}
