using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using KiCadTools;
using static KiCadTools.UiLayout;

namespace AD2KiCadPCBGUI
{
    /// <summary>
    /// Main window. A queue of PcbLib files is converted one entry after another on a
    /// BackgroundWorker; the queue and the inputs are locked while that batch runs.
    /// </summary>
    internal sealed class MainForm : ResponsiveForm
    {
        private const string WaitingState = "等待";
        private const string ConvertingState = "转换中";
        private const string DoneState = "完成";
        private const string WarningState = "完成（有警告）";
        private const string FailedState = "失败";
        private const string CancelledState = "已取消";

        private static readonly Color TextColor = Color.FromArgb(32, 35, 40);
        private static readonly Color MutedColor = Color.FromArgb(92, 99, 112);
        private static readonly Color AccentColor = Color.FromArgb(28, 99, 171);
        private static readonly Color SuccessColor = Color.FromArgb(34, 120, 72);
        private static readonly Color WarningColor = Color.FromArgb(157, 92, 0);
        private static readonly Color ErrorColor = Color.FromArgb(176, 48, 48);
        private static readonly Color BorderColor = Color.FromArgb(218, 222, 228);

        private readonly TextBox _cliTextBox;
        private readonly Button _addButton;
        private readonly Button _removeButton;
        private readonly Button _cliBrowseButton;
        private readonly Button _convertButton;
        private readonly Button _cancelButton;
        private readonly Button _openFolderButton;
        private readonly ProgressBar _progressBar;
        private readonly Label _statusLabel;
        private readonly ListView _queueList;
        private readonly RichTextBox _logTextBox;
        private readonly BackgroundWorker _worker;
        /// <summary>
        /// Set when the user confirms closing during a batch. WorkerCompleted clears it and closes
        /// the form once the worker has stopped.
        /// </summary>
        private bool _closeAfterCancel;

        public MainForm(string[] args)
        {
            SuspendLayout();
            Text = "Altium PcbLib 转 KiCad";
            Icon = SystemIcons.Application;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 700);
            MinimumSize = new Size(320, 240);
            BackColor = Color.White;
            ForeColor = TextColor;
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            AllowDrop = true;

