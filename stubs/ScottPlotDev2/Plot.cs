// Stands in for ScottPlotDev2 (not served on NuGet): the plot behind the control, with its
// settings, axes (pixel <-> unit over the data area), data list and a GDI+ figure.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using ScottPlot.Plottables;
using ScottPlot.Style;

namespace ScottPlot
{
    public class Plot
    {
        public PlotSettings settings = new PlotSettings();
        public PlotData data = new PlotData();
        public Figure figure;

        public Plot()
        {
            figure = new Figure(this);
        }

        // Sets the axes to the extent of the data, with 5% room above and below.
        internal void AxisAuto()
        {
            double x1 = double.MaxValue, x2 = double.MinValue, y1 = double.MaxValue, y2 = double.MinValue;
            foreach (var obj in data.plotObjects)
            {
                if (obj.Limits(out double a1, out double a2, out double b1, out double b2))
                {
                    x1 = Math.Min(x1, a1); x2 = Math.Max(x2, a2);
                    y1 = Math.Min(y1, b1); y2 = Math.Max(y2, b2);
                }
            }
            if (x1 > x2)
                return;
            if (x1 == x2) { x1 -= 1; x2 += 1; }
            if (y1 == y2) { y1 -= 1; y2 += 1; }
            double pad = (y2 - y1) * 0.05;
            settings.axisX.Set(x1, x2);
            settings.axisY.Set(y1 - pad, y2 + pad);
        }
    }

    public class PlotSettings
    {
        public int width = 800, height = 600;
        public string title = string.Empty, axisLabelX = string.Empty, axisLabelY = string.Empty;
        public string InsideLabelX = string.Empty, InsideLabelY = string.Empty;
        public Font fontTitle = new Font(FontFamily.GenericSansSerif, 12, FontStyle.Bold);
        internal Font fontTicks = new Font(FontFamily.GenericSansSerif, 8);
        // The data area's distance from each edge of the figure, in pixels.
        public int dataPadLeft = 60, dataPadRight = 20, dataPadTop = 40, dataPadBottom = 40;
        public Color figureBgColor = Color.White;
        public bool figureAntiAliasLines = true, dataAntiAliasLines = true, benchmarkShow;
        public Axis axisX, axisY;
        double[] axesDefault = { -10, 10, -10, 10 };

        public PlotSettings()
        {
            axisX = new Axis(this, false);
            axisY = new Axis(this, true);
            AxesDefault();
        }

        public void Resize(int width, int height)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
        }

        // Stores the axes a middle click returns to, and shows them.
        public void AxesDefaultSet(double x1, double x2, double y1, double y2)
        {
            axesDefault = new[] { x1, x2, y1, y2 };
            AxesDefault();
        }

