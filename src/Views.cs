/*
 * Custom-painted WinForms controls for the app's dark interface: a label/value card, title-bar
 * caption buttons, a click-through drag panel, the grouped recent-chats list, a status pill,
 * toggle chips and a borderless modal dialog shell. Colors, fonts and rounded shapes come from
 * Theme, and hover highlights blend colors by a Hot amount or a per-chat Fader level through
 * Theme.Mix. SideList keeps row rectangles in unscrolled content coordinates: Rebuild lays them
 * out, and painting and hit-testing shift them by the scroll offset. Its owner supplies the chats
 * and callbacks, calls Rebuild when the list changes, and forwards wheel deltas to Wheel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RoCaptain
{
    // Label<->value rows, one card, hairlines between — the audit modal's shape. ------
    class InfoCard : Control
    {
        /// <summary>
        /// Color tints the value text, and the dot when Dot is set. The dot is drawn just left of
        /// the value.
        /// </summary>
        public class Row { public string Label, Value; public Color Color = Theme.Text; public bool Dot; }
        public readonly List<Row> Rows = new List<Row>();

        public InfoCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel;
        }
        public static int RowH { get { return Theme.S(46); } }

        public void Add(string label, string value, Color color, bool dot)
        {
            Rows.Add(new Row { Label = label, Value = value, Color = color, Dot = dot });
            // Height follows the row count, so the owner need not size the card. Rows added
            // straight to the list don't resize it.
            Height = Rows.Count * RowH;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, Theme.S(11), Theme.Field);
            Theme.StrokeRound(g, r, Theme.S(11), Theme.Border, 1f);
            int pad = Theme.S(16), y = 0;
            for (int i = 0; i < Rows.Count; i++)
            {
                var row = Rows[i];
                if (i > 0)
                    using (var p = new Pen(Theme.Border)) g.DrawLine(p, pad, y, Width - pad, y);
                // The label takes its measured width plus a gap. The value gets what remains.
                int lw = TextRenderer.MeasureText(row.Label, Theme.F10).Width + Theme.S(12);
                TextRenderer.DrawText(g, row.Label, Theme.F10, new Rectangle(pad, y, lw, RowH),
                    Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                // The value is as wide as its text but capped at the space left after padding, the
                // label and any dot. For example, at Width 400 with pad 16, label 100 and dot
                // allowance 16, the cap is 252; longer values end in an ellipsis.
                int vw = Math.Min(TextRenderer.MeasureText(row.Value ?? "", Theme.B10).Width + Theme.S(6),
                                  Width - 2 * pad - lw - (row.Dot ? Theme.S(16) : 0));
                // The value rectangle is anchored to the right padding, so values line up on the
                // right edge.
                var vr = new Rectangle(Width - pad - vw, y, vw, RowH);
                TextRenderer.DrawText(g, row.Value ?? "", Theme.B10, vr, row.Color,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right |
                    TextFormatFlags.VerticalCenter);
                if (row.Dot)
                {
                    int s = Theme.S(7);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    using (var sh = new SolidBrush(row.Color))
                        g.FillEllipse(sh, vr.X - Theme.S(12), y + (RowH - s) / 2 + 1, s, s);
                }
                y += RowH;
            }
        }
    }

    // A caption button of the borderless title bar: a quiet glyph colored by hand
    // on a square that eases to gray (or red, for close) on hover.
    class CaptionButton : Painted
    {
        public string Glyph; public bool IsClose;
        public CaptionButton(string glyph, bool isClose)
        {
            Glyph = glyph; IsClose = isClose;
            BackColor = Theme.Side; Cursor = Cursors.Default;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // At rest the background is left to BackColor. On hover it blends from the sidebar
            // color toward red for close, or panel gray otherwise, by Hot.
            if (Hot > 0)
                using (var b = new SolidBrush(Theme.Mix(Theme.Side,
                                                        IsClose ? Color.FromArgb(196, 43, 28) : Theme.Panel2, Hot)))
                    e.Graphics.FillRectangle(b, ClientRectangle);
            Theme.Glyph(e.Graphics, Glyph, 7.5f, ClientRectangle,
                        IsClose ? Theme.Mix(Theme.Soft, Color.White, Hot) : Theme.Mix(Theme.Soft, Theme.Text, Hot));
        }
    }

    // A Panel that participates in the window's drag: it answers WM_NCHITTEST with
    // HTTRANSPARENT so the hit test falls through to the form underneath.
    class DragPanel : Panel
    {
        public DragPanel() { DoubleBuffered = true; }
        protected override void WndProc(ref Message m)
        {
            // Child controls are separate windows and still receive their own hits. Only the
            // panel's bare surface passes through.
            if (m.Msg == 0x84) { m.Result = (IntPtr)(-1); return; }   // HTTRANSPARENT
            base.WndProc(ref m);
        }
    }

    // Recent chats, grouped by recency. Custom-painted: a grouped, scrolling,
    // hover-revealing list.
    class SideList : Control
    {
        enum Kind { Header, Chat }
        /// <summary>
        /// R is in content coordinates, before scrolling. Shift converts it for drawing and hit
        /// tests.
        /// </summary>
        class Row { public Kind K; public Chat C; public string Label; public Rectangle R; }

        public List<Chat> Chats = new List<Chat>();
        /// <summary>
        /// The default reports nothing running, so the list paints before an owner sets this.
        /// </summary>
        public Func<Chat, bool> IsRunning = c => false;
        /// <summary>
        /// The owner flips this to alternate a running chat's dot between two accent shades.
        /// </summary>
        public bool Pulse;
        public Chat Active;
        public Action<Chat> OpenChat, DeleteChat;
        public Action<Chat, Point> ChatMenu;   // right-click: rename / delete

        readonly List<Row> rows = new List<Row>();
        readonly Fader fade;
        // The delete glyph has no label next to it, so it gets a dark tooltip.
        readonly ToolTip tips = new DarkTip();
        Row hoverRow;
        bool hoverDel;
        int scroll, contentH;

        public SideList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Side;
            fade = new Fader(this);
        }

        /// <summary>
        /// Days are counted between calendar dates, not 24-hour spans. For example, 23:59 yesterday
        /// gives 1, which is "Yesterday". Zero or negative days, which include future times, are
        /// "Today", 2 to 7 are "Last 7 days", and an unset time (0 ticks) is "Older".
        /// </summary>
        static string Group(long ticks)
        {
            if (ticks <= 0) return "Older";
            int days = (DateTime.Today - new DateTime(ticks).Date).Days;
            if (days <= 0) return "Today";
            if (days == 1) return "Yesterday";
            return days <= 7 ? "Last 7 days" : "Older";
        }

        /// <summary>
        /// Newest first, so the groups come out in order and each header is emitted once, when the
        /// group changes. In unscaled units, two chats today and one older chat give a header at 0,
        /// chats at 28 and 63, a 10 gap, a header at 108 and a chat at 136, so contentH is 179.
        /// </summary>
        public void Rebuild()
        {
            rows.Clear();
            int y = 0;
            string group = null;
            foreach (var c in Chats.OrderByDescending(c => c.Updated))
            {
                string g = Group(c.Updated);
                if (g != group)
                {
                    if (group != null) y += Theme.S(10);
                    group = g;
                    rows.Add(new Row { K = Kind.Header, Label = g, R = new Rectangle(0, y, Width, Theme.S(28)) });
                    y += Theme.S(28);
                }
                rows.Add(new Row { K = Kind.Chat, C = c, R = new Rectangle(0, y, Width, Theme.S(34)) });
                y += Theme.S(34) + 1;
            }
            contentH = y + Theme.S(8);
            ClampScroll();
            Invalidate();
        }

        /// <summary>
        /// Keeps scroll between 0 and contentH minus Height. When the content fits, scroll is 0.
        /// </summary>
        void ClampScroll() { scroll = Math.Max(0, Math.Min(scroll, Math.Max(0, contentH - Height))); }

        /// <summary>
        /// Rows store the control's width, so a resize must rebuild them.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Rebuild(); }

        Rectangle Shift(Rectangle r) { r.Offset(0, -scroll); return r; }
        /// <summary>
        /// A square delete target at the row's right edge, centered vertically.
        /// </summary>
        Rectangle DelRect(Rectangle r)
        {
            int s = Theme.S(26);
            return new Rectangle(r.Right - s - Theme.S(4), r.Y + (r.Height - s) / 2, s, s);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            foreach (var row in rows)
            {
                var r = Shift(row.R);
                // Rows wholly above or below the view are skipped.
                if (r.Bottom < 0 || r.Top > Height) continue;
                if (row.K == Kind.Header)
                {
                    TextRenderer.DrawText(g, row.Label.ToUpperInvariant(), Theme.B9,
                        new Rectangle(r.X + Theme.S(10), r.Y, r.Width, r.Height),
                        Theme.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                                     TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                    continue;
                }
                bool sel = row.C == Active, hov = row == hoverRow;
                // The chat's hover fade level, used as the blend amount for its fill, dot and
                // title.
                float t = fade.Get(row.C);
                if (sel) Theme.FillRound(g, r, Theme.S(8), Theme.Panel);
                else if (t > 0) Theme.FillRound(g, r, Theme.S(8), Theme.Mix(Theme.Side, Theme.Panel, 0.7f * t));
                bool run = IsRunning(row.C);
                int s = Theme.S(6);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Color priority: running (pulsing) first, then selected, then idle tinted by the
                // fade.
                using (var b = new SolidBrush(run ? (Pulse ? Theme.AccentHover : Theme.Accent) :
                                              sel ? Theme.Accent : Theme.Mix(Theme.Panel3, Theme.Faint, t)))
                    g.FillEllipse(b, r.X + Theme.S(12), r.Y + (r.Height - s) / 2, s, s);
                // While hovered, the title stops short of the delete glyph so its ellipsis doesn't
                // run under it.
                int titleR = hov ? DelRect(r).X - Theme.S(2) : r.Right - Theme.S(8);
                TextRenderer.DrawText(g, row.C.Title, Theme.F95,
                    new Rectangle(r.X + Theme.S(28), r.Y, titleR - r.X - Theme.S(28), r.Height),
                    sel ? Theme.Text : Theme.Mix(Theme.Soft, Theme.Text, t),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                if (hov)
                {
                    var d = DelRect(r);
                    if (hoverDel) Theme.FillRound(g, d, Theme.S(6), Theme.DangerFill);
                    Theme.Glyph(g, "\uE74D", 9f, d, hoverDel ? Theme.Danger : Theme.Muted);
                }
            }
            // A thin scrollbar so overflow is visible.
            if (contentH > Height)
            {
                // Thumb height is the visible fraction of the content, with a minimum, and scroll
                // is mapped onto the free track. For example, Height 300 and contentH 600 give a
                // thumb of 150; scroll 150 of a possible 300 puts it at 75. Max(1, ...) avoids
                // dividing by zero.
                int bh = Math.Max(Theme.S(30), Height * Height / contentH);
                int by = (Height - bh) * scroll / Math.Max(1, contentH - Height);
                Theme.FillRound(g, new Rectangle(Width - Theme.S(4), by, Theme.S(3), bh),
                                Theme.S(2), Theme.Panel3);
            }
        }

        Row HitRow(Point p)
        {
            foreach (var row in rows)
                if (Shift(row.R).Contains(p)) return row;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Row row = HitRow(e.Location);
            // Headers are not hover targets.
            if (row != null && row.K == Kind.Header) row = null;
            bool del = row != null && row.K == Kind.Chat && DelRect(Shift(row.R)).Contains(e.Location);
            // State and the tooltip change only when the hovered row or the delete hit changes, so
            // ordinary moves don't repaint.
            if (row != hoverRow || del != hoverDel)
            {
                hoverRow = row; hoverDel = del;
                fade.Only(row == null ? null : row.C);
                Invalidate();
                tips.SetToolTip(this, del ? "Delete chat" : null);
            }
            Cursor = row != null ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hoverRow = null; hoverDel = false; fade.Only(null); Invalidate();
        }

        /// <summary>
        /// One notch (delta 120) scrolls three chat-row heights. A positive delta, wheel up, moves
        /// toward the top.
        /// </summary>
        public void Wheel(int delta) { scroll -= delta * Theme.S(34) * 3 / 120; ClampScroll(); Invalidate(); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Row row = HitRow(e.Location);
            if (row == null) return;
            if (e.Button == MouseButtons.Right)
            {
                // Right-click on a chat opens the menu at screen coordinates. Right-clicks on
                // headers are ignored.
                if (row.K == Kind.Chat && ChatMenu != null) ChatMenu(row.C, PointToScreen(e.Location));
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (row.K == Kind.Chat)
            {
                // DeleteChat and OpenChat are called without null checks, so the owner must set
                // both before the user can click.
                if (DelRect(Shift(row.R)).Contains(e.Location)) DeleteChat(row.C);
                else OpenChat(row.C);
            }
        }
    }

    // A status label over a colored dot, painted inside a rounded pill; the
    // tooltip carries the detail two words can't.
    class StatusPill : Painted
    {
        /// <summary>
        /// Both providers are read at every paint, so the pill shows current state whenever it
        /// repaints.
        /// </summary>
        public Func<string> Label = () => "";
        public Func<Color> Dot = () => Theme.Muted;
        readonly ToolTip tips = new DarkTip();

        public StatusPill() { BackColor = Theme.Side; Height = Theme.S(28); Font = Theme.F9; }

        public void Sync(string tip)
        {
            // Width is recomputed only here, so Sync must be called after the label text changes.
            Width = TextRenderer.MeasureText(Label(), Font).Width + Theme.S(34);
            tips.SetToolTip(this, tip); Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            // A radius of half the height gives fully rounded ends.
            Theme.FillRound(g, r, Height / 2, Theme.Mix(Theme.Panel, Theme.Panel2, Hot));
            Theme.StrokeRound(g, r, Height / 2, Theme.Border, 1f);
            int s = Theme.S(7);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(Dot()))
                g.FillEllipse(b, Theme.S(11), (Height - s) / 2, s, s);
            TextRenderer.DrawText(g, Label(), Font,
                new Rectangle(Theme.S(23), 0, Width - Theme.S(26), Height),
                Theme.Mix(Theme.Soft, Theme.Text, Hot), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // ---- Toggle chips: tiny line glyph + label, no box ---------
    class ToggleChip : Painted
    {
        /// <summary>
        /// Only read when painting. The owner sets it, and the change shows on the next repaint.
        /// </summary>
        public bool On;
        public string Glyph = "\uE945";   // settings carry their own icon

        public ToggleChip(string text, Color back)
        {
            BackColor = back; Font = Theme.F95; Height = Theme.S(34); Text = text;
            // Width is measured once here, so setting Text later doesn't resize the chip.
            Width = TextRenderer.MeasureText(text, Theme.F95).Width + Theme.S(40);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            if (On) Theme.FillRound(g, r, Theme.S(8), Theme.AccentDim);
            else if (Hot > 0) Theme.FillRound(g, r, Theme.S(8), Theme.Mix(BackColor, Theme.Panel2, Hot));
            var c = On ? Theme.AccentHover : Theme.Mix(Theme.Muted, Theme.Soft, Hot);
            Theme.Glyph(g, Glyph, 9f, new Rectangle(Theme.S(8), 0, Theme.S(18), Height), c);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(Theme.S(28), 0, Width - Theme.S(30), Height),
                c, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    // One modal shell: rounded, borderless, with a header title, a close button
    // and a Body panel for the content.
    class Modal : Form
    {
        const int HeaderH = 62;
        /// <summary>
        /// Opacity rises by 0.2 per 15 ms tick, so the fade-in takes five ticks.
        /// </summary>
        readonly Timer fadeIn = new Timer { Interval = 15 };
        public PillButton Accept;
        /// <summary>
        /// Static, so it applies to every modal shown while it is set.
        /// </summary>
        public static bool Quiet;                       // capture mode: no focus steal
        protected override bool ShowWithoutActivation { get { return Quiet; } }

        public readonly Panel Body = new Panel();
        public int BodyWidth { get { return Body.Width; } }

        // Sizes the Body and the form to fit it. While visible, the modal keeps its
        // center where it was.
        public void SetBodyHeight(int h)
        {
            // The center is captured before resizing so the form can be re-placed around it.
            var center = new Point(Left + Width / 2, Top + Height / 2);
            Body.Height = h;
            // Client height is the header, the body and a bottom margin.
            ClientSize = new Size(ClientSize.Width, Theme.S(HeaderH) + h + Theme.S(24));
            if (Visible) Location = new Point(center.X - Width / 2, center.Y - Height / 2);
        }

        public Modal(string title, int width)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Theme.Panel; ForeColor = Theme.Text; Font = Theme.F10;
            KeyPreview = true; DoubleBuffered = true;
            Opacity = 0;
            ClientSize = new Size(Theme.S(width), Theme.S(200));

            var lbl = new Label { Text = title, Font = Theme.B13, ForeColor = Theme.Text,
                                  AutoSize = true, BackColor = Theme.Panel, UseMnemonic = false };
            lbl.Location = new Point(Theme.S(24), (Theme.S(HeaderH) - lbl.PreferredHeight) / 2 + Theme.S(2));

            var x = new IconButton("\uE711", Theme.Panel) { GlyphSize = 8.5f };
            // Placed from the width set here. SetBodyHeight changes only the height, so the button
            // stays in the corner.
            x.Location = new Point(ClientSize.Width - x.Width - Theme.S(16), Theme.S(15));
            // Setting DialogResult closes a modal shown with ShowDialog.
            x.Pressed += () => { DialogResult = DialogResult.Cancel; };

            Body.Location = new Point(Theme.S(24), Theme.S(HeaderH));
            Body.Size = new Size(ClientSize.Width - Theme.S(48), Theme.S(100));
            Body.BackColor = Theme.Panel;

            Controls.Add(lbl); Controls.Add(x); Controls.Add(Body);
            fadeIn.Tick += (s, e) =>
            {
                Opacity = Math.Min(1, Opacity + 0.2);
                if (Opacity >= 1) fadeIn.Stop();
            };
        }

        protected override CreateParams CreateParams
        {
            // CS_DROPSHADOW
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.RoundWindow(Handle); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); fadeIn.Start(); }   // ease the modal in
        protected override void OnFormClosed(FormClosedEventArgs e) { fadeIn.Dispose(); base.OnFormClosed(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var p = new Pen(Theme.Border)) e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape always cancels. Enter triggers Accept only when one is set and enabled;
            // otherwise it goes on to normal key handling.
            if (keyData == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            if (keyData == Keys.Return && Accept != null && Accept.Enabled) { Accept.Press(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