            _cliTextBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 7, 8, 5) };
            _cliTextBox.Text = KiCadEnvironment.ResolveCliPath();
            _addButton = CreateButton("添加...", 88);
            _removeButton = CreateButton("移除", 88);
            _cliBrowseButton = CreateButton("浏览...", 88);
            _convertButton = CreateButton("开始转换", 112);
            _convertButton.FlatStyle = FlatStyle.Flat;
            _convertButton.FlatAppearance.BorderSize = 0;
            _cancelButton = CreateButton("取消", 88);
            _openFolderButton = CreateButton("打开目录", 104);
            _cancelButton.Enabled = false;

            _progressBar = new ProgressBar();
            _progressBar.Dock = DockStyle.Bottom;
            _progressBar.Height = 7;
            _statusLabel = new Label();
            _statusLabel.Dock = DockStyle.Fill;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.AutoEllipsis = true;

            _queueList = new ListView();
            _queueList.Dock = DockStyle.Fill;
            _queueList.View = View.Details;
            _queueList.FullRowSelect = true;
            _queueList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            _queueList.HideSelection = false;
            _queueList.Columns.Add("源 PcbLib", 200);
            _queueList.Columns.Add("输出 .pretty", 200);
            _queueList.Columns.Add("状态", 100);
            _queueList.Columns.Add("详情", 580);

            _logTextBox = new RichTextBox();
            _logTextBox.Dock = DockStyle.Fill;
            _logTextBox.ReadOnly = true;
            _logTextBox.DetectUrls = false;
            _logTextBox.BorderStyle = BorderStyle.FixedSingle;
            _logTextBox.BackColor = Color.White;
            _logTextBox.ForeColor = TextColor;
            _logTextBox.Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point);
            _logTextBox.WordWrap = false;

            Controls.Add(UiLayout.Wrap(this, BuildLayout(), new Size(760, 600)));
            _addButton.Click += delegate { BrowseSources(); };
            _removeButton.Click += delegate { RemoveSelected(); };
            _cliBrowseButton.Click += delegate { BrowseCli(); };
            _convertButton.Click += delegate { StartConversion(); };
            _cancelButton.Click += delegate { CancelConversion(); };
            _openFolderButton.Click += delegate { OpenOutputFolder(); };
            // These handlers are attached before _worker is assigned, which is why
            // UpdateReadyState tolerates a null worker.
            _cliTextBox.TextChanged += delegate { UpdateReadyState(); };
            _queueList.SelectedIndexChanged += delegate { UpdateReadyState(); };
            DragEnter += OnDragEnter;
            DragDrop += OnDragDrop;
            FormClosing += OnFormClosing;

            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += WorkerDoWork;
            _worker.ProgressChanged += WorkerProgressChanged;
            _worker.RunWorkerCompleted += WorkerCompleted;

            // Adding runs UpdateReadyState, which computes the initial button and status state.
            AddSources(args);
            ResumeLayout(true);
        }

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
            // The queue and the log share the height left over.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));

            TableLayoutPanel header = new TableLayoutPanel();
            header.Dock = DockStyle.Fill;
            header.AutoSize = true;
            header.ColumnCount = 1;
            header.RowCount = 2;
            header.Padding = new Padding(0, 0, 0, 5);
            Label title = new Label();
            title.Text = "Altium PcbLib 转 KiCad";
            title.Font = new Font("Segoe UI Semibold", 16F, FontStyle.Regular, GraphicsUnit.Point);
            title.AutoSize = true;
            title.Margin = new Padding(0);
            Label subtitle = new Label();
            subtitle.Text = "把队列中的每个封装库依次转换为 KiCad .pretty 封装库";
            subtitle.ForeColor = MutedColor;
            subtitle.AutoSize = true;
            subtitle.Margin = new Padding(2, 0, 0, 0);
            header.Controls.Add(title, 0, 0);
            header.Controls.Add(subtitle, 0, 1);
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
            fields.RowCount = 1;
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 98F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 96F));
            fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            fields.Controls.Add(new Label { Text = "KiCad CLI", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            fields.Controls.Add(_cliTextBox, 1, 0);
            fields.Controls.Add(_cliBrowseButton, 2, 0);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            actions.AutoSize = true;
            actions.WrapContents = true;
            actions.Padding = new Padding(0, 7, 0, 5);
            actions.Controls.Add(_addButton);
            actions.Controls.Add(_removeButton);
            actions.Controls.Add(_convertButton);
            actions.Controls.Add(_cancelButton);
            actions.Controls.Add(_openFolderButton);

            Panel footer = new Panel();
            footer.Dock = DockStyle.Fill;
            footer.Padding = new Padding(0, 4, 0, 7);
            // The Fill label is added before the Bottom-docked bar, so the bar claims the bottom.
            footer.Controls.Add(_statusLabel);
            footer.Controls.Add(_progressBar);

            layout.Controls.Add(header, 0, 0);
            layout.Controls.Add(fields, 0, 1);
            layout.Controls.Add(actions, 0, 2);
            layout.Controls.Add(footer, 0, 3);
            layout.Controls.Add(CreateSection("转换队列", _queueList), 0, 4);
            layout.Controls.Add(CreateSection("运行日志", _logTextBox), 0, 5);
            return layout;
        }

        private void BrowseSources()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 Altium PcbLib";
                dialog.Filter = "Altium PcbLib (*.PcbLib)|*.PcbLib|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    AddSources(dialog.FileNames);
                }
            }
        }

        private void BrowseCli()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择 KiCad CLI";
                dialog.Filter = "KiCad CLI (kicad-cli.exe)|kicad-cli.exe";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _cliTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Each source is queued as waiting, with its output beside it, e.g. C:\lib\Parts.PcbLib
        /// -&gt; C:\lib\Parts.pretty. Extensions and existing outputs are checked by the runner, so
        /// such an entry fails with its message.
        /// </summary>
        private void AddSources(IEnumerable<string> paths)
        {
            foreach (string path in paths)
            {
                QueueEntry entry = new QueueEntry();
                entry.SourcePath = Path.GetFullPath(path);
                entry.OutputPath = Path.ChangeExtension(entry.SourcePath, ".pretty");
                entry.IsDirectoryOutput = true;
                entry.State = WaitingState;
                ListViewItem item = new ListViewItem(new string[] { entry.SourcePath, entry.OutputPath, entry.State, "" });
                item.Tag = entry;
                _queueList.Items.Add(item);
            }
            UpdateReadyState();
        }

        private void RemoveSelected()
        {
            foreach (ListViewItem item in _queueList.SelectedItems)
            {
                _queueList.Items.Remove(item);
            }
            UpdateReadyState();
        }

        private void StartConversion()
        {
            List<QueueEntry> entries = new List<QueueEntry>();
            foreach (ListViewItem item in _queueList.Items)
            {
                QueueEntry entry = (QueueEntry)item.Tag;
                if (entry.State == WaitingState)
                {
                    entries.Add(entry);
                }
            }
            string cliPath;
            try
            {
                cliPath = KiCadEnvironment.ValidateCliPath(_cliTextBox.Text);
                KiCadEnvironment.SaveCliPath(cliPath);
            }
            catch (Exception exception)
            {
                ShowError("无法保存 KiCad CLI 配置。\r\n" + exception.Message);
                return;
            }

            _logTextBox.Clear();
            SetRunningState(true);
            AppendLog("KiCad CLI：" + cliPath);
            // The worker gets only the options and never reads controls from its thread.
            _worker.RunWorkerAsync(new BatchOptions { Entries = entries, KicadCliPath = cliPath });
        }

        private void CancelConversion()
        {
            if (!_worker.IsBusy)
            {
                return;
            }
            // CancelAsync only raises CancellationPending. The runner polls it through its
            // delegate and throws OperationCanceledException.
            _worker.CancelAsync();
            _cancelButton.Enabled = false;
            SetStatus("正在取消...", MutedColor);
            AppendLog("已请求取消。");
        }

        /// <summary>
        /// Runs on a worker thread, so it must not touch any control or entry: each entry's new
        /// state is sent to the UI thread through ReportProgress.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs eventArgs)
        {
            BatchOptions options = (BatchOptions)eventArgs.Argument;
            ConversionRunner runner = new ConversionRunner(
                options.KicadCliPath,
                delegate(ConversionProgress progress) { _worker.ReportProgress(0, progress); },
                delegate { return _worker.CancellationPending; });
            int failed = 0;
            foreach (QueueEntry entry in options.Entries)
            {
                if (_worker.CancellationPending)
                {
                    eventArgs.Cancel = true;
                    return;
                }
                SetEntry(entry, ConvertingState, "", null);
                try
                {
                    ConversionResult result = runner.Convert(entry);
                    SetEntry(entry, result.HadWarnings ? WarningState : DoneState, string.Format(
                        "KiCad {0}，源封装 {1} 个，输出 {2} 个，重命名 {3} 个；{4}",
                        result.KicadVersion, result.SourceCount, result.OutputCount,
                        result.RenamedCount, result.StatusMessage), result);
                }
                catch (OperationCanceledException)
                {
                    SetEntry(entry, CancelledState, "转换已取消", null);
                    eventArgs.Cancel = true;
                    return;
                }
                catch (Exception exception)
                {
                    // A failed entry is recorded and the batch goes on with the next one.
                    SetEntry(entry, FailedState, exception.Message, null);
                    failed++;
                }
            }
            eventArgs.Result = failed;
        }

        /// <summary>
        /// The entry and its row change on the UI thread, in the order the worker reports them.
        /// </summary>
        private void SetEntry(QueueEntry entry, string state, string detail, ConversionResult result)
        {
            _worker.ReportProgress(0, (MethodInvoker)delegate
            {
                entry.State = state;
                entry.Detail = detail;
                entry.Result = result;
                UpdateRow(entry);
                if (state == ConvertingState)
                {
                    _progressBar.Value = 0;
                    AppendLog("开始转换：" + entry.SourcePath);
                }
                else
                {
                    AppendLog(state + "：" + entry.SourcePath + "\r\n" + detail);
                }
            });
        }

        private void WorkerProgressChanged(object sender, ProgressChangedEventArgs eventArgs)
        {
            MethodInvoker entryUpdate = eventArgs.UserState as MethodInvoker;
            if (entryUpdate != null)
            {
                entryUpdate();
                return;
            }
            ConversionProgress progress = eventArgs.UserState as ConversionProgress;
            if (progress == null)
            {
                return;
            }
            // Lines without a known total go to the log and leave the bar where it is. Footprint
            // lines only update the status line, so a library of thousands does not flood the log.
            if (progress.Total == 0)
            {
                SetStatus(progress.Message, AccentColor);
                AppendLog(progress.Detail);
                return;
            }
            SetStatus(progress.Message + "  " + progress.Detail, AccentColor);
            _progressBar.Maximum = progress.Total;
            _progressBar.Value = Math.Min(progress.Current, progress.Total);
        }

        private void WorkerCompleted(object sender, RunWorkerCompletedEventArgs eventArgs)
        {
            SetRunningState(false);
            if (eventArgs.Cancelled)
            {
                SetStatus("已取消，剩余项目仍在队列中等待", MutedColor);
                AppendLog("若脚本在清理前被终止，输出目录旁可能保留本次暂存目录。");
            }
            else if (eventArgs.Error != null)
            {
                SetStatus("转换失败", ErrorColor);
                AppendLog(eventArgs.Error.Message);
                ShowError(eventArgs.Error.Message);
            }
            else
            {
                // Result is read only in this branch, because reading it when Error is set throws.
                int failed = (int)eventArgs.Result;
                SetStatus(failed == 0 ? "队列转换完成" : "队列转换完成，" + failed + " 项失败",
                    failed == 0 ? SuccessColor : ErrorColor);
            }
            if (_closeAfterCancel)
            {
                _closeAfterCancel = false;
                // Deferred so Close runs after this handler returns, when the worker is no
                // longer busy and OnFormClosing lets the close through.
                BeginInvoke((MethodInvoker)Close);
            }
        }

        private void UpdateRow(QueueEntry entry)
        {
            foreach (ListViewItem item in _queueList.Items)
            {
                if (item.Tag == entry)
                {
                    item.SubItems[2].Text = entry.State;
                    // The cell shows one line; the log keeps the full message.
                    item.SubItems[3].Text = (entry.Detail ?? "").Replace("\r\n", " ").Replace('\n', ' ');
                    item.ForeColor = entry.State == FailedState ? ErrorColor :
                        entry.State == WarningState ? WarningColor :
                        entry.State == DoneState ? SuccessColor : TextColor;
                }
            }
            UpdateReadyState();
        }

        private void SetRunningState(bool running)
        {
            _cliTextBox.Enabled = !running;
            _cliBrowseButton.Enabled = !running;
            _addButton.Enabled = !running;
            // Dropping is disabled during a run. The drag handlers also check IsBusy.
            AllowDrop = !running;
            _cancelButton.Enabled = running;
            if (running)
            {
                _removeButton.Enabled = false;
                SetConvertButtonEnabled(false);
            }
            else
            {
                UpdateReadyState();
            }
        }

        private void UpdateReadyState()
        {
            // While a batch runs, row updates must not overwrite the running state. The null
            // check covers calls made before the worker exists.
            bool busy = _worker != null && _worker.IsBusy;
            QueueEntry selected = SelectedEntry;
            _openFolderButton.Enabled = selected != null && selected.Result != null;
            if (busy)
            {
                return;
            }
            _removeButton.Enabled = selected != null;
            bool cliValid = false;
            try
            {
                KiCadEnvironment.ValidateCliPath(_cliTextBox.Text);
                cliValid = true;
            }
            catch
            {
            }
            bool waiting = false;
            foreach (ListViewItem item in _queueList.Items)
            {
                waiting |= ((QueueEntry)item.Tag).State == WaitingState;
            }
            bool scriptFound = File.Exists(ConversionRunner.BackendPath);
            SetConvertButtonEnabled(cliValid && waiting && scriptFound);
            if (!scriptFound)
            {
                SetStatus("找不到附带转换脚本", ErrorColor);
            }
            else if (!cliValid)
            {
                SetStatus("请选择有效的 kicad-cli.exe", ErrorColor);
            }
            else if (!waiting)
            {
                SetStatus("请添加要转换的 PcbLib 文件", MutedColor);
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

        private void SetConvertButtonEnabled(bool enabled)
        {
            _convertButton.Enabled = enabled;
            // The button is flat, so the disabled look has to be set by hand.
            _convertButton.BackColor = enabled ? AccentColor : Color.FromArgb(225, 228, 232);
            _convertButton.ForeColor = enabled ? Color.White : MutedColor;
        }

        private void AppendLog(string text)
        {
            UiLayout.AppendLog(_logTextBox, text);
        }

        private QueueEntry SelectedEntry
        {
            get { return _queueList.SelectedItems.Count > 0 ? (QueueEntry)_queueList.SelectedItems[0].Tag : null; }
        }

        private void OpenOutputFolder()
        {
            QueueEntry entry = SelectedEntry;
            if (entry == null || entry.Result == null || !Directory.Exists(entry.Result.OutputPath))
            {
                ShowError("输出目录不存在。");
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "\"" + entry.Result.OutputPath + "\"",
                UseShellExecute = true
            });
        }

        private void OnDragEnter(object sender, DragEventArgs eventArgs)
        {
            eventArgs.Effect = !_worker.IsBusy && DroppedSources(eventArgs).Count > 0
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private void OnDragDrop(object sender, DragEventArgs eventArgs)
        {
            if (!_worker.IsBusy)
            {
                AddSources(DroppedSources(eventArgs));
            }
        }

        /// <summary>
        /// Only the dropped .PcbLib files are taken; other files in the same drop are ignored.
        /// </summary>
        private static List<string> DroppedSources(DragEventArgs eventArgs)
        {
            List<string> sources = new List<string>();
            string[] paths = eventArgs.Data.GetData(DataFormats.FileDrop) as string[];
            foreach (string path in paths ?? new string[0])
            {
                if (string.Equals(Path.GetExtension(path), ".PcbLib", StringComparison.OrdinalIgnoreCase))
                {
                    sources.Add(path);
                }
            }
            return sources;
        }

        private void OnFormClosing(object sender, FormClosingEventArgs eventArgs)
        {
            if (!_worker.IsBusy)
            {
                return;
            }
            DialogResult result = MessageBox.Show(this, "转换仍在运行。是否取消并关闭？",
                "确认关闭", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // Closing is always refused while busy. On Yes the form closes later from
            // WorkerCompleted; on No it stays open and the batch continues.
            eventArgs.Cancel = true;
            if (result == DialogResult.Yes)
            {
                _closeAfterCancel = true;
                CancelConversion();
            }
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, "转换错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
