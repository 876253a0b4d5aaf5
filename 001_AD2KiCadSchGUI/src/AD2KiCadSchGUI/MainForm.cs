/*
 * Builds the single window of a WinForms front end that turns an Altium .SchLib into a KiCad
 * .kicad_sym library plus a directory of per-symbol libraries. The constructor creates the
 * controls, lays them out through BuildLayout and wires their events. Every path edit feeds
 * UpdateReadyState, which enables the convert button only when the CLI, the bundled scripts, the
 * source and the output are all present. StartConversion checks the inputs in TryCreateRequest and
 * hands a ConversionRequest to a BackgroundWorker, whose DoWork runs ConversionRunner off the UI
 * thread. Progress and completion come back through the worker's events on the UI thread, while
 * SetRunningState locks the inputs for the whole run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using KiCadTools;
using static KiCadTools.UiLayout;

namespace AD2KiCadSchGUI
{
    internal sealed class MainForm : ResponsiveForm
    {
        /// <summary>
        /// Palette for status text, the convert button and the header rule; each SetStatus call
        /// picks one of these to show whether the state is neutral, in progress, warning, error or
        /// success.
        /// </summary>
        private static readonly Color TextColor = Color.FromArgb(32, 35, 40);
        private static readonly Color MutedColor = Color.FromArgb(92, 99, 112);
        private static readonly Color AccentColor = Color.FromArgb(28, 99, 171);
        private static readonly Color SuccessColor = Color.FromArgb(34, 120, 72);
        private static readonly Color WarningColor = Color.FromArgb(157, 92, 0);
        private static readonly Color ErrorColor = Color.FromArgb(176, 48, 48);
        private static readonly Color SurfaceColor = Color.FromArgb(247, 248, 250);
        private static readonly Color BorderColor = Color.FromArgb(218, 222, 228);

        private readonly TextBox _sourceTextBox;
        private readonly TextBox _outputTextBox;
        private readonly TextBox _cliTextBox;
        private readonly Button _sourceBrowseButton;
        private readonly Button _outputBrowseButton;
        private readonly Button _cliBrowseButton;
        private readonly Button _convertButton;
        private readonly Button _cancelButton;
        private readonly Button _openFolderButton;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly ListView _resultList;
        private readonly RichTextBox _logTextBox;
        private readonly BackgroundWorker _worker;
        private readonly ToolTip _toolTip;
        /// <summary>
        /// Assigned only by a successful run and cleared at every start, so OpenOutputFolder never
        /// points at the output of an earlier conversion.
        /// </summary>
        private string _lastOutputPath;
        /// <summary>
        /// Set when the user agrees to close during a run; OnFormClosing always vetoes that close,
        /// so WorkerCompleted reads this flag and closes the form once cancellation has finished.
        /// </summary>
        private bool _closeAfterCancel;

        public MainForm()
        {
            // Paired with ResumeLayout(true) at the end, so all the controls below are added and
            // laid out in one pass.
            SuspendLayout();
            Text = "Altium SchLib 转 KiCad";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 680);
            MinimumSize = new Size(320, 240);
            BackColor = Color.White;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            KeyPreview = true;
            // Enables the DragEnter/DragDrop handlers wired below; SetRunningState turns this off
            // during a run.
            AllowDrop = true;

            _toolTip = new ToolTip();
            _sourceTextBox = CreatePathTextBox();
            _outputTextBox = CreatePathTextBox();
            _cliTextBox = CreatePathTextBox();
            // Filled in before the TextChanged handlers are attached, so this assignment does not
            // trigger UpdateReadyState; the explicit call near the end of the constructor covers
            // it.
            _cliTextBox.Text = KiCadEnvironment.ResolveCliPath();
            _sourceBrowseButton = CreateButton("选择...", 88);
            _outputBrowseButton = CreateButton("另存为...", 88);
            _cliBrowseButton = CreateButton("浏览...", 88);
            _convertButton = CreateButton("开始转换", 112);
            _convertButton.BackColor = AccentColor;
            _convertButton.ForeColor = Color.White;
            _convertButton.FlatStyle = FlatStyle.Flat;
            _convertButton.FlatAppearance.BorderSize = 0;
            _cancelButton = CreateButton("取消", 88);
            _openFolderButton = CreateButton("打开目录", 104);
            // Both stay disabled until there is something to cancel or a finished output to show;
            // SetRunningState and WorkerCompleted enable them.
            _cancelButton.Enabled = false;
            _openFolderButton.Enabled = false;

            _progressBar = new ProgressBar();
            _progressBar.Dock = DockStyle.Bottom;
            _progressBar.Height = 7;
            _progressBar.Style = ProgressBarStyle.Blocks;
            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.ForeColor = MutedColor;
            _statusLabel.AutoEllipsis = true;

            _resultList = new ListView();
            _resultList.Dock = DockStyle.Fill;
            _resultList.View = View.Details;
            _resultList.FullRowSelect = true;
            _resultList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _resultList.HideSelection = false;
            _resultList.Columns.Add("项目", 170);
            _resultList.Columns.Add("结果", 650);

            _logTextBox = new RichTextBox();
            _logTextBox.Dock = DockStyle.Fill;
            _logTextBox.ReadOnly = true;
            _logTextBox.DetectUrls = false;
            _logTextBox.BorderStyle = BorderStyle.FixedSingle;
            _logTextBox.BackColor = Color.White;
            _logTextBox.ForeColor = TextColor;
            _logTextBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            _logTextBox.WordWrap = false;

            Controls.Add(UiLayout.Wrap(this, BuildLayout(), new Size(760, 650)));
            _sourceBrowseButton.Click += delegate { BrowseSource(); };
            _outputBrowseButton.Click += delegate { BrowseOutput(); };
            _cliBrowseButton.Click += delegate { BrowseCli(); };
            _convertButton.Click += delegate { StartConversion(); };
            _cancelButton.Click += delegate { CancelConversion(); };
            _openFolderButton.Click += delegate { OpenOutputFolder(); };
            // Each path edit re-evaluates whether conversion can start; UpdateReadyState returns
            // at once while the worker is busy, so edits cannot re-enable the button mid-run.
            _sourceTextBox.TextChanged += delegate { UpdateReadyState(); };
            _outputTextBox.TextChanged += delegate { UpdateReadyState(); };
            _cliTextBox.TextChanged += delegate { UpdateReadyState(); };
            // An edited source gives the default output once the box is left, as browse and drop do.
            _sourceTextBox.Leave += delegate { if (_sourceTextBox.Modified) { SetSourcePath(_sourceTextBox.Text.Trim()); _sourceTextBox.Modified = false; } };
            // Keeps the two result columns fitted to the list width as the window resizes.
            _resultList.Resize += delegate { ResizeResultColumns(); };
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            // Lets a close request during a run be turned into a cancel first.
            FormClosing += OnFormClosing;

            // Cancellation is cooperative: CancelAsync only sets CancellationPending, and
            // ConversionRunner polls it through the delegate built in WorkerDoWork.
            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += WorkerDoWork;
            _worker.ProgressChanged += WorkerProgressChanged;
            _worker.RunWorkerCompleted += WorkerCompleted;

            _toolTip.SetToolTip(_sourceTextBox, "Altium Designer .SchLib 文件");
            _toolTip.SetToolTip(_outputTextBox, "整库与同目录下的 <文件名>_symbols 单符号目录都必须尚不存在");
            _toolTip.SetToolTip(_cliTextBox, "选择本机 KiCad 安装目录中的 kicad-cli.exe；开始转换时记住路径");
            _toolTip.SetToolTip(_cancelButton, "终止本次 PowerShell/KiCad 进程树");
            // Needed here because the initial CLI path was set before any TextChanged handler
            // existed; this sets the first button state and status text.
            UpdateReadyState();
            ResumeLayout(true);
        }

        /// <summary>
        /// Stacks six rows: header, path fields and action buttons size to their content, the
        /// status footer is fixed at 48 and the result list at 170, and the log takes whatever
        /// height remains.
        /// </summary>
        private Control BuildLayout()
        {
            TableLayoutPanel layout = new TableLayoutPanel();
            layout.Dock = DockStyle.Fill;
            layout.Padding = new Padding(20, 16, 20, 18);
            layout.ColumnCount = 1;
            layout.RowCount = 6;
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 170));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.AutoSize = true;
            header.ColumnCount = 1;
            header.RowCount = 2;
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            header.Padding = new Padding(0, 0, 0, 5);
            Label title = new Label();
            title.Text = "Altium SchLib 转 KiCad";
            title.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Regular, GraphicsUnit.Point);
            title.ForeColor = TextColor;
            title.AutoSize = true;
            title.Margin = new Padding(0);
            Label subtitle = new Label();
            subtitle.Text = "保留完整符号库，并自动导出每个符号的独立库";
            subtitle.ForeColor = MutedColor;
            subtitle.AutoSize = true;
            subtitle.Margin = new Padding(2, 0, 0, 0);
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);
            // Draws a one-pixel rule along the header's bottom edge; using Height - 1 keeps the
            // line inside the panel's drawable area.
            header.Paint += delegate(object sender, PaintEventArgs eventArgs)
            {
                using (Pen pen = new Pen(BorderColor))
                {
                    eventArgs.Graphics.DrawLine(pen, 0, header.Height - 1, header.Width, header.Height - 1);
                }
            };

            TableLayoutPanel fields = new TableLayoutPanel();
            fields.Dock = DockStyle.Fill;
            fields.AutoSize = true;
            fields.Padding = new Padding(0, 8, 0, 4);
            fields.ColumnCount = 3;
            fields.RowCount = 3;
            // Fixed label column of 98 and button column of 96, with the text box column taking
            // the rest of the width.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            for (int rowIndex = 0; rowIndex < 3; rowIndex++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            fields.Controls.Add(CreateFieldLabel("源 SchLib"), 0, 0);
            fields.Controls.Add(_sourceTextBox, 1, 0);
            fields.Controls.Add(_sourceBrowseButton, 2, 0);
            fields.Controls.Add(CreateFieldLabel("输出库"), 0, 1);
            fields.Controls.Add(_outputTextBox, 1, 1);
            fields.Controls.Add(_outputBrowseButton, 2, 1);
            fields.Controls.Add(CreateFieldLabel("KiCad CLI"), 0, 2);
            fields.Controls.Add(_cliTextBox, 1, 2);
            fields.Controls.Add(_cliBrowseButton, 2, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.AutoSize = true;
            actions.FlowDirection = FlowDirection.LeftToRight;
            // Lets the three action buttons wrap onto a new line when the window is too narrow to
            // hold them side by side.
            actions.WrapContents = true;
            actions.Padding = new Padding(0, 7, 0, 5);
            actions.Controls.Add(_convertButton);
            actions.Controls.Add(_cancelButton);
            actions.Controls.Add(_openFolderButton);

            Panel footer = new Panel();
            footer.Dock = DockStyle.Fill;
            footer.Padding = new Padding(0, 4, 0, 7);
            footer.Controls.Add(_statusLabel);
            // Added after the Fill label so it is docked first and claims the bottom strip,
            // leaving the label to fill the space above it.
            footer.Controls.Add(_progressBar);

            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(fields, 0, 1);
            layout.Controls.Add(actions, 0, 2);
            layout.Controls.Add(footer, 0, 3);
            layout.Controls.Add(CreateSection("转换结果", _resultList), 0, 4);
            layout.Controls.Add(CreateSection("运行日志", _logTextBox), 0, 5);
            return layout;
        }

        /// <summary>
        /// Shared look for the three path boxes; the right margin separates each box from its
        /// button.
        /// </summary>
        private static TextBox CreatePathTextBox()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 7, 8, 5)
            };
        }

        private static Label CreateFieldLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        }

        /// <summary>
        /// Ignored while a run is active; a chosen file goes through SetSourcePath, so it also
        /// replaces the output path.
        /// </summary>
        private void BrowseSource()
        {
            if (_worker.IsBusy) {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 Altium SchLib";
                dialog.Filter = "Altium SchLib (*.SchLib)|*.SchLib|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    SetSourcePath(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// Only puts a name in the output box if neither the library file nor its per-symbol
        /// directory exists, the same rule TryCreateRequest enforces later; OverwritePrompt is off
        /// because existing names are refused outright.
        /// </summary>
        private void BrowseOutput()
        {
            if (_worker.IsBusy) {
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "选择 KiCad 输出库";
                dialog.Filter = "KiCad 符号库 (*.kicad_sym)|*.kicad_sym";
                dialog.AddExtension = true;
                dialog.DefaultExt = "kicad_sym";
                dialog.CheckPathExists = true;
                dialog.OverwritePrompt = false;
                // Opens the dialog at the current output location; if the text is not a valid
                // path, GetFullPath throws and the dialog simply opens with its defaults.
                string outputPath = _outputTextBox.Text.Trim();
                if (outputPath.Length > 0)
                {
                    try
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(outputPath));
                        dialog.FileName = Path.GetFileName(outputPath);
                    }
                    catch
                    {
                    }
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Checks both file and directory because either would block creating the
                    // output under that name.
                    if (File.Exists(dialog.FileName) || Directory.Exists(dialog.FileName))
                    {
                        ShowError("输出已经存在，请使用新文件名。\r\n" + dialog.FileName);
                        return;
                    }
                    string symbolDirectory = ConversionRunner.GetIndividualSymbolsDirectory(dialog.FileName);
                    if (File.Exists(symbolDirectory) || Directory.Exists(symbolDirectory))
                    {
                        ShowError("单符号输出目录已经存在，请使用新输出文件名。\r\n" + symbolDirectory);
                        return;
                    }
                    _outputTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Stores the chosen path without validating it; the TextChanged handler then runs
        /// UpdateReadyState, which validates it.
        /// </summary>
        private void BrowseCli()
        {
            if (_worker.IsBusy) {
                return;
            }

            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 KiCad CLI";
                dialog.Filter = "KiCad CLI (kicad-cli.exe)|kicad-cli.exe";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _cliTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Sets the source and derives a default output next to it by swapping the extension, e.g.
        /// C:\lib\Parts.SchLib gives C:\lib\Parts.kicad_sym; if the path cannot be resolved, the
        /// output box is emptied rather than left pointing at an older source.
        /// </summary>
        private void SetSourcePath(string path)
        {
            _sourceTextBox.Text = path;
            try
            {
                _outputTextBox.Text = Path.ChangeExtension(Path.GetFullPath(path), ".kicad_sym");
            }
            catch
            {
                _outputTextBox.Clear();
            }
        }

        /// <summary>
        /// Validates first and stops with a message box on any problem; only then clears the
        /// previous results, locks the UI and logs the resolved paths, including the per-symbol
        /// directory derived from the output.
        /// </summary>
        private void StartConversion()
        {
            ConversionRequest request;
            string error;
            if (!TryCreateRequest(out request, out error))
            {
                ShowError(error);
                return;
            }

            _lastOutputPath = null;
            _resultList.Items.Clear();
            _logTextBox.Clear();
            SetRunningState(true);
            AppendLog("源文件：" + request.SourcePath);
            AppendLog("输出库：" + request.OutputPath);
            AppendLog("单符号目录（自动生成）：" + ConversionRunner.GetIndividualSymbolsDirectory(request.OutputPath));
            AppendLog("KiCad CLI：" + request.KicadCliPath);
            // The request travels as the worker argument, so DoWork never reads the text boxes
            // from the background thread.
            _worker.RunWorkerAsync(request);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure returns its message; the request
        /// carries full paths, and the CLI path is saved only after every other check has passed.
        /// </summary>
        private bool TryCreateRequest(out ConversionRequest request, out string error)
        {
            request = null;
            error = null;
            // Bundled script assets are checked first because no conversion can run without them,
            // whatever the user entered.
            if (!File.Exists(ConversionRunner.BundledScriptPath))
            {
                error = "找不到附带转换脚本。\r\n" + ConversionRunner.BundledScriptPath;
                return false;
            }
            if (!File.Exists(ConversionRunner.BundledEnvironmentPath))
            {
                error = "找不到附带环境配置脚本。\r\n" + ConversionRunner.BundledEnvironmentPath;
                return false;
            }
            string cliPath;
            string sourcePath;
            string outputPath;
            // A malformed path or a CLI path rejected by ValidateCliPath lands here, and the
            // exception's message is shown after a generic prefix.
            try
            {
                cliPath = KiCadEnvironment.ValidateCliPath(_cliTextBox.Text);
                sourcePath = Path.GetFullPath(_sourceTextBox.Text.Trim());
                outputPath = Path.GetFullPath(_outputTextBox.Text.Trim());
            }
            catch (Exception exception)
            {
                error = "路径无效。\r\n" + exception.Message;
                return false;
            }
            if (!File.Exists(sourcePath))
            {
                error = "源 SchLib 不存在。\r\n" + sourcePath;
                return false;
            }
            // Extension checks ignore case, so Parts.schlib and Parts.KICAD_SYM both pass.
            if (!string.Equals(Path.GetExtension(sourcePath), ".SchLib", StringComparison.OrdinalIgnoreCase))
            {
                error = "源文件必须使用 .SchLib 扩展名。";
                return false;
            }
            if (!string.Equals(Path.GetExtension(outputPath), ".kicad_sym", StringComparison.OrdinalIgnoreCase))
            {
                error = "输出文件必须使用 .kicad_sym 扩展名。";
                return false;
            }
            // The run never replaces earlier results: both the library and its per-symbol
            // directory must be new names.
            if (File.Exists(outputPath) || Directory.Exists(outputPath))
            {
                error = "输出已经存在，请选择新文件名。\r\n" + outputPath;
                return false;
            }
            string symbolDirectory = ConversionRunner.GetIndividualSymbolsDirectory(outputPath);
            if (File.Exists(symbolDirectory) || Directory.Exists(symbolDirectory))
            {
                error = "单符号输出目录已经存在，请选择新输出文件名。\r\n" + symbolDirectory;
                return false;
            }
            // The parent folder must already exist; the output folder is not created here, and a
            // null or blank directory is treated as missing.
            string outputDirectory = Path.GetDirectoryName(outputPath);
            if (string.IsNullOrWhiteSpace(outputDirectory) || !Directory.Exists(outputDirectory))
            {
                error = "输出目录不存在。\r\n" + outputDirectory;
                return false;
            }
            // Remembers the CLI before the run starts, so the path is kept even if the conversion
            // later fails; writing the normalized value back also refreshes the ready state.
            try
            {
                KiCadEnvironment.SaveCliPath(cliPath);
                _cliTextBox.Text = cliPath;
            }
            catch (Exception exception)
            {
                error = "无法保存 KiCad CLI 配置。\r\n" + exception.Message;
                return false;
            }
            request = new ConversionRequest { SourcePath = sourcePath, OutputPath = outputPath, KicadCliPath = cliPath };
            return true;
        }

        /// <summary>
        /// Only requests cancellation; the worker ends once the runner notices CancellationPending,
        /// and WorkerCompleted restores the UI. Disabling the button stops repeated requests.
        /// </summary>
        private void CancelConversion()
        {
            if (!_worker.IsBusy) {
                return;
            }
            _worker.CancelAsync();
            _cancelButton.Enabled = false;
            SetStatus("正在取消...", MutedColor);
            AppendLog("已请求取消。");
        }

        /// <summary>
        /// Runs on the worker thread and so touches no controls; progress goes out through
        /// ReportProgress, whose percentage is unused because the ConversionProgress object carries
        /// the state.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            try
            {
                ConversionRunner runner = new ConversionRunner(
                    delegate(ConversionProgress progress) { _worker.ReportProgress(0, progress); },
                    delegate { return _worker.CancellationPending; });
                eventArgs.Result = runner.Convert((ConversionRequest)eventArgs.Argument);
            }
            catch (OperationCanceledException)
            {
                // Turns a cancellation thrown by the runner into the Cancelled outcome; any other
                // exception falls through to the completed event's Error.
                eventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on the UI thread; the message replaces the status line, and only a non-blank detail
        /// is written to the log.
        /// </summary>
        private void WorkerProgressChanged(object sender, ProgressChangedEventArgs eventArgs)
        {
            ConversionProgress progress = eventArgs.UserState as ConversionProgress;
            if (progress == null)
            {
                return;
            }
            SetStatus(progress.Message, AccentColor);
            if (!string.IsNullOrWhiteSpace(progress.Detail))
            {
                AppendLog(progress.Detail);
            }
        }

        /// <summary>
        /// Restores the controls first, then handles exactly one of three outcomes. The Result
        /// property may be read only on the success branch, because it throws when the run was
        /// cancelled or failed.
        /// </summary>
        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs eventArgs)
        {
            SetRunningState(false);
            if (eventArgs.Cancelled)
            {
                // SetRunningState has already switched the bar back to Blocks, so the value set
                // here is visible.
                _progressBar.Value = 0;
                SetStatus("已取消，未完成输出发布", MutedColor);
                AppendLog("转换已取消。");
                AppendLog("若脚本在清理前被终止，输出目录旁可能保留本次暂存目录。");
                AppendLog("若在发布期间取消，也可能保留单符号目录；整库与单符号目录均生成才视为完成。");
            }
            else if (eventArgs.Error != null)
            {
                _progressBar.Value = 0;
                SetStatus("转换失败", ErrorColor);
                AppendLog(eventArgs.Error.Message);
                ShowError(eventArgs.Error.Message);
            }
            else
            {
                ConversionResult result = (ConversionResult)eventArgs.Result;
                _lastOutputPath = result.OutputPath;
                // Enabled only on success, after SetRunningState, which leaves this button alone
                // when a run ends.
                _openFolderButton.Enabled = true;
                _progressBar.Value = 100;
                SetStatus(result.StatusMessage, result.HadWarnings ? WarningColor : SuccessColor);
                PopulateResults(result);
                AppendLog(string.Format("单符号库：{0} 个，目录：{1}", result.IndividualSymbolFiles.Length, result.IndividualSymbolsDirectory));
                AppendLog("输出 SHA-256：" + result.OutputSha256);
            }
            // Finishes a close that OnFormClosing deferred. The flag is cleared first, and
            // BeginInvoke posts Close to run after this handler returns; by then the worker is
            // idle, so FormClosing lets it through.
            if (_closeAfterCancel)
            {
                _closeAfterCancel = false;
                BeginInvoke((MethodInvoker)Close);
            }
        }

        /// <summary>
        /// Batches the row inserts with BeginUpdate; EndUpdate is in finally so the list is never
        /// left frozen if an insert throws, and columns are refitted afterward.
        /// </summary>
        private void PopulateResults(ConversionResult result)
        {
            _resultList.BeginUpdate();
            try
            {
                AddResult("状态", result.StatusMessage);
                AddResult("输出文件", result.OutputPath);
                AddResult("单符号目录", result.IndividualSymbolsDirectory);
                AddResult("单符号库数量", result.IndividualSymbolFiles.Length.ToString("N0"));
                AddResult("文件大小", result.OutputBytes.ToString("N0") + " bytes");
                AddResult("源 SHA-256", result.SourceSha256);
                AddResult("输出 SHA-256", result.OutputSha256);
                AddResult("转换脚本", result.ScriptPath);
            }
            finally
            {
                _resultList.EndUpdate();
                ResizeResultColumns();
            }
        }

        /// <summary>
        /// A null value shows as an empty cell instead of failing the sub-item add.
        /// </summary>
        private void AddResult(string name, string value)
        {
            ListViewItem item = new ListViewItem(name);
            item.SubItems.Add(value ?? string.Empty);
            _resultList.Items.Add(item);
        }

        /// <summary>
        /// First column takes a third of the usable width, kept between 90 and 170; the second
        /// takes the rest but never less than 120. If Scale returns its input unchanged, with a
        /// 17-pixel scroll bar, width 900 gives usable 879, column 0 = 170 and column 1 = 709;
        /// width 200 gives usable 179, column 0 = 90 and column 1 = 120, which overflows and
        /// scrolls.
        /// </summary>
        private void ResizeResultColumns()
        {
            if (_resultList.Columns.Count < 2) {
                return;
            }
            int availableWidth = Math.Max(0,
                _resultList.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - UiLayout.Scale(_resultList, 4));
            _resultList.Columns[0].Width = Math.Min(UiLayout.Scale(_resultList, 170),
                Math.Max(UiLayout.Scale(_resultList, 90), availableWidth / 3));
            _resultList.Columns[1].Width = Math.Max(UiLayout.Scale(_resultList, 120),
                availableWidth - _resultList.Columns[0].Width);
        }

        /// <summary>
        /// Locks every input, including drag and drop, for the length of a run. The bar runs as a
        /// marquee because no percentage is reported. Leaving the running state re-runs
        /// UpdateReadyState instead of simply enabling Convert.
        /// </summary>
        private void SetRunningState(bool running)
        {
            _sourceTextBox.Enabled = !running;
            _outputTextBox.Enabled = !running;
            _cliTextBox.Enabled = !running;
            _sourceBrowseButton.Enabled = !running;
            _outputBrowseButton.Enabled = !running;
            _cliBrowseButton.Enabled = !running;
            AllowDrop = !running;
            SetConvertButtonEnabled(!running);
            _cancelButton.Enabled = running;
            _progressBar.Style = running ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            _progressBar.MarqueeAnimationSpeed = running ? 28 : 0;
            if (running)
            {
                _openFolderButton.Enabled = false;
            }
            else
            {
                UpdateReadyState();
            }
        }

        /// <summary>
        /// The null check is needed because TextChanged handlers are attached before _worker is
        /// created. While busy it returns, so the progress status is not overwritten.
        /// </summary>
        private void UpdateReadyState()
        {
            if (_worker != null && _worker.IsBusy) {
                return;
            }
            bool cliValid = false;
            try
            {
                KiCadEnvironment.ValidateCliPath(_cliTextBox.Text);
                cliValid = true;
            }
            catch
            {
            }
            bool assetsValid = File.Exists(ConversionRunner.BundledScriptPath) &&
                File.Exists(ConversionRunner.BundledEnvironmentPath);
            // Only checks that the source and output boxes are non-empty; existence and extension
            // checks wait for TryCreateRequest when Convert is clicked.
            bool canConvert = cliValid && assetsValid && _sourceTextBox.Text.Trim().Length > 0 && _outputTextBox.Text.Trim().Length > 0;
            SetConvertButtonEnabled(canConvert);
            // Status follows a priority order: missing script, missing environment script, invalid
            // CLI, missing paths, then ready.
            if (!File.Exists(ConversionRunner.BundledScriptPath))
            {
                SetStatus("找不到附带转换脚本", ErrorColor);
            }
            else if (!File.Exists(ConversionRunner.BundledEnvironmentPath))
            {
                SetStatus("找不到附带环境配置脚本", ErrorColor);
            }
            else if (!cliValid)
            {
                SetStatus("请选择有效的 kicad-cli.exe", ErrorColor);
            }
            else if (!canConvert)
            {
                SetStatus("请选择源 SchLib 和输出库", MutedColor);
            }
            else
            {
                SetStatus("就绪", MutedColor);
            }
        }

        private void SetStatus(string text, Color color)
        {
            _statusLabel.Text = text;
            _statusLabel.ForeColor = color;
        }

        /// <summary>
        /// The flat button has custom colours, so the disabled look (grey background, muted text)
        /// has to be applied by hand.
        /// </summary>
        private void SetConvertButtonEnabled(bool enabled)
        {
            _convertButton.Enabled = enabled;
            _convertButton.BackColor = enabled ? AccentColor : Color.FromArgb(225, 228, 232);
            _convertButton.ForeColor = enabled ? Color.White : MutedColor;
        }

        private void AppendLog(string text)
        {
            UiLayout.AppendLog(_logTextBox, text);
        }

        /// <summary>
        /// Checks that the file still exists before opening it; explorer's /select opens the
        /// containing folder with the output highlighted, and the quotes keep paths with spaces
        /// intact.
        /// </summary>
        private void OpenOutputFolder()
        {
            if (string.IsNullOrWhiteSpace(_lastOutputPath) || !File.Exists(_lastOutputPath)) {
                ShowError("输出文件不存在。");
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + _lastOutputPath + "\"",
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Accepts a drop only when exactly one path with a .SchLib extension (any case) is dragged
        /// and no run is active; Copy gives the usual drop cursor.
        /// </summary>
        private void OnDragEnter(object sender, DragEventArgs eventArgs)
        {
            if (_worker.IsBusy)
            {
                eventArgs.Effect = DragDropEffects.None;
                return;
            }
            string[] paths = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && paths.Length == 1 &&
                string.Equals(Path.GetExtension(paths[0]), ".SchLib", StringComparison.OrdinalIgnoreCase))
            {
                eventArgs.Effect = DragDropEffects.Copy;
            }
            else
            {
                eventArgs.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Does not recheck the extension, relying on DragEnter having refused anything else;
        /// TryCreateRequest validates the path again before a run.
        /// </summary>
        private void OnDragDrop(object sender, DragEventArgs eventArgs)
        {
            if (_worker.IsBusy)
            {
                return;
            }
            string[] paths = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null && paths.Length == 1)
            {
                SetSourcePath(paths[0]);
            }
        }

        /// <summary>
        /// While a run is active, this close is always cancelled. Answering Yes marks the form to
        /// close and requests cancellation, and WorkerCompleted later performs the close; answering
        /// No leaves the run going.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (!_worker.IsBusy)
            {
                return;
            }
            DialogResult result = MessageBox.Show(this, "转换仍在运行。是否取消并关闭？",
                "确认关闭", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            eventArgs.Cancel = true;
            if (result == DialogResult.Yes)
            {
                _closeAfterCancel = true;
                CancelConversion();
            }
        }

        /// <summary>
        /// Modal and owned by the form, so it stays above the main window.
        /// </summary>
        private void ShowError(string message)
        {
            MessageBox.Show(this, message, "转换错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
