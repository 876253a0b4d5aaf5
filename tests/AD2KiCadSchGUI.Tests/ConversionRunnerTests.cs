/*
 * Runs ConversionRunner end to end on small SchLib files built in the test itself, with kicad-cli
 * taken from the KICAD_CLI environment variable or from a stubs folder above the test binaries.
 * Each test builds a runner whose progress callback appends to a shared locked list, calls
 * Convert, then checks the returned ConversionResult, the files on disk and the recorded messages
 * and details. xUnit creates a new instance for each test, so the constructor makes a fresh
 * temporary folder and Dispose deletes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace AD2KiCadSchGUI.Tests
{
    /// <summary>
    /// Runs the bundled AD2KiCadSch.ps1 through ConversionRunner the way MainForm's worker does,
    /// with the kicad-cli and PowerShell stand-ins.
    /// </summary>
    public class ConversionRunnerTests : IDisposable
    {
        private readonly string _folder;
        /// <summary>
        /// The cancellation predicate reads this list while Convert is still running, so every
        /// access locks it, and Messages and Details return copies taken under the lock.
        /// </summary>
        private readonly List<ConversionProgress> _reports = new List<ConversionProgress>();

        public ConversionRunnerTests()
        {
            // The GUID in "N" format (32 hex digits, no hyphens) keeps each test's folder apart
            // from other tests and from earlier runs.
            _folder = Path.Combine(Path.GetTempPath(), "AD2KiCadSchTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a file still held open cannot fail a test that has
            // already passed; other exception types still propagate.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        [Fact]
        public void TwoComponents_ConvertIntoLibraryAndSymbolFolder()
        {
            string source = WriteSchLib("Parts.SchLib", "RES", "CAP");
            string output = Path.Combine(_folder, "Parts.kicad_sym");

            ConversionResult result = CreateRunner(() => false).Convert(Request(source, output));

            Assert.Equal(output, result.OutputPath);
            Assert.Equal(ConversionRunner.BundledScriptPath, result.ScriptPath);
            Assert.Equal(Path.Combine(_folder, "Parts_symbols"), result.IndividualSymbolsDirectory);
            // The per-symbol files are expected in name order, so CAP comes before RES even though
            // RES was written first.
            Assert.Equal(new[] { "CAP.kicad_sym", "RES.kicad_sym" }, result.IndividualSymbolFiles.Select(Path.GetFileName));
            // Hashes must match exactly, so the result has to use the same uppercase hex form that
            // Sha256 below produces.
            Assert.Equal(Sha256(source), result.SourceSha256);
            Assert.Equal(Sha256(output), result.OutputSha256);
            Assert.Equal(new FileInfo(output).Length, result.OutputBytes);
            Assert.False(result.HadWarnings);
            Assert.Equal("转换完成", result.StatusMessage);

            string library = File.ReadAllText(output);
            Assert.StartsWith("(kicad_symbol_lib", library);
            Assert.Contains("(symbol \"RES\"", library);
            Assert.Contains("(symbol \"CAP\"", library);
            foreach (string name in new[] { "RES", "CAP" })
            {
                string single = File.ReadAllText(Path.Combine(result.IndividualSymbolsDirectory, name + ".kicad_sym"));
                Assert.StartsWith("(kicad_symbol_lib", single);
                Assert.Contains("(symbol \"" + name + "\"", single);
                // Each single-symbol file must hold only its own symbol; the ternary picks the
                // other name, whose absence is then checked.
                Assert.DoesNotContain(name == "RES" ? "(symbol \"CAP\"" : "(symbol \"RES\"", single);
            }

            // The four stages arrive in order, and the staging folder is gone.
            string[] stages = { "正在转换 Altium SchLib", "正在执行 KiCad 二次保存", "正在渲染全库 SVG", "正在导出单符号库" };
            List<string> messages = Messages();
            // IndexOf returns -1 for a stage that was never reported, and the next assert catches
            // that, printing every message joined by " | ".
            int[] positions = stages.Select(stage => messages.IndexOf(stage)).ToArray();
            Assert.All(positions, position => Assert.True(position >= 0, string.Join(" | ", messages)));
            // Sorting the positions and comparing them with the unsorted array proves that the
            // stages were first reported in the listed order.
            Assert.Equal(positions.OrderBy(position => position), positions);
            // The ".*" pattern matches directory names that start with a dot, so this asserts that
            // no hidden staging directory is left behind.
            Assert.Empty(Directory.GetDirectories(_folder, ".*"));
        }

        [Fact]
        public void AwkwardNames_AreRenamedWithWarningsAndLoggedAsUtf8()
        {
            string source = WriteSchLib("Odd.SchLib", "A/B", "a_b", "运放/1");
            string output = Path.Combine(_folder, "Odd.kicad_sym");

            ConversionResult result = CreateRunner(() => false).Convert(Request(source, output));

            // The "/" becomes "_" in file names, and "a_b" clashes with "A_B" when case is
            // ignored, so it gets the suffix "_2".
            Assert.Equal(new[] { "A_B.kicad_sym", "a_b_2.kicad_sym", "运放_1.kicad_sym" },
                result.IndividualSymbolFiles.Select(Path.GetFileName));
            Assert.True(result.HadWarnings);
            Assert.Equal("转换完成，但日志中有警告", result.StatusMessage);
            List<string> details = Details();
            Assert.Contains(details, line => line.StartsWith("WARNING:") && line.Contains("\"A/B\"") && line.Contains("A_B.kicad_sym"));
            Assert.Contains(details, line => line.StartsWith("WARNING:") && line.Contains("\"运放/1\"") && line.Contains("运放_1.kicad_sym"));
            // The renamed file still holds the symbol under its original name, slash included.
            Assert.Contains("(symbol \"运放/1\"", File.ReadAllText(Path.Combine(result.IndividualSymbolsDirectory, "运放_1.kicad_sym")));
        }

        [Fact]
        public void SchLibWithoutComponents_FailsWithTheScriptMessage()
        {
            // With no component names, the file contains only the header record.
            string source = WriteSchLib("Empty.SchLib");
            string output = Path.Combine(_folder, "Empty.kicad_sym");

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(
                () => CreateRunner(() => false).Convert(Request(source, output)));

            // The exception message carries both the exit code and the script's own error text.
            Assert.Contains("退出码 1", error.Message);
            Assert.Contains("no symbols found in Empty.SchLib", error.Message);
            // A failed run leaves no library, no per-symbol folder and no hidden staging folder.
            Assert.False(File.Exists(output));
            Assert.False(Directory.Exists(ConversionRunner.GetIndividualSymbolsDirectory(output)));
            Assert.Empty(Directory.GetDirectories(_folder, ".*"));
        }

        [Fact]
        public void CancelDuringTheBackend_EndsCancelledOrWithThePublishedResult()
        {
            string source = WriteSchLib("Cancel.SchLib", "RES", "CAP");
            string output = Path.Combine(_folder, "Cancel.kicad_sym");
            // Cancel is asked for as soon as the first stage line arrives, as a click would.
            ConversionRunner runner = CreateRunner(() => Messages().Contains("正在转换 Altium SchLib"));

            // Either outcome is accepted, because timing decides whether the cancel request lands
            // before or after the output is published.
            ConversionResult result = null;
            try
            {
                result = runner.Convert(Request(source, output));
            }
            catch (OperationCanceledException)
            {
                // The library is published last, so a cancelled run never leaves it behind.
                Assert.False(File.Exists(output));
            }

            Assert.Contains("正在转换 Altium SchLib", Messages());
            if (result != null)
            {
                // A cancel that arrives too late still returns the full two-symbol result, flagged
                // with warnings and this status.
                Assert.Equal("取消请求到达时输出已经发布", result.StatusMessage);
                Assert.True(result.HadWarnings);
                Assert.Equal(2, result.IndividualSymbolFiles.Length);
            }
        }

        private ConversionRunner CreateRunner(Func<bool> isCancellationRequested)
        {
            // The lock here pairs with the locks in Messages and Details.
            return new ConversionRunner(
                progress => { lock (_reports) _reports.Add(progress); },
                isCancellationRequested);
        }

        private List<string> Messages()
        {
            lock (_reports) return _reports.Select(report => report.Message).ToList();
        }

        private List<string> Details()
        {
            lock (_reports) return _reports.Where(report => report.Detail != null).Select(report => report.Detail).ToList();
        }

        private static ConversionRequest Request(string source, string output)
        {
            // Only these three properties are set; every other request property keeps its default.
            return new ConversionRequest { SourcePath = source, OutputPath = output, KicadCliPath = CliPath() };
        }

        private static string CliPath()
        {
            string fromEnvironment = Environment.GetEnvironmentVariable("KICAD_CLI");
            if (!string.IsNullOrEmpty(fromEnvironment)) return fromEnvironment;
            // GetFullPath resolves the three ".." segments, giving stubs\kicad-cli.exe three
            // levels above the test binaries' base directory.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "kicad-cli.exe"));
        }

        /// <summary>
        /// Writes the records the kicad-cli stand-in reads from a SchLib: per component a
        /// RECORD=1 header (names in UTF-8), a designator and two pins, separated by NUL bytes.
        /// </summary>
        private string WriteSchLib(string fileName, params string[] components)
        {
            // Every record starts with "|" and ends with a NUL byte, and the header record comes
            // first.
            StringBuilder records = new StringBuilder("|HEADER=Protel for Windows - Schematic Library Editor Binary File Version 5.0\0");
            foreach (string name in components)
            {
                // The name is appended unescaped, both as LIBREFERENCE and inside the description,
                // so slashes and non-ASCII characters reach the converter unchanged.
                records.Append("|RECORD=1|%UTF8%LIBREFERENCE=" + name + "|COMPONENTDESCRIPTION=" + name + " part\0");
                records.Append("|RECORD=34|TEXT=U?\0");
                // Each component gets two pins: IN at X=0 with ELECTRICAL=0, and OUT at X=200 with
                // ELECTRICAL=2.
                records.Append("|RECORD=2|NAME=IN|DESIGNATOR=1|LOCATION.X=0|LOCATION.Y=0|ELECTRICAL=0\0");
                records.Append("|RECORD=2|NAME=OUT|DESIGNATOR=2|LOCATION.X=200|LOCATION.Y=0|ELECTRICAL=2\0");
            }
            string path = Path.Combine(_folder, fileName);
            // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
            // "|HEADER" bytes.
            File.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(records.ToString()));
            return path;
        }

        private static string Sha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // The 32-byte digest becomes 64 uppercase hex characters, two for each byte.
                return string.Concat(sha256.ComputeHash(File.ReadAllBytes(path)).Select(value => value.ToString("X2")));
            }
        }
    }
}
