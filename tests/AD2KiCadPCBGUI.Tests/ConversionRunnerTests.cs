using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace AD2KiCadPCBGUI.Tests
{
    public sealed class ConversionRunnerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ad2kicadpcb-" + Guid.NewGuid().ToString("N"));
        private readonly List<ConversionProgress> _progress = new List<ConversionProgress>();
        private bool _cancel;

        public ConversionRunnerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ConvertWritesSafeUniqueFilesAndReport()
        {
            QueueEntry entry = Entry("Parts", "R0603", "SOT:23", "r0603");

            ConversionResult result = Runner().Convert(entry);

            Assert.Equal(new object[] { "9.0.0", 3, 3, 2, true },
                new object[] { result.KicadVersion, result.SourceCount, result.OutputCount, result.RenamedCount, result.HadWarnings });
            Assert.Equal(new[] { "R0603.kicad_mod", "SOT_23.kicad_mod", "ad2kicadpcb-report.json", "r0603_2.kicad_mod" },
                Directory.GetFiles(entry.OutputPath).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Contains("(footprint \"SOT:23\"", File.ReadAllText(Path.Combine(entry.OutputPath, "SOT_23.kicad_mod")));
            Assert.Equal(new[] { "1/3 R0603", "2/3 SOT:23", "3/3 r0603" },
                _progress.Where(p => p.Current > 0).Select(p => p.Current + "/" + p.Total + " " + p.Detail));
            Assert.Equal(new[] { "Parts.PcbLib", "Parts.pretty" },
                Directory.GetFileSystemEntries(_folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void ExistingOutputIsRefusedBeforePowerShellStarts()
        {
            QueueEntry entry = Entry("Parts", "R0603");
            Directory.CreateDirectory(entry.OutputPath);

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Runner().Convert(entry));

            Assert.StartsWith("输出已经存在，请移除队列中的冲突项", error.Message);
            Assert.Empty(_progress);
        }

        [Fact]
        public void EmptyLibraryFailsWithScriptMessageAndLeavesNoStaging()
        {
            QueueEntry entry = Entry("Empty");

            InvalidOperationException error = Assert.Throws<InvalidOperationException>(() => Runner().Convert(entry));

            Assert.Contains("no footprints found in Empty.PcbLib", error.Message);
            Assert.Equal(new[] { entry.SourcePath }, Directory.GetFileSystemEntries(_folder));
        }

        [Fact]
        public void CancelDuringRunEndsInOperationCanceled()
        {
            QueueEntry entry = Entry("Many", Enumerable.Range(1, 400).Select(i => "P" + i).ToArray());
            ConversionRunner runner = new ConversionRunner(
                Environment.GetEnvironmentVariable("KICAD_CLI"),
                delegate(ConversionProgress progress) { _cancel |= progress.Current > 0; },
                delegate { return _cancel; });

            Assert.Throws<OperationCanceledException>(() => runner.Convert(entry));
            Assert.False(Directory.Exists(entry.OutputPath));
        }

        private ConversionRunner Runner()
        {
            return new ConversionRunner(
                Environment.GetEnvironmentVariable("KICAD_CLI"),
                delegate(ConversionProgress progress) { lock (_progress) { _progress.Add(progress); } },
                delegate { return _cancel; });
        }

        /// <summary>
        /// Writes NAME.PcbLib holding one PATTERN record per footprint and queues it as the window
        /// does, with NAME.pretty beside it.
        /// </summary>
        private QueueEntry Entry(string name, params string[] patterns)
        {
            StringBuilder records = new StringBuilder("\u00d0\u00cf\u0011\u00e0");
            foreach (string pattern in patterns)
            {
                records.Append("|PATTERN=" + pattern + "|DESCRIPTION=Test|\0");
            }
            QueueEntry entry = new QueueEntry();
            entry.SourcePath = Path.Combine(_folder, name + ".PcbLib");
            entry.OutputPath = Path.Combine(_folder, name + ".pretty");
            File.WriteAllBytes(entry.SourcePath, Encoding.GetEncoding(28591).GetBytes(records.ToString()));
            return entry;
        }
    }
}
