/*
 * Paints text one character at a time, adding a fixed Tracking gap after each, and sizes itself to
 * fit. Any change to text, font, tracking or case calls Recalculate. Recalculate measures the same
 * per-character widths the painter uses, sets Size from them and repaints. Text is uppercased for
 * display unless Uppercase is turned off.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PcCheck
{
    // A label that draws its own letter-spaced text, character by character.
    public sealed class TrackedLabel : Control
    {
        /// <summary>
        /// Default gap in pixels; Eyebrow and Tracked in Theme replace it with a scaled value.
        /// </summary>
        private float _tracking = 1.6f;
        private bool _uppercase = true;

        public TrackedLabel()
        {
            // SupportsTransparentBackColor must be set before the Transparent BackColor below;
            // without it, assigning that color throws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Margin = new Padding(0);
        }

        public float Tracking
        {
            get { return _tracking; }
            set { _tracking = value; Recalculate(); }
        }

        public bool Uppercase
        {
            get { return _uppercase; }
            set { _uppercase = value; Recalculate(); }
        }

        private string DisplayText
        {
            // Null text is treated as empty, so measuring and painting never see null.
            get { return _uppercase ? (Text ?? string.Empty).ToUpperInvariant() : (Text ?? string.Empty); }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Recalculate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Recalculate();
        }

        private void Recalculate()
        {
            // The +2 leaves room for glyph overhang: letters such as A, T and W reach past
            // their advance width.
            Size = new Size((int)Math.Ceiling(MeasureWidth()) + 2, Font.Height + 2);
            // Setting an unchanged Size does not repaint, so the control is invalidated explicitly
            // for new text or spacing.
            Invalidate();
        }

        private float MeasureWidth()
        {
            float width = 0;
            using (Graphics graphics = CreateGraphics())
            {
                foreach (char c in DisplayText)
                {
                    // The width sums each character's unpadded width plus the gap, including a gap
                    // after the last character. Three 7 px letters at tracking 2 give 27, so Size
                    // width becomes 29.
                    width += TextRenderer.MeasureText(graphics, c.ToString(), Font, Size.Empty, TextFormatFlags.NoPadding).Width + _tracking;
                }
            }
            return width;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            float x = 0;
            foreach (char c in DisplayText)
            {
                string piece = c.ToString();
                // Measured exactly as in MeasureWidth, so the drawn text ends within the computed
                // Size. x stays a float and is rounded only for drawing, so fractional tracking
                // does not build up error. The y offset of 1 uses the +2 height margin.
                int advance = TextRenderer.MeasureText(e.Graphics, piece, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(e.Graphics, piece, Font, new Point((int)Math.Round(x), 1), ForeColor, TextFormatFlags.NoPadding);
                x += advance + _tracking;
            }
        }
    }
}
