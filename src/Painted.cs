using System;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>
    /// The base of the app's own buttons: painted by the subclass, with Hot easing from 0 to 1
    /// while the mouse is over it, and Pressed raised on a click.
    /// </summary>
    class Painted : Control
    {
        readonly Fader fade;
        public event Action Pressed;

        public Painted()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            Cursor = Cursors.Hand;
            fade = new Fader(this);
        }

        public float Hot { get { return fade.Get(this); } }

        /// <summary>Acts as a click would; a disabled control ignores it.</summary>
        public void Press() { if (Enabled && Pressed != null) Pressed(); }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); fade.Set(this, true); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); fade.Set(this, false); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a release over the control counts, so dragging off it cancels the click.
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) Press();
        }
    }
}
