// Stands in for ScottPlotDev2 (not served on NuGet): the plot control. Left drag pans, right
// drag or the wheel zooms, a middle click returns to the default axes, a double click fits the
// data; PlotChanged follows each of these. Arrow keys and Return raise ArrowKeyDown.
using System;
using System.Drawing;
using System.Windows.Forms;
using ScottPlot;

namespace ScottPlotDev2
{
    public class ScottPlotUC : UserControl
    {
        public Plot plt = new Plot();
        public event EventHandler ArrowKeyDown;
        public event EventHandler PlotChanged;

        readonly ToolTip tip = new ToolTip();
        MouseButtons dragButton = MouseButtons.None;
        Point dragFrom;
        double[] dragAxes;
        bool dragged;

        public ScottPlotUC()
        {
            DoubleBuffered = true;
            plt.settings.Resize(ClientSize.Width, ClientSize.Height);
        }

        // fitToControl: first size the figure to the control again (after a Resize for a print).
        public void Render(bool fitToControl)
        {
            if (fitToControl)
                plt.settings.Resize(ClientSize.Width, ClientSize.Height);
            Invalidate();
        }

        public void SetToolTip(string text)
        {
            tip.SetToolTip(this, text);
        }

        public void FocusPlot()
        {
            Focus();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Render(true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            plt.figure.Draw(e.Graphics);
        }

        static bool IsCursorKey(Keys key)
        {
            key &= Keys.KeyCode;
            return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || key == Keys.Return;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return IsCursorKey(keyData) || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (IsCursorKey(e.KeyData))
                ArrowKeyDown?.Invoke(this, new PreviewKeyDownEventArgs(e.KeyData));
        }

        void Changed()
        {
            Invalidate();
            PlotChanged?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button == MouseButtons.Middle)
            {
                plt.settings.AxesDefault();
                Changed();
            }
            else if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right)
            {
                dragButton = e.Button;
                dragFrom = e.Location;
                dragAxes = new[] { plt.settings.axisX.x1, plt.settings.axisX.x2, plt.settings.axisY.x1, plt.settings.axisY.x2 };
                dragged = false;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragButton == MouseButtons.None || e.Location == dragFrom)
                return;
            var s = plt.settings;
            s.axisX.Set(dragAxes[0], dragAxes[1]);
            s.axisY.Set(dragAxes[2], dragAxes[3]);
            int dx = e.X - dragFrom.X, dy = e.Y - dragFrom.Y;
            if (dragButton == MouseButtons.Left)
            {
                s.axisX.Pan(dx);
                s.axisY.Pan(dy);
            }
            else
            {
                // Dragging right or up zooms in around the point where the drag began.
                s.axisX.Zoom(Math.Pow(10, dx / 200.0), dragFrom.X);
                s.axisY.Zoom(Math.Pow(10, -dy / 200.0), dragFrom.Y);
            }
            dragged = true;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != dragButton)
                return;
            dragButton = MouseButtons.None;
            if (dragged)
                Changed();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            double frac = e.Delta > 0 ? 1.15 : 1 / 1.15;
            plt.settings.axisX.Zoom(frac, e.X);
            plt.settings.axisY.Zoom(frac, e.Y);
            Changed();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left)
                return;
            plt.AxisAuto();
            Changed();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                tip.Dispose();
            base.Dispose(disposing);
        }
    }
}
