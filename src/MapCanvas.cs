/*
 * Two double-buffered panels hand their painting and mouse input to an owning MapForm, and fall
 * back to the base panel paint when no owner is set. MapCanvas times each paint pass and records
 * the count, total milliseconds and last clip size on the owner. ThumbBox turns clicks and drags
 * into navigation calls.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CsMapEditor
{
    public class MapCanvas : Panel
    {
        public MapForm Owner;

        public MapCanvas()
        {
            // Selectable together with TabStop lets the canvas take keyboard focus, and the
            // double-buffer flags with AllPaintingInWmPaint skip a separate background erase.
            SetStyle(ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            BackColor = Color.FromArgb(20, 26, 30);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Owner != null)
            {
                // Only the DrawCanvas call is inside the timed span, so the average paint time is
                // paintTotalMs divided by paintCount.
                DateTime t0 = DateTime.Now;
                Owner.DrawCanvas(e.Graphics, e.ClipRectangle);
                Owner.paintCount++;
                Owner.paintTotalMs += (DateTime.Now - t0).TotalMilliseconds;
                Owner.lastClipW = e.ClipRectangle.Width;
                Owner.lastClipH = e.ClipRectangle.Height;
            }
            else base.OnPaint(e);
        }
    }

    public class ThumbBox : Panel
    {
        public MapForm Owner;
        bool drag;

        public ThumbBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.FromArgb(30, 34, 38);
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Owner != null) Owner.DrawThumb(e.Graphics, ClientRectangle);
            else base.OnPaint(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Dragging starts on any mouse button and ends on release or when the pointer leaves
            // the box, so moves after leaving never navigate.
            drag = true;
            if (Owner != null) Owner.ThumbNavigate(e.X, e.Y, ClientRectangle);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (drag && Owner != null) Owner.ThumbNavigate(e.X, e.Y, ClientRectangle);
        }

        protected override void OnMouseUp(MouseEventArgs e) { drag = false; }
        protected override void OnMouseLeave(EventArgs e) { drag = false; }
    }

}
