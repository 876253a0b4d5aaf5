using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using static KiCadTools.CommandLine;

namespace KiCadTools
{
    /// <summary>
    /// 显式设置 100% DPI 基准，并确保高 DPI 显示器上的缩放后尺寸可恢复。
    /// </summary>
    internal class ResponsiveForm : Form
    {
        private bool _scaled;

        /// <summary>
        /// The guard applies the 96 DPI baseline once. Sizes designed at 100% are scaled to the
        /// current DPI without compounding if this runs again.
        /// </summary>
        protected override void OnCreateControl()
        {
            if (!_scaled)
            {
                _scaled = true;
                AutoScaleMode = AutoScaleMode.Dpi;
                AutoScaleDimensions = new SizeF(96F, 96F);
                PerformAutoScale();
            }

            base.OnCreateControl();
        }

        protected override void OnLoad(EventArgs e)
        {
            FitToWorkingArea();
            base.OnLoad(e);
        }

#if !MONO
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            // The base call applies the new DPI's suggested bounds first; the result is then
            // clamped to the screen.
            base.OnDpiChanged(e);
            FitToWorkingArea();
        }
#endif

        private void FitToWorkingArea()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;

            // The minimum is capped by the working area so it can never force the window larger
            // than the screen.
            MinimumSize = new Size(Math.Min(320, area.Width), Math.Min(240, area.Height));
            Bounds = FitBounds(Bounds, area);
        }

        /// <summary>
        /// The result is shrunk to fit the area, then moved so it lies fully inside. Min before Max
        /// keeps the top-left corner visible. For example, in area 0,0,1920×1040, bounds at x 1800
        /// with width 400 move to x 1520.
        /// </summary>
        internal static Rectangle FitBounds(Rectangle bounds, Rectangle area)
        {
            int width = Math.Min(bounds.Width, area.Width);
            int height = Math.Min(bounds.Height, area.Height);

            return new Rectangle(
                Math.Max(area.Left, Math.Min(bounds.Left, area.Right - width)),
                Math.Max(area.Top, Math.Min(bounds.Top, area.Bottom - height)),
                width,
                height);
        }
    }
}

namespace AD2KiCadPCBGUI
{
    internal sealed class QueueEntry
    {
        public string SourcePath;
        public string OutputPath;
        public string State;
        public string Detail;
        public bool IsDirectoryOutput;
        public ConversionResult Result;
    }

    internal sealed class ConversionProgress
    {
        public string Message;
        public string Detail;
        public int Current;
        public int Total;

        public ConversionProgress(string message, string detail, int current, int total)
        {
            Message = message;
            Detail = detail;
            Current = current;
            Total = total;
        }
    }

    internal sealed class BatchOptions
    {
        public List<QueueEntry> Entries;
        public string KicadCliPath;
    }

    internal sealed class ConversionResult
    {
        public string SourcePath;
        public string OutputPath;
        public string ReportPath;
        public string KicadVersion;
        public int SourceCount;
        public int OutputCount;
        public int RenamedCount;
        public bool HadWarnings;
        public string StatusMessage;
        public Dictionary<string, object> Report;
    }

    internal sealed class CommandResult
    {
        public int ExitCode;
        public string StandardOutput;
        public string StandardError;
        public bool HadWarnings;

        /// <summary>
        /// Each stream is trimmed. If one is empty, the other is returned alone without a
        /// separating newline.
        /// </summary>
        public string CombinedOutput
        {
            get
            {
                string output = (StandardOutput ?? string.Empty).Trim();
                string error = (StandardError ?? string.Empty).Trim();

                if (output.Length == 0)
                {
                    return error;
                }

                if (error.Length == 0)
                {
                    return output;
                }

                return output + Environment.NewLine + error;
            }
        }
    }

    /// <summary>
    /// 后台转换器。WinForms UI 线程只创建本类并订阅进度事件，避免所有转换细节混在界面代码中。
    /// </summary>
    internal sealed class ConversionRunner
    {
        private readonly string _kicadCliPath;
        private readonly Action<ConversionProgress> _progress;
        private readonly Func<bool> _cancelRequested;

