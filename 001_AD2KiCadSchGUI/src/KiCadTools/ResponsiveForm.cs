using System;
using System.Drawing;
using System.Windows.Forms;

namespace KiCadTools
{
    internal class ResponsiveForm : Form
    {
        private bool _scaled;

        /// <summary>
        /// Scaling runs once. A second pass would compound the factor.
        /// </summary>
        protected override void OnCreateControl()
        {
            if (!_scaled)
            {
                _scaled = true;
                // Avoid WinForms' Font-dependent scale factors.
                AutoScaleMode = AutoScaleMode.Dpi;
                // 96 DPI is the design baseline. At 144 DPI, sizes grow by 1.5.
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
            // The minimum is capped to the working area so a small screen cannot force the form
            // past it.
            MinimumSize = new Size(Math.Min(320, area.Width), Math.Min(240, area.Height));
            Bounds = FitBounds(Bounds, area);
        }

        /// <summary>
        /// Shrinks to the area, then shifts inside it. Example: a 1200-wide form at x=1000 in a
        /// 1920-wide area moves to x=720.
        /// </summary>
        internal static Rectangle FitBounds(Rectangle bounds, Rectangle area)
        {
            int width = Math.Min(bounds.Width, area.Width);
            int height = Math.Min(bounds.Height, area.Height);
            return new Rectangle(
                Math.Max(area.Left, Math.Min(bounds.Left, area.Right - width)),
                Math.Max(area.Top, Math.Min(bounds.Top, area.Bottom - height)),
                width,
                height);
        }
    }
}
