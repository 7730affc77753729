/*
 * A square button that draws an icon-font glyph from Glyph at GlyphSize. The glyph's colour blends
 * from muted to full text by the Hot amount from Painted, and it is drawn faint while the button
 * is disabled.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>A square icon-font button that lights up on hover.</summary>
    class IconButton : Painted
    {
        public string Glyph;
        public float GlyphSize = 10f;

        public IconButton(string glyph, Color back)
        {
            Glyph = glyph; BackColor = back;
            Size = new Size(Theme.S(32), Theme.S(32));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A rounded background is drawn only while Hot is above zero, and it blends BackColor
            // toward Theme.Panel2 by that amount.
            if (Hot > 0) Theme.FillRound(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(8), Theme.Mix(BackColor, Theme.Panel2, Hot));
            Theme.Glyph(e.Graphics, Glyph, GlyphSize, ClientRectangle,
                Enabled ? Theme.Mix(Theme.Muted, Theme.Text, Hot) : Theme.Faint);
        }
    }
}
