using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace KiCadTools
{
    /// <summary>
    /// Locates kicad-cli.exe and stores the user's chosen path in a per-user settings file.
    /// </summary>
    public static class KiCadEnvironment
    {
        public static string SettingsPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KiCadPortableTools", "kicad-cli.txt");
            }
        }

        public static string PowerShellPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            }
        }

        public static string ValidateCliPath(string path)
        {
            string normalized = Normalize(path);
            // Only a drive root ("C:\") or a UNC share ("\\server\share\") passes. Without this
            // check, GetFullPath would quietly resolve a relative path against the current
            // directory.
#if MONO
            if (!normalized.StartsWith("/", StringComparison.Ordinal))
#else
            if (!Regex.IsMatch(normalized, @"^(?:[A-Za-z]:[\\/]|[\\/]{2}[^\\/]+[\\/]+[^\\/]+[\\/])"))
#endif
            {
                throw new ArgumentException("Choose an absolute path to kicad-cli.exe.");
            }

            string fullPath = Path.GetFullPath(normalized);
            if (!string.Equals(Path.GetFileName(fullPath), "kicad-cli.exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Select kicad-cli.exe from the KiCad bin folder.");
            }
            if (!File.Exists(fullPath))
            {
                throw new FileNotFoundException("KiCad CLI was not found: " + fullPath, fullPath);
            }
            return fullPath;
        }

        public static string ResolveCliPath()
        {
            return ResolveCliPath(SettingsPath);
        }

        /// <summary>
        /// Search order is KICAD_CLI, then the saved settings file, then each PATH entry, then the
        /// install roots. The first valid hit wins, so a valid KICAD_CLI overrides the rest.
        /// </summary>
        public static string ResolveCliPath(string settingsPath)
        {
            string environmentPath = Normalize(Environment.GetEnvironmentVariable("KICAD_CLI"));
            if (IsValidCli(environmentPath)) { return Path.GetFullPath(environmentPath); }

            try
            {
                if (File.Exists(settingsPath))
                {
                    string savedPath = Normalize(File.ReadAllText(settingsPath, new UTF8Encoding(false)));
                    // A stale or invalid saved path is not an error. The search just falls through
                    // to PATH.
                    if (IsValidCli(savedPath)) { return Path.GetFullPath(savedPath); }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Empty PATH entries become empty candidates, and the absolute-path check rejects
            // them.
            foreach (string directory in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(';'))
            {
                string candidate = Candidate(directory);
                if (IsValidCli(candidate)) { return Path.GetFullPath(candidate); }
            }

            foreach (string root in GetInstallRoots())
            {
                // A CLI directly under Root\bin is preferred over any versioned subfolder.
                string rootCandidate = Candidate(Path.Combine(root, "bin"));
                if (IsValidCli(rootCandidate)) { return Path.GetFullPath(rootCandidate); }

                string[] installs;
                try { installs = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0]; }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // Sorts newest version first. For example, "9.0", "8.0.1", "nightly" stays in that
                // order. Names that are not versions count as 0.0, so they go last, and ties fall
                // back to reverse name order.
                Array.Sort(installs, delegate(string a, string b)
                {
                    Version av; Version.TryParse(Path.GetFileName(a), out av);
                    Version bv; Version.TryParse(Path.GetFileName(b), out bv);
                    int result = (bv ?? new Version(0, 0)).CompareTo(av ?? new Version(0, 0));
                    return result == 0 ? StringComparer.OrdinalIgnoreCase.Compare(b, a) : result;
                });
                foreach (string install in installs)
                {
                    string installCandidate = Candidate(Path.Combine(install, "bin"));
                    if (IsValidCli(installCandidate)) { return Path.GetFullPath(installCandidate); }
                }
            }
            // An empty string means nothing was found. Callers must check for it, since no
            // exception is thrown.
            return string.Empty;
        }

        public static void SaveCliPath(string path)
        {
            SaveCliPath(path, SettingsPath);
        }

        public static void SaveCliPath(string path, string settingsPath)
        {
            string validated = ValidateCliPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            // The trailing newline is harmless because Normalize trims it on read.
            File.WriteAllText(settingsPath, validated + Environment.NewLine, new UTF8Encoding(false));
        }

        private static string Normalize(string value)
        {
            // Strips whitespace and every leading or trailing quote, then expands %VAR%
            // references. So "\"%ProgramFiles%\KiCad\bin\kicad-cli.exe\"" becomes an expanded,
            // unquoted path.
            return Environment.ExpandEnvironmentVariables((value ?? string.Empty).Trim().Trim('"'));
        }

        /// <summary>
        /// Turns the exceptions from ValidateCliPath and GetFullPath into false. That way one
        /// malformed candidate skips ahead instead of aborting the whole search.
        /// </summary>
        private static bool IsValidCli(string path)
        {
            try { ValidateCliPath(path); return true; }
            catch (ArgumentException) { return false; }
            catch (IOException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static string Candidate(string directory)
        {
            string normalized = Normalize(directory);
            if (normalized.Length == 0) { return string.Empty; }
            // Path.Combine throws on invalid path characters, which PATH entries can contain.
            try { return Path.Combine(normalized, "kicad-cli.exe"); }
            catch (ArgumentException) { return string.Empty; }
        }

        private static IEnumerable<string> GetInstallRoots()
        {
            var roots = new List<string>();
            // ProgramW6432 points at the 64-bit Program Files even from a 32-bit process. When it
            // equals ProgramFiles, the same root is just checked twice.
            foreach (string variable in new[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
            {
                string value = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(value)) { roots.Add(Path.Combine(value, "KiCad")); }
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(local)) { roots.Add(Path.Combine(local, "Programs", "KiCad")); }
            return roots;
        }
    }
}
