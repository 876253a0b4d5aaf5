using System;
using System.Drawing;
using System.Windows.Forms;

namespace KiCadTools
{
    internal static class UiLayout
    {
        internal static int Scale(Control control, int logicalPixels)
        {
            // 96 DPI is the 100% baseline, so 200 logical pixels at 144 DPI become 300 device
            // pixels.
#if MONO
            return logicalPixels;
#else
            return (int)Math.Round(logicalPixels * control.DeviceDpi / 96f);
#endif
        }

        internal static Control Wrap(Form form, Control content, Size logicalMinimum)
        {
            if (form == null)
            {
                throw new ArgumentNullException("form");
            }
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            ScrollHost scrollHost = new ScrollHost(logicalMinimum);

            // The content must not dock, or the panel would size it to the viewport and no scroll
            // range would appear.
            content.Dock = DockStyle.None;
            content.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            scrollHost.Controls.Add(content);

            return scrollHost;
        }

        internal static TableLayoutPanel CreateSection(string title, Control content)
        {
            TableLayoutPanel section = new TableLayoutPanel();
            section.Dock = DockStyle.Fill;
            section.ColumnCount = 1;
            section.RowCount = 2;
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            section.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            section.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            Label label = new Label();
            label.Text = title;
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            label.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Regular, GraphicsUnit.Point);
            section.Controls.Add(label, 0, 0);
            section.Controls.Add(content, 0, 1);
            return section;
        }

        internal static Button CreateButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(width, 30),
                Padding = new Padding(8, 4, 8, 4),
                Margin = new Padding(0, 0, 8, 0),
                UseVisualStyleBackColor = true
            };
        }

        internal static void AppendLog(RichTextBox logTextBox, string text)
        {
            if (string.IsNullOrWhiteSpace(text)) {
                return;
            }
            // Every line, whether split on CRLF, CR or LF, gets its own timestamp. Only the text
            // as a whole is trimmed, so inner blank lines are still logged.
            string normalized = text.Trim().Replace("\r\n", "\n").Replace("\r", "\n");
            foreach (string line in normalized.Split(new char[] { '\n' }))
            {
                logTextBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            // Moves the caret to the end so the newest line stays in view.
            logTextBox.SelectionStart = logTextBox.TextLength;
            logTextBox.ScrollToCaret();
        }

        private sealed class ScrollHost : Panel
        {
            private readonly Size _logicalMinimum;
            private bool _layingOut;

            internal ScrollHost(Size logicalMinimum)
            {
                _logicalMinimum = logicalMinimum;
                Dock = DockStyle.Fill;
                AutoScroll = true;
                Margin = new Padding(0);
            }

            protected override void OnLayout(LayoutEventArgs e)
            {
                // Setting Bounds and calling base.OnLayout raise layout again, and this flag stops
                // that recursion.
                if (_layingOut)
                {
                    return;
                }
                if (Controls.Count == 0)
                {
                    base.OnLayout(e);
                    return;
                }

                _layingOut = true;
                try
                {
                    int minimumWidth = UiLayout.Scale(this, _logicalMinimum.Width);
                    int minimumHeight = UiLayout.Scale(this, _logicalMinimum.Height);

                    // Scroll bars appearing or vanishing change ClientSize, which changes the
                    // content size. A few passes let this settle, and the loop stops once the
                    // viewport and position hold.
                    for (int pass = 0; pass < 3; pass++)
                    {
                        Size viewport = ClientSize;
                        // AutoScrollPosition is negative when scrolled, so the content keeps the
                        // current scroll offset. It fills the viewport but never shrinks below the
                        // scaled minimum.
                        Rectangle content = new Rectangle(
                            AutoScrollPosition,
                            new Size(Math.Max(minimumWidth, viewport.Width), Math.Max(minimumHeight, viewport.Height)));
                        // Assigning only on change avoids raising needless layout events.
                        if (Controls[0].Bounds != content)
                        {
                            Controls[0].Bounds = content;
                        }

                        base.OnLayout(e);

                        if (ClientSize == viewport && Controls[0].Location == AutoScrollPosition)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    _layingOut = false;
                }
            }
        }
    }
}
