/*
 * Tests KiCadEnvironment's checks for the kicad-cli executable path, how a path is saved and
 * resolved, and how ResponsiveForm.FitBounds fits a window rectangle into a screen area. Each test
 * gets its own temporary folder holding an empty kicad-cli.exe. The constructor clears KICAD_CLI
 * and Dispose restores it, so the host's setting cannot leak into the resolution tests.
 */
using System;
using System.Drawing;
using System.IO;
using KiCadTools;
using Xunit;

namespace AD2KiCadSchGUI.Tests
{
    public sealed class KiCadEnvironmentTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "kicad-env-" + Guid.NewGuid().ToString("N"));
        private readonly string _settings;
        private readonly string _cli;
        /// <summary>
        /// Read before the constructor clears the variable, so that Dispose can put back the host's
        /// value.
        /// </summary>
        private readonly string _savedKicadCli = Environment.GetEnvironmentVariable("KICAD_CLI");

        public KiCadEnvironmentTests()
        {
            Directory.CreateDirectory(_folder);
            _settings = Path.Combine(_folder, "settings", "kicad-cli.txt");
            _cli = Path.Combine(_folder, "kicad-cli.exe");
            // The file is left empty because the tests only need it to exist under this name.
            File.WriteAllText(_cli, string.Empty);
            Environment.SetEnvironmentVariable("KICAD_CLI", null);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("KICAD_CLI", _savedKicadCli);
            Directory.Delete(_folder, true);
        }

        [Theory]
        [InlineData("kicad-cli.exe", typeof(ArgumentException))]
        [InlineData("kicad.exe", typeof(ArgumentException))]
        [InlineData("missing/kicad-cli.exe", typeof(FileNotFoundException))]
        public void ValidateCliPathRefusesRelativeOtherNameAndMissingFile(string name, Type expected)
        {
            // A name starting with kicad-cli stays relative and is expected to give
            // ArgumentException. The others become absolute: kicad.exe has the wrong file name,
            // and missing/kicad-cli.exe points into a folder that does not exist, which is
            // expected to give FileNotFoundException.
            string path = name.StartsWith("kicad-cli", StringComparison.Ordinal) ? name : Path.Combine(_folder, name);
            Assert.Throws(expected, () => KiCadEnvironment.ValidateCliPath(path));
        }

        [Fact]
        public void SavedPathIsResolvedButKicadCliWins()
        {
            KiCadEnvironment.SaveCliPath(_cli, _settings);
            Assert.Equal(_cli, KiCadEnvironment.ResolveCliPath(_settings));

            string elsewhere = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "elsewhere")).FullName, "kicad-cli.exe");
            File.WriteAllText(elsewhere, string.Empty);
            // The quotes are part of the value, so the resolver is expected to strip them before
            // it checks the file.
            Environment.SetEnvironmentVariable("KICAD_CLI", "\"" + elsewhere + "\"");
            Assert.Equal(elsewhere, KiCadEnvironment.ResolveCliPath(_settings));

            // A KICAD_CLI value that points at no file is expected to be ignored, so resolution
            // falls back to the saved path.
            Environment.SetEnvironmentVariable("KICAD_CLI", Path.Combine(_folder, "missing", "kicad-cli.exe"));
            Assert.Equal(_cli, KiCadEnvironment.ResolveCliPath(_settings));
        }

        [Fact]
        public void StaleSavedPathFallsThrough()
        {
            KiCadEnvironment.SaveCliPath(_cli, _settings);
            File.Delete(_cli);
            // Only inequality is checked, because whatever comes after the stale entry depends on
            // the machine.
            Assert.NotEqual(_cli, KiCadEnvironment.ResolveCliPath(_settings));
        }

        [Fact]
        public void SaveCliPathWritesNothingForAnInvalidPath()
        {
            Assert.Throws<ArgumentException>(() => KiCadEnvironment.SaveCliPath(Path.Combine(_folder, "kicad.exe"), _settings));
            // The settings file must not exist afterwards, so validation has to run before
            // anything is written.
            Assert.False(File.Exists(_settings));
        }

        /// <summary>
        /// Second case: 1000 + 1200 = 2200 overflows 1920, so x shifts to 1920 − 1200 = 720. Third
        /// case: the size first shrinks to 1920×1040, and then −50 and −20 shift up to 0.
        /// </summary>
        [Theory]
        [InlineData(100, 100, 400, 300, 100, 100, 400, 300)]
        [InlineData(1000, 100, 1200, 300, 720, 100, 1200, 300)]
        [InlineData(-50, -20, 2500, 1200, 0, 0, 1920, 1040)]
        public void FitBoundsShrinksThenShiftsInsideTheArea(int x, int y, int width, int height, int fitX, int fitY, int fitWidth, int fitHeight)
        {
            Rectangle fitted = ResponsiveForm.FitBounds(new Rectangle(x, y, width, height), new Rectangle(0, 0, 1920, 1040));
            Assert.Equal(new Rectangle(fitX, fitY, fitWidth, fitHeight), fitted);
        }
    }
}
