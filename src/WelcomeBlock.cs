/*
 * Paints the logo centred at the top and a centred question beneath it, at a fixed height whatever
 * the width.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain {
    // The calm opening: the brand painted large in the logo's own language, and the question.
    class WelcomeBlock : Block {
        Bitmap logo;

        /// <summary>
        /// Sums the logo row, the gap and the text row, the same three sizes OnPaint lays out.
        /// </summary>
        public override int Measure(int w) { return Theme.S(72) + Theme.S(22) + Theme.S(48); }
        public override int Gap { get { return 0; } }

        protected override void OnPaint(PaintEventArgs e) {
            int size = Theme.S(72);
            // The logo is built once on first paint and kept until the block is disposed.
            if (logo == null) logo = Theme.LogoBitmap(size);
            e.Graphics.DrawImageUnscaled(logo, (Width - size) / 2, 0);
            TextRenderer.DrawText(e.Graphics, "What should we build?", Theme.B22,
                new Rectangle(0, size + Theme.S(22), Width, Theme.S(48)), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && logo != null) logo.Dispose();
            base.Dispose(disposing);
        }
    }
}
