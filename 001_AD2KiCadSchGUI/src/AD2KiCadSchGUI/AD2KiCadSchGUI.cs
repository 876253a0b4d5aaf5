/*
 * Converts an Altium .SchLib symbol library into a KiCad .kicad_sym library and a folder of
 * single-symbol libraries by running a bundled PowerShell script and checking what it leaves on
 * disk. Convert validates every path up front, then takes a per-output named mutex, hashes the
 * source, runs the script through RunBackend and verifies the results. RunBackend streams the
 * child's output lines back through the progress callback and polls the cancellation delegate
 * while the process runs. The output and source hashes, the symbol file list and the status go
 * back in a ConversionResult.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using KiCadTools;
using static KiCadTools.CommandLine;

namespace AD2KiCadSchGUI
{
    /// <summary>
    /// Input to Convert; each path is resolved to a full path and validated there before any work
    /// starts.
    /// </summary>
    internal sealed class ConversionRequest
    {
        public string SourcePath;
        public string OutputPath;
        public string KicadCliPath;
    }

    /// <summary>
    /// One progress event: Message is a short status chosen by ClassifyStatus, and Detail is the
    /// raw log line or null.
    /// </summary>
    internal sealed class ConversionProgress
    {
        public string Message;
        public string Detail;

        public ConversionProgress(string message, string detail)
        {
            Message = message;
            Detail = detail;
        }
    }

    /// <summary>
    /// Outcome of a successful or late-cancelled conversion, built only by CreateResult after the
    /// outputs have been confirmed on disk.
    /// </summary>
    internal sealed class ConversionResult
    {
        public string SourcePath;
        public string OutputPath;
        public string ScriptPath;
        public string IndividualSymbolsDirectory;
        public string[] IndividualSymbolFiles;
        /// <summary>
        /// Uppercase hex SHA-256 of the source as hashed before the script ran, which the code has
        /// checked against a later hash.
        /// </summary>
        public string SourceSha256;
        public string OutputSha256;
        public long OutputBytes;
        public bool HadWarnings;
        public string StatusMessage;
    }

    /// <summary>
    /// Captured exit code and text of one PowerShell run.
    /// </summary>
    internal sealed class CommandResult
    {
        public int ExitCode;
        public string StandardOutput;
        public string StandardError;
        public bool HadWarnings;
        /// <summary>
        /// Trims both streams and drops an empty one, so stdout "a " with stderr "" gives "a", and
        /// both present are joined by a newline with stdout first.
        /// </summary>
        public string CombinedOutput
        {
            get
            {
                string stdout = (StandardOutput ?? string.Empty).Trim();
                string stderr = (StandardError ?? string.Empty).Trim();
                if (stdout.Length == 0) return stderr;
                if (stderr.Length == 0) return stdout;
                return stdout + Environment.NewLine + stderr;
            }
        }
    }

    /// <summary>
    /// Runs one conversion at a time per call; the two delegates may be null, which disables
    /// progress reporting or cancellation.
    /// </summary>
    internal sealed class ConversionRunner
    {
        private readonly Action<ConversionProgress> _progress;
        private readonly Func<bool> _isCancellationRequested;

        public ConversionRunner(Action<ConversionProgress> progress, Func<bool> isCancellationRequested)
        {
            _progress = progress;
            _isCancellationRequested = isCancellationRequested;
        }

        /// <summary>
        /// Resolved against the application base directory, not the current directory, so the
        /// scripts must ship next to the executable.
        /// </summary>
        public static string BundledScriptPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AD2KiCadSch.ps1"); }
        }

        public static string BundledEnvironmentPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KiCadEnvironment.ps1"); }
        }

        /// <summary>
        /// Checks run in a fixed order so that nothing is launched unless the source, scripts,
        /// KiCad CLI and PowerShell all resolve and the output names are free. Throws
        /// InvalidOperationException or FileNotFoundException on bad input and
        /// OperationCanceledException on cancellation, unless the outputs were already published.
        /// </summary>
        public ConversionResult Convert(ConversionRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");

            string sourcePath = ResolveExistingFile(request.SourcePath, "源 SchLib");
            string outputPath = ResolveOutputPath(request.OutputPath);
            string scriptPath = ResolveExistingFile(BundledScriptPath, "附带转换脚本");
            // Only existence is checked here; the path itself is not passed to the script.
            ResolveExistingFile(BundledEnvironmentPath, "附带环境配置脚本");
            string kicadCliPath = KiCadEnvironment.ValidateCliPath(request.KicadCliPath);
            string powershellPath = ResolveExistingFile(KiCadEnvironment.PowerShellPath, "Windows PowerShell");

            ValidateExtensions(sourcePath, outputPath);
            string outputDirectory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(outputDirectory) || !Directory.Exists(outputDirectory))
            {
                throw new InvalidOperationException("输出目录不存在。\r\n" + outputDirectory);
            }
            // The output must not exist yet, so a conversion never overwrites an earlier library.
            if (File.Exists(outputPath) || Directory.Exists(outputPath))
            {
                throw new InvalidOperationException("输出已经存在，请选择新文件名。\r\n" + outputPath);
            }

            // The companion folder is checked too, because HasPublishedOutputs would otherwise
            // accept stale symbol files from an earlier run.
            string individualOutputDirectory = GetIndividualSymbolsDirectory(outputPath);
            if (File.Exists(individualOutputDirectory) || Directory.Exists(individualOutputDirectory))
            {
                throw new InvalidOperationException(
                    "单符号输出目录已经存在，请选择新输出文件名。\r\n" + individualOutputDirectory);
            }

            // Names the mutex after the first 24 hex characters of the SHA-256 of the upper-cased
            // full path, so two requests for the same file in different letter case share one
            // lock; "Local\" limits it to the current session.
            string outputMutexName = "Local\\AD2KiCadSchGUI-" +
                ComputeTextSha256(outputPath.ToUpperInvariant()).Substring(0, 24);
            bool acquired = false;
            using (Mutex conversionMutex = new Mutex(false, outputMutexName))
            {
                try
                {
                    try
                    {
                        // A zero timeout makes this a try-lock: a second conversion to the same
                        // output fails at once instead of waiting.
                        acquired = conversionMutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // The previous owner ended without releasing it; this process now owns it.
                        acquired = true;
                    }
                    if (!acquired)
                    {
                        throw new InvalidOperationException("另一个转换任务正在使用相同输出路径。");
                    }

                    CheckCancellation();
                    Report("正在计算源文件哈希", null);
                    // Hashed before the script starts, so the later comparison can detect any
                    // change to the source during conversion.
                    string initialSourceHash = ComputeFileSha256(sourcePath);

                    try
                    {
                        CommandResult backend = RunBackend(
                            powershellPath,
                            scriptPath,
                            sourcePath,
                            outputPath,
                            kicadCliPath);

                        if (backend.ExitCode != 0)
                        {
                            string details = backend.CombinedOutput;
                            if (string.IsNullOrWhiteSpace(details)) details = "转换脚本未返回错误文本。";
                            throw new InvalidOperationException(
                                "转换失败，PowerShell 退出码 " + backend.ExitCode + "。\r\n\r\n" + details);
                        }

                        // A zero exit code alone is not trusted; the library file and at least one
                        // single-symbol file must exist.
                        if (!HasPublishedOutputs(outputPath))
                        {
                            throw new InvalidOperationException(
                                "转换脚本正常退出，但没有生成完整的输出库和单符号库。\r\n" +
                                outputPath + "\r\n" + individualOutputDirectory);
                        }

                        string finalSourceHash = ComputeFileSha256(sourcePath);
                        if (!string.Equals(initialSourceHash, finalSourceHash, StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException("转换期间源 SchLib 发生变化。");
                        }

                        return CreateResult(
                            sourcePath,
                            outputPath,
                            scriptPath,
                            initialSourceHash,
                            backend.HadWarnings,
                            backend.HadWarnings ? "转换完成，但日志中有警告" : "转换完成");
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation that arrives after the script has finished publishing is
                        // treated as success, but only if the source is unchanged; the result is
                        // flagged with warnings so the caller can tell.
                        if (HasPublishedOutputs(outputPath))
                        {
                            string currentSourceHash = ComputeFileSha256(sourcePath);
                            if (string.Equals(initialSourceHash, currentSourceHash, StringComparison.Ordinal))
                            {
                                return CreateResult(
                                    sourcePath,
                                    outputPath,
                                    scriptPath,
                                    initialSourceHash,
                                    true,
                                    "取消请求到达时输出已经发布");
                            }
                        }
                        throw;
                    }
                }
                finally
                {
                    // Released only when owned, since ReleaseMutex on a mutex this thread does not
                    // hold throws.
                    if (acquired) conversionMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Starts PowerShell with the script and paths, relays each output line as progress, and
        /// waits for exit while polling for cancellation. Returns the exit code and captured text,
        /// or throws OperationCanceledException if cancellation was seen.
        /// </summary>
        private CommandResult RunBackend(
            string powershellPath,
            string scriptPath,
            string sourcePath,
            string outputPath,
            string kicadCliPath)
        {
            Report("正在启动转换", null);
            string[] arguments = new string[]
            {
                "-NoProfile",
                "-NonInteractive",
                "-ExecutionPolicy", "Bypass",
                "-File", scriptPath,
                "-SourceSchLib", sourcePath,
                "-OutputKicadSym", outputPath,
                "-KicadCliPath", kicadCliPath
            };

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = powershellPath;
            // The array is turned into one command-line string by JoinArguments, so paths with
            // spaces reach the script as single arguments.
            startInfo.Arguments = JoinArguments(arguments);
            startInfo.UseShellExecute = false;
            // Dropping PSModulePath means the child does not inherit the parent's module search
            // path.
            startInfo.EnvironmentVariables.Remove("PSModulePath");
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = new UTF8Encoding(false);
            startInfo.StandardErrorEncoding = new UTF8Encoding(false);

            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            object stdoutLock = new object();
            object stderrLock = new object();
            // Both stream handlers may set the flag, and they run on separate threads.
            object warningLock = new object();
            bool hadWarnings = false;
            ManualResetEvent stdoutClosed = new ManualResetEvent(false);
            ManualResetEvent stderrClosed = new ManualResetEvent(false);

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                // These handlers run on thread-pool threads, so the progress callback is also
                // invoked off the caller's thread. A null Data marks the end of the stream.
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    if (eventArgs.Data == null)
                    {
                        stdoutClosed.Set();
                        return;
                    }

                    lock (stdoutLock) stdout.AppendLine(eventArgs.Data);
                    if (IsWarningLine(eventArgs.Data))
                    {
                        lock (warningLock) hadWarnings = true;
                    }
                    Report(ClassifyStatus(eventArgs.Data), eventArgs.Data);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs eventArgs)
                {
                    if (eventArgs.Data == null)
                    {
                        stderrClosed.Set();
                        return;
                    }

                    lock (stderrLock) stderr.AppendLine(eventArgs.Data);
                    if (IsWarningLine(eventArgs.Data))
                    {
                        lock (warningLock) hadWarnings = true;
                    }
                    Report(ClassifyStatus(eventArgs.Data), eventArgs.Data);
                };

                if (!process.Start()) throw new InvalidOperationException("无法启动 Windows PowerShell。");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                bool cancellationObserved = false;
                // Polls every 100 ms so cancellation is noticed quickly; on cancellation the whole
                // process tree is killed, since the script may have started KiCad child processes.
                while (!process.WaitForExit(100))
                {
                    if (_isCancellationRequested != null && _isCancellationRequested())
                    {
                        cancellationObserved = true;
                        KillProcessTree(process.Id);
                        break;
                    }
                }

                // Allows 10 seconds after the tree kill, then kills PowerShell directly and allows
                // 5 more before giving up with an error.
                if (!process.HasExited && !process.WaitForExit(10000))
                {
                    try { process.Kill(); } catch { }
                }
                if (!process.HasExited && !process.WaitForExit(5000))
                {
                    throw new InvalidOperationException(
                        "无法终止转换进程；请在任务管理器中结束对应的 PowerShell/KiCad 进程。");
                }

                // Waits up to 5 seconds for each stream's end marker, so the last lines have been
                // appended before the buffers are read below.
                bool stdoutWasClosed = stdoutClosed.WaitOne(5000);
                bool stderrWasClosed = stderrClosed.WaitOne(5000);
                if (stdoutWasClosed) stdoutClosed.Close();
                if (stderrWasClosed) stderrClosed.Close();

                // Cancellation is raised only after the process has exited and output has drained,
                // so Convert can still inspect the published files.
                if (cancellationObserved)
                {
                    throw new OperationCanceledException();
                }

                CommandResult result = new CommandResult();
                result.ExitCode = process.ExitCode;
                lock (stdoutLock) result.StandardOutput = stdout.ToString();
                lock (stderrLock) result.StandardError = stderr.ToString();
                lock (warningLock) result.HadWarnings = hadWarnings;
                return result;
            }
        }

        /// <summary>
        /// Runs taskkill with /T (include child processes) and /F (force). If taskkill is missing
        /// or fails, it returns quietly and the caller's exit waits decide the outcome.
        /// </summary>
        private static void KillProcessTree(int processId)
        {
            string windows = Environment.GetEnvironmentVariable("WINDIR");
            string taskkill = Path.Combine(windows, "System32", "taskkill.exe");
            if (!File.Exists(taskkill)) return;

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = taskkill;
                startInfo.Arguments = "/PID " + processId + " /T /F";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                using (Process helper = Process.Start(startInfo))
                {
                    // Both redirected streams are read to the end so that taskkill cannot stall on
                    // a full pipe before WaitForExit.
                    helper.StandardOutput.ReadToEnd();
                    helper.StandardError.ReadToEnd();
                    helper.WaitForExit(10000);
                }
            }
            catch
            {
                // The caller reports a failure if the tree remains alive.
            }
        }

        /// <summary>
        /// Fills the result from disk state: it lists the single-symbol files, sorted
        /// case-insensitively for a stable order, and hashes and sizes the output library.
        /// </summary>
        private static ConversionResult CreateResult(
            string sourcePath,
            string outputPath,
            string scriptPath,
            string sourceHash,
            bool hadWarnings,
            string statusMessage)
        {
            FileInfo outputInfo = new FileInfo(outputPath);
            ConversionResult result = new ConversionResult();
            result.SourcePath = sourcePath;
            result.OutputPath = outputPath;
            result.ScriptPath = scriptPath;
            result.IndividualSymbolsDirectory = GetIndividualSymbolsDirectory(outputPath);
            result.IndividualSymbolFiles = Directory.GetFiles(result.IndividualSymbolsDirectory, "*.kicad_sym");
            Array.Sort(result.IndividualSymbolFiles, StringComparer.OrdinalIgnoreCase);
            result.SourceSha256 = sourceHash;
            result.OutputSha256 = ComputeFileSha256(outputPath);
            result.OutputBytes = outputInfo.Length;
            result.HadWarnings = hadWarnings;
            result.StatusMessage = statusMessage;
            return result;
        }

        /// <summary>
        /// Places the folder next to the library with "_symbols" after the base name, for example
        /// C:\out\lib.kicad_sym gives C:\out\lib_symbols.
        /// </summary>
        public static string GetIndividualSymbolsDirectory(string outputPath)
        {
            string outputDirectory = Path.GetDirectoryName(outputPath);
            string outputName = Path.GetFileNameWithoutExtension(outputPath);
            return Path.Combine(outputDirectory, outputName + "_symbols");
        }

        /// <summary>
        /// True only when the library file, its symbols folder and at least one .kicad_sym file in
        /// that folder all exist.
        /// </summary>
        private static bool HasPublishedOutputs(string outputPath)
        {
            string individualDirectory = GetIndividualSymbolsDirectory(outputPath);
            return File.Exists(outputPath) && Directory.Exists(individualDirectory) &&
                Directory.GetFiles(individualDirectory, "*.kicad_sym").Length > 0;
        }

        /// <summary>
        /// Resolves relative paths against the current directory and wraps path-format errors with
        /// the label, so the message names which input was bad.
        /// </summary>
        private static string ResolveExistingFile(string value, string label)
        {
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(value);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(label + "路径无效。\r\n" + exception.Message);
            }
            if (!File.Exists(fullPath)) throw new FileNotFoundException(label + "不存在。", fullPath);
            return fullPath;
        }

        private static string ResolveOutputPath(string value)
        {
            // Empty or whitespace output is rejected before GetFullPath, which would otherwise
            // throw a less helpful error.
            if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException("请选择输出 .kicad_sym 文件。");
            try
            {
                return Path.GetFullPath(value);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("输出路径无效。\r\n" + exception.Message);
            }
        }

        private static void ValidateExtensions(string sourcePath, string outputPath)
        {
            // Extensions are compared case-insensitively, so ".schlib" and ".KICAD_SYM" are
            // accepted.
            if (!string.Equals(Path.GetExtension(sourcePath), ".SchLib", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("源文件必须使用 .SchLib 扩展名。");
            }
            if (!string.Equals(Path.GetExtension(outputPath), ".kicad_sym", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("输出文件必须使用 .kicad_sym 扩展名。");
            }
        }

        private static string ComputeFileSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(sha256.ComputeHash(stream));
            }
        }

        private static string ComputeTextSha256(string text)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return ToHex(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string ToHex(byte[] bytes)
        {
            // Writes each byte as two uppercase hex digits, so a 32-byte SHA-256 gives 64
            // characters.
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes) hex.Append(value.ToString("X2"));
            return hex.ToString();
        }

        /// <summary>
        /// Maps a log line to a stage message by case-insensitive substring; the first match wins,
        /// so the stage markers take precedence over the warning check.
        /// </summary>
        private static string ClassifyStatus(string line)
        {
            if (line.IndexOf("Altium SchLib conversion", StringComparison.OrdinalIgnoreCase) >= 0)
                return "正在转换 Altium SchLib";
            if (line.IndexOf("round-trip save", StringComparison.OrdinalIgnoreCase) >= 0)
                return "正在执行 KiCad 二次保存";
            if (line.IndexOf("Full-library SVG render", StringComparison.OrdinalIgnoreCase) >= 0)
                return "正在渲染全库 SVG";
            if (line.IndexOf("Individual-symbol library export", StringComparison.OrdinalIgnoreCase) >= 0)
                return "正在导出单符号库";
            if (IsWarningLine(line)) return "转换日志包含警告";
            return "正在运行转换流程";
        }

        /// <summary>
        /// A line counts as a warning if it starts with "WARNING:" in any case, or if it contains
        /// the Chinese word for warning anywhere.
        /// </summary>
        private static bool IsWarningLine(string line)
        {
            return line.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase) ||
                line.IndexOf("警告", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Checked once before hashing; after that, cancellation is detected only by the polling
        /// loop in RunBackend.
        /// </summary>
        private void CheckCancellation()
        {
            if (_isCancellationRequested != null && _isCancellationRequested())
            {
                throw new OperationCanceledException();
            }
        }

        private void Report(string message, string detail)
        {
            if (_progress != null) _progress(new ConversionProgress(message, detail));
        }
    }
}
