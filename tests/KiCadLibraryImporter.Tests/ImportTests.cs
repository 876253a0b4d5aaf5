/*
 * Integration tests for the library importer. Each test builds a fresh temporary project holding
 * library Lib and a package holding library Vendor, then drives ImportInspector and ImportRunner
 * in dry-run or apply mode. Snapshots of every project file, with its content, prove when nothing
 * was written. An apply run takes the fingerprint returned by an earlier dry run, and all progress
 * reports from every run in a test go into one shared list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace KiCadLibraryImporter.Tests
{
    public sealed class ImportTests : IDisposable
    {
        /// <summary>
        /// Opening line of every symbol library written here; each file is closed with a trailing
        /// ")".
        /// </summary>
        private const string Header = "(kicad_symbol_lib (version 20211014) (generator kicad_symbol_editor)\n";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "kicad-import-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        private readonly string _package;
        /// <summary>
        /// ImportRunner receives _progress.Add as its callback, so reports from several runs in one
        /// test pile up in this list.
        /// </summary>
        private readonly List<ImportProgress> _progress = new List<ImportProgress>();

        /// <summary>
        /// Project: Lib.kicad_sym (OLD), Lib.pretty (SOT23), both library tables. Package: two
        /// symbols, footprints QFN16 (with a model) and SOT23 (already in the target), one model.
        /// </summary>
        public ImportTests()
        {
            _project = Path.Combine(_root, "project");
            _package = Path.Combine(_root, "package");
            // The existing symbol OLD lets the apply test check that earlier content survives the
            // merge.
            Write(_project, "Lib.kicad_sym", Header + Symbol("OLD", "Lib:SOT23") + ")\n");
            Write(_project, "Lib.pretty/SOT23.kicad_mod", "(footprint \"SOT23\" (layer \"F.Cu\"))\n");
            Write(_project, "sym-lib-table", "(sym_lib_table\n  (lib (name \"Lib\")(type \"KiCad\")(uri \"${KIPRJMOD}/Lib.kicad_sym\"))\n)\n");
            Write(_project, "fp-lib-table", "(fp_lib_table\n  (lib (name \"Lib\")(type \"KiCad\")(uri \"${KIPRJMOD}/Lib.pretty\"))\n)\n");
            // AMP1 names its footprint with the Vendor: prefix and REG2 with a bare name. The
            // apply test expects both to end up as Lib: references.
            Write(_package, "Vendor.kicad_sym", Header + Symbol("AMP1", "Vendor:QFN16") + Symbol("REG2", "SOT23") + ")\n");
            // The model path is absolute and outside the package. After apply it is expected to
            // become ${KIPRJMOD}/Lib.3dmodels/QFN16.step.
            Write(_package, "Vendor.pretty/QFN16.kicad_mod", "(footprint \"QFN16\" (layer \"F.Cu\")\n  (model \"C:/vendor/3d/QFN16.step\" (offset (xyz 0 0 0)))\n)\n");
            // B.Cu differs from the project's F.Cu copy, which shows whether the existing
            // footprint was overwritten or reused.
            Write(_package, "Vendor.pretty/SOT23.kicad_mod", "(footprint \"SOT23\" (layer \"B.Cu\"))\n");
            Write(_package, "Vendor.3dmodels/QFN16.step", "ISO-10303-21; QFN16\n");
        }

        public void Dispose() { Directory.Delete(_root, true); }

        private static string Symbol(string name, string footprint)
        {
            // Apply-test assertions match this exact text, spacing included, so changing the
            // layout breaks their Contains checks.
            return "  (symbol \"" + name + "\" (in_bom yes) (on_board yes)\n    (property \"Reference\" \"U\" (id 0) (at 0 0 0))\n" +
                "    (property \"Footprint\" \"" + footprint + "\" (id 2) (at 0 0 0) (effects hide))\n  )\n";
        }

        private static void Write(string root, string relative, string text)
        {
            string path = Path.Combine(root, relative);
            // Relative paths such as Lib.pretty/SOT23.kicad_mod need their parent folders created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        private ImportRequest Request(bool reuse = true, string fingerprint = null)
        {
            // KiCadCliPath is null when KICAD_CLI is unset. Reuse defaults to true, which lets the
            // package's SOT23 match the one already in the project.
            return new ImportRequest {
                SourceRoot = _package, ProjectRoot = _project, LibraryName = "Lib",
                KiCadCliPath = Environment.GetEnvironmentVariable("KICAD_CLI"),
                ReuseExistingFootprints = reuse, ExpectedFingerprint = fingerprint
            };
        }

        private BackendResult Run(ImportRequest request, ImportRunMode mode)
        {
            return new ImportRunner(_progress.Add).Execute(request, mode);
        }

        private string Snapshot()
        {
            // Files are sorted by ordinal path so the string is stable across runs. Any added,
            // removed or edited file changes the result.
            return string.Join("\n", Directory.GetFiles(_project, "*", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal)
                .Select(path => path + "=" + File.ReadAllText(path)));
        }

        [Fact]
        public void DryRunListsThePackageAndLeavesTheProjectUnchanged()
        {
            string before = Snapshot();
            LocalInspectionResult inspection = ImportInspector.Inspect(Request());
            BackendResult result = Run(Request(), ImportRunMode.DryRun);

            Assert.Equal(new[] { "SOT23" }, inspection.ExistingFootprints);
            Assert.True(result.Success);
            Assert.Equal(new[] { "AMP1", "REG2" }, result.Symbols);
            Assert.Equal(new[] { "QFN16", "SOT23" }, result.Footprints);
            Assert.Equal(new[] { "SOT23" }, result.ReusedFootprints);
            Assert.Equal(new[] { "QFN16.step" }, result.Models);
            // Only the length of the fingerprint, 64 characters, is checked, not its value.
            Assert.Equal(64, result.InputFingerprint.Length);
            Assert.Contains(_progress, progress => progress.Channel == "stage");
            Assert.Contains(_progress, progress => progress.Channel == "warning");
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void ApplyAddsAssetsRewritesReferencesAndKeepsTheOriginalInTheBackup()
        {
            // RES3 points at a footprint in another library, and the test expects that reference
            // to be left as it is.
            Write(_package, "Vendor.kicad_sym", Header + Symbol("AMP1", "Vendor:QFN16") + Symbol("RES3", "Resistor_SMD:R_0805_2012Metric") + Symbol("REG2", "SOT23") + ")\n");
            string original = File.ReadAllText(Path.Combine(_project, "Lib.kicad_sym"));
            // The dry run's fingerprint becomes ExpectedFingerprint, which apply requires to
            // match.
            string fingerprint = Run(Request(), ImportRunMode.DryRun).InputFingerprint;
            BackendResult result = Run(Request(true, fingerprint), ImportRunMode.Apply);

            Assert.True(result.Applied && result.StateVerified && result.FinalValidation);
            Assert.Equal(original, File.ReadAllText(Path.Combine(result.BackupDirectory, "Lib.kicad_sym")));
            // The backup folder is expected to sit directly inside the project root.
            Assert.Equal(_project, Path.GetDirectoryName(result.BackupDirectory));
            string symbols = File.ReadAllText(Path.Combine(_project, "Lib.kicad_sym"));
            Assert.Contains("(symbol \"OLD\"", symbols);
            Assert.Contains("\"AMP1\" (in_bom yes) (on_board yes)\n    (property \"Reference\" \"U\" (id 0) (at 0 0 0))\n    (property \"Footprint\" \"Lib:QFN16\"", symbols);
            Assert.Contains("(property \"Footprint\" \"Resistor_SMD:R_0805_2012Metric\" (id 2)", symbols);
            Assert.Contains("(property \"Footprint\" \"Lib:SOT23\" (id 2) (at 0 0 0) (effects hide))\n  )\n)", symbols);
            Assert.Contains("(model \"${KIPRJMOD}/Lib.3dmodels/QFN16.step\" (offset", File.ReadAllText(Path.Combine(_project, "Lib.pretty", "QFN16.kicad_mod")));
            // The F.Cu text proves the project's own SOT23 was kept rather than replaced by the
            // package's B.Cu copy.
            Assert.Equal("(footprint \"SOT23\" (layer \"F.Cu\"))\n", File.ReadAllText(Path.Combine(_project, "Lib.pretty", "SOT23.kicad_mod")));
            Assert.True(File.Exists(Path.Combine(_project, "Lib.3dmodels", "QFN16.step")));
        }

        [Fact]
        public void ApplyAfterThePackageChangedIsRefusedWithNothingWritten()
        {
            string fingerprint = Run(Request(), ImportRunMode.DryRun).InputFingerprint;
            // Only a model's content changes here, so the model bytes must feed into the
            // fingerprint for apply to be refused.
            Write(_package, "Vendor.3dmodels/QFN16.step", "ISO-10303-21; changed\n");
            string before = Snapshot();

            var failure = Assert.Throws<ImportRunException>(() => Run(Request(true, fingerprint), ImportRunMode.Apply));
            Assert.Equal("FingerprintMismatch", failure.Result.ErrorCode);
            Assert.False(failure.Result.Applied);
            Assert.Equal(before, Snapshot());
        }

        [Theory]
        [InlineData("Lib.3dmodels/QFN16.step", "ISO-10303-21; other\n", true, "ModelConflict")]
        [InlineData("Lib.kicad_sym", Header + "  (symbol \"REG2\")\n)\n", true, "SymbolConflict")]
        [InlineData("Lib.pretty/QFN16.kicad_mod", "(footprint \"QFN16\")\n", false, "FootprintConflict")]
        public void SameNameConflictsAreRefused(string file, string text, bool reuse, string code)
        {
            // Each case plants a different item under a name the package also uses. For the
            // footprint case reuse is off, so a name match is expected to be refused rather than
            // reused. The dry run alone is expected to catch all three.
            Write(_project, file, text);
            var failure = Assert.Throws<ImportRunException>(() => Run(Request(reuse), ImportRunMode.DryRun));
            Assert.Equal(code, failure.Result.ErrorCode);
            Assert.False(failure.Result.Success);
        }

        [Theory]
        [InlineData("package/Other.kicad_sym")]
        [InlineData("package/Vendor.pretty")]
        [InlineData("package/Other.3dmodels/")]
        [InlineData("project/Lib.kicad_sym")]
        [InlineData("project/Lib.pretty")]
        public void InspectRefusesAWrongPackageOrAMissingTarget(string change)
        {
            // An existing entry is deleted; a missing one is created (a folder when it ends in /).
            string path = Path.Combine(_root, change);
            // The cases add a second symbol library or a stray .3dmodels folder to the package, or
            // remove the package footprints or either project library. Each is expected to make
            // Inspect throw.
            if (Directory.Exists(path)) { Directory.Delete(path, true); }
            else if (File.Exists(path)) { File.Delete(path); }
            else if (change.EndsWith("/", StringComparison.Ordinal)) { Directory.CreateDirectory(path); }
            else { File.WriteAllText(path, Header + ")\n"); }
            Assert.Throws<InvalidOperationException>(() => ImportInspector.Inspect(Request()));
        }

        [Fact]
        public void InspectWarnsAboutLockFilesAndTables()
        {
            // Three changes follow: no footprint table, a symbol table without Lib, and a lock
            // file. Exactly three warnings are expected.
            File.Delete(Path.Combine(_project, "fp-lib-table"));
            Write(_project, "sym-lib-table", "(sym_lib_table\n  (lib (name \"Other\"))\n)\n");
            Write(_project, "project.kicad_sch.lck", string.Empty);

            LocalInspectionResult inspection = ImportInspector.Inspect(Request(false));
            Assert.Single(inspection.LockFiles);
            Assert.Equal(3, inspection.Warnings.Length);
            Assert.Equal(new[] { "SOT23" }, inspection.ExistingFootprints);
        }

        [Fact]
        public void DiscoverLibrariesListsOnlyPairs()
        {
            // Solo has no .pretty folder and Lonely has no .kicad_sym, so neither is listed.
            // mixed.kicad_sym and Mixed.pretty differ only in case and are expected to pair,
            // reported with the folder's spelling.
            Write(_project, "Solo.kicad_sym", Header + ")\n");
            Directory.CreateDirectory(Path.Combine(_project, "Lonely.pretty"));
            Write(_project, "mixed.kicad_sym", Header + ")\n");
            Directory.CreateDirectory(Path.Combine(_project, "Mixed.pretty"));

            Assert.Equal(new[] { "Lib", "Mixed" }, ImportInspector.DiscoverLibraries(_project));
            // A project folder that does not exist is expected to give an empty list rather than
            // an exception.
            Assert.Empty(ImportInspector.DiscoverLibraries(Path.Combine(_root, "missing")));
        }
    }
}
