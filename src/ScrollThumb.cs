/*
 * Draws a vertical scroll thumb whose size and place come from owner-supplied delegates for
 * position, maximum scroll and view height. It reports new positions through Scrolled. Clicking
 * the track jumps the thumb's centre to the click, and dragging then moves the content in
 * proportion to thumb travel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain {
    /// <summary>
    /// The scrollbar as its own control — never a child of the transcript, so the nested
    /// double-buffered layers above it leave it painting on a plain opaque surface.
    /// </summary>
    class ScrollThumb : Control {
        /// <summary>
        /// All four delegates are called without null checks, so the owner must set them before the
        /// control paints or takes a click.
        /// </summary>
        public Func<float> Position, Max;
        public Func<int> View;
        public Action<float> Scrolled;
        readonly Fader fade;
        bool dragging;
        int grabY;
        float grabPos;

        public ScrollThumb() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Theme.Bg;
            fade = new Fader(this);
        }

        Rectangle Thumb {
            get {
                float max = Max();
                if (max <= 0) return Rectangle.Empty;
                int view = View();
                // Length follows the visible share of the content, with a minimum. For example,
                // Height 400, view 400 and max 400 give a 200-pixel thumb, and position 200 then
                // puts its top at 100.
                int len = Math.Max(Theme.S(36), (int)(Height * (view / (view + max))));
                int top = (int)((Height - len) * (Position() / max));
                return new Rectangle(Theme.S(2), top, Width - Theme.S(4), len);
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            var t = Thumb;
            if (t.IsEmpty) return;
            float hot = dragging ? 1 : fade.Get("hot");
            Theme.FillRound(e.Graphics, t, Theme.S(3), Theme.Mix(Theme.Panel2, Theme.Faint, hot));
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); fade.Set("hot", true); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); fade.Set("hot", false); }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            var t = Thumb;
            if (t.IsEmpty) return;
            if (!t.Contains(e.Location))
                Scrolled(Max() * Math.Max(0f, Math.Min(1f, (e.Y - t.Height / 2f) / Math.Max(1, Height - t.Height))));
            dragging = true;
            grabY = e.Y;
            // Read after Scrolled, so a drag that follows a track click starts from the jumped
            // position.
            grabPos = Position();
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!dragging) return;
            var t = Thumb;
            // Content pixels per thumb pixel: with max 400 and 200 pixels of travel, each pixel of
            // mouse movement scrolls 2. The value is passed on unclamped.
            float per = Max() / Math.Max(1, Height - t.Height);
            Scrolled(grabPos + (e.Y - grabY) * per);
        }

        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); dragging = false; Invalidate(); }
    }
}
