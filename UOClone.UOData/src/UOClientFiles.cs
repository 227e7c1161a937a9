using System;
using System.Collections.Generic;
using System.IO;

namespace UOClone.UOData
{
    /// <summary>
    /// Locates the client install dir (it must contain tiledata.mul). Resolution:
    /// UO_CLIENT_PATH env, then UOClientPath.txt (under UserSettings/ or directly in a
    /// candidate root), then a UOFiles folder in a candidate root.
    /// </summary>
    public static class UOClientFiles
    {
        public const string EnvVar = "UO_CLIENT_PATH";
        public const string UserSettingsFile = "UOClientPath.txt";

        // Settable project root to prepend to the resolution walk.
        public static string ProjectRootOverride;

        /// <summary>
        /// The first successful result is cached for the process; failures are not cached, so a
        /// later call tries again.
        /// </summary>
        private static string _resolved;

        public static string Resolve()
        {
            if (_resolved != null) return _resolved;

            string env = Environment.GetEnvironmentVariable(EnvVar);
            // The environment variable wins over every file-based lookup, but only when it names a
            // valid client dir.
            if (IsClientDir(env)) return _resolved = env;

            var tried = new List<string>();
            // Roots are tried in CandidateRoots order; within each root the settings files come
            // before the UOFiles folder.
            foreach (string root in CandidateRoots())
            {
                foreach (string f in new[]
                {
                    Path.Combine(root, "UserSettings", UserSettingsFile),
                    Path.Combine(root, UserSettingsFile),
                })
                {
                    tried.Add(f);
                    if (File.Exists(f))
                    {
                        // The file holds only the directory path; surrounding whitespace and
                        // newlines are trimmed.
                        string dir = File.ReadAllText(f).Trim();
                        if (IsClientDir(dir)) return _resolved = dir;
                        // An unusable path is recorded for the error message and the search
                        // continues.
                        tried.Add("  (found but invalid client dir: " + dir + ")");
                    }
                }

                string cDir = Path.Combine(root, "UOFiles");
                tried.Add(cDir);
                if (IsClientDir(cDir)) return _resolved = cDir;
            }

            // Thrown with every path tried, so the failure can be diagnosed from the message
            // alone.
            throw new InvalidOperationException(
                "UO client files not found. Put them in a UOFiles folder beside the game binary, set the " +
                EnvVar + " environment variable, or provide " + UserSettingsFile + " (containing the client " +
                "directory path) in UserSettings/ of the project, next to the game binary, or in the working " +
                "directory (editor menu: UOClone > Set UO Client Path). The directory must contain tiledata.mul.\n" +
                "Paths tried:\n  " + string.Join("\n  ", tried));
        }

        /// <summary>Folders walked when resolving: the project root override, the assembly dir
        /// and its parents (6 levels), the current dir, the base dir and its parents (6 levels).</summary>
        public static IEnumerable<string> CandidateRoots()
        {
            // Lazily enumerated; the same folder can appear more than once when the walks overlap.
            if (ProjectRootOverride != null) yield return ProjectRootOverride;

            string asmDir = null;
            try
            {
                // Assembly.Location can be empty, for example for single-file apps, so that case
                // falls through.
                string loc = typeof(UOClientFiles).Assembly.Location;
                if (!string.IsNullOrEmpty(loc)) asmDir = Path.GetDirectoryName(loc);
            }
            catch (Exception) { /* fallbacks handle this */ }

            // At most 6 folders, stopping early at the filesystem root where GetParent returns
            // null.
            for (int i = 0; i < 6 && !string.IsNullOrEmpty(asmDir); i++)
            {
                yield return asmDir;
                asmDir = Directory.GetParent(asmDir)?.FullName;
            }

            yield return Directory.GetCurrentDirectory();

            string dir = AppDomain.CurrentDomain.BaseDirectory;
            for (int i = 0; i < 6 && !string.IsNullOrEmpty(dir); i++)
            {
                yield return dir;
                dir = Directory.GetParent(dir)?.FullName;
            }
        }

        public static string GetPath(string fileName) => Path.Combine(Resolve(), fileName);

        /// <summary>
        /// Only the presence of tiledata.mul is checked; other files are opened later and may still
        /// be missing.
        /// </summary>
        private static bool IsClientDir(string dir) =>
            !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "tiledata.mul"));
    }
}