        internal void AxesDefault()
        {
            axisX.Set(axesDefault[0], axesDefault[1]);
            axisY.Set(axesDefault[2], axesDefault[3]);
        }
    }

    public class Axis
    {
        public double x1, x2;
        readonly PlotSettings s;
        readonly bool vertical;

        internal Axis(PlotSettings s, bool vertical)
        {
            this.s = s;
            this.vertical = vertical;
        }

        internal int PxStart => vertical ? s.dataPadTop : s.dataPadLeft;
        internal int PxSize => Math.Max(1, vertical ? s.height - s.dataPadTop - s.dataPadBottom : s.width - s.dataPadLeft - s.dataPadRight);
        double UnitsPerPx => (x2 - x1) / PxSize;

        public void Set(double x1, double x2)
        {
            this.x1 = x1;
            this.x2 = x2;
        }

        // Pixels count from the figure's left or top edge; the vertical axis grows upwards.
        public double UnitToPixel(double unit)
        {
            return vertical ? PxStart + (x2 - unit) / UnitsPerPx : PxStart + (unit - x1) / UnitsPerPx;
        }

        public double PixelToUnit(double px)
        {
            return vertical ? x2 - (px - PxStart) * UnitsPerPx : x1 + (px - PxStart) * UnitsPerPx;
        }

        // Moves the data by px pixels (right or down for positive px).
        internal void Pan(double px)
        {
            double d = px * UnitsPerPx * (vertical ? -1 : 1);
            Set(x1 - d, x2 - d);
        }

        // Magnifies by frac (>1 zooms in) keeping the unit at pixel px in place.
        internal void Zoom(double frac, double px)
        {
            double c = PixelToUnit(px);
            Set(c - (c - x1) / frac, c + (x2 - c) / frac);
        }
    }

    public class PlotData
    {
        public List<Plottable> plotObjects = new List<Plottable>();

        public Scatter AddScatter(double[] xs, double[] ys, float markerSize, Color? markerColor, MarkerShape markerShape,
            float lineWidth, Color color, LineStyle lineStyle)
        {
            var s = new Scatter { xs = xs, ys = ys };
            s.style = new PlotStyle { markerSize = markerSize, markerColor = markerColor, markerShape = markerShape, lineWidth = lineWidth, color = color, lineStyle = lineStyle };
            plotObjects.Add(s);
            return s;
        }

        public AxLine AddVertLine(double position, double lineWidth, Color color, LineStyle lineStyle, object tag)
        {
            var l = new AxLine { position = position };
            l.style = new PlotStyle { lineWidth = (float)lineWidth, color = color, lineStyle = lineStyle, tag = tag };
            plotObjects.Add(l);
            return l;
        }
    }

    public class Figure
    {
        readonly Plot plt;
        Bitmap last;

        internal Figure(Plot plt)
        {
            this.plt = plt;
        }

        // render: draw the plot anew at the settings' size; otherwise the last bitmap drawn.
        public Bitmap GetBitmap(bool render)
        {
            if (render || last == null)
            {
                last = new Bitmap(plt.settings.width, plt.settings.height);
                using (var g = Graphics.FromImage(last))
                    Draw(g);
            }
            return last;
        }

        internal void Draw(Graphics g)
        {
            var watch = Stopwatch.StartNew();
            var s = plt.settings;
            var area = new Rectangle(s.dataPadLeft, s.dataPadTop, s.axisX.PxSize, s.axisY.PxSize);
            g.SmoothingMode = s.figureAntiAliasLines ? SmoothingMode.AntiAlias : SmoothingMode.None;
            using (var bg = new SolidBrush(s.figureBgColor))
                g.FillRectangle(bg, 0, 0, s.width, s.height);
            g.FillRectangle(Brushes.White, area);

            var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            var centre = new StringFormat { Alignment = StringAlignment.Center };
            foreach (var x in Ticks(s.axisX, 60))
            {
                float px = (float)s.axisX.UnitToPixel(x);
                g.DrawLine(Pens.Gainsboro, px, area.Top, px, area.Bottom);
                g.DrawString(x.ToString("G6"), s.fontTicks, Brushes.Black, px, area.Bottom + 2, centre);
            }
            foreach (var y in Ticks(s.axisY, 30))
            {
                float py = (float)s.axisY.UnitToPixel(y);
                g.DrawLine(Pens.Gainsboro, area.Left, py, area.Right, py);
                g.DrawString(y.ToString("G6"), s.fontTicks, Brushes.Black, area.Left - 2, py, right);
            }

            g.SetClip(area);
            g.SmoothingMode = s.dataAntiAliasLines ? SmoothingMode.AntiAlias : SmoothingMode.None;
            foreach (var obj in plt.data.plotObjects)
                obj.Draw(g, plt);
            g.DrawString(s.InsideLabelY, s.fontTicks, Brushes.Black, area.Left + 2, area.Top + 2);
            g.DrawString(s.InsideLabelX, s.fontTicks, Brushes.Black, area.Right - 2, area.Bottom - 2,
                new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Far });
            g.ResetClip();
            g.SmoothingMode = s.figureAntiAliasLines ? SmoothingMode.AntiAlias : SmoothingMode.None;
            g.DrawRectangle(Pens.Black, area);

            g.DrawString(s.title, s.fontTitle, Brushes.Black, area.Left + area.Width / 2f, 2, centre);
            g.DrawString(s.axisLabelX, s.fontTicks, Brushes.Black, area.Left + area.Width / 2f, s.height - s.fontTicks.Height - 2, centre);
            g.TranslateTransform(2, area.Top + area.Height / 2f);
            g.RotateTransform(-90);
            g.DrawString(s.axisLabelY, s.fontTicks, Brushes.Black, 0, 0, centre);
            g.ResetTransform();
            if (s.benchmarkShow)
                g.DrawString(watch.Elapsed.TotalMilliseconds.ToString("F1") + " ms", s.fontTicks, Brushes.Gray, 2, s.height - s.fontTicks.Height - 2);
        }

        // Round tick values (1, 2 or 5 times a power of ten) at least about pxApart pixels apart.
        static List<double> Ticks(Axis a, double pxApart)
        {
            var ticks = new List<double>();
            double span = a.x2 - a.x1;
            if (!(span > 0) || double.IsInfinity(span))
                return ticks;
            double rough = span / Math.Max(2, a.PxSize / pxApart);
            double mag = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double step = mag * (rough <= mag ? 1 : rough <= 2 * mag ? 2 : rough <= 5 * mag ? 5 : 10);
            for (double k = Math.Ceiling(a.x1 / step); k * step <= a.x2; k++)
                ticks.Add(k * step + 0.0);
            return ticks;
        }
    }
}
