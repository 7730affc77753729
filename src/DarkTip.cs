/*
 * Owner-drawn dark tooltip. The Popup handler sizes each tip from its text, measured with word
 * wrap at a capped width plus padding. The Draw handler fills the tip, outlines it and paints the
 * text inset.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>ToolTip that paints our dark tooltip instead of the OS default.</summary>
    class DarkTip : ToolTip
    {
        public DarkTip()
        {
            OwnerDraw = true;
            InitialDelay = 500; ReshowDelay = 120; AutoPopDelay = 9000;
            // Measuring and drawing share these flags, so the text wraps the same way in both.
            const TextFormatFlags TF = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            Popup += (s, e) =>
            {
                Size size = TextRenderer.MeasureText(GetToolTip(e.AssociatedControl), Theme.F9,
                    new Size(Theme.S(340), 0), TF);
                e.ToolTipSize = new Size(size.Width + Theme.S(18), size.Height + Theme.S(12));
            };
            Draw += (s, e) =>
            {
                using (var b = new SolidBrush(Theme.Panel2)) e.Graphics.FillRectangle(b, e.Bounds);
                using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.Bounds.Width - 1, e.Bounds.Height - 1);
                Rectangle r = e.Bounds; r.Inflate(-Theme.S(9), -Theme.S(6));
                TextRenderer.DrawText(e.Graphics, e.ToolTipText, Theme.F9, r, Theme.Text, TF);
            };
        }
    }
}
