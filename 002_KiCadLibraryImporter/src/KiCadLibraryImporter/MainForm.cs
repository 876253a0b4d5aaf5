/*
 * Provides the Windows Forms window that imports a library package into a KiCad project in two
 * phases: a dry run and then a real apply. A dry run first checks the CLI path and inspects the
 * source locally on the UI thread, then runs ImportRunner on a BackgroundWorker. Progress from the
 * worker lands in the log tab, and the result fills the asset list. A passing dry run stores the
 * backend fingerprint and a signature of the inputs. Apply is enabled only while both are held,
 * and it must match the signature again before it starts. Any input edit, failure or finished
 * apply clears that state, so a new dry run is needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using KiCadTools;

namespace KiCadLibraryImporter {
    /// <summary>
    /// The main window. The _busy and _updatingInputs flags gate every handler that reacts to
    /// edits, so that programmatic updates and running jobs do not discard the dry-run plan.
    /// </summary>
    internal sealed class MainForm : ResponsiveForm {
        private readonly TextBox _sourceText;
        private readonly TextBox _projectText;
        private readonly TextBox _cliText;
        private readonly ComboBox _libraryCombo;
        private readonly CheckBox _reuseCheck;
        private readonly Button _sourceBrowseButton;
        private readonly Button _projectBrowseButton;
        private readonly Button _cliBrowseButton;
        private readonly Button _inspectButton;
        private readonly Button _applyButton;
        private readonly Button _openProjectButton;
        private readonly Button _openBackupButton;
        private readonly Label _statusLabel;
        private readonly Label _summaryLabel;
        private readonly Label _environmentLabel;
        private readonly ProgressBar _progressBar;
        private readonly ListView _assetsView;
        private readonly RichTextBox _logText;
        private readonly TabControl _tabs;
        /// <summary>
        /// A single worker serves both modes. A new run starts only while _busy is false, so
        /// RunWorkerAsync is never called on a worker that is still running.
        /// </summary>
        private readonly BackgroundWorker _worker;

        /// <summary>
        /// Set by SetBusy for the whole time a worker job runs. It blocks new runs, library
        /// refreshes, drag-and-drop and closing the form.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// While true, InputChanged ignores TextChanged and CheckedChanged events, so text set by
        /// code does not invalidate the dry run.
        /// </summary>
        private bool _updatingInputs;
        /// <summary>
        /// Remembered when a run starts so that the completion handler, the result labels and the
        /// closing prompt can tell a dry run from an apply.
        /// </summary>
        private ImportRunMode _activeMode;
        /// <summary>
        /// Set by the local inspection in StartDryRun. InvalidateDryRun does not clear it, so
        /// StartApply can still read its lock-file list for the warning.
        /// </summary>
        private LocalInspectionResult _lastInspection;
        /// <summary>
        /// Result of the last successful run, used for the counts in the apply confirmation.
        /// InvalidateDryRun clears it.
        /// </summary>
        private BackendResult _lastResult;
        /// <summary>
        /// Fingerprint returned by the last passing dry run. A non-blank value is the condition for
        /// enabling Apply, and ReadRequest sends it as ExpectedFingerprint.
        /// </summary>
        private string _dryRunFingerprint = string.Empty;
        /// <summary>
        /// Output of GetInputSignature captured when the dry run finished. StartApply refuses to
        /// run unless the current inputs produce exactly the same string.
        /// </summary>
        private string _dryRunSignature = string.Empty;
        /// <summary>
        /// Backup folder reported by the last apply, or by a failed run that carried a result. The
        /// Open Backup button is enabled only while this directory exists.
        /// </summary>
        private string _backupDirectory = string.Empty;

        /// <summary>
        /// Builds every control before BuildLayout places them. It then wires the event handlers
        /// and the worker, and loads the defaults last so the startup values pass through the
        /// handlers that are already attached.
        /// </summary>
        public MainForm() {
            SuspendLayout();
            Text = "KiCad 库导入器";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(920, 640);
            Size = new Size(1080, 760);
            BackColor = Color.FromArgb(246, 247, 249);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleMode = AutoScaleMode.Dpi;
            AllowDrop = true;

            _sourceText = CreatePathTextBox();
            _projectText = CreatePathTextBox();
            _cliText = CreatePathTextBox();
            _libraryCombo = new ComboBox {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDown,
                IntegralHeight = false,
                Height = 28
            };
            _reuseCheck = new CheckBox {
                AutoSize = true,
                Text = "复用目标库中的同名封装（我已确认它们兼容）",
                ForeColor = Color.FromArgb(93, 64, 19),
                Margin = new Padding(0, 7, 0, 3)
            };
            _sourceBrowseButton = CreateSecondaryButton("浏览...");
            _projectBrowseButton = CreateSecondaryButton("浏览...");
            _cliBrowseButton = CreateSecondaryButton("浏览...");
            _inspectButton = CreatePrimaryButton("检查并试运行", Color.FromArgb(22, 101, 164));
            _applyButton = CreatePrimaryButton("执行导入", Color.FromArgb(26, 126, 82));
            _openProjectButton = CreateSecondaryButton("打开项目目录");
            _openBackupButton = CreateSecondaryButton("打开备份");
            // Apply starts disabled because no fingerprint exists until a dry run succeeds.
            _applyButton.Enabled = false;
            _openBackupButton.Enabled = false;

            _statusLabel = new Label {
                AutoSize = false,
                Text = "等待输入",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(69, 77, 88),
                Font = new Font(Font, FontStyle.Bold),
                Dock = DockStyle.Fill
            };
            _summaryLabel = new Label {
                AutoSize = true,
                Dock = DockStyle.Fill,
                Text = "选择源包目录和项目目录后运行检查。",
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(53, 61, 72),
                Padding = new Padding(12, 0, 12, 0)
            };
            _environmentLabel = new Label {
                AutoSize = true,
                Text = "请选择本机的 kicad-cli.exe",
                ForeColor = Color.FromArgb(176, 45, 45),
                Margin = new Padding(0, 7, 0, 3)
            };
            _progressBar = new ProgressBar {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 25,
                Visible = false,
                Height = 4,
                Margin = new Padding(0)
            };
            _assetsView = CreateAssetsView();
            _logText = new RichTextBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(31, 35, 41),
                ForeColor = Color.FromArgb(226, 230, 235),
                Font = new Font("Consolas", 9F),
                DetectUrls = false,
                WordWrap = false
            };
            _tabs = new TabControl {
                Dock = DockStyle.Fill,
                Padding = new Point(14, 5)
            };

            // The full layout is passed to UiLayout.Wrap with the same 920x640 size used as the
            // form's MinimumSize.
            Controls.Add(UiLayout.Wrap(this, BuildLayout(), new Size(920, 640)));

            _sourceBrowseButton.Click += (_, __) => BrowseForFolder(_sourceText, "选择待导入的库包目录");
            // Library choices are reloaded only when the folder dialog returns OK. A typed project
            // path is handled by the Leave handler further down.
            _projectBrowseButton.Click += (_, __) => {
                if (BrowseForFolder(_projectText, "选择 KiCad 项目目录"))
                    RefreshLibraryChoices();
            };
            _openProjectButton.Click += (_, __) => OpenDirectory(_projectText.Text);
            _cliBrowseButton.Click += (_, __) => BrowseForCli();
            _openBackupButton.Click += (_, __) => OpenDirectory(_backupDirectory);
            _inspectButton.Click += (_, __) => StartDryRun();
            _applyButton.Click += (_, __) => StartApply();
            _sourceText.TextChanged += InputChanged;
            _projectText.TextChanged += InputChanged;
            // The CLI label is refreshed on every keystroke. InputChanged still applies its own
            // gating, so editing the CLI path also invalidates the dry run.
            _cliText.TextChanged += (sender, eventArgs) => { UpdateEnvironmentStatus(); InputChanged(sender, eventArgs); };
            // Library discovery runs when focus leaves the project box, not on each keystroke, so
            // a half-typed path is not scanned.
            _projectText.Leave += (_, __) => RefreshLibraryChoices();
            _libraryCombo.TextChanged += InputChanged;
            _reuseCheck.CheckedChanged += InputChanged;
            _assetsView.Resize += (_, __) => ResizeAssetColumns();
            DragEnter += HandleDragEnter;
            DragDrop += HandleDragDrop;
            FormClosing += HandleFormClosing;

            // The worker reports progress only through the ImportProgress object in UserState. The
            // percentage is always 0.
            _worker = new BackgroundWorker {
                WorkerReportsProgress = true
            };
            _worker.DoWork += WorkerDoWork;
            _worker.ProgressChanged += WorkerProgressChanged;
            _worker.RunWorkerCompleted += WorkerCompleted;

            // The defaults run with every handler already attached. LoadDefaults sets
            // _updatingInputs itself so these assignments do not count as user edits.
            LoadDefaults();
            ResumeLayout(true);
        }

        /// <summary>
        /// A single column of five rows: header, inputs, progress bar, tabs, actions. The tabs row
        /// takes 100% so it absorbs any extra height.
        /// </summary>
        private Control BuildLayout() {
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5,
                BackColor = BackColor,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A fixed 4-pixel row keeps the marquee bar's slot the same height whether the bar is
            // visible or hidden, so the content below does not shift.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 4));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(BuildHeader(), 0, 0);
            layout.Controls.Add(BuildInputs(), 0, 1);
            layout.Controls.Add(_progressBar, 0, 2);
            layout.Controls.Add(BuildTabs(), 0, 3);
            layout.Controls.Add(BuildActions(), 0, 4);
            return layout;
        }

        private Control BuildHeader() {
            var header = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                BackColor = Color.White,
                Padding = new Padding(22, 0, 22, 0),
                Margin = new Padding(0)
            };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var title = new Label {
                Text = "KiCad 库导入器",
                AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI Semibold", 16F),
                ForeColor = Color.FromArgb(30, 35, 42),
                Margin = new Padding(0, 12, 0, 12)
            };
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(_statusLabel, 1, 0);
            return header;
        }

        /// <summary>
        /// A 3-column grid with a fixed label column, a stretching field column and a fixed button
        /// column. The reuse checkbox and the environment label span the last two columns.
        /// </summary>
        private Control BuildInputs() {
            var container = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(22, 16, 22, 14),
                Margin = new Padding(0, 1, 0, 0)
            };
            var grid = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 6,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            for (int row = 0; row < 6; row++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            grid.Controls.Add(CreateFieldLabel("源包目录"), 0, 0);
            grid.Controls.Add(_sourceText, 1, 0);
            grid.Controls.Add(_sourceBrowseButton, 2, 0);
            grid.Controls.Add(CreateFieldLabel("项目目录"), 0, 1);
            grid.Controls.Add(_projectText, 1, 1);
            grid.Controls.Add(_projectBrowseButton, 2, 1);
            grid.Controls.Add(CreateFieldLabel("目标库"), 0, 2);
            grid.Controls.Add(_libraryCombo, 1, 2);
            grid.Controls.Add(CreateFieldLabel("冲突处理"), 0, 3);
            grid.Controls.Add(_reuseCheck, 1, 3);
            grid.SetColumnSpan(_reuseCheck, 2);
            grid.Controls.Add(CreateFieldLabel("KiCad CLI"), 0, 4);
            grid.Controls.Add(_cliText, 1, 4);
            grid.Controls.Add(_cliBrowseButton, 2, 4);
            grid.Controls.Add(_environmentLabel, 1, 5);
            grid.SetColumnSpan(_environmentLabel, 2);
            container.Controls.Add(grid, 0, 0);
            return container;
        }

        /// <summary>
        /// Tab index 0 is the plan page and index 1 is the log page. BeginRun and WorkerCompleted
        /// switch tabs by these indexes, so the order in which pages are added matters.
        /// </summary>
        private Control BuildTabs() {
            var tabPanel = new Panel {
                Dock = DockStyle.Fill,
                Padding = new Padding(18, 14, 18, 8),
                BackColor = BackColor
            };
            var planPage = new TabPage("导入计划") {
                BackColor = Color.White,
                Padding = new Padding(0)
            };
            var layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(_summaryLabel, 0, 0);
            layout.Controls.Add(_assetsView, 0, 1);
            planPage.Controls.Add(layout);

            var logPage = new TabPage("运行日志") {
                BackColor = Color.FromArgb(31, 35, 41),
                Padding = new Padding(10)
            };
            logPage.Controls.Add(_logText);
            _tabs.TabPages.Add(planPage);
            _tabs.TabPages.Add(logPage);
            tabPanel.Controls.Add(_tabs);
            return tabPanel;
        }

        /// <summary>
        /// Column 2 is a 100% spacer with no control, which pushes the open buttons to the left and
        /// the run buttons to the right.
        /// </summary>
        private Control BuildActions() {
            var actions = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 5,
                RowCount = 1,
                BackColor = Color.White,
                Padding = new Padding(18, 12, 18, 12),
                Margin = new Padding(0)
            };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actions.Controls.Add(_openProjectButton, 0, 0);
            actions.Controls.Add(_openBackupButton, 1, 0);
            actions.Controls.Add(_inspectButton, 3, 0);
            actions.Controls.Add(_applyButton, 4, 0);
            return actions;
        }

        private static TextBox CreatePathTextBox() {
            return new TextBox {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 10, 3)
            };
        }

        private static Label CreateFieldLabel(string text) {
            return new Label {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(65, 72, 82),
                Margin = new Padding(0)
            };
        }

        private static Button CreateSecondaryButton(string text) {
            return new Button {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(84, 30),
                Height = 30,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(48, 55, 65),
                Margin = new Padding(8, 1, 0, 1),
                Cursor = Cursors.Hand
            };
        }

        private static Button CreatePrimaryButton(string text, Color color) {
            var button = new Button {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(118, 38),
                Height = 38,
                FlatStyle = FlatStyle.Flat,
                BackColor = color,
                ForeColor = Color.White,
                Margin = new Padding(10, 1, 0, 1),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// The view must keep exactly four columns, because ResizeAssetColumns returns early for
        /// any other count.
        /// </summary>
        private static ListView CreateAssetsView() {
            var view = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = false,
                HideSelection = false,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White
            };
            view.Columns.Add("类型", 110);
            view.Columns.Add("名称", 360);
            view.Columns.Add("处理", 130);
            view.Columns.Add("说明", 320);
            return view;
        }

        /// <summary>
        /// The loop checks the application directory and then up to four of its parents, stopping
        /// at the first one where DiscoverLibraries finds at least one library. If none match, the
        /// project box stays empty.
        /// </summary>
        private void LoadDefaults() {
            _updatingInputs = true;
            try {
                _cliText.Text = KiCadEnvironment.ResolveCliPath();
                var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                for (int i = 0; i < 5 && directory != null; i++, directory = directory.Parent) {
                    if (ImportInspector.DiscoverLibraries(directory.FullName).Length > 0) {
                        _projectText.Text = directory.FullName;
                        break;
                    }
                }
                // RefreshLibraryChoices sets its own status. The InvalidateDryRun call below then
                // overwrites it with the initial waiting message.
                RefreshLibraryChoices();
            } finally {
                _updatingInputs = false;
            }
            InvalidateDryRun("等待输入");
        }

        /// <summary>
        /// Seeds the dialog with the current path only if that file exists. A cancelled dialog
        /// leaves the text box unchanged.
        /// </summary>
        private void BrowseForCli() {
            using (var dialog = new OpenFileDialog()) {
                dialog.Title = "选择本机 KiCad 的 kicad-cli.exe";
                dialog.Filter = "KiCad CLI (kicad-cli.exe)|kicad-cli.exe";
                dialog.CheckFileExists = true;
                if (File.Exists(_cliText.Text))
                    dialog.FileName = _cliText.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _cliText.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Any exception from ValidateCliPath counts as not ready. This only updates the label's
        /// text and colour and does not block running; StartDryRun validates again and reports the
        /// error.
        /// </summary>
        private void UpdateEnvironmentStatus() {
            bool ready;
            try {
                KiCadEnvironment.ValidateCliPath(_cliText.Text);
                ready = true;
            } catch {
                ready = false;
            }
            _environmentLabel.Text = ready
                ? "KiCad CLI 已就绪；检查时保存到当前用户配置"
                : "请选择本机有效的 kicad-cli.exe 绝对路径";
            _environmentLabel.ForeColor = ready
                ? Color.FromArgb(26, 126, 82)
                : Color.FromArgb(176, 45, 45);
        }

        /// <summary>
        /// Replaces the request's CLI path with the value ValidateCliPath returns and saves it. It
        /// then writes that value back to the text box with _updatingInputs raised and restored to
        /// its previous value, which is safe when the caller has already set the flag. As a result,
        /// a rewritten path does not invalidate the dry run, and the text box matches what the
        /// signature will read. Exceptions pass to the caller.
        /// </summary>
        private void ValidateAndSaveCli(ImportRequest request) {
            request.KiCadCliPath = KiCadEnvironment.ValidateCliPath(request.KiCadCliPath);
            KiCadEnvironment.SaveCliPath(request.KiCadCliPath);
            bool previous = _updatingInputs;
            _updatingInputs = true;
            try { _cliText.Text = request.KiCadCliPath; }
            finally { _updatingInputs = previous; }
        }

        private bool BrowseForFolder(TextBox target, string description) {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = description;
                dialog.ShowNewFolderButton = false;
                if (Directory.Exists(target.Text))
                    dialog.SelectedPath = target.Text;
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                target.Text = dialog.SelectedPath;
                return true;
            }
        }

        /// <summary>
        /// Skipped while busy, because the combo box is disabled then. The result is not loaded
        /// until the run ends.
        /// </summary>
        private void RefreshLibraryChoices() {
            if (_busy) return;
            // The previous text is read before the list is rebuilt, so a library the user picked
            // survives a refresh if it still exists.
            string previous = _libraryCombo.Text;
            string[] libraries = ImportInspector.DiscoverLibraries(_projectText.Text.Trim());
            _updatingInputs = true;
            try {
                _libraryCombo.BeginUpdate();
                _libraryCombo.Items.Clear();
                _libraryCombo.Items.AddRange(libraries.Cast<object>().ToArray());
                _libraryCombo.EndUpdate();
                // The match ignores case, and the user's own text is kept rather than the
                // discovered spelling. With no match, a single discovered library is selected
                // automatically; otherwise the box is cleared.
                if (libraries.Any(value => string.Equals(
                    value, previous, StringComparison.OrdinalIgnoreCase)))
                    _libraryCombo.Text = previous;
                else if (libraries.Length == 1)
                    _libraryCombo.SelectedIndex = 0;
                else _libraryCombo.Text = string.Empty;
            } finally { _updatingInputs = false; }
            // Always invalidates, because the set of target libraries may have changed even when
            // the selected text stayed the same.
            InvalidateDryRun(libraries.Length == 0 ? "未发现可用目标库" : "等待检查");
        }

        /// <summary>
        /// Shared handler for every input control. Edits during a run are ignored because SetBusy
        /// disables the inputs and _busy blocks the handler.
        /// </summary>
        private void InputChanged(object sender, EventArgs eventArgs) {
            if (!_updatingInputs && !_busy)
                InvalidateDryRun("输入已更改，请重新检查");
        }

        /// <summary>
        /// Resets every piece of state that lets Apply run, and sets the neutral grey status.
        /// _lastInspection is left in place.
        /// </summary>
        private void InvalidateDryRun(string message) {
            _dryRunFingerprint = string.Empty;
            _dryRunSignature = string.Empty;
            _lastResult = null;
            _backupDirectory = string.Empty;
            _applyButton.Enabled = false;
            _openBackupButton.Enabled = false;
            SetStatus(message, Color.FromArgb(69, 77, 88));
        }

        /// <summary>
        /// Inputs are trimmed here, so extra spaces in the text boxes never reach the backend or
        /// the signature. The fingerprint is empty unless a passing dry run is still valid.
        /// </summary>
        private ImportRequest ReadRequest() {
            return new ImportRequest {
                SourceRoot = _sourceText.Text.Trim(),
                ProjectRoot = _projectText.Text.Trim(),
                LibraryName = _libraryCombo.Text.Trim(),
                KiCadCliPath = _cliText.Text.Trim(),
                ReuseExistingFootprints = _reuseCheck.Checked,
                ExpectedFingerprint = _dryRunFingerprint
            };
        }

        /// <summary>
        /// The newline-joined fields form an exact-match key. Paths are normalised, but the library
        /// name keeps its case, so changing only the library's case still forces a new dry run. For
        /// example, paths "C:\Lib\" and "c:\lib" both become "C:\LIB".
        /// </summary>
        private string GetInputSignature(ImportRequest request) {
            string source = NormalizePathForSignature(request.SourceRoot);
            string project = NormalizePathForSignature(request.ProjectRoot);
            string cli = NormalizePathForSignature(request.KiCadCliPath);
            return source + "\n" + project + "\n" + request.LibraryName + "\n" + cli + "\n" +
                (request.ReuseExistingFootprints ? "1" : "0");
        }

        /// <summary>
        /// Expands to a full path, strips one trailing run of separators and uppercases the result,
        /// so different spellings of the same folder compare equal. If GetFullPath throws, for
        /// example on empty or malformed input, the trimmed raw text is uppercased instead.
        /// </summary>
        private static string NormalizePathForSignature(string path) {
            try {
                return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
            } catch {
                return (path ?? string.Empty).Trim().ToUpperInvariant();
            }
        }

        /// <summary>
        /// The order is: validate and save the CLI, inspect locally, show the local plan, check
        /// same-name footprints, then start the worker. A failure in the first three steps shows a
        /// message and starts no worker.
        /// </summary>
        private void StartDryRun() {
            if (_busy) return;
            ImportRequest request = ReadRequest();
            try {
                ValidateAndSaveCli(request);
                _lastInspection = ImportInspector.Inspect(request);
                PopulateLocalInspection(_lastInspection, request);
            } catch (Exception exception) {
                SetStatus("检查未通过", Color.FromArgb(176, 45, 45));
                MessageBox.Show(this, exception.Message, "无法试运行", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // The local plan is already on screen at this point, so the conflict rows stay visible
            // after the run is blocked.
            if (_lastInspection.ExistingFootprints.Length > 0 && !request.ReuseExistingFootprints) {
                SetStatus("发现同名封装", Color.FromArgb(176, 105, 24));
                _summaryLabel.Text = "发现 " + _lastInspection.ExistingFootprints.Length +
                    " 个同名封装。确认兼容后勾选复用，或先给源封装改名。";
                MessageBox.Show(this, "目标库已有同名封装：\r\n\r\n" +
                    string.Join("\r\n", _lastInspection.ExistingFootprints) +
                    "\r\n\r\n导入器不会覆盖它们。只有确认兼容后才可选择复用。",
                    "同名封装", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The default button is No, so pressing Enter does not confirm reuse. A No answer
            // leaves the local plan showing but starts no run.
            if (_lastInspection.ExistingFootprints.Length > 0 && request.ReuseExistingFootprints) {
                var result = MessageBox.Show(this, "将按名称复用以下封装，内容不会被比较或覆盖：\r\n\r\n" +
                    string.Join("\r\n", _lastInspection.ExistingFootprints) +
                    "\r\n\r\n确认这些封装与源符号兼容吗？", "确认复用同名封装",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (result != DialogResult.Yes) return;
            }
            // The log is cleared only for dry runs. An apply appends to the dry-run log so both
            // appear in order.
            _logText.Clear();
            AppendLog("info", "开始检查：" + request.SourceRoot);
            BeginRun(request, ImportRunMode.DryRun);
        }

        /// <summary>
        /// Requires a fingerprint from a passing dry run. The CLI is validated again because the
        /// executable may have moved since then; if it fails, the plan is dropped.
        /// </summary>
        private void StartApply() {
            if (_busy || string.IsNullOrWhiteSpace(_dryRunFingerprint)) return;
            ImportRequest request = ReadRequest();
            try {
                ValidateAndSaveCli(request);
            } catch (Exception exception) {
                InvalidateDryRun("KiCad CLI 不可用，请重新检查");
                MessageBox.Show(this, exception.Message, "无法导入", MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            // Compares exactly against the signature saved at dry-run time. In normal use
            // InputChanged has already cleared the fingerprint after an edit, and this check is
            // the final guard before writing.
            if (!string.Equals(GetInputSignature(request), _dryRunSignature, StringComparison.Ordinal)) {
                InvalidateDryRun("输入已更改，请重新检查");
                MessageBox.Show(this, "输入已变化，必须重新试运行。", "计划已失效",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var notes = new StringBuilder();
            notes.AppendLine("源包：" + request.SourceRoot);
            notes.AppendLine("项目：" + request.ProjectRoot);
            notes.AppendLine("目标库：" + request.LibraryName);
            // The counts come from the dry-run result, which is still held because a passing dry
            // run keeps _lastResult until the next invalidation.
            if (_lastResult != null) {
                notes.AppendLine();
                notes.AppendLine("符号：" + _lastResult.Symbols.Length);
                notes.AppendLine("封装：" + _lastResult.Footprints.Length + "（复用 " +
                    _lastResult.ReusedFootprints.Length + "）");
                notes.AppendLine("3D 模型：" + _lastResult.Models.Length + "（复用 " +
                    _lastResult.ReusedModels.Length + "）");
            }
            // Lock files come from the local inspection done at dry-run time, not from a fresh
            // scan.
            if (_lastInspection != null && _lastInspection.LockFiles.Length > 0) {
                notes.AppendLine();
                notes.AppendLine("警告：项目目录仍有 KiCad 锁文件。请确认目标库未被其他窗口编辑。");
            }
            notes.AppendLine();
            notes.AppendLine("执行前会再次核对试运行指纹，并自动备份原符号库。提交开始后窗口不能关闭。");
            DialogResult response = MessageBox.Show(this, notes.ToString(), "确认执行导入",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            // No is the default button, so only an explicit Yes starts the write.
            if (response != DialogResult.Yes) return;
            AppendLog("info", "用户确认正式导入。");
            BeginRun(request, ImportRunMode.Apply);
        }

        /// <summary>
        /// SetBusy must run before RunWorkerAsync, so the inputs are locked for the whole time the
        /// job could read them. The view switches to the log tab to show progress.
        /// </summary>
        private void BeginRun(ImportRequest request, ImportRunMode mode) {
            _activeMode = mode;
            SetBusy(true);
            SetStatus(mode == ImportRunMode.Apply ? "正在执行导入" : "正在检查并试运行",
                Color.FromArgb(22, 101, 164));
            _tabs.SelectedIndex = 1;
            // The worker receives the request's Clone result wrapped in an ImportJob together with
            // the mode. WorkerDoWork reads both from eventArgs.Argument.
            _worker.RunWorkerAsync(new ImportJob { Request = request.Clone(), Mode = mode });
        }

        /// <summary>
        /// Runs on a thread-pool thread, so no controls are touched here. Progress goes through
        /// ReportProgress, which raises ProgressChanged on the UI thread. Any exception from
        /// Execute ends up in RunWorkerCompleted's Error.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs eventArgs) {
            ImportJob job = (ImportJob)eventArgs.Argument;
            var runner = new ImportRunner(progress => _worker.ReportProgress(0, progress));
            eventArgs.Result = runner.Execute(job.Request, job.Mode);
        }

        /// <summary>
        /// Runs on the UI thread. Messages on the status or stage channel, matched without regard
        /// to case, also update the header status. Every message is logged, and AppendLog skips
        /// blank ones.
        /// </summary>
        private void WorkerProgressChanged(object sender,
            ProgressChangedEventArgs eventArgs) {
            var progress = eventArgs.UserState as ImportProgress;
            if (progress == null) return;
            if (string.Equals(progress.Channel, "status", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(progress.Channel, "stage", StringComparison.OrdinalIgnoreCase)) {
                SetStatus(progress.Message, Color.FromArgb(22, 101, 164));
            }
            AppendLog(progress.Channel, progress.Message);
        }

        /// <summary>
        /// SetBusy(false) runs first, using whatever fingerprint and backup folder are still set.
        /// Each branch below then overrides the Apply and Backup buttons with their final state.
        /// </summary>
        private void WorkerCompleted(object sender,
            RunWorkerCompletedEventArgs eventArgs) {
            SetBusy(false);
            // Only an ImportRunException can carry a result. Its Applied flag separates "written
            // but the final check failed" from a failure before any write. In both cases the
            // fingerprint is cleared, so a new dry run is required.
            if (eventArgs.Error != null) {
                ImportRunException failure = eventArgs.Error as ImportRunException;
                BackendResult failedResult = failure == null ? null : failure.Result;
                if (failedResult != null) failedResult.Normalize();
                bool alreadyApplied = failedResult != null && failedResult.Applied;
                _backupDirectory = failedResult == null ? string.Empty : failedResult.BackupDirectory;
                // The button is enabled only if the reported backup folder actually exists on
                // disk, and the message box adds the path only in that case.
                _openBackupButton.Enabled = Directory.Exists(_backupDirectory);
                _dryRunFingerprint = string.Empty;
                _dryRunSignature = string.Empty;
                _applyButton.Enabled = false;
                SetStatus(alreadyApplied ? "已写入，但终检失败" : "操作失败",
                    Color.FromArgb(176, 45, 45));
                AppendLog("error", eventArgs.Error.Message);
                _summaryLabel.Text = alreadyApplied
                    ? "目标库已写入，但终检失败。请查看日志和备份目录。"
                    : "未完成导入。目标冲突、输入变化或格式问题会在日志中说明。";
                _tabs.SelectedIndex = 1;
                MessageBox.Show(this, eventArgs.Error.Message +
                    (Directory.Exists(_backupDirectory) ? "\r\n\r\n备份：" + _backupDirectory : string.Empty),
                    alreadyApplied ? "导入后终检失败" : "操作失败",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            var result = (BackendResult)eventArgs.Result;
            result.Normalize();
            _lastResult = result;
            PopulateBackendResult(result);
            _tabs.SelectedIndex = 0;
            // The dry-run signature is read from the current inputs. They were disabled during the
            // run, so they still match what the worker used.
            if (_activeMode == ImportRunMode.DryRun) {
                _dryRunFingerprint = result.InputFingerprint;
                _dryRunSignature = GetInputSignature(ReadRequest());
                _applyButton.Enabled = !string.IsNullOrWhiteSpace(_dryRunFingerprint);
                SetStatus("试运行通过，可以导入", Color.FromArgb(26, 126, 82));
                AppendLog("success", "试运行通过，目标库未改变。");
                return;
            }
            // After a successful apply the fingerprint is discarded, so pressing Apply again
            // requires a new dry run against the changed library.
            _backupDirectory = result.BackupDirectory;
            _openBackupButton.Enabled = Directory.Exists(_backupDirectory);
            _applyButton.Enabled = false;
            _dryRunFingerprint = string.Empty;
            _dryRunSignature = string.Empty;
            SetStatus("导入和终检完成", Color.FromArgb(26, 126, 82));
            AppendLog("success", "导入完成；备份：" + _backupDirectory);
            MessageBox.Show(this, "导入完成，最终符号库和封装库已通过 KiCad CLI 验证。\r\n\r\n备份：\r\n" +
                _backupDirectory, "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows the plan from local inspection only. Footprints already in the target are marked
        /// as reused or as a conflict depending on the checkbox, and the names are compared without
        /// regard to case.
        /// </summary>
        private void PopulateLocalInspection(LocalInspectionResult inspection, ImportRequest request) {
            _assetsView.BeginUpdate();
            try {
                _assetsView.Items.Clear();
                AddAssetRow("符号库", Path.GetFileName(inspection.SourceSymbolLibrary), "待解析",
                    inspection.SourceSymbolLibrary);
                var existing = new HashSet<string>(
                    inspection.ExistingFootprints, StringComparer.OrdinalIgnoreCase);
                foreach (string footprint in inspection.Footprints) {
                    if (existing.Contains(footprint)) {
                        AddAssetRow("封装", footprint,
                            request.ReuseExistingFootprints ? "将复用" : "同名冲突",
                            request.ReuseExistingFootprints ? "目标文件保持不变" : "默认阻止导入");
                    } else {
                        AddAssetRow("封装", footprint, "新增", string.Empty);
                    }
                }
                foreach (string model in inspection.Models)
                    AddAssetRow("3D 模型", model, "待校验", "同名时必须哈希一致");
                foreach (string warning in inspection.Warnings)
                    AddAssetRow("警告", string.Empty, "注意", warning);
            } finally { _assetsView.EndUpdate(); }
            _summaryLabel.Text = "源包包含 " + inspection.Footprints.Length + " 个封装、" +
                inspection.Models.Length + " 个 3D 模型；正在等待 KiCad 解析符号与完整碰撞检查。";
            ResizeAssetColumns();
        }

        /// <summary>
        /// Rebuilds the list from the backend result. Reused footprints and models are matched by
        /// name without regard to case. A final verification row is always added, labelled for the
        /// final library when applying or the candidate library for a dry run.
        /// </summary>
        private void PopulateBackendResult(BackendResult result) {
            _assetsView.BeginUpdate();
            try {
                _assetsView.Items.Clear();
                foreach (string symbol in result.Symbols)
                    AddAssetRow("符号", symbol, "新增", result.LibraryName + ".kicad_sym");
                var reusedFootprints = new HashSet<string>(
                    result.ReusedFootprints, StringComparer.OrdinalIgnoreCase);
                foreach (string footprint in result.Footprints) {
                    bool reused = reusedFootprints.Contains(footprint);
                    AddAssetRow("封装", footprint, reused ? "复用" : "新增",
                        reused ? "目标文件保持不变" : string.Empty);
                }
                var reusedModels = new HashSet<string>(
                    result.ReusedModels, StringComparer.OrdinalIgnoreCase);
                foreach (string model in result.Models) {
                    bool reused = reusedModels.Contains(model);
                    AddAssetRow("3D 模型", model, reused ? "复用" : "新增",
                        reused ? "SHA-256 一致" : string.Empty);
                }
                foreach (string warning in result.Warnings)
                    AddAssetRow("警告", string.Empty, "注意", warning);
                AddAssetRow("验证", _activeMode == ImportRunMode.Apply ? "最终目标库" : "候选库",
                    "通过",
                    result.StateVerified ? "文件状态已核对" : string.Empty);
            } finally { _assetsView.EndUpdate(); }
            string verb = _activeMode == ImportRunMode.Apply ? "已导入" : "计划导入";
            _summaryLabel.Text = verb + " " + result.Symbols.Length + " 个符号、" +
                result.Footprints.Length + " 个封装、" + result.Models.Length +
                " 个 3D 模型；复用 " + result.ReusedFootprints.Length + " 个封装和 " +
                result.ReusedModels.Length + " 个模型。";
            ResizeAssetColumns();
        }

        /// <summary>
        /// Null fields become empty cells. Conflict and warning rows are amber, and pass, new and
        /// reused rows are green. Other statuses, such as pending or planned reuse, keep the
        /// default colour.
        /// </summary>
        private void AddAssetRow(string kind, string name, string status, string detail) {
            var row = new ListViewItem(kind ?? string.Empty);
            row.SubItems.Add(name ?? string.Empty);
            row.SubItems.Add(status ?? string.Empty);
            row.SubItems.Add(detail ?? string.Empty);
            if (string.Equals(status, "同名冲突", StringComparison.Ordinal) ||
                string.Equals(kind, "警告", StringComparison.Ordinal)) {
                row.ForeColor = Color.FromArgb(156, 89, 16);
            } else if (string.Equals(status, "通过", StringComparison.Ordinal) ||
                string.Equals(status, "新增", StringComparison.Ordinal) ||
                string.Equals(status, "复用", StringComparison.Ordinal)) {
                row.ForeColor = Color.FromArgb(26, 103, 72);
            }
            _assetsView.Items.Add(row);
        }

        /// <summary>
        /// Does nothing while the view is narrower than 300 scaled pixels. For example, if Scale
        /// returns its input unchanged and the width is 1000, the usable width is 994. The kind and
        /// status columns get 105 and 120, the name column gets max(220, 769*45/100) = 346, and the
        /// detail column gets max(220, 994-105-346-120) = 423.
        /// </summary>
        private void ResizeAssetColumns() {
            if (_assetsView.Columns.Count != 4 || _assetsView.ClientSize.Width < UiLayout.Scale(_assetsView, 300))
                return;
            int width = _assetsView.ClientSize.Width - UiLayout.Scale(_assetsView, 6);
            int minimum = UiLayout.Scale(_assetsView, 220);
            _assetsView.Columns[0].Width = UiLayout.Scale(_assetsView, 105);
            _assetsView.Columns[2].Width = UiLayout.Scale(_assetsView, 120);
            _assetsView.Columns[1].Width = Math.Max(minimum,
                (width - _assetsView.Columns[0].Width - _assetsView.Columns[2].Width) * 45 / 100);
            _assetsView.Columns[3].Width = Math.Max(minimum, width -
                _assetsView.Columns[0].Width - _assetsView.Columns[1].Width - _assetsView.Columns[2].Width);
        }

        /// <summary>
        /// Locks every input and run button while busy. When not busy, Open Backup and Apply are
        /// re-enabled only if a backup folder exists or a fingerprint is held.
        /// </summary>
        private void SetBusy(bool busy) {
            _busy = busy;
            _sourceText.Enabled = !busy;
            _projectText.Enabled = !busy;
            _cliText.Enabled = !busy;
            _libraryCombo.Enabled = !busy;
            _reuseCheck.Enabled = !busy;
            _sourceBrowseButton.Enabled = !busy;
            _projectBrowseButton.Enabled = !busy;
            _cliBrowseButton.Enabled = !busy;
            _inspectButton.Enabled = !busy;
            _openProjectButton.Enabled = !busy;
            _openBackupButton.Enabled = !busy && Directory.Exists(_backupDirectory);
            _applyButton.Enabled = !busy && !string.IsNullOrWhiteSpace(_dryRunFingerprint);
            _progressBar.Visible = busy;
            UseWaitCursor = busy;
        }

        private void SetStatus(string text, Color color) {
            _statusLabel.Text = text;
            _statusLabel.ForeColor = color;
        }

        /// <summary>
        /// Adds a local "HH:mm:ss [CHANNEL]" prefix with the channel uppercased, trims trailing
        /// whitespace from the message, and moves the caret to the end so the newest line stays in
        /// view.
        /// </summary>
        private void AppendLog(string channel, string message) {
            if (string.IsNullOrWhiteSpace(message)) return;
            string prefix = DateTime.Now.ToString("HH:mm:ss") + " [" + channel.ToUpperInvariant() + "] ";
            _logText.AppendText(prefix + message.TrimEnd() + Environment.NewLine);
            _logText.SelectionStart = _logText.TextLength;
            _logText.ScrollToCaret();
        }

        /// <summary>
        /// Opens the folder in Explorer with the full path quoted, so paths with spaces pass as one
        /// argument. A missing or blank path shows a warning instead.
        /// </summary>
        private void OpenDirectory(string path) {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) {
                MessageBox.Show(this, "目录不存在。", "无法打开", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Process.Start(new ProcessStartInfo {
                FileName = "explorer.exe",
                Arguments = "\"" + Path.GetFullPath(path) + "\"",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Accepts a drop only when not busy and only for exactly one existing directory. Otherwise
        /// the effect stays None, so no drop is delivered.
        /// </summary>
        private void HandleDragEnter(object sender, DragEventArgs eventArgs) {
            if (!_busy && eventArgs.Data.GetDataPresent(DataFormats.FileDrop)) {
                var paths = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths != null && paths.Length == 1 && Directory.Exists(paths[0]))
                    eventArgs.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// The dropped folder becomes the source path. Setting the text raises TextChanged, which
        /// invalidates any current dry run.
        /// </summary>
        private void HandleDragDrop(object sender, DragEventArgs eventArgs) {
            var paths = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && paths.Length == 1 && Directory.Exists(paths[0]))
                _sourceText.Text = Path.GetFullPath(paths[0]);
        }

        /// <summary>
        /// Closing is cancelled for as long as a job runs, whether a dry run or an apply. The
        /// message tells the two modes apart through _activeMode.
        /// </summary>
        private void HandleFormClosing(object sender, FormClosingEventArgs eventArgs) {
            if (_busy) {
                eventArgs.Cancel = true;
                MessageBox.Show(this, _activeMode == ImportRunMode.Apply
                    ? "正式导入正在执行。为避免留下部分写入，完成前不能关闭窗口。"
                    : "试运行正在执行，请等待当前检查完成。",
                    "任务正在运行", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