        /// <summary>
        /// Both callbacks may be null. The progress callback is invoked from background threads,
        /// never the UI thread.
        /// </summary>
        public ConversionRunner(
            string kicadCliPath,
            Action<ConversionProgress> progress,
            Func<bool> cancelRequested)
        {
            _kicadCliPath = KiCadTools.KiCadEnvironment.ValidateCliPath(kicadCliPath);
            _progress = progress;
            _cancelRequested = cancelRequested;
        }

        public ConversionResult Convert(QueueEntry entry)
        {
            string source = ResolveExistingFile(entry.SourcePath, "源 PcbLib");
            string output = Path.GetFullPath(entry.OutputPath);

            ValidateExtensions(source, output);

            // An existing output is refused up front, so the output directory checked after the
            // run is one this job's script was asked to create.
            if (File.Exists(output) || Directory.Exists(output))
            {
                throw new InvalidOperationException(
                    "输出已经存在，请移除队列中的冲突项：\r\n" + output);
            }

            string outputParent = Path.GetDirectoryName(output);

            // GetDirectoryName returns null for a root path. Either way, only the .pretty folder
            // itself is created, never its parent.
            if (string.IsNullOrWhiteSpace(outputParent) || !Directory.Exists(outputParent))
            {
                throw new InvalidOperationException("输出目录不存在：\r\n" + outputParent);
            }

            string powershell = KiCadTools.KiCadEnvironment.PowerShellPath;
            ResolveExistingFile(powershell, "Windows PowerShell");
            KiCadTools.KiCadEnvironment.ValidateCliPath(_kicadCliPath);
            ResolveExistingFile(BackendPath, "附带转换脚本");
            ResolveExistingFile(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KiCadEnvironment.ps1"),
                "附带环境脚本");
            CheckCancellation();

            Report("正在校验 KiCad 环境", _kicadCliPath, 0, 0);

            // The name is derived from the full output path upper-cased, so paths differing only
            // in letter case share one lock. "Local\" limits it to the current session. Only the
            // first 24 of the 64 hex characters are kept.
            string mutexName = "Local\\AD2KiCadPCBGUI-" + ComputeTextSha256(output.ToUpperInvariant()).Substring(0, 24);

            using (Mutex outputLock = new Mutex(false, mutexName))
            {
                bool lockAcquired = false;

                try
                {
                    try
                    {
                        // A zero timeout makes this a try-lock: a second job for the same output
                        // fails at once instead of waiting behind the first.
                        lockAcquired = outputLock.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex is still acquired by this wait; the previous owner
                        // ended without releasing it, so this job now owns it.
                        lockAcquired = true;
                    }

                    if (!lockAcquired)
                    {
                        throw new InvalidOperationException(
                            "另一个任务正在使用相同输出路径。\r\n" + output);
                    }

                    // The hash is taken before the script starts, so a change to the source during
                    // conversion is detected afterwards, including on the cancellation path.
                    string sourceHashBefore = ComputeFileSha256(source);
                    CommandResult commandResult;

                    try
                    {
                        commandResult = RunBackend(powershell, source, output);
                    }
                    catch (OperationCanceledException)
                    {
                        // The cancel request can arrive after the script has already published the
                        // folder and report. If the source hash is still unchanged, the finished
                        // output is returned, flagged with warnings, rather than reported as
                        // cancelled.
                        string cancellationReport = Path.Combine(output, "ad2kicadpcb-report.json");

                        if (Directory.Exists(output) && File.Exists(cancellationReport) &&
                            string.Equals(sourceHashBefore, ComputeFileSha256(source),
                                StringComparison.Ordinal))
                        {
                            return CreateResult(source, output, ReadReport(cancellationReport),
                                true, "取消请求到达时输出已经发布");
                        }

                        throw;
                    }

                    if (commandResult.ExitCode != 0)
                    {
                        string detail = commandResult.CombinedOutput;

                        if (string.IsNullOrWhiteSpace(detail))
                        {
                            detail = "转换脚本未返回错误文本。";
                        }

                        throw new InvalidOperationException(
                            "转换失败，PowerShell 退出码 " + commandResult.ExitCode + "。\r\n\r\n" + detail);
                    }

                    if (!Directory.Exists(output))
                    {
                        throw new InvalidOperationException(
                            "转换脚本正常退出，但没有生成预期输出：\r\n" + output);
                    }

                    if (!string.Equals(sourceHashBefore, ComputeFileSha256(source), StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("转换期间源 PcbLib 发生变化。");
                    }

                    string reportPath = Path.Combine(output, "ad2kicadpcb-report.json");
                    return CreateResult(
                        source,
                        output,
                        ReadReport(reportPath),
                        commandResult.HadWarnings,
                        commandResult.HadWarnings ? "完成，但日志中有警告" : "完成并通过校验");
                }
                finally
                {
                    // ReleaseMutex throws when the calling thread does not own the mutex. Convert
                    // must therefore acquire and release on the same thread, and release only
                    // after a successful acquire.
                    if (lockAcquired)
                    {
                        outputLock.ReleaseMutex();
                    }
                }
            }
        }

        public static string BackendPath
        {
            // Resolved from the application folder, not the current directory. The script's
            // working directory is set to the same folder.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AD2KiCadPCB.ps1"); }
        }

        private CommandResult RunBackend(string powershell, string source, string output)
        {
            Report("正在转换封装库", Path.GetFileName(source), 0, 0);

            string[] arguments = new string[]
            {
                "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
                "-File", BackendPath,
                "-KicadCliPath", _kicadCliPath,
                "-SourcePcbLib", source,
                "-OutputPretty", output
            };

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = powershell;
            startInfo.Arguments = JoinArguments(arguments);
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;
            // Removed so the child PowerShell builds its own module path instead of inheriting the
            // launching process's.
            startInfo.EnvironmentVariables.Remove("PSModulePath");
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            // Both streams are decoded as UTF-8 without a BOM, so the script must write UTF-8 for
            // non-ASCII text to arrive intact.
            startInfo.StandardOutputEncoding = new UTF8Encoding(false);
            startInfo.StandardErrorEncoding = new UTF8Encoding(false);

            StringBuilder stdout = new StringBuilder();
            StringBuilder stderr = new StringBuilder();
            // The stdout and stderr handlers run on separate thread-pool threads. This lock guards
            // both buffers; HandleBackendLine runs outside it, so the progress callback can be
            // entered from two threads at once.
            object outputLock = new object();
            bool warnings = false;

            ManualResetEvent outputClosed = new ManualResetEvent(false);
            ManualResetEvent errorClosed = new ManualResetEvent(false);

            using (Process process = new Process())
            {
                process.StartInfo = startInfo;

                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    // A null Data marks end of stream for that pipe and carries no text.
                    if (e.Data == null)
                    {
                        outputClosed.Set();
                        return;
                    }

                    lock (outputLock)
                    {
                        stdout.AppendLine(e.Data);
                    }

                    if (IsWarningLine(e.Data))
                    {
                        warnings = true;
                    }

                    HandleBackendLine(e.Data);
                };

                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
                {
                    if (e.Data == null)
                    {
                        errorClosed.Set();
                        return;
                    }

                    lock (outputLock)
                    {
                        stderr.AppendLine(e.Data);
                    }

                    if (IsWarningLine(e.Data))
                    {
                        warnings = true;
                    }

                    HandleBackendLine(e.Data);
                };

                if (!process.Start())
                {
                    throw new InvalidOperationException("无法启动 Windows PowerShell。");
                }

                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                bool cancelled = false;

                // Polling every 100 ms is what lets a cancel request take effect while the script
                // is running.
                while (!process.WaitForExit(100))
                {
                    if (_cancelRequested != null && _cancelRequested())
                    {
                        cancelled = true;
                        // taskkill /T also ends child processes started by the script, which
                        // Process.Kill on .NET Framework leaves running.
                        KillProcessTree(process.Id);
                        break;
                    }
                }

                // After the tree kill, the process gets up to 10 s to exit before a direct Kill.
                // Another 5 s follows before the job gives up.
                if (!process.HasExited && !process.WaitForExit(10000))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch
                    {
                        // Process may exit between HasExited and Kill.
                    }
                }

                if (!process.HasExited && !process.WaitForExit(5000))
                {
                    throw new InvalidOperationException(
                        "无法终止转换进程；请在任务管理器中结束对应的 PowerShell/KiCad 进程。");
                }

                // process.WaitForExit() 和异步读取事件的触发不一定按 stdout、stderr 的 EOF
                // 严格顺序发生。即使主流程已检测到进程退出，也要有界等待两个读取器都到达 EOF，
                // 避免最后一行输出或警告只完成捕获但尚未追加到结果缓冲区。
                // 只关闭已到达 EOF 的事件：超时后迟到的 EOF 回调仍会调用 Set，对已关闭的句柄会抛出异常。
                if (outputClosed.WaitOne(5000)) { outputClosed.Close(); }
                if (errorClosed.WaitOne(5000)) { errorClosed.Close(); }

                // Cancellation is raised only after the process has exited and both readers are
                // drained, so the caller can inspect the output folder safely.
                if (cancelled)
                {
                    throw new OperationCanceledException();
                }

                CommandResult result = new CommandResult();
                result.ExitCode = process.ExitCode;

                lock (outputLock)
                {
                    result.StandardOutput = stdout.ToString();
                    result.StandardError = stderr.ToString();
                }

                result.HadWarnings = warnings;
                return result;
            }
        }

