// Stands in for ScottPlotDev2 (not served on NuGet): the plottables FormTdr reads and
// changes (Scatter, Signal, AxLine), their style and the MarkerShape and LineStyle enums.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using ScottPlot.Style;

namespace ScottPlot.Style
{
    public enum MarkerShape { none, filledCircle }

    public enum LineStyle { Solid, Dash, Dot }

    public class PlotStyle
    {
        public Color color = Color.Black;
        public float lineWidth = 1;
        public LineStyle lineStyle = LineStyle.Solid;
        public MarkerShape markerShape = MarkerShape.none;
        public float markerSize;
        public Color? markerColor;
        public object tag;

        internal Pen MakePen()
        {
            var pen = new Pen(color, lineWidth);
            if (lineStyle == LineStyle.Dash)
                pen.DashStyle = DashStyle.Dash;
            else if (lineStyle == LineStyle.Dot)
                pen.DashStyle = DashStyle.Dot;
            return pen;
        }
    }
}

namespace ScottPlot.Plottables
{
    public abstract class Plottable
    {
        public PlotStyle style = new PlotStyle();

        internal abstract void Draw(Graphics g, Plot plt);

        // The data's extent, for fitting the axes; false when the object has none.
        internal virtual bool Limits(out double x1, out double x2, out double y1, out double y2)
        {
            x1 = x2 = y1 = y2 = 0;
            return false;
        }

        // Pixel coordinates are kept within a range GDI+ can draw.
        internal static float Clamp(double px)
        {
            return (float)Math.Max(-1e5, Math.Min(1e5, px));
        }

        internal static bool MinMax(double[] v, out double min, out double max)
        {
            min = double.PositiveInfinity;
            max = double.NegativeInfinity;
            foreach (var d in v)
            {
                if (double.IsNaN(d) || double.IsInfinity(d))
                    continue;
                min = Math.Min(min, d);
                max = Math.Max(max, d);
            }
            return min <= max;
        }

        internal void DrawLine(Graphics g, Plot plt, Func<int, double> x, double[] ys)
        {
            var pts = new PointF[ys.Length];
            for (int i = 0; i < ys.Length; i++)
                pts[i] = new PointF(Clamp(plt.settings.axisX.UnitToPixel(x(i))), Clamp(plt.settings.axisY.UnitToPixel(ys[i])));

            if (pts.Length > 1 && style.lineWidth > 0)
                using (var pen = style.MakePen())
                    g.DrawLines(pen, pts);

            if (style.markerShape == MarkerShape.filledCircle && style.markerSize > 0)
            {
                float r = style.markerSize / 2;
                using (var brush = new SolidBrush(style.markerColor ?? style.color))
                    foreach (var p in pts)
                        g.FillEllipse(brush, p.X - r, p.Y - r, 2 * r, 2 * r);
            }
        }
    }

    public class Scatter : Plottable
    {
        public double[] xs;
        public double[] ys;

        internal override void Draw(Graphics g, Plot plt)
        {
            DrawLine(g, plt, i => xs[i], ys);
        }

        internal override bool Limits(out double x1, out double x2, out double y1, out double y2)
        {
            y1 = y2 = 0;
            return MinMax(xs, out x1, out x2) && MinMax(ys, out y1, out y2);
        }
    }

    // Evenly spaced values: sample i is drawn at x = i.
    public class Signal : Plottable
    {
        public double[] ys;

        internal override void Draw(Graphics g, Plot plt)
        {
            DrawLine(g, plt, i => i, ys);
        }

        internal override bool Limits(out double x1, out double x2, out double y1, out double y2)
        {
            x1 = 0;
            x2 = ys.Length - 1;
            return MinMax(ys, out y1, out y2);
        }
    }

    // A vertical line across the data area at x = position.
    public class AxLine : Plottable
    {
        public double position;

        internal override void Draw(Graphics g, Plot plt)
        {
            float x = Clamp(plt.settings.axisX.UnitToPixel(position));
            using (var pen = style.MakePen())
                g.DrawLine(pen, x, plt.settings.dataPadTop, x, plt.settings.height - plt.settings.dataPadBottom);
        }
    }
}
