/*
 * Shows the oldest pending approval of a run as a card: a heading, the title, an optional
 * monospaced detail box, and the buttons Allow, Don't allow and, except for deletions, Always
 * allow. Measure lays out and caches every rectangle that OnPaint and Hit later read, so it must
 * run at the current width before painting or hit-testing. A left click reports the approval and
 * the chosen button's code through Decided. The card never resolves the approval itself.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain {
    // The most important block in the app: a calm card stating the intent and showing exactly what would change, with three real choices.
    class ApprovalBlock : Block {
        const TextFormatFlags TF = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        /// <summary>
        /// Supplies the pending queue. With no run, a finished run or an empty queue, the card
        /// measures to zero and paints nothing.
        /// </summary>
        public RunBase Run;
        public Action<Approval, int> Decided; // 0 deny, 1 allow, 2 always

        Rectangle box, detailR, allowR, denyR, alwaysR;
        int titleH;
        /// <summary>
        /// Holds the button under the mouse, using the same codes as Hit, or -1 for none.
        /// </summary>
        int hover = -1;

        /// <summary>
        /// Only the head of the queue is shown; the heading counts the rest.
        /// </summary>
        Approval Current => Run != null && !Run.Finished && Run.Pending.Count > 0 ? Run.Pending[0] : null;

        public override int Measure(int w) {
            var a = Current;
            if (a == null) return 0;
            int pad = Theme.S(16), cw = w - 2 * pad;
            titleH = TextRenderer.MeasureText(a.Title, Theme.B10, new Size(cw, int.MaxValue), TF).Height;
            // The heading line takes a fixed row above the title, so the title starts below it.
            int y = pad + Theme.S(20) + titleH;
            detailR = Rectangle.Empty;
            if (!string.IsNullOrEmpty(a.Detail)) {
                // The width and height subtract the same insets OnPaint uses for the detail text,
                // so the measured wrapping and the drawn wrapping agree.
                int dh = TextRenderer.MeasureText(a.Detail, Theme.Mono, new Size(cw - Theme.S(24), int.MaxValue), TF | TextFormatFlags.ExpandTabs).Height;
                detailR = new Rectangle(pad, y + Theme.S(10), cw, dh + Theme.S(20));
                y = detailR.Bottom;
            }
            y += Theme.S(14);
            int btnH = Theme.S(32);
            allowR = new Rectangle(pad, y, Theme.S(86), btnH);
            denyR = new Rectangle(allowR.Right + Theme.S(8), y, Theme.S(110), btnH);
            // Deletions get no Always allow. The empty rectangle contains no point, so Hit also
            // skips it.
            alwaysR = a.IsDelete ? Rectangle.Empty : new Rectangle(denyR.Right + Theme.S(8), y, Theme.S(120), btnH);
            box = new Rectangle(0, 0, w - 1, y + btnH + pad);
            // The extra pixel leaves room for the outline stroked along the bottom edge of box.
            return box.Height + 1;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var a = Current;
            if (a == null) return;
            var g = e.Graphics;
            int pad = Theme.S(16);
            Theme.FillRound(g, box, Theme.S(12), Theme.Panel);
            Theme.StrokeRound(g, box, Theme.S(12), a.IsDelete ? Theme.Danger : Theme.FocusEdge, 1.2f);
            string head = a.IsDelete ? ClaudeLink.Name + " wants to delete something" : ClaudeLink.Name + " wants to change your game";
            // With three approvals queued, the heading ends in "2 more waiting".
            if (Run.Pending.Count > 1) head += "  ·  " + (Run.Pending.Count - 1) + " more waiting";
            TextRenderer.DrawText(g, head, Theme.F9, new Rectangle(pad, pad - Theme.S(2), box.Width - 2 * pad, Theme.S(20)), Theme.Muted, Theme.Panel, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, a.Title, Theme.B10, new Rectangle(pad, pad + Theme.S(20), box.Width - 2 * pad, titleH), Theme.Text, Theme.Panel, TF);
            if (!detailR.IsEmpty) {
                Theme.FillRound(g, detailR, Theme.S(8), Theme.Field);
                Theme.StrokeRound(g, detailR, Theme.S(8), Theme.Border, 1);
                TextRenderer.DrawText(g, a.Detail, Theme.Mono, new Rectangle(detailR.X + Theme.S(12), detailR.Y + Theme.S(10), detailR.Width - Theme.S(24), detailR.Height - Theme.S(20)), Theme.Soft, Theme.Field, TF | TextFormatFlags.ExpandTabs);
            }
            // For a deletion, Allow takes the danger colours to match the card's danger outline.
            Button(g, allowR, "Allow", hover == 1, a.IsDelete ? Theme.Danger : Theme.Accent, a.IsDelete ? Theme.DangerHover : Theme.AccentHover, a.IsDelete ? Color.White : Theme.OnAccent);
            Button(g, denyR, "Don't allow", hover == 0, Theme.Panel2, Theme.Panel3, Theme.Text);
            if (!alwaysR.IsEmpty) Button(g, alwaysR, "Always allow", hover == 2, Theme.Panel2, Theme.Panel3, Theme.Text);
        }

        static void Button(Graphics g, Rectangle r, string text, bool hot, Color fill, Color hotFill, Color fore) {
            Theme.FillRound(g, r, Theme.S(8), hot ? hotFill : fill);
            TextRenderer.DrawText(g, text, Theme.B95, r, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        int Hit(Point p) {
            if (allowR.Contains(p)) return 1;
            if (denyR.Contains(p)) return 0;
            if (alwaysR.Contains(p)) return 2;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // While no approval is shown, nothing counts as hovered and the cursor stays the
            // default.
            int h = Current == null ? -1 : Hit(e.Location);
            if (h != hover) { hover = h; Invalidate(); }
            Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hover != -1) { hover = -1; Invalidate(); } }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            var a = Current;
            // Current is read again at click time, so a click after the queue empties or the run
            // finishes does nothing.
            if (e.Button != MouseButtons.Left || a == null) return;
            int h = Hit(e.Location);
            if (h >= 0 && Decided != null) Decided(a, h);
        }
    }
}
