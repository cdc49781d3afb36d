/*
 * Filters SplitterMoved so that InteractiveSplitterMoved fires only between a mouse-down and a
 * mouse-up on the container. Moves caused by code, such as setting SplitterDistance outside a
 * drag, are not reported.
 */
using System;
using System.Windows.Forms;

namespace WaveMate.Controls
{
    /// <summary>
    /// A SplitContainer that raises InteractiveSplitterMoved only for moves the user drags.
    /// </summary>
    public class InteractiveSplitContainer : SplitContainer
    {
        private bool dragging = false;

        public event EventHandler InteractiveSplitterMoved;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The flag is set before the base handler runs, so a move raised during that handling
            // is already treated as user-driven.
            dragging = true;
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        public InteractiveSplitContainer()
        {
            SplitterMoved += (sender, e) =>
            {
                if (dragging)
                    InteractiveSplitterMoved?.Invoke(this, EventArgs.Empty);
            };
        }
    }
}
