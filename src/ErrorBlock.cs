/*
 * Displays a message's error text in a tinted rounded panel with a glyph. When Retry is set, it
 * adds a Try again button, and a context menu copies the error. Measure returns zero for an empty
 * error, which makes the transcript hide the block. Measure also caches the panel and button
 * rectangles that painting and clicks use.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain {
    // The calm shape of a problem: a pale panel, the message, and an optional Try again — inline, where the failure happened.
    class ErrorBlock : Block {
        const TextFormatFlags TF = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl;
        public readonly Msg M;
        /// <summary>
        /// Must be set before Measure runs, because the height reserves the button row only when
        /// this is non-null.
        /// </summary>
        public Action Retry;
        Rectangle box, retryR;
        bool hoverRetry;

        public ErrorBlock(Msg m) {
            M = m;
            var menu = Theme.Menu();
            menu.Items.Add(Theme.Item("Copy error", delegate { CopyText(M.Error); }));
            ContextMenuStrip = menu;
        }

        public override int Measure(int w) {
            if (string.IsNullOrEmpty(M.Error)) return 0;
            int pad = Theme.S(14);
            // The wrap width leaves room for the glyph column on the left, the same offset OnPaint
            // uses when drawing the text.
            int th = TextRenderer.MeasureText(M.Error, Theme.F95, new Size(w - 2 * pad - Theme.S(26), int.MaxValue), TF).Height;
            int h = pad + th + (Retry != null ? Theme.S(10) + Theme.S(28) : 0) + pad;
            box = new Rectangle(0, 0, w - 1, h);
            // Anchored to the bottom padding so it sits below the text. It is computed even
            // without Retry, but every use checks Retry first.
            retryR = new Rectangle(pad + Theme.S(26), h - pad - Theme.S(28), Theme.S(86), Theme.S(28));
            return h + 1;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            int pad = Theme.S(14);
            Theme.FillRound(g, box, Theme.S(11), Theme.DangerFill);
            Theme.StrokeRound(g, box, Theme.S(11), Color.FromArgb(96, 44, 52), 1);
            Theme.Glyph(g, "\uE7BA", 10, new Rectangle(pad, pad, Theme.S(18), Theme.S(20)), Theme.Danger);
            TextRenderer.DrawText(g, M.Error, Theme.F95, new Rectangle(pad + Theme.S(26), pad, box.Width - 2 * pad - Theme.S(26), box.Height - 2 * pad), Theme.Soft, Theme.DangerFill, TF);
            if (Retry != null) {
                Theme.FillRound(g, retryR, Theme.S(7), hoverRetry ? Theme.Panel3 : Theme.Panel2);
                TextRenderer.DrawText(g, "Try again", Theme.F9, retryR, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            bool h = Retry != null && retryR.Contains(e.Location);
            if (h != hoverRetry) { hoverRetry = h; Invalidate(); }
            Cursor = h ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Only a left-button release inside the button retries.
            if (e.Button == MouseButtons.Left && Retry != null && retryR.Contains(e.Location)) Retry();
        }
    }
}
