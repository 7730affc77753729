/*
 * Paints ToolStrip menus in theme colours. It overrides the background, border, selection
 * highlight, text colour, check mark, separator and arrow painting. Layout and all other drawing
 * stay with ToolStripProfessionalRenderer; text and arrows are still drawn by the base methods
 * after their colours are changed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>Renders ToolStrip chrome (MenuStrip menus, context menus) in the app theme instead of
    /// the default Windows look.</summary>
    class MenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            { using (var b = new SolidBrush(Theme.Panel)) e.Graphics.FillRectangle(b, e.AffectedBounds); }
        /// <summary>
        /// The rectangle is one pixel smaller than the strip so that the one-pixel pen stays inside
        /// the strip.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            { using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1); }
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }   // no icon gutter column.

        /// <summary>Rounded highlight; disabled commands never look inviting.</summary>
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Unselected or disabled items get no fill, so the strip background shows through
            // them.
            if (!e.Item.Selected || !e.Item.Enabled) return;
            int r = Theme.S(6);
            Theme.FillRound(e.Graphics, new Rectangle(1, 0, e.Item.Width - 3, e.Item.Height - 1), r, Theme.Panel3);
        }

        /// <summary>Shortcut text in shortcut colour and font.</summary>
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // The call is treated as shortcut text when the text being drawn differs from the
            // item's own text.
            bool shortcut = e.Text != e.Item.Text;
            // Disabled wins: a disabled item's shortcut is drawn Faint, not Muted.
            e.TextColor = !e.Item.Enabled ? Theme.Faint : shortcut ? Theme.Muted : e.Item.ForeColor;
            if (shortcut) e.TextFont = Theme.F9;
            base.OnRenderItemText(e);
        }

        /// <summary>Checked items: an accent tick.</summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
            { Theme.Glyph(e.Graphics, "\uE73E", 8.5f, e.ImageRectangle, Theme.AccentHover); }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // A horizontal line through the vertical middle, inset the same distance from both
            // sides.
            int y = e.Item.Height / 2;
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, Theme.S(6), y, e.Item.Width - Theme.S(6), y);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Theme.Muted;
            base.OnRenderArrow(e);
        }
    }
}
