using System.Drawing;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>A rounded text button: the accent colour for the main choice, quiet for the rest.</summary>
    class PillButton : Painted
    {
        public bool Primary;

        public PillButton(string text, bool primary)
        {
            Text = text; Primary = primary; BackColor = Theme.Panel; Font = Theme.B95;
            Size = new Size(TextRenderer.MeasureText(text, Theme.B95).Width + Theme.S(36), Theme.S(36));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color fill = Primary ? Theme.Mix(Theme.Accent, Theme.AccentHover, Hot) : Theme.Mix(Theme.Panel2, Theme.Panel3, Hot);
            // A disabled button keeps its shape but sinks into the panel.
            if (!Enabled) fill = Theme.Mix(fill, BackColor, 0.6f);
            Theme.FillRound(e.Graphics, r, Theme.S(9), fill);
            TextRenderer.DrawText(e.Graphics, Text, Font, r,
                !Enabled ? Theme.Faint : Primary ? Theme.OnAccent : Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }
}
