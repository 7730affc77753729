/*
 * Keeps the conversation's blocks stacked on a canvas panel that is shifted up by the scroll
 * offset, with a separate scroll thumb beside it. Relayout measures every block at a width clamped
 * to a readable column, places them top to bottom and sizes the canvas. It keeps the view pinned
 * to the bottom when it was already near there. Scrolling tracks two values: goal is where the
 * view is heading and pos is what is shown. A 15 ms timer moves pos toward goal, while jumps and
 * thumb drags set both at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RoCaptain {
    /// <summary>
    /// The whole conversation: a column of blocks inside a properly double-buffered canvas with
    /// its own scrollbar, gliding scroll. The transcript itself never paints — the canvas and its
    /// blocks are separate surfaces, so resizing re-lays-out while the content just rides along
    /// instead of resampling a bitmap of the old frame.
    /// </summary>
    class Transcript : Panel {
        readonly BufferedPanel canvas = new BufferedPanel { BackColor = Theme.Bg };
        readonly ScrollThumb bar = new ScrollThumb();
        readonly List<Block> blocks = new List<Block>();
        WelcomeBlock welcome;
        /// <summary>
        /// Set while Relayout runs, so a nested call returns at once instead of laying out twice.
        /// </summary>
        bool laying;
        int contentH;
        float pos, goal;
        readonly Timer glide = new Timer { Interval = 15 };

        public Transcript() {
            BackColor = Theme.Bg;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            bar.Position = () => pos;
            bar.Max = () => MaxScroll;
            bar.View = () => ClientSize.Height;
            // Sets both values so the content follows the thumb directly, without gliding.
            bar.Scrolled = v => { goal = pos = Clamp(v); Place(); };
            Controls.Add(bar);
            Controls.Add(canvas);
            glide.Tick += delegate { Glide(); };
        }

        float MaxScroll { get { return Math.Max(0, contentH - ClientSize.Height); } }

        public void JumpTo(float y) { goal = pos = Clamp(y); Place(); }
        float Clamp(float v) { return Math.Max(0, Math.Min(MaxScroll, v)); }

        public void SetContent(List<Block> list, WelcomeBlock w) {
            // Detach the tree while it changes so a granular paint repairs nothing mid-rebuild.
            Theme.Freeze(this, true);
            try {
                canvas.SuspendLayout();
                // Every control already on the canvas, the old welcome included, is removed and
                // disposed before the new ones are added.
                foreach (var c in canvas.Controls.Cast<Control>().ToList()) {
                    canvas.Controls.Remove(c);
                    c.Dispose();
                }
                blocks.Clear();
                blocks.AddRange(list);
                welcome = w;
                if (w != null) canvas.Controls.Add(w);
                foreach (var b in list) canvas.Controls.Add(b);
                canvas.ResumeLayout();
                Relayout(true);
            } finally {
                Theme.Freeze(this, false);
            }
        }

        public void Relayout(bool jumpToBottom) {
            if (laying) return;
            laying = true;
            try {
                int h = ClientSize.Height, w = ClientSize.Width;
                // Reading position first: measuring an expanded block can change what MaxScroll is.
                bool pin = jumpToBottom || goal >= MaxScroll - Theme.S(70);
                int blockW = Math.Max(Theme.S(200), Math.Min(Theme.S(800), w - Theme.S(64)));
                int y = Theme.S(30);
                if (welcome != null) {
                    int wh = welcome.Measure(blockW);
                    // Centres the welcome vertically, lifted slightly, but never above a minimum
                    // top margin.
                    y = Math.Max(Theme.S(24), (h - wh) / 2 - Theme.S(24));
                    welcome.SetBounds(0, y, blockW, wh);
                    y += wh;
                }
                foreach (var b in blocks) {
                    int bh = b.Measure(blockW);
                    // A zero height hides the block and adds no gap; this is how empty approval
                    // and error blocks disappear.
                    if (bh <= 0) { b.Visible = false; continue; }
                    b.Visible = true;
                    b.SetBounds(0, y, blockW, bh);
                    b.Invalidate();
                    y += bh + b.Gap;
                }
                contentH = y + Theme.S(20);
                if (pin) goal = MaxScroll;
                goal = Clamp(goal);
                // Only a forced jump skips the glide. Otherwise pos is just clamped and the timer
                // slides it toward the new goal.
                if (jumpToBottom) pos = goal;
                pos = Clamp(pos);
                // The canvas is centred horizontally and is at least as tall as the view.
                canvas.SetBounds((w - blockW) / 2, -(int)Math.Round(pos), blockW, Math.Max(contentH, h));
                bar.SetBounds(w - Theme.S(12), Theme.S(8), Theme.S(10), Math.Max(10, h - Theme.S(16)));
                bar.Visible = MaxScroll > 0;
                bar.Invalidate();
                if (Math.Abs(pos - goal) > 0.5f && !glide.Enabled) glide.Start();
            } finally {
                laying = false;
            }
        }

        void Place() {
            canvas.Top = -(int)Math.Round(pos);
            bar.Invalidate();
        }

        void Glide() {
            // Fixed fraction closed per frame: a smooth slide, not a two-frame snap to the end.
            float d = goal - pos;
            // Each tick closes 30% of the gap: 100 pixels left become 70, then 49, and the timer
            // stops once the gap is under 0.6.
            if (Math.Abs(d) < 0.6f) { pos = goal; glide.Stop(); } else pos += d * 0.3f;
            Place();
        }

        public void Wheel(int delta) {
            // One standard wheel notch (delta 120) moves the goal up by a fixed step; a negative
            // delta scrolls down.
            goal = Clamp(goal - delta * Theme.S(120) / 120f);
            if (!glide.Enabled) glide.Start();
        }

        public void Page(int direction) {
            // Direction 1 pages down by 85% of the view height, and -1 pages up.
            goal = Clamp(goal + direction * ClientSize.Height * 0.85f);
            if (!glide.Enabled) glide.Start();
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            Relayout(false);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) glide.Dispose();
            base.Dispose(disposing);
        }
    }
}