        private void HandleBackendLine(string line)
        {
            // Event lines are tab separated: "AD2KICADPCB_EVENT\tSTART\t<total>" or
            // "AD2KICADPCB_EVENT\tFOOTPRINT\t<current>\t<total>\t<JSON string>".
            const string startPrefix = "AD2KICADPCB_EVENT\tSTART\t";
            const string footprintPrefix = "AD2KICADPCB_EVENT\tFOOTPRINT\t";

            if (line.StartsWith(startPrefix, StringComparison.Ordinal))
            {
                int total;
                if (int.TryParse(line.Substring(startPrefix.Length), out total))
                {
                    Report("正在枚举封装", "共 " + total.ToString("N0") + " 个封装", 0, total);
                }

                return;
            }

            if (line.StartsWith(footprintPrefix, StringComparison.Ordinal))
            {
                // A limit of 5 keeps any tabs inside the name in parts[4]. For example,
                // "…\tFOOTPRINT\t3\t120\t\"SOIC-8\"" reports 3/120 and shows SOIC-8.
                string[] parts = line.Split(new char[] { '\t' }, 5);
                int current;
                int total;

                if (parts.Length >= 5 &&
                    int.TryParse(parts[2], out current) && int.TryParse(parts[3], out total))
                {
                    Report("正在转换封装 " + current.ToString("N0") + "/" + total.ToString("N0"),
                        DecodeEventText(parts[4]), current, total);
                }

                // A malformed event line is dropped rather than shown as plain output.
                return;
            }

            // Any other line is shown verbatim. Current and total of 0 mean no count is known.
            Report("正在运行转换流程", line, 0, 0);
        }

