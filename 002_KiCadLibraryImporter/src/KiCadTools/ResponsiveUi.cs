using System;
using System.Windows.Forms;
using System.Drawing;

namespace KiCadTools
{
    /// <summary>
    /// Form base that scales a 96-DPI design to the monitor and keeps the window inside the
    /// screen's working area.
    /// </summary>
    internal class ResponsiveForm : Form
    {
        private bool _scaled;

        protected override void OnCreateControl()
        {
            // OnCreateControl can run again after the handle is recreated. Without this flag, a
            // second PerformAutoScale would enlarge the form again.
            if (!_scaled)
            {
                _scaled = true;
                AutoScaleMode = AutoScaleMode.Dpi;
                AutoScaleDimensions = new SizeF(96f, 96f);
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
            base.OnDpiChanged(e);
            FitToWorkingArea();
        }
#endif

        private void FitToWorkingArea()
        {
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // The 320x240 minimum is clipped to the working area, so the minimum size can never
            // push the window off a small screen.
            MinimumSize = new Size(Math.Min(320, area.Width), Math.Min(240, area.Height));
            Bounds = FitBounds(Bounds, area);
        }

        /// <summary>
        /// Shrinks to fit first, then clamps the position. For example, with area 0,0 1920x1040 and
        /// bounds 1800,100 400x300, the result is 1520,100 400x300.
        /// </summary>
        internal static Rectangle FitBounds(Rectangle bounds, Rectangle area)
        {
            int width = Math.Min(bounds.Width, area.Width);
            int height = Math.Min(bounds.Height, area.Height);
            return new Rectangle(Math.Max(area.Left, Math.Min(bounds.Left, area.Right - width)), Math.Max(area.Top, Math.Min(bounds.Top, area.Bottom - height)), width, height);
        }
    }

    internal static class UiLayout
    {
        internal static int Scale(Control control, int logicalPixels)
        {
            // At 120 DPI, 100 logical pixels become 125 device pixels.
#if MONO
            return logicalPixels;
#else
            return (int)Math.Round(logicalPixels * control.DeviceDpi / 96f);
#endif
        }

        /// <summary>
        /// Returns the scroll host. The caller must add it to the form, because form is only
        /// null-checked here.
        /// </summary>
        internal static Control Wrap(Form form, Control content, Size logicalMinimum)
        {
            if (form == null) { throw new ArgumentNullException("form"); }
            if (content == null) { throw new ArgumentNullException("content"); }
            var host = new ScrollHost(logicalMinimum);
            content.Dock = DockStyle.None;
            content.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            host.Controls.Add(content);
            return host;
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
                // Setting the child's Bounds raises layout again, and this flag stops that from
                // recursing.
                if (_layingOut) { return; }
                if (Controls.Count == 0) { base.OnLayout(e); return; }
                _layingOut = true;
                try
                {
                    int minimumWidth = UiLayout.Scale(this, _logicalMinimum.Width);
                    int minimumHeight = UiLayout.Scale(this, _logicalMinimum.Height);
                    // Showing or hiding a scrollbar changes ClientSize, which changes the desired
                    // size. Up to three passes let this settle, and the loop stops once viewport
                    // and position are stable.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        Size viewport = ClientSize;
                        // Location follows AutoScrollPosition, which is negative when scrolled.
                        // The size is the viewport, but never below the scaled minimum, so
                        // scrollbars appear only under that minimum.
                        Rectangle desired = new Rectangle(AutoScrollPosition, new Size(Math.Max(minimumWidth, viewport.Width), Math.Max(minimumHeight, viewport.Height)));
                        if (Controls[0].Bounds != desired) { Controls[0].Bounds = desired; }
                        base.OnLayout(e);
                        if (ClientSize == viewport && Controls[0].Location == AutoScrollPosition) { break; }
                    }
                }
                finally { _layingOut = false; }
            }
        }
    }
}
