using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace KiCadTools
{
    public static class KiCadEnvironment
    {
        public static string SettingsPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "KiCadPortableTools",
                    "kicad-cli.txt");
            }
        }

        public static string PowerShellPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            }
        }

        /// <summary>
        /// Accepts only drive-rooted or UNC (server and share) paths. A relative path is rejected
        /// before GetFullPath could resolve it against the current directory. Throws
        /// ArgumentException or FileNotFoundException and returns the full path.
        /// </summary>
        public static string ValidateCliPath(string path)
        {
            string normalized = Normalize(path);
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
                throw new FileNotFoundException("KiCad CLI was not found: " + fullPath, fullPath);
            return fullPath;
        }

        public static string ResolveCliPath()
        {
            return ResolveCliPath(SettingsPath);
        }

        /// <summary>
        /// Sources in priority order are KICAD_CLI, the settings file, PATH entries, then install
        /// folders. Returns an empty string when nothing is found.
        /// </summary>
        public static string ResolveCliPath(string settingsPath)
        {
            // A valid KICAD_CLI wins over every other source; a stale or relative one is skipped.
            string candidate = Normalize(Environment.GetEnvironmentVariable("KICAD_CLI"));
            if (IsValidCli(candidate))
            {
                return Path.GetFullPath(candidate);
            }

            // An unreadable settings file counts as absent, and the search goes on.
            try
            {
                if (File.Exists(settingsPath))
                {
                    candidate = Normalize(File.ReadAllText(settingsPath, Encoding.UTF8));
                    if (IsValidCli(candidate))
                    {
                        return Path.GetFullPath(candidate);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Empty PATH entries give an empty candidate, which fails validation and is skipped.
            string[] directories = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
            foreach (string directory in directories)
            {
                candidate = Candidate(directory);
                if (IsValidCli(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            foreach (string installRoot in GetInstallRoots())
            {
                candidate = Candidate(Path.Combine(installRoot, "bin"));
                if (IsValidCli(candidate))
                {
                    return Path.GetFullPath(candidate);
                }

                string[] versionDirectories;
                // An install root that cannot be listed is skipped rather than ending the search.
                try
                {
                    versionDirectories = Directory.Exists(installRoot) ? Directory.GetDirectories(installRoot) : new string[0];
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // Newest version first. Names Version cannot parse, such as "9" or "nightly",
                // count as 0.0 and sort last, and ties fall back to descending name order.
                Array.Sort(versionDirectories, delegate(string left, string right)
                {
                    Version leftVersion;
                    Version.TryParse(Path.GetFileName(left), out leftVersion);
                    Version rightVersion;
                    Version.TryParse(Path.GetFileName(right), out rightVersion);
                    int compare = (rightVersion ?? new Version(0, 0)).CompareTo(leftVersion ?? new Version(0, 0));
                    return compare == 0 ? StringComparer.OrdinalIgnoreCase.Compare(right, left) : compare;
                });
                foreach (string versionDirectory in versionDirectories)
                {
                    candidate = Candidate(Path.Combine(versionDirectory, "bin"));
                    if (IsValidCli(candidate))
                    {
                        return Path.GetFullPath(candidate);
                    }
                }
            }

            return string.Empty;
        }

        public static void SaveCliPath(string path)
        {
            SaveCliPath(path, SettingsPath);
        }

        /// <summary>
        /// Validation runs first, so an invalid path is never written. Normalize trims the trailing
        /// newline when the file is read back.
        /// </summary>
        public static void SaveCliPath(string path, string settingsPath)
        {
            string cli = ValidateCliPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));
            // The text is written as UTF-8 without a byte order mark.
            File.WriteAllText(settingsPath, cli + Environment.NewLine, new UTF8Encoding(false));
        }

        private static string Normalize(string value)
        {
            // Null becomes empty. Whitespace is trimmed before quotes, so
            // "\"%ProgramFiles%\\KiCad\"" loses its quotes and then has %ProgramFiles% expanded.
            return Environment.ExpandEnvironmentVariables((value ?? "").Trim().Trim('"'));
        }

        /// <summary>
        /// Turns validation and path-format exceptions into false so the search moves on to the
        /// next candidate.
        /// </summary>
        private static bool IsValidCli(string path)
        {
            try
            {
                ValidateCliPath(path);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (NotSupportedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static string Candidate(string directory)
        {
            string value = Normalize(directory);
            if (value.Length == 0)
            {
                return string.Empty;
            }

            try
            {
                return Path.Combine(value, "kicad-cli.exe");
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        private static IEnumerable<string> GetInstallRoots()
        {
            List<string> roots = new List<string>();
            // The 64-bit Program Files folder is tried before the process-specific and x86 ones.
            // The per-user Programs folder comes last.
            foreach (string name in new string[] { "ProgramW6432", "ProgramFiles", "ProgramFiles(x86)" })
            {
                string programFiles = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrWhiteSpace(programFiles))
                {
                    roots.Add(Path.Combine(programFiles, "KiCad"));
                }
            }

            string localPrograms = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrWhiteSpace(localPrograms))
            {
                roots.Add(Path.Combine(localPrograms, "Programs", "KiCad"));
            }

            return roots;
        }
    }
}