        private void Report(string message, string detail, int current, int total)
        {
            if (_progress != null)
            {
                _progress(new ConversionProgress(message, detail, current, total));
            }
        }

        private void CheckCancellation()
        {
            if (_cancelRequested != null && _cancelRequested())
            {
                throw new OperationCanceledException();
            }
        }

        private static Dictionary<string, object> ReadReport(string path)
        {
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("未找到转换报告：\r\n" + path);
            }

            string json = File.ReadAllText(path, Encoding.UTF8);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The serializer's default limit of 2,097,152 characters would make large reports
            // throw.
            serializer.MaxJsonLength = int.MaxValue;

            // Only a top-level JSON object is accepted. An array or a scalar yields null here and
            // is rejected.
            Dictionary<string, object> report =
                serializer.DeserializeObject(json) as Dictionary<string, object>;

            if (report == null)
            {
                throw new InvalidOperationException("转换报告格式无效：\r\n" + path);
            }

            return report;
        }

        private static ConversionResult CreateResult(
            string source,
            string output,
            Dictionary<string, object> report,
            bool hadWarnings,
            string statusMessage)
        {
            ConversionResult result = new ConversionResult();
            result.SourcePath = source;
            result.OutputPath = output;
            result.ReportPath = Path.Combine(output, "ad2kicadpcb-report.json");
            result.Report = report;
            result.KicadVersion = GetString(report, "kicad_version");
            result.SourceCount = GetInt(report, "source_count");
            result.OutputCount = GetInt(report, "output_count");
            result.RenamedCount = GetInt(report, "renamed_count");
            result.HadWarnings = hadWarnings;
            result.StatusMessage = statusMessage;
            return result;
        }

        /// <summary>
        /// Event text is a JSON string literal. If it does not parse, the raw text is shown instead
        /// of failing the run.
        /// </summary>
        private static string DecodeEventText(string jsonText)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                return serializer.Deserialize<string>(jsonText);
            }
            catch
            {
                return jsonText;
            }
        }

        private static string GetString(Dictionary<string, object> report, string key)
        {
            object value;

            if (!report.TryGetValue(key, out value) || value == null)
            {
                return string.Empty;
            }

            return System.Convert.ToString(value);
        }

        /// <summary>
        /// A missing or null key gives 0. Non-numeric text or a value outside the Int32 range
        /// throws.
        /// </summary>
        private static int GetInt(Dictionary<string, object> report, string key)
        {
            object value;

            if (!report.TryGetValue(key, out value) || value == null)
            {
                return 0;
            }

            return System.Convert.ToInt32(value);
        }

        private static string ResolveExistingFile(string value, string label)
        {
            string path;

            try
            {
                path = Path.GetFullPath(value);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(label + "路径无效。\r\n" + ex.Message);
            }

            if (!File.Exists(path))
            {
                throw new FileNotFoundException(label + "不存在。", path);
            }

            return path;
        }

        private static void ValidateExtensions(string source, string output)
        {
            if (!string.Equals(Path.GetExtension(source), ".PcbLib", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("源文件必须使用 .PcbLib 扩展名。");
            }

            if (!string.Equals(Path.GetExtension(output), ".pretty", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("输出目录必须使用 .pretty 扩展名。");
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
            // Two uppercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
            StringBuilder builder = new StringBuilder(bytes.Length * 2);

            foreach (byte value in bytes)
            {
                builder.Append(value.ToString("X2"));
            }

            return builder.ToString();
        }

        private static bool IsWarningLine(string line)
        {
            // 警告语是用户可显示内容；以英文前缀独立识别关键警告，避免界面语言变化后丢失警告指示。
            return line.StartsWith("WARNING:", StringComparison.OrdinalIgnoreCase) ||
                line.IndexOf("警告", StringComparison.Ordinal) >= 0;
        }

        private static void KillProcessTree(int processId)
        {
            // If taskkill is not found, only the Process.Kill fallback in RunBackend remains, and
            // it reaches the PowerShell process alone.
            string windows = Environment.GetEnvironmentVariable("WINDIR");
            string taskkill = Path.Combine(windows ?? string.Empty, "System32", "taskkill.exe");

            if (!File.Exists(taskkill))
            {
                return;
            }

            try
            {
                ProcessStartInfo taskkillInfo = new ProcessStartInfo(
                    taskkill, "/PID " + processId + " /T /F");
                taskkillInfo.UseShellExecute = false;
                taskkillInfo.CreateNoWindow = true;
                taskkillInfo.RedirectStandardOutput = true;
                taskkillInfo.RedirectStandardError = true;

                using (Process killer = Process.Start(taskkillInfo))
                {
                    if (killer != null)
                    {
                        killer.StandardOutput.ReadToEnd();
                        killer.StandardError.ReadToEnd();
                        killer.WaitForExit(10000);
                    }
                }
            }
            catch
            {
                // Process.Kill is still used, so this is best-effort child cleanup only.
            }
        }
    }
}
