/*
 * Checks that a source package with one symbol library, one footprint folder and at most one model
 * folder can be merged into a named library of a KiCad project, and then runs a PowerShell backend
 * that does the import. ImportInspector.ValidateRequest is the shared gate for both the read-only
 * Inspect pass and ImportRunner.Execute, and it overwrites the request's KiCadCliPath with the
 * resolved full path. Execute builds the script arguments and runs the backend through RunBackend.
 * It forwards each stdout line through HandleLine to the progress callback, then reads the JSON
 * result the script wrote to a temporary file into a BackendResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using KiCadTools;
using static KiCadTools.CommandLine;

namespace KiCadLibraryImporter
{
    /// <summary>
    /// Clone copies every field into a new instance. Because ValidateRequest writes back
    /// KiCadCliPath on the object it receives, validating a clone leaves the original's path as it
    /// was.
    /// </summary>
    internal sealed class ImportRequest
    {
        public string SourceRoot;
        public string ProjectRoot;
        public string LibraryName;
        public string KiCadCliPath;
        public bool ReuseExistingFootprints;
        /// <summary>
        /// Blank or whitespace means no expectation, and Execute then omits the
        /// -ExpectedFingerprint argument entirely.
        /// </summary>
        public string ExpectedFingerprint;

        public ImportRequest Clone()
        {
            return new ImportRequest {
                SourceRoot = SourceRoot,
                ProjectRoot = ProjectRoot,
                LibraryName = LibraryName,
                KiCadCliPath = KiCadCliPath,
                ReuseExistingFootprints = ReuseExistingFootprints,
                ExpectedFingerprint = ExpectedFingerprint
            };
        }
    }

    /// <summary>
    /// Every array starts empty rather than null, so a result built without some fields can still
    /// be enumerated.
    /// </summary>
    internal sealed class LocalInspectionResult
    {
        public string SourceSymbolLibrary;
        public string SourceFootprintLibrary;
        public string SourceModelLibrary;
        public string[] Footprints = new string[0];
        public string[] Models = new string[0];
        public string[] ExistingFootprints = new string[0];
        public string[] LockFiles = new string[0];
        public string[] Warnings = new string[0];
    }

    /// <summary>
    /// JavaScriptSerializer fills these by property name from the backend's JSON. Keys the JSON
    /// lacks stay null or false until Normalize runs.
    /// </summary>
    internal sealed class BackendResult
    {
        public bool Success { get; set; }
        public bool Applied { get; set; }
        public string Mode { get; set; }
        public string LibraryName { get; set; }
        public string InputFingerprint { get; set; }
        public string Fingerprint { get; set; }
        public string[] Symbols { get; set; }
        public string[] Footprints { get; set; }
        public string[] ReusedFootprints { get; set; }
        public string[] Models { get; set; }
        public string[] ReusedModels { get; set; }
        public string[] Warnings { get; set; }
        public string[] LockFiles { get; set; }
        public string BackupDirectory { get; set; }
        public bool StateVerified { get; set; }
        public bool FinalValidation { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Execute returns the deserialized object without calling this, so a caller sees null
        /// arrays and strings until it calls Normalize itself.
        /// </summary>
        public void Normalize()
        {
            Symbols = Symbols ?? new string[0];
            Footprints = Footprints ?? new string[0];
            ReusedFootprints = ReusedFootprints ?? new string[0];
            Models = Models ?? new string[0];
            ReusedModels = ReusedModels ?? new string[0];
            Warnings = Warnings ?? new string[0];
            LockFiles = LockFiles ?? new string[0];
            // If the JSON carries only Fingerprint "abc", InputFingerprint becomes "abc" too. If
            // both are missing, both end up handled as empty.
            if (string.IsNullOrWhiteSpace(InputFingerprint)) { InputFingerprint = Fingerprint ?? string.Empty; }
            BackupDirectory = BackupDirectory ?? string.Empty;
            ErrorCode = ErrorCode ?? string.Empty;
            ErrorMessage = ErrorMessage ?? string.Empty;
        }
    }

    internal sealed class ImportProgress
    {
        public string Channel;
        public string Message;
        public ImportProgress(string channel, string message) { Channel = channel; Message = message; }
    }

    /// <summary>
    /// Result is whatever the backend wrote before failing and is null when no result file existed.
    /// </summary>
    internal sealed class ImportRunException : Exception
    {
        public ImportRunException(string message, BackendResult result) : base(message) { Result = result; }
        public BackendResult Result { get; private set; }
    }

    internal enum ImportRunMode { DryRun, Apply }

    internal sealed class ImportJob
    {
        public ImportRequest Request;
        public ImportRunMode Mode;
    }

    /// <summary>
    /// Runs the program backend for one request. The progress callback is invoked from a
    /// background thread with one ImportProgress per backend line.
    /// </summary>
    internal sealed class ImportRunner
    {
        /// <summary>
        /// May be null, in which case HandleLine discards every stdout line.
        /// </summary>
        private readonly Action<ImportProgress> _progress;

        public ImportRunner(Action<ImportProgress> progress) { _progress = progress; }

        /// <summary>
        /// Returns the backend's result on success. Any failure throws ImportRunException carrying
        /// the result the backend wrote (null when it wrote none), so a failure after writing can
        /// be told apart by its Applied flag.
        /// </summary>
        public BackendResult Execute(ImportRequest request, ImportRunMode mode)
        {
            // Validation runs before the temp path or process exists, so a rejected request leaves
            // nothing behind. It also replaces request.KiCadCliPath with the full path that goes
            // into the arguments below.
            ImportInspector.ValidateRequest(request);
            // The backend writes its result here; the file is removed once it has been read.
            string resultPath = Path.Combine(Path.GetTempPath(), "KiCadLibraryImporter-" + Guid.NewGuid().ToString("N") + ".json");
            // PowerShell passes everything after -File to the script, so the script parameters
            // follow the script path. The switch and the fingerprint are passed only when set.
            var arguments = new List<string> {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", ImportPaths.BackendPath,
                "-SourceRoot", Path.GetFullPath(request.SourceRoot),
                "-ProjectRoot", Path.GetFullPath(request.ProjectRoot),
                "-LibraryName", request.LibraryName,
                "-KiCadCliPath", request.KiCadCliPath,
                "-Mode", mode.ToString(),
                "-ResultPath", resultPath
            };
            // A switch parameter takes no value, so only its name is appended.
            if (request.ReuseExistingFootprints) { arguments.Add("-ReuseExistingFootprints"); }
            if (!string.IsNullOrWhiteSpace(request.ExpectedFingerprint)) { arguments.Add("-ExpectedFingerprint"); arguments.Add(request.ExpectedFingerprint); }
            try
            {
                string errors;
                int exitCode = RunBackend(arguments, out errors);
                BackendResult result = null;
                // A missing file leaves result null. A malformed file makes Deserialize throw its
                // own exception rather than ImportRunException, and the finally block still
                // deletes the file.
                if (File.Exists(resultPath)) { result = new JavaScriptSerializer().Deserialize<BackendResult>(File.ReadAllText(resultPath, Encoding.UTF8)); }
                // All three must hold. A zero exit with Success false, or a nonzero exit with
                // Success true, still falls through to the failure path.
                if (exitCode == 0 && result != null && result.Success) { return result; }
                // The backend's ErrorMessage wins over the collected stderr text. The fixed
                // fallback text is used only when both are blank.
                string message = result != null && !string.IsNullOrWhiteSpace(result.ErrorMessage) ? result.ErrorMessage : errors.Trim();
                if (string.IsNullOrWhiteSpace(message)) { message = "导入脚本未返回错误文本。"; }
                // When present, the backend's error code is wrapped in full-width parentheses and
                // placed after the leading text of the exception message.
                string code = result != null && !string.IsNullOrWhiteSpace(result.ErrorCode) ? "（" + result.ErrorCode + "）" : string.Empty;
                throw new ImportRunException("导入失败" + code + "，PowerShell 退出码 " + exitCode + "。\r\n\r\n" + message, result);
            }
            finally
            {
                // Runs on success, on the thrown failure and on deserialization errors alike, so
                // each run's temp file is removed.
                if (File.Exists(resultPath)) { File.Delete(resultPath); }
            }
        }

        /// <summary>
        /// Blocks until the PowerShell process exits and both redirected streams have ended or
        /// timed out. It returns the exit code and hands back all stderr text through errors.
        /// </summary>
        private int RunBackend(IEnumerable<string> arguments, out string errors)
        {
            var startInfo = new ProcessStartInfo {
                FileName = Path.GetFullPath(ImportPaths.PowerShellPath),
                Arguments = JoinArguments(arguments),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // The backend writes UTF-8 without a BOM on both streams.
                StandardOutputEncoding = new UTF8Encoding(false),
                StandardErrorEncoding = new UTF8Encoding(false)
            };
            // The child starts without the PSModulePath value this process would otherwise pass
            // on.
            startInfo.EnvironmentVariables.Remove("PSModulePath");
            var stderr = new StringBuilder();
            // The data events report the end of a stream with a null Data value. These events turn
            // that into something WaitForExit's caller can wait on.
            var stdoutClosed = new ManualResetEvent(false);
            var stderrClosed = new ManualResetEvent(false);
            using (var process = new Process { StartInfo = startInfo })
            {
                // Only stdout carries progress lines, so the callback is never entered from two
                // threads at once. Stderr is kept for the failure message.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    if (eventArgs.Data == null) { stdoutClosed.Set(); return; }
                    HandleLine(eventArgs.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    if (eventArgs.Data == null) { stderrClosed.Set(); return; }
                    lock (stderr) { stderr.AppendLine(eventArgs.Data); }
                };
                // BeginOutputReadLine and BeginErrorReadLine may only be called after Start, which
                // is why the handlers are attached first and reading begins here.
                if (!process.Start()) { throw new InvalidOperationException("无法启动 Windows PowerShell。"); }
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                // Exit can be seen before the last lines arrive; waiting for each stream's end
                // keeps the log and the message complete. A handle is closed only if its end was
                // signalled, since Set on a closed handle from a late handler would throw.
                if (stdoutClosed.WaitOne(5000)) { stdoutClosed.Close(); }
                if (stderrClosed.WaitOne(5000)) { stderrClosed.Close(); }
                // The lock matches the one in the stderr handler, so a late line cannot be
                // appended while the text is being copied out.
                lock (stderr) { errors = stderr.ToString(); }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// A line is "channel&lt;TAB&gt;message"; a plain line is info, or warning when it starts
        /// with "WARNING:". Blank lines are dropped.
        /// </summary>
        private void HandleLine(string line)
        {
            // Whitespace-only lines are dropped before any parsing.
            if (string.IsNullOrWhiteSpace(line) || _progress == null) { return; }
            int tab = line.IndexOf('\t');
            // A tab at index 0 is not treated as a separator, so such a line reaches the final
            // branch as info. "step\tCopying" yields channel "step" and message "Copying".
            // "WARNING: disk" skips the eight characters of "WARNING:" and yields "disk".
            if (tab > 0) { _progress(new ImportProgress(line.Substring(0, tab), line.Substring(tab + 1))); }
            else if (line.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase)) { _progress(new ImportProgress("warning", line.Substring(8).Trim())); }
            else { _progress(new ImportProgress("info", line)); }
        }
    }

    /// <summary>
    /// The three scripts are looked up next to the running executable's base directory, not the
    /// current working directory.
    /// </summary>
    internal static class ImportPaths
    {
        public static string BackendPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Invoke-KiCadLibraryImport.ps1"); } }
        public static string EnginePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Import-KiCadLibraryAssets.ps1"); } }
        public static string PowerShellPath { get { return KiCadEnvironment.PowerShellPath; } }
        public static string EnvironmentScriptPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KiCadEnvironment.ps1"); } }
    }

    internal static class ImportInspector
    {
        /// <summary>
        /// Returns the names that exist both as a top-level .kicad_sym file and a top-level .pretty
        /// folder, matched case-insensitively. For example, Parts.kicad_sym plus parts.pretty
        /// yields "parts", spelled as the folder is. A missing or blank root returns an empty
        /// array.
        /// </summary>
        public static string[] DiscoverLibraries(string projectRoot)
        {
            if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot)) { return new string[0]; }
            var symbols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(projectRoot, "*.kicad_sym", SearchOption.TopDirectoryOnly)) { symbols.Add(Path.GetFileNameWithoutExtension(file)); }
            var result = new List<string>();
            foreach (string directory in Directory.GetDirectories(projectRoot, "*.pretty", SearchOption.TopDirectoryOnly))
            {
                // For a folder "X.pretty", GetFileNameWithoutExtension strips ".pretty" and leaves
                // "X".
                string name = Path.GetFileNameWithoutExtension(directory);
                if (symbols.Contains(name)) { result.Add(name); }
            }
            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result.ToArray();
        }

        /// <summary>
        /// Only reads the file system. Structural problems throw, while table, lock and reuse
        /// concerns come back as warnings for the caller to show.
        /// </summary>
        public static LocalInspectionResult Inspect(ImportRequest request)
        {
            ValidateRequest(request);
            string sourceRoot = Path.GetFullPath(request.SourceRoot);
            string projectRoot = Path.GetFullPath(request.ProjectRoot);
            string[] symbols = Directory.GetFiles(sourceRoot, "*.kicad_sym", SearchOption.TopDirectoryOnly);
            string[] footprints = Directory.GetDirectories(sourceRoot, "*.pretty", SearchOption.TopDirectoryOnly);
            string[] models = Directory.GetDirectories(sourceRoot, "*.3dmodels", SearchOption.TopDirectoryOnly);
            // A package with two symbol libraries, for example, throws here and reports the count
            // it found.
            if (symbols.Length != 1) { throw new InvalidOperationException("源包顶层必须恰好包含一个 .kicad_sym；当前找到 " + symbols.Length + " 个。"); }
            if (footprints.Length != 1) { throw new InvalidOperationException("源包顶层必须恰好包含一个 .pretty；当前找到 " + footprints.Length + " 个。"); }
            if (models.Length > 1) { throw new InvalidOperationException("源包顶层最多包含一个 .3dmodels；当前找到 " + models.Length + " 个。"); }
            // The target library must already exist in the project, because the import merges into
            // it and does not create it.
            string targetSymbol = Path.Combine(projectRoot, request.LibraryName + ".kicad_sym");
            string targetPretty = Path.Combine(projectRoot, request.LibraryName + ".pretty");
            if (!File.Exists(targetSymbol)) { throw new InvalidOperationException("目标符号库不存在。\r\n" + targetSymbol); }
            if (!Directory.Exists(targetPretty)) { throw new InvalidOperationException("目标封装库不存在。\r\n" + targetPretty); }
            // Footprint names are the .kicad_mod file names without extension, sorted
            // case-insensitively. An empty source folder is rejected just below.
            string[] sourceFootprints = Directory.GetFiles(footprints[0], "*.kicad_mod", SearchOption.TopDirectoryOnly).Select(Path.GetFileNameWithoutExtension).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
            if (sourceFootprints.Length == 0) { throw new InvalidOperationException("源 .pretty 中没有 .kicad_mod 封装。"); }
            string[] sourceModels = new string[0];
            if (models.Length == 1)
            {
                // Only .step, .stp and .wrl files count as models, compared case-insensitively.
                // Any other file in the folder is ignored.
                sourceModels = Directory.GetFiles(models[0], "*", SearchOption.TopDirectoryOnly)
                    .Where(path => { string ext = Path.GetExtension(path); return string.Equals(ext, ".step", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".stp", StringComparison.OrdinalIgnoreCase) || string.Equals(ext, ".wrl", StringComparison.OrdinalIgnoreCase); })
                    .Select(Path.GetFileName).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            var existing = new List<string>();
            // A footprint counts as existing when the target .pretty has a file of the same name,
            // whatever its content.
            foreach (string name in sourceFootprints) { if (File.Exists(Path.Combine(targetPretty, name + ".kicad_mod"))) { existing.Add(name); } }
            var warnings = new List<string>();
            string symbolTable = Path.Combine(projectRoot, "sym-lib-table");
            string footprintTable = Path.Combine(projectRoot, "fp-lib-table");
            // A missing table file or a missing nickname only adds a warning and never stops the
            // inspection.
            CheckLibraryTable(symbolTable, request.LibraryName, "符号库表", warnings);
            CheckLibraryTable(footprintTable, request.LibraryName, "封装库表", warnings);
            // Only .lck files directly in the project folder are found, and their presence adds
            // one warning regardless of count.
            string[] locks = Directory.GetFiles(projectRoot, "*.lck", SearchOption.TopDirectoryOnly).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
            if (locks.Length > 0) { warnings.Add("项目目录存在 KiCad 锁文件；请确认没有编辑器正在修改目标库。"); }
            // This warning appears only when reuse is requested and at least one name collides.
            if (existing.Count > 0 && request.ReuseExistingFootprints) { warnings.Add("同名封装将仅按名称复用；导入引擎不会比较封装内容。"); }
            return new LocalInspectionResult {
                SourceSymbolLibrary = symbols[0],
                SourceFootprintLibrary = footprints[0],
                SourceModelLibrary = models.Length == 1 ? models[0] : string.Empty,
                Footprints = sourceFootprints,
                Models = sourceModels,
                ExistingFootprints = existing.ToArray(),
                LockFiles = locks,
                Warnings = warnings.ToArray()
            };
        }

        /// <summary>
        /// Throws on the first problem found, checking in order the request, the two directories,
        /// the library name, the CLI path and then the four required files.
        /// </summary>
        public static void ValidateRequest(ImportRequest request)
        {
            if (request == null) { throw new ArgumentNullException("request"); }
            if (string.IsNullOrWhiteSpace(request.SourceRoot) || !Directory.Exists(request.SourceRoot)) { throw new InvalidOperationException("请选择存在的源包目录。"); }
            if (string.IsNullOrWhiteSpace(request.ProjectRoot) || !Directory.Exists(request.ProjectRoot)) { throw new InvalidOperationException("请选择存在的 KiCad 项目目录。"); }
            if (string.IsNullOrWhiteSpace(request.LibraryName)) { throw new InvalidOperationException("请选择目标库。"); }
            // The name becomes part of file names and is quoted in library tables, so any invalid
            // file-name character, colon or double quote is refused.
            if (request.LibraryName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || request.LibraryName.IndexOf(':') >= 0 || request.LibraryName.IndexOf('"') >= 0) { throw new InvalidOperationException("目标库名称包含不能安全使用的字符。"); }
            // ValidateCliPath throws on a relative path, a wrong file name or a missing file.
            // Otherwise its full path replaces the value on the request.
            request.KiCadCliPath = KiCadEnvironment.ValidateCliPath(request.KiCadCliPath);
            RequireFile(ImportPaths.PowerShellPath, "Windows PowerShell");
            RequireFile(ImportPaths.BackendPath, "程序后端");
            RequireFile(ImportPaths.EnginePath, "导入引擎");
            RequireFile(ImportPaths.EnvironmentScriptPath, "KiCad 路径配置脚本");
        }

        private static void RequireFile(string path, string label) { if (!File.Exists(path)) { throw new InvalidOperationException(label + " 不存在。\r\n" + path); } }

        private static void CheckLibraryTable(string tablePath, string libraryName, string label, List<string> warnings)
        {
            if (!File.Exists(tablePath)) { warnings.Add(label + "不存在：" + tablePath); return; }
            string text = File.ReadAllText(tablePath, new UTF8Encoding(false));
            // This is a plain ordinal substring search for (name "Lib"), so an entry written with
            // different spacing or a differently cased name is reported as missing.
            string expected = "(name \"" + libraryName + "\")";
            if (text.IndexOf(expected, StringComparison.Ordinal) < 0) { warnings.Add(label + "中没有目标昵称 \"" + libraryName + "\"。"); }
        }
    }
}
