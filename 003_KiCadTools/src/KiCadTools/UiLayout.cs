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
