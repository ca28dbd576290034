/*
 * Draws a bar chart inside a grid card. ChartSeries carries a colour and values, ChartLine a
 * reference value; SetData and SetLines drop null entries and call Changed so the card is measured
 * and repainted. When measuring, Render returns a height built from the title, the fixed plot and
 * the label row, so the data never changes the card's size. When painting, it derives the axis
 * range and grid step, then draws the grid and tick labels, the bars, the thinned bottom labels
 * and the dashed lines, in that order, so the lines sit on top of the bars.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    public class ChartSeries
    {
        internal readonly Color Color;
        internal readonly List<double> Values;

        // The name is the caller's description of the series; no legend is drawn for it.
        public ChartSeries(string name, Color color, List<double> values)
        {
            Color = color;
            // A null list becomes empty so Render can count and index Values without checks.
            Values = values ?? new List<double>();
        }
    }

    // A horizontal reference line across the chart, such as a threshold.
    public class ChartLine
    {
        internal readonly double Value;
        internal readonly string Label;
        internal readonly Color Color;

        public ChartLine(double value, string label, Color color)
        {
            Value = value;
            Label = label;
            Color = color;
        }
    }

    // A bar chart: one bar per label (series side by side), a labelled value axis and
    // reference lines.
    public class ChartCard : CardBase
    {
        const int PlotH = 220;
        ChartSeries[] series = new ChartSeries[0];
        List<string> labels = new List<string>();
        ChartLine[] lines = new ChartLine[0];

        public ChartCard(Theme t, string title) : base(t)
        {
            Heading = title;
            YFormat = "0.#";
        }

        public ChartKind Kind { get; set; }
        public string Title { get { return Heading; } set { Heading = value; Invalidate(); } }
        public string TitleNote { get { return Note; } set { Note = value; Invalidate(); } }
        public string YUnit { get; set; }
        public string YFormat { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }
        public string EmptyText { get; set; }

        public void SetData(ChartSeries[] series, List<string> labels)
        {
            this.series = (series ?? new ChartSeries[0]).Where(s => s != null).ToArray();
            this.labels = labels ?? new List<string>();
            Changed();
        }

        public void SetLines(ChartLine[] lines)
        {
            this.lines = (lines ?? new ChartLine[0]).Where(l => l != null).ToArray();
            Changed();
        }

        // A round grid step (1, 2, 2.5 or 5 times a power of ten) near the wanted one.
        static double Nice(double raw)
        {
            // Non-positive or non-finite input falls back to 1. For example, 13 gives p = 10 and f
            // = 1.3, so the step is 20; 0.7 gives p = 0.1 and f = 7, so the step is 1.
            if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw))), f = raw / p;
            return p * (f <= 1 ? 1 : f <= 2 ? 2 : f <= 2.5 ? 2.5 : f <= 5 ? 5 : 10);
        }

        string YText(double v)
        {
            return v.ToString(string.IsNullOrEmpty(YFormat) ? "0.#" : YFormat, CultureInfo.InvariantCulture) + (YUnit ?? "");
        }

        internal override int Render(Graphics g, int width)
        {
            int top = Pad + DrawTitle(g, width);
            int labelH = Theme.Measure("Ag", theme.Small).Height + 8;
            int height = top + PlotH + labelH + Pad;
            // Measuring ends here; the height depends on the title and fonts only.
            if (g == null) return height;

            // n is the longest series' count; shorter series leave gaps at the end.
            int n = series.Length == 0 ? 0 : series.Max(s => s.Values.Count);
            if (n == 0)
            {
                Theme.Draw(g, EmptyText, theme.Body, theme.Muted, new Rectangle(Pad, top, width - 2 * Pad, PlotH + labelH), Theme.Center);
                return height;
            }

            // The axis runs from YMin (or 0) to YMax, or to a round value above every bar and line.
            double lo = YMin ?? 0;
            // Reference lines count toward the top, so they stay on the chart unless YMax cuts
            // them off.
            double hi = series.SelectMany(s => s.Values).Concat(lines.Select(l => l.Value)).DefaultIfEmpty(lo).Max();
            if (YMax.HasValue) hi = YMax.Value;
            // This keeps hi - lo positive, so the scaling in Y never divides by zero.
            if (hi <= lo) hi = lo + 1;
            double step = Nice((hi - lo) / 4);
            if (!YMax.HasValue)
            {
                // With lo 0 and hi 87, the step is Nice(21.75) = 25 and rounded is 100, which has
                // 13 of room, so hi becomes 100. With hi 98, the 2 of room is under 2.5, so hi
                // becomes 125. The 1e-9 keeps an exact multiple from rounding up a whole step.
                double rounded = lo + step * Math.Ceiling((hi - lo) / step - 1e-9);
                // A little room above the tallest bar.
                hi = rounded - hi < step * 0.1 ? rounded + step : rounded;
            }

            var ticks = new List<double>();
            // The small tolerance keeps the top tick when repeated adding leaves v just above hi.
            for (double v = lo; v <= hi + step * 1e-6; v += step) ticks.Add(v);
            // The widest tick label sets where the plot begins on the left.
            int yw = ticks.Max(v => Theme.Measure(YText(v), theme.Small).Width);
            int px = Pad + yw + 8, pw = width - Pad - px, py = top + 6, ph = PlotH - 6;
            // Values are clamped to lo..hi, so a bar past YMax or under YMin stops at the plot's
            // edge; lo maps to the plot's bottom.
            Func<double, float> Y = v => py + ph - (float)((Math.Max(lo, Math.Min(hi, v)) - lo) / (hi - lo) * ph);

            int sh = Theme.Measure("0", theme.Small).Height;
            using (var grid = new Pen(theme.Track))
            using (var axis = new Pen(theme.Border))
                foreach (double v in ticks)
                {
                    float y = Y(v);
                    // The first tick is lo itself, so this exact comparison finds the baseline.
                    g.DrawLine(v == lo ? axis : grid, px, y, px + pw, y);
                    Theme.Draw(g, YText(v), theme.Small, theme.Muted, new Rectangle(Pad, (int)y - sh / 2, yw, sh), TextFormatFlags.Right);
                }

            float slot = (float)pw / n;
            // Each label's group takes 70% of its slot, at most 56 pixels, split evenly among the
            // series.
            float group = Math.Min(slot * 0.7f, 56f), bw = group / series.Length;
            for (int i = 0; i < n; i++)
                for (int k = 0; k < series.Length; k++)
                {
                    if (i >= series[k].Values.Count) continue;
                    float x = px + i * slot + (slot - group) / 2 + k * bw, y = Y(series[k].Values[i]);
                    using (var b = new SolidBrush(series[k].Color))
                        g.FillRectangle(b, x, y, Math.Max(1f, bw - (series.Length > 1 ? 2 : 0)), Y(lo) - y);
                }

            // Day labels under the bars; when they are wider than a slot only every few are shown.
            int lw = labels.Take(n).Select(l => Theme.Measure(l, theme.Small).Width).DefaultIfEmpty(0).Max();
            // With labels 40 wide and 15-pixel slots, this gives ceil(48 / 15) = 4, so every
            // fourth label is drawn.
            int every = Math.Max(1, (int)Math.Ceiling((lw + 8) / slot));
            for (int i = 0; i < Math.Min(n, labels.Count); i += every)
                Theme.Draw(g, labels[i], theme.Small, theme.Muted,
                    new Rectangle((int)(px + i * slot + slot / 2) - lw / 2 - 4, py + ph + 6, lw + 8, sh), TextFormatFlags.HorizontalCenter);

            foreach (ChartLine l in lines)
            {
                // Lines outside the axis are skipped, not clamped to an edge.
                if (l.Value < lo || l.Value > hi) continue;
                float y = Y(l.Value);
                using (var p = new Pen(l.Color, 1.5f) { DashStyle = DashStyle.Dash })
                    g.DrawLine(p, px, y, px + pw, y);
                if (!string.IsNullOrEmpty(l.Label))
                {
                    Size ls = Theme.Measure(l.Label, theme.Small);
                    // The label sits right-aligned just above its line.
                    Theme.Draw(g, l.Label, theme.Small, l.Color, new Rectangle(px + pw - ls.Width, (int)y - ls.Height - 2, ls.Width, ls.Height), 0);
                }
            }
            return height;
        }
    }
}
