/*
 * Draws a horizontal bar filled to a fraction set through Value, clamped to 0..1. Each change to
 * Value repaints the bar. Painting fills the whole client area with the track color, then a
 * left-aligned block in Fill whose width is that fraction of the client width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PcCheck
{
    // Flat rectangular progress bar with a solid fill instead of ProgressBar's
    // rounded Visual Styles rendering.
    public sealed class FlatBar : Control
    {
        private double _value;

        public FlatBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(6);
            Margin = new Padding(0);
            Fill = Theme.Accent;
        }

        public Color Fill { get; set; }

        public double Value
        {
            get { return _value; }
            set
            {
                // Out-of-range input is clamped, not rejected: 1.5 stores 1.0 and -0.2 stores 0.0.
                _value = System.Math.Max(0.0, System.Math.Min(1.0, value));
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush track = new SolidBrush(Theme.Track))
            using (SolidBrush fill = new SolidBrush(Fill))
            {
                e.Graphics.FillRectangle(track, ClientRectangle);
                // A 200 px wide bar at 0.375 gets a 75 px fill; a zero width skips the fill step.
                int width = (int)System.Math.Round(ClientSize.Width * _value);
                if (width > 0)
                {
                    e.Graphics.FillRectangle(fill, 0, 0, width, ClientSize.Height);
                }
            }
        }
    }
}
