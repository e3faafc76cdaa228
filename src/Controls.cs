/*
 * Owner-drawn WinForms controls for showing check results: a score bar row, text chips, analysis
 * step rows, live info cards, a key/value list and a dual-axis line chart. Each control turns on
 * UserPaint with double buffering and draws everything itself in OnPaint. Each paint creates and
 * disposes its own fonts, brushes and pens, takes colors from Theme and passes pixel sizes through
 * Theme.S. Chip.Selected, StepRow.State and InfoCard.Update store a new value and call Invalidate,
 * so the next paint shows it; the other controls keep what they were given at construction.
 * LineChart reads its public Series list afresh on every paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PcCheck
{
    // A score bar row: a small uppercase label, an accent bar with a reference
    // marker, the score, and a detail metric.
    public sealed class ScoreBarRow : Control
    {
        private readonly string _label;
        private readonly string _score;
        private readonly string _metric;
        /// <summary>
        /// Bar fill share, clamped to 0..1 in the constructor, so 1.3 is stored as 1 and -0.2 as 0.
        /// </summary>
        private readonly double _fraction;
        /// <summary>
        /// Optional reference marker position on the bar, clamped like _fraction; null means no
        /// marker is drawn.
        /// </summary>
        private readonly double? _reference;
        private readonly Color _metricColor;

        /// <summary>
        /// Shorthand for a row with no reference marker and the metric text in Theme.Muted.
        /// </summary>
        public ScoreBarRow(string label, string score, string metric, double fraction)
            : this(label, score, metric, fraction, null, Theme.Muted)
        {
        }

        public ScoreBarRow(
            string label,
            string score,
            string metric,
            double fraction,
            double? referenceFraction,
            Color metricColor)
        {
            // Stored uppercased once, so a null label throws here rather than at paint time.
            _label = label.ToUpperInvariant();
            _score = score;
            _metric = metric;
            _fraction = Math.Max(0, Math.Min(1, fraction));
            _reference = referenceFraction.HasValue
                ? (double?)Math.Max(0, Math.Min(1, referenceFraction.Value))
                : null;
            _metricColor = metricColor;
            // Every layout position below depends on Width, so ResizeRedraw is needed to repaint
            // the whole row when it is resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(38);
            Margin = new Padding(0);
            BackColor = Theme.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int divider = Math.Max(1, Theme.S(1));

            int labelW = Theme.S(200);
            int scoreW = Theme.S(64);
            int metricW = Theme.S(110);
            int gap = Theme.S(16);
            int barGap = Theme.S(6);
            int barLeft = labelW;
            // The bar takes whatever width remains after the fixed label, score and metric columns
            // and the two gaps, and it starts right at the label column's edge. For example, with
            // Theme.S returning its input, Width 600 gives 600-200-64-110-32 = 194.
            int barW = Width - labelW - scoreW - metricW - (gap * 2);

            using (Font category = Theme.BodyBold(8f))
            using (Font score = Theme.Headline(11f))
            using (Font metric = Theme.Body(8.5f))
            using (SolidBrush track = new SolidBrush(Theme.Track))
            using (SolidBrush accent = new SolidBrush(Theme.Accent))
            using (SolidBrush line = new SolidBrush(Theme.Line))
            {
                TextRenderer.DrawText(g, _label, category,
                    new Rectangle(0, 0, labelW, Height - divider), Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // barGap serves as the bar's thickness here, and the bar is centred vertically in
                // the area above the bottom divider.
                int barY = (Height - divider - barGap) / 2;
                g.FillRectangle(track, barLeft, barY, barW, barGap);
                // Filled length traced: barW 194 at fraction 0.5 gives 97 pixels of accent over
                // the track.
                int filled = (int)Math.Round(barW * _fraction);
                // A zero fraction draws only the track.
                if (filled > 0)
                {
                    g.FillRectangle(accent, barLeft, barY, filled, barGap);
                }
                if (_reference.HasValue)
                {
                    int markerW = Math.Max(2, Theme.S(2));
                    // The marker's own width is subtracted before scaling so that at reference 1
                    // it ends flush with the bar end. With barW 194 and markerW 2, reference 1
                    // puts markerX at barLeft+192.
                    int markerX = barLeft + (int)Math.Round((barW - markerW) * _reference.Value);
                    // The marker reaches overshoot pixels above and below the bar so it stands out
                    // from the fill.
                    int overshoot = Theme.S(4);
                    using (SolidBrush marker = new SolidBrush(Theme.Text))
                    {
                        g.FillRectangle(marker, markerX, barY - overshoot, markerW, barGap + overshoot * 2);
                    }
                }

                // The score and metric columns sit after the bar, each preceded by gap, and both
                // are right-aligned. Their rectangles stop above the divider line.
                TextRenderer.DrawText(g, _score, score,
                    new Rectangle(barLeft + barW + gap, 0, scoreW, Height - divider), Theme.Text,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _metric, metric,
                    new Rectangle(barLeft + barW + gap + scoreW + gap, 0, metricW, Height - divider), _metricColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // Hairline divider along the bottom; the text rectangles above all end at Height -
                // divider so they do not overlap it.
                g.FillRectangle(line, 0, Height - divider, Width, divider);
            }
        }
    }

    // Small uppercase tag in a hairline frame; a selectable one is an option chip
    // whose owner sets Selected on click.
    public sealed class Chip : Control
    {
        /// <summary>
        /// Switches both the frame and the text from the line/muted colors to the accent color.
        /// </summary>
        private bool _selected;

        public Chip(string text)
            : this(text, false)
        {
        }

        /// <summary>
        /// The selectable flag only sets the hand cursor here; toggling Selected is left to whoever
        /// handles the click.
        /// </summary>
        public Chip(string text, bool selectable)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A transparent back color needs SupportsTransparentBackColor, set just above, so the
            // parent shows through around the frame.
            BackColor = Color.Transparent;
            Margin = new Padding(0);
            Font = Theme.BodyBold(7.5f);
            // Null text becomes empty, and the text is uppercased once and stored in Text.
            Text = (text ?? string.Empty).ToUpperInvariant();
            Size textSize = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding);
            // The size is computed once from the measured text plus S(16) horizontal and S(8)
            // vertical padding. A later change to Text or Font does not resize the chip.
            Size = new Size(textSize.Width + Theme.S(16), textSize.Height + Theme.S(8));
            if (selectable)
            {
                Cursor = Cursors.Hand;
            }
        }

        public bool Selected
        {
            get { return _selected; }
            // Invalidate makes the frame and text color change show on the next paint.
            set { _selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int border = Math.Max(1, Theme.S(1));
            using (Pen frame = new Pen(_selected ? Theme.Accent : Theme.Line, border))
            {
                // A pen stroke is centred on the rectangle edge, so insetting by border/2 and
                // shrinking by border keeps the whole stroke inside the client area. With border 1
                // this draws at (0,0) with size Width-1 by Height-1.
                e.Graphics.DrawRectangle(frame, border / 2, border / 2, Width - border, Height - border);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, _selected ? Theme.Accent : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Chooses the bullet, background and label color in StepRow.OnPaint. Pending is the enum's
    /// default value, so a new StepRow starts as Pending.
    /// </summary>
    public enum StepState
    {
        Pending,
        Active,
        Done
    }

    // One analysis step row: status bullet + label + duration.
    public sealed class StepRow : Control
    {
        private StepState _state;
        private readonly string _duration;

        public StepRow(string label, string duration)
        {
            // The uppercased label is kept in Text and drawn from there.
            Text = label.ToUpperInvariant();
            _duration = duration;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(34);
            Margin = new Padding(0);
            BackColor = Theme.Background;
        }

        public StepState State
        {
            get { return _state; }
            // Invalidate repaints the row with the new bullet and highlight.
            set { _state = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Active rows are highlighted with the Surface color; Pending and Done rows use the
            // normal background.
            g.Clear(_state == StepState.Active ? Theme.Surface : BackColor);
            int divider = Math.Max(1, Theme.S(1));
            // Vertical centre of the area above the divider, shared by every bullet shape.
            int centerY = (Height - divider) / 2;
            int bulletX = Theme.S(14);
            int bulletR = Theme.S(4);

            using (SolidBrush line = new SolidBrush(Theme.Line))
            using (Font label = Theme.BodyBold(8.5f))
            using (Font duration = Theme.Body(8.5f))
            {
                // Only Pending rows get a muted label; Active and Done rows use the normal text
                // color.
                Color labelColor = _state == StepState.Pending ? Theme.Muted : Theme.Text;
                if (_state == StepState.Active)
                {
                    using (SolidBrush accent = new SolidBrush(Theme.Accent))
                    {
                        // Active rows also get a thin accent stripe down the left edge next to the
                        // filled dot.
                        g.FillRectangle(accent, 0, 0, Math.Max(2, Theme.S(2)), Height - divider);
                        g.FillEllipse(accent, bulletX - bulletR, centerY - bulletR, bulletR * 2, bulletR * 2);
                    }
                }
                else if (_state == StepState.Done)
                {
                    using (Pen stroke = new Pen(Theme.Success, Theme.Sf(2f)))
                    {
                        // Done rows draw a check mark as two strokes through three points around
                        // bulletX. It falls from the left point down to the bottom point, then
                        // rises to the right point.
                        g.DrawLines(stroke, new[] {
                            new Point(bulletX - Theme.S(5), centerY),
                            new Point(bulletX - Theme.S(1), centerY + Theme.S(4)),
                            new Point(bulletX + Theme.S(6), centerY - Theme.S(4))
                        });
                    }
                }
                else
                {
                    // Pending rows draw only an outlined ring the same size as the active dot.
                    using (Pen ring = new Pen(Theme.Muted, Theme.Sf(1f)))
                    {
                        g.DrawEllipse(ring, bulletX - bulletR, centerY - bulletR, bulletR * 2, bulletR * 2);
                    }
                }

                // The label starts at S(34), clear of the bullet, and is S(120) narrower than the
                // row. This leaves room for the duration box, which spans Width-S(90) to
                // Width-S(10) and is right-aligned.
                TextRenderer.DrawText(g, Text, label,
                    new Rectangle(Theme.S(34), 0, Width - Theme.S(120), Height - divider), labelColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _duration, duration,
                    new Rectangle(Width - Theme.S(90), 0, Theme.S(80), Height - divider), Theme.Muted,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                g.FillRectangle(line, 0, Height - divider, Width, divider);
            }
        }
    }

    // Live system readout: label / value / detail, updated in place.
    public sealed class InfoCard : Control
    {
        private readonly string _label;
        private string _value;
        private string _detail;
        /// <summary>
        /// Mutable through Update along with _value and _detail; the label stays fixed after
        /// construction.
        /// </summary>
        private Color _valueColor;

        public InfoCard(string label, string value, string detail, Color valueColor)
        {
            _label = label.ToUpperInvariant();
            _value = value ?? string.Empty;
            _detail = detail ?? string.Empty;
            _valueColor = valueColor;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            Margin = new Padding(0);
        }

        /// <summary>
        /// Replaces the value, detail and value color, mapping null strings to empty, then
        /// repaints. This overload takes arguments, so it does not replace the parameterless
        /// Control.Update.
        /// </summary>
        public void Update(string value, string detail, Color valueColor)
        {
            _value = value ?? string.Empty;
            _detail = detail ?? string.Empty;
            _valueColor = valueColor;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int pad = Theme.S(16);
            using (Font label = Theme.BodyBold(7.5f))
            using (Font value = Theme.BodyBold(11.5f))
            using (Font detail = Theme.Body(8.5f))
            {
                // The label is drawn one character at a time. Each step advances by the measured
                // glyph width plus Theme.Sf(1.2f), which spaces the letters out. x accumulates as
                // a float and is truncated only when each letter is placed.
                float x = pad;
                foreach (char c in _label)
                {
                    string letter = c.ToString();
                    int width = TextRenderer.MeasureText(g, letter, label, Size.Empty,
                        TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, letter, label, new Point((int)x, pad),
                        Theme.Muted, TextFormatFlags.NoPadding);
                    x += width + Theme.Sf(1.2f);
                }
                // The value line sits S(20) below the label, and the detail line sits S(48) below
                // the top padding. The card sets no height of its own, so its layout must give it
                // room for these lines.
                TextRenderer.DrawText(g, _value, value,
                    new Rectangle(pad, pad + Theme.S(20), Width - (pad * 2), Theme.S(24)), _valueColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _detail, detail,
                    new Rectangle(pad, pad + Theme.S(48), Width - (pad * 2), Theme.S(18)), Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    // Definition-style key/value list with hairline dividers and a muted column.
    public sealed class KeyValueList : Control
    {
        /// <summary>
        /// Each inner array is one row, with index 0 as the key and index 1 as the value. OnPaint
        /// indexes both, so every row needs at least two entries.
        /// </summary>
        private readonly string[][] _rows;

        public KeyValueList(string[][] rows)
        {
            _rows = rows;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Background;
            Margin = new Padding(0);
            // Height is fixed at construction from the row count, S(30) per row, matching rowH in
            // OnPaint.
            Height = rows.Length * Theme.S(30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int rowH = Theme.S(30);
            int keyW = Theme.S(150);
            int divider = Math.Max(1, Theme.S(1));
            using (Font key = Theme.BodyBold(7.5f))
            using (Font value = Theme.Body(9f))
            using (SolidBrush line = new SolidBrush(Theme.Line))
            {
                for (int i = 0; i < _rows.Length; i++)
                {
                    // Rows are stacked at fixed rowH intervals from the top, with no scrolling.
                    int y = i * rowH;
                    // Keys are uppercased at draw time in a muted column S(150) wide. Values fill
                    // the rest of the width and end in an ellipsis when too long.
                    TextRenderer.DrawText(g, _rows[i][0].ToUpperInvariant(), key,
                        new Rectangle(0, y, keyW, rowH - divider), Theme.Muted,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, _rows[i][1], value,
                        new Rectangle(keyW, y, Width - keyW, rowH - divider), Theme.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // Each row ends with its own divider, so the last row also has a bottom line.
                    g.FillRectangle(line, 0, y + rowH - divider, Width, divider);
                }
            }
        }
    }

    // Monitor timeline chart: a dual-axis line chart.
    // Points are (elapsedSeconds, value). X goes left to right from oldest to newest.
    public sealed class ChartSeries
    {
        /// <summary>
        /// Shown in the line key at the top left of the plot.
        /// </summary>
        public string Label;
        public Color Color;
        /// <summary>
        /// Right-axis series are plotted on a fixed 0..100 scale; left-axis series share a scale
        /// computed from their data.
        /// </summary>
        public bool RightAxis;
        /// <summary>
        /// Appended to axis tick labels. Only the first series on each axis supplies it, and a null
        /// Unit gives "%" on the right axis and nothing on the left.
        /// </summary>
        public string Unit;
        /// <summary>
        /// Key is elapsed seconds and Value is the reading. Points are joined in list order, so
        /// they should be added in time order.
        /// </summary>
        public readonly List<KeyValuePair<double, double>> Points = new List<KeyValuePair<double, double>>();
    }

    public sealed class LineChart : Control
    {
        /// <summary>
        /// Read on every paint; changing it does not repaint the chart, so a repaint has to be
        /// triggered separately.
        /// </summary>
        public readonly List<ChartSeries> Series = new List<ChartSeries>();
        /// <summary>
        /// Shown inside an empty frame when no series has at least two points.
        /// </summary>
        public string EmptyText = string.Empty;

        public LineChart()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Surface;
            Margin = new Padding(0);
        }

        /// <summary>
        /// Formats elapsed time as m:ss under an hour and h:mm:ss from an hour on. For example, 75
        /// gives "1:15" and 3725 gives "1:02:05".
        /// </summary>
        private static string FormatTime(double seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return span.TotalHours >= 1
                ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}",
                    (int)span.TotalHours, span.Minutes, span.Seconds)
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1:00}",
                    span.Minutes, span.Seconds);
        }

        /// <summary>
        /// Rounds range/targetTicks up to 1, 2, 5 or 10 times a power of ten. For range 15 and 4
        /// ticks, raw is 3.75, magnitude is 1 and normalized 3.75 becomes 5, so the step is 5. The
        /// 1e-6 floor keeps Log10 finite when the range is zero.
        /// </summary>
        private static double NiceStep(double range, int targetTicks)
        {
            double raw = Math.Max(1e-6, range / Math.Max(1, targetTicks));
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double normalized = raw / magnitude;
            double nice = normalized <= 1 ? 1 : normalized <= 2 ? 2 : normalized <= 5 ? 5 : 10;
            return nice * magnitude;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int leftAxis = Theme.S(44);
            int rightAxis = Theme.S(44);
            int topPad = Theme.S(14);
            int bottomAxis = Theme.S(24);
            // The plot area leaves S(44) on each side for axis labels and S(24) below for times.
            // Each dimension is kept at 10 pixels or more so tiny controls still produce a valid
            // rectangle.
            Rectangle plot = new Rectangle(
                leftAxis, topPad,
                Math.Max(10, Width - leftAxis - rightAxis),
                Math.Max(10, Height - topPad - bottomAxis));

            using (Font tick = Theme.Body(7.5f))
            using (Pen grid = new Pen(Theme.Line, 1f))
            {
                // A polyline needs two points, so series with fewer than two points cannot draw
                // and the chart falls back to EmptyText.
                bool any = Series.Any(s => s.Points.Count > 1);
                if (!any)
                {
                    g.DrawRectangle(grid, plot);
                    TextRenderer.DrawText(g, EmptyText, tick, plot, Theme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    return;
                }

                // The time axis spans 0 to the latest sample across all series, and never less
                // than 10 seconds. This also keeps the sample.Key / maxSeconds division away from
                // zero.
                double maxSeconds = Math.Max(10, Series.SelectMany(s => s.Points).Max(p => p.Key));
                // Series with a single point still count towards axis scaling and the key even
                // though no line is drawn for them.
                ChartSeries[] lefts = Series.Where(s => !s.RightAxis && s.Points.Count > 0).ToArray();
                ChartSeries[] rights = Series.Where(s => s.RightAxis && s.Points.Count > 0).ToArray();

                // Left axis: a nice-stepped scale over the data plus headroom, so a
                // quiet reading stays quiet instead of filling the box.
                double floor = 0, ceiling = 100;
                if (lefts.Length > 0)
                {
                    // Trace for left data 20..35: the range is max(10, 15) = 15, so the step is 5.
                    // The floor is Floor((20-2.5)/5)*5 = 15 and the ceiling is
                    // Ceiling((35+2.5)/5)*5 = 40. The half-step margin keeps extreme points off
                    // the plot edges.
                    double dataMin = lefts.SelectMany(s => s.Points).Min(p => p.Value);
                    double dataMax = lefts.SelectMany(s => s.Points).Max(p => p.Value);
                    double step = NiceStep(Math.Max(10, dataMax - dataMin), 4);
                    floor = Math.Floor((dataMin - step * 0.5) / step) * step;
                    ceiling = Math.Ceiling((dataMax + step * 0.5) / step) * step;
                    // Guarantees the axis spans at least two steps.
                    if (ceiling - floor < step * 2) ceiling = floor + step * 2;
                }

                // Five evenly spaced gridlines from bottom (t=0) to top (t=4). The left labels
                // split floor..ceiling into quarters and round each to a whole number, so 15..40
                // is labelled in steps of 6.25.
                for (int t = 0; t <= 4; t++)
                {
                    int y = plot.Bottom - (int)Math.Round(plot.Height * (t / 4.0));
                    g.DrawLine(grid, plot.Left, y, plot.Right, y);
                    if (lefts.Length > 0)
                    {
                        double value = floor + ((ceiling - floor) * t / 4.0);
                        string label = value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                            (lefts[0].Unit ?? string.Empty);
                        TextRenderer.DrawText(g, label, tick,
                            new Rectangle(0, y - Theme.S(7), leftAxis - Theme.S(6), Theme.S(14)),
                            Theme.Muted, TextFormatFlags.Right | TextFormatFlags.VerticalCenter |
                            TextFormatFlags.NoPadding);
                    }
                    if (rights.Length > 0)
                    {
                        // The right axis is always labelled 0..100 because right-axis series are
                        // always scaled to that range.
                        double value = 100.0 * t / 4.0;
                        string label = value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) +
                            (rights[0].Unit ?? "%");
                        TextRenderer.DrawText(g, label, tick,
                            new Rectangle(plot.Right + Theme.S(6), y - Theme.S(7), rightAxis - Theme.S(6), Theme.S(14)),
                            Theme.Muted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }

                // Time axis: minutes:seconds from the start of the run.
                int xTicks = Math.Max(2, Math.Min(6, plot.Width / Theme.S(110)));
                // xTicks allows about one time label per S(110) pixels, clamped to 2..6; a
                // 500-pixel plot with unscaled sizes gets 4. Ticks are spaced evenly across
                // 0..maxSeconds, so their times are generally not round numbers.
                for (int t = 0; t <= xTicks; t++)
                {
                    double seconds = maxSeconds * t / xTicks;
                    int x = plot.Left + (int)Math.Round(plot.Width * (t / (double)xTicks));
                    g.DrawLine(grid, x, plot.Top, x, plot.Bottom);
                    // Each time label sits in an 80-pixel box centred on its tick. The first label
                    // is left-aligned in that box and the last right-aligned, while the inner ones
                    // are centred.
                    TextFormatFlags align = t == 0 ? TextFormatFlags.Left
                        : t == xTicks ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter;
                    TextRenderer.DrawText(g, FormatTime(seconds), tick,
                        new Rectangle(x - Theme.S(40), plot.Bottom + Theme.S(4), Theme.S(80), Theme.S(16)),
                        Theme.Muted, align | TextFormatFlags.NoPadding);
                }

                foreach (ChartSeries series in Series)
                {
                    if (series.Points.Count < 2) continue;
                    // Left-axis series map onto the computed floor..ceiling; right-axis series map
                    // onto 0..100.
                    double lo = series.RightAxis ? 0 : floor;
                    double hi = series.RightAxis ? 100 : ceiling;
                    // Thin very dense series (one sample per second over an hour)
                    // so the polyline stays readable and GDI draws it fast.
                    int stride = Math.Max(1, series.Points.Count / Math.Max(1, plot.Width));
                    // Stride is the count divided by the plot width in whole numbers. For example,
                    // 3600 samples on a 500-pixel plot give stride 7, or about 515 drawn points.
                    // Below one sample per pixel, every sample is kept.
                    List<PointF> points = new List<PointF>();
                    for (int i = 0; i < series.Points.Count; i += stride)
                    {
                        KeyValuePair<double, double> sample = series.Points[i];
                        float x = plot.Left + (float)(plot.Width * (sample.Key / maxSeconds));
                        // The 1e-6 guard avoids division by zero if lo equals hi.
                        float y = plot.Bottom - (float)(plot.Height * ((sample.Value - lo) / Math.Max(1e-6, hi - lo)));
                        // Readings outside the axis range are pinned to the plot edge, so 120 on
                        // the 0..100 right axis draws along the top line.
                        points.Add(new PointF(x, Math.Max(plot.Top, Math.Min(plot.Bottom, y))));
                    }
                    using (Pen pen = new Pen(series.Color, Theme.Sf(2f)))
                    {
                        // Round joins avoid spiky corners where a dense line turns sharply.
                        pen.LineJoin = LineJoin.Round;
                        g.DrawLines(pen, points.ToArray());
                    }
                }

                // Line key, top-left rather than a legend box.
                int keyX = plot.Left + Theme.S(8);
                // The key lists every series that has any points, laid out left to right along the
                // plot's top edge without wrapping.
                foreach (ChartSeries series in Series.Where(s => s.Points.Count > 0))
                {
                    using (SolidBrush pip = new SolidBrush(series.Color))
                    {
                        g.FillRectangle(pip, keyX, plot.Top + Theme.S(6), Theme.S(10), Theme.S(3));
                    }
                    // The label is measured so the next entry starts after the pip, this label and
                    // an S(16) gap.
                    Size size = TextRenderer.MeasureText(g, series.Label, tick, Size.Empty, TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, series.Label, tick, new Point(keyX + Theme.S(14), plot.Top + Theme.S(1)),
                        Theme.Muted, TextFormatFlags.NoPadding);
                    keyX += Theme.S(14) + size.Width + Theme.S(16);
                }
            }
        }
    }
}
