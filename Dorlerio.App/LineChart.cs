/*
 * Draws one series of labelled values straight onto a WPF element with DrawingContext calls,
 * recomputing the whole layout on each OnRender. Points with a null value keep their slot on the X
 * axis but get no dot. The Y axis always starts at zero. Its top comes from NiceStep, which rounds
 * a quarter of the data maximum to a 1, 2 or 5 multiple of a power of ten, so grid lines land on
 * round figures. Percentage series get at least a 0–10 scale and are capped at 100.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dorlerio.Core;

namespace Dorlerio.App
{
    /// <summary>
    /// Long-term progress line drawn by hand: axis, grid, an optional dashed reference line,
    /// one accent-coloured line with its points, and the latest value written above it.
    /// No charting library is involved.
    /// </summary>
    internal sealed class LineChart : FrameworkElement
    {
        private readonly List<KeyValuePair<string, double?>> points;
        private readonly double? reference;        // drawn as a dashed line; null when there is none
        private readonly bool percent;             // values are percentages; the axis stops at 100

        public LineChart(List<KeyValuePair<string, double?>> points, double? reference, bool percent)
        {
            this.points = points; this.reference = reference; this.percent = percent;
            Margin = new Thickness(0, 4, 0, 8);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            const double Left = 52, Right = 16, Top = 10, Bottom = 34;
            var typeface = new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var muted = Ui.Brush("Muted");
            Func<string, double, FormattedText> text = (s, size) =>
                new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, size, muted, 1);

            var values = points.Where(p => p.Value.HasValue).Select(p => p.Value.Value).ToList();
            // With no non-null values there is nothing to scale, so a centred message replaces the
            // chart; returning here also guarantees that FindLastIndex below finds an index.
            if (values.Count == 0)
            {
                var msg = text("No data for this selection", 14);
                dc.DrawText(msg, new Point((w - msg.Width) / 2, h / 2 - 10));
                return;
            }

            // The scale covers both the highest value and the reference, so the dashed line stays
            // inside the plot.
            double max = Math.Max(values.Max(), reference ?? 0);
            double min = 0;
            if (percent) max = Math.Max(max, 10);
            // Example: a max of 87 gives a raw step of 21.75, NiceStep returns 50, and axisMax
            // becomes ceil(87/50)*50 = 100, with grid lines at 0, 50 and 100; a percent series
            // whose values stay under 10 is lifted to 10, giving step 5 and an axis of 0–10.
            double step = NiceStep(max / 4);
            double axisMax = Math.Max(step, Math.Ceiling(max / step) * step);
            if (percent && axisMax > 100) axisMax = 100;

            Func<double, double> y = v => Top + (h - Top - Bottom) * (1 - (v - min) / (axisMax - min));
            var gridPen = new Pen(Ui.Brush("Line"), 1); gridPen.Freeze();
            // The 1e-9 tolerance keeps the top grid line when repeatedly adding step drifts just
            // past axisMax.
            for (double g = min; g <= axisMax + 1e-9; g += step)
            {
                // Rounding and then adding 0.5 centres the 1-pixel line on a device pixel, so it
                // renders sharp instead of smeared over two rows.
                dc.DrawLine(gridPen, new Point(Left, Math.Round(y(g)) + 0.5), new Point(w - Right, Math.Round(y(g)) + 0.5));
                var label = text(g.ToString(step < 1 ? "0.0" : "0", CultureInfo.InvariantCulture), 11);
                dc.DrawText(label, new Point(Left - 8 - label.Width, y(g) - label.Height / 2));
            }

            if (reference != null)
            {
                var refPen = new Pen(Ui.Brush("Warn"), 1.5) { DashStyle = DashStyles.Dash };
                dc.DrawLine(refPen, new Point(Left, y(reference.Value)), new Point(w - Right, y(reference.Value)));
            }

            int n = points.Count;
            // A single point sits in the middle of the plot; otherwise points are spread evenly
            // with 10 px of padding inside each edge of the plot area.
            Func<int, double> x = i => n == 1 ? (Left + w - Right) / 2
                                  : Left + 10 + (w - Left - Right - 20) * i / (n - 1);

            var accent = Ui.Brush("Accent");
            var linePen = new Pen(accent, 2.2) { LineJoin = PenLineJoin.Round };
            linePen.Freeze();
            Point? previous = null;
            for (int i = 0; i < n; i++)
            {
                if (points[i].Value == null) continue;                  // a silent period is skipped
                var at = new Point(x(i), y(points[i].Value.Value));
                // previous survives a null point, so the segment runs straight across the gap and
                // joins the values on either side.
                if (previous != null) dc.DrawLine(linePen, previous.Value, at);
                previous = at;
            }
            double r = n > 60 ? 2 : 3.5;
            for (int i = 0; i < n; i++)
                if (points[i].Value != null) dc.DrawEllipse(accent, null, new Point(x(i), y(points[i].Value.Value)), r, r);

            // Labels: at most one every ~70 pixels, and always the last one.
            int stride = Math.Max(1, (int)Math.Ceiling(n * 70.0 / Math.Max(1, w - Left - Right)));
            // Example: 30 points over 700 px of plot give a stride of ceil(30*70/700) = 3, so
            // labels 0, 3, …, 24 are drawn; 27 is dropped because it lies within one stride of
            // index 29, which always shows.
            for (int i = 0; i < n; i++)
            {
                if (i % stride != 0 && i != n - 1) continue;
                if (i != n - 1 && n - 1 - i < stride) continue;
                var label = text(points[i].Key, 11);
                dc.DrawText(label, new Point(Math.Min(w - label.Width, Math.Max(0, x(i) - label.Width / 2)), h - Bottom + 8));
            }
            // The most recent value is written above its point.
            int last = points.FindLastIndex(p => p.Value.HasValue);
            var value = new FormattedText(points[last].Value.Value.ToString("0.0", CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                13, Ui.Brush("Ink"), 1);
            // The value sits 22 px above its point, clamped at the top edge and kept from running
            // off the right edge.
            dc.DrawText(value, new Point(Math.Min(w - value.Width, x(last) - value.Width / 2), Math.Max(0, y(points[last].Value.Value) - 22)));
        }

        /// <summary>
        /// Rounds raw up to the next 1, 2 or 5 times a power of ten: 21.75 has p = 10 and n =
        /// 2.175, so the result is 5 × 10 = 50; a zero or negative input yields 1.
        /// </summary>
        private static double NiceStep(double raw)
        {
            if (raw <= 0) return 1;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double n = raw / p;
            double nice = n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10;
            return nice * p;
        }
    }
}
