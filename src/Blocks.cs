/*
 * Custom-painted transcript blocks for one conversation message: a user bubble with image
 * thumbnails, a grid of pictures, a collapsible step trace, and markdown-like prose with code
 * panels. Each block's Measure takes a width, returns its height and, as a side effect, rebuilds
 * the rectangles that OnPaint and the mouse handlers later read, so Measure must run again before
 * painting whenever the width or content changes. A block whose height changes after a click calls
 * AskRelayout, which hands the work to the nearest enclosing Transcript. Gap supplies the spacing
 * wanted after each block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace RoCaptain
{
    // One unit of the conversation. The transcript stacks these at their natural height, and
    // every block paints on the dark background directly.
    abstract class Block : Control
    {
        protected Block()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the whole control on resize because layouts depend on width.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Theme.Bg;
        }
        /// <summary>
        /// Returns the height needed at width w and, in every subclass here, rebuilds the cached
        /// layout rectangles; 0 means there is nothing to show.
        /// </summary>
        public abstract int Measure(int w);
        public virtual int Gap { get { return Theme.S(16); } }
        /// <summary>
        /// Walks up the parent chain to the first Transcript ancestor and asks it to relayout; if
        /// no ancestor is a Transcript, nothing happens.
        /// </summary>
        protected void AskRelayout()
        {
            Control c = Parent;
            while (c != null)
            {
                Transcript t = c as Transcript;
                if (t != null) { t.Relayout(false); return; }
                c = c.Parent;
            }
        }
        protected static void CopyText(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            // Any exception from Clipboard.SetText is swallowed, so a failed copy leaves no trace.
            try { Clipboard.SetText(s); } catch { }
        }
    }
    class UserBlock : Block
    {
        readonly Msg m;
        Rectangle bubble;
        /// <summary>
        /// Measure and OnPaint pass the same flags, so the wrapped height measured matches what is
        /// drawn; NoPrefix keeps '&amp;' literal.
        /// </summary>
        const TextFormatFlags TF = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        /// <summary>
        /// Hit rectangles rebuilt by Measure; entry i belongs to m.Images[i].
        /// </summary>
        readonly List<Rectangle> thumbs = new List<Rectangle>();
        /// <summary>
        /// Receives the clicked image string; when null, clicks on thumbnails do nothing.
        /// </summary>
        public Action<string> OpenImage;
        public UserBlock(Msg msg)
        {
            m = msg;
            var menu = Theme.Menu();
            menu.Items.Add(Theme.Item("Copy message", (s, e) => CopyText(m.Text)));
            ContextMenuStrip = menu;
        }
        public override int Measure(int w)
        {
            // Content starts below the "YOU" label row.
            int top = Theme.S(24);
            thumbs.Clear();
            if (m.Images.Count > 0)
            {
                int tw = Theme.S(150), th = Theme.S(112), gp = Theme.S(8);
                // Adding one gap to the width allows for the missing trailing gap. Taking the
                // scaled sizes as 150, 112 and 8, w = 500 gives (508)/(158) = 3 columns, and 4
                // images then give 2 rows, pushing top down by 240.
                int cols = Math.Max(1, (w + gp) / (tw + gp));
                int n = m.Images.Count, rows = (n + cols - 1) / cols;
                for (int i = 0; i < n; i++) thumbs.Add(new Rectangle((i % cols) * (tw + gp), top + (i / cols) * (th + gp), tw, th));
                top += rows * (th + gp);
            }
            // The bubble shrinks to the text width plus padding but never exceeds cap; text wraps
            // within cap minus both side paddings.
            int cap = w - 2, pad = Theme.S(18), pv = Theme.S(12);
            Size s = TextRenderer.MeasureText(m.Text, Theme.F105, new Size(cap - 2 * pad, int.MaxValue), TF);
            int bw = Math.Min(cap, s.Width + 2 * pad), bh = s.Height + 2 * pv;
            bubble = new Rectangle(0, top, bw, bh);
            return top + bh + 2;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            TextRenderer.DrawText(g, "YOU", Theme.B9, new Rectangle(1, 0, Theme.S(80), Theme.S(20)), Theme.Faint, TextFormatFlags.NoPadding | TextFormatFlags.VerticalCenter);
            // Both counts bound the loop so a paint between a content change and the next Measure
            // cannot index past either list.
            for (int i = 0; i < thumbs.Count && i < m.Images.Count; i++)
            {
                Rectangle tr = thumbs[i];
                Theme.FillRound(g, tr, Theme.S(10), Theme.Panel);
                // A null thumbnail is drawn as a placeholder glyph in the panel.
                Image im = Images.Thumb(m.Images[i]);
                using (GraphicsPath gp = Theme.Round(tr, Theme.S(10)))
                {
                    // Clipping to the rounded path makes the image follow the corners; the clip is
                    // reset before the outline is stroked.
                    g.SetClip(gp);
                    if (im != null) Images.DrawCover(g, im, tr);
                    else Theme.Glyph(g, "\uEB9F", 16, tr, Theme.Muted);
                    g.ResetClip();
                }
                Theme.StrokeRound(g, tr, Theme.S(10), Theme.Border, 1);
            }
            Theme.FillRound(g, bubble, Theme.S(10), Theme.BubbleFill);
            // Accent bar on the bubble's left edge, inset equally from the top and bottom.
            Theme.FillRound(g, new Rectangle(bubble.X, bubble.Y + Theme.S(9), Theme.S(3), bubble.Height - Theme.S(18)), Theme.S(2), Theme.Accent);
            int pad = Theme.S(18), pv = Theme.S(12);
            // Passing BubbleFill as the back color makes the text background match the bubble.
            TextRenderer.DrawText(g, m.Text, Theme.F105, new Rectangle(bubble.X + pad, bubble.Y + pv, bubble.Width - 2 * pad, bubble.Height - 2 * pv), Theme.Text, Theme.BubbleFill, TF);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = thumbs.Any(t => t.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || OpenImage == null) return;
            for (int i = 0; i < thumbs.Count && i < m.Images.Count; i++)
                if (thumbs[i].Contains(e.Location)) OpenImage(m.Images[i]);
        }
    }
    class PicturesBlock : Block
    {
        readonly Msg m;
        readonly List<Rectangle> thumbs = new List<Rectangle>();
        public Action<string> OpenImage;
        public PicturesBlock(Msg msg) { m = msg; }
        /// <summary>
        /// With no images the block adds no spacing, matching the zero height from Measure.
        /// </summary>
        public override int Gap { get { return m.Images.Count > 0 ? base.Gap : 0; } }
        public override int Measure(int w)
        {
            thumbs.Clear();
            if (m.Images.Count == 0) return 0;
            int tw = Theme.S(256), th = Theme.S(144), gap = Theme.S(10);
            int cols = Math.Max(1, (w + gap) / (tw + gap));
            for (int i = 0; i < m.Images.Count; i++)
                thumbs.Add(new Rectangle((i % cols) * (tw + gap), (i / cols) * (th + gap), tw, th));
            int rows = (m.Images.Count + cols - 1) / cols;
            // The height includes one trailing gap after the last row.
            return rows * (th + gap);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            for (int i = 0; i < thumbs.Count && i < m.Images.Count; i++)
            {
                Rectangle tr = thumbs[i];
                Theme.FillRound(g, tr, Theme.S(10), Theme.Panel);
                Image im = Images.Thumb(m.Images[i]);
                using (GraphicsPath gp = Theme.Round(tr, Theme.S(10)))
                {
                    g.SetClip(gp);
                    if (im != null) Images.DrawCover(g, im, tr);
                    else Theme.Glyph(g, "\uEB9F", 16, tr, Theme.Muted);
                    g.ResetClip();
                }
                Theme.StrokeRound(g, tr, Theme.S(10), Theme.Border, 1);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = thumbs.Any(t => t.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left || OpenImage == null) return;
            for (int i = 0; i < thumbs.Count && i < m.Images.Count; i++)
                if (thumbs[i].Contains(e.Location)) OpenImage(m.Images[i]);
        }
    }
    // The run's trace: a one-line summary, expandable to the steps it performed.
    class StepsBlock : Block
    {
        public readonly Msg M;
        /// <summary>
        /// Null when no run is attached; Running then reads false.
        /// </summary>
        public RunBase Run;
        public bool Expanded;
        /// <summary>
        /// Animation counter used for the pulsing dots; nothing in this class advances it.
        /// </summary>
        public int Tick;
        public StepsBlock(Msg m) { M = m; Cursor = Cursors.Hand; }
        bool Running { get { return Run != null && !Run.Finished; } }
        int HeadH { get { return Theme.S(30); } }
        public override int Measure(int w)
        {
            // Hidden entirely when finished with no steps. While running, steps are always listed.
            // For example, 3 steps expanded give HeadH + 3 rows + 4, i.e. 30 + 72 + 4 in scaled
            // units.
            if (!Running && M.Steps.Count == 0) return 0;
            int h = HeadH;
            if (Expanded || Running) h += M.Steps.Count * Theme.S(24) + (M.Steps.Count > 0 ? Theme.S(4) : 0);
            return h;
        }
        public override int Gap { get { return Theme.S(8); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The trace summary is metadata: gray text on the surface, no fill, no outline.
            int x = 0, hh = HeadH;
            if (Running)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int ds = Theme.S(6);
                for (int i = 0; i < 3; i++)
                {
                    // Each dot lags the previous one by 0.9 radians, so the brightness wave
                    // travels across them. At Tick 10 the first dot's phase is 2.2 and k ≈ 0.90. A
                    // negative remainder for small Tick is harmless because sine is periodic.
                    double ph = (Tick * 0.22 - i * 0.9) % (2 * Math.PI);
                    // k lies in [0, 1] and blends from Panel3 toward AccentHover.
                    float k = (float)(0.5 + 0.5 * Math.Sin(ph));
                    using (var br = new SolidBrush(Theme.Mix(Theme.Panel3, Theme.AccentHover, k)))
                        g.FillEllipse(br, Theme.S(2) + i * Theme.S(10), (hh - ds) / 2, ds, ds);
                }
                x = Theme.S(40);
                TextRenderer.DrawText(g, "Working", Theme.F10, new Rectangle(x, 0, Theme.S(70), hh), Theme.Soft, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                x += TextRenderer.MeasureText("Working", Theme.F10).Width + Theme.S(4);
                // Whole elapsed seconds since Run.Started, truncated, taken from the local clock.
                TextRenderer.DrawText(g, ((int)(DateTime.Now - Run.Started).TotalSeconds) + "s", Theme.F95, new Rectangle(x, 0, Theme.S(60), hh), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            else
            {
                Theme.Glyph(g, "\uE945", 10, new Rectangle(x, 0, Theme.S(20), hh), Theme.AccentHover); x += Theme.S(26);
                string h = ClaudeLink.Name;
                int hw = TextRenderer.MeasureText(h, Theme.B10).Width;
                TextRenderer.DrawText(g, h, Theme.B10, new Rectangle(x, 0, hw + Theme.S(4), hh), Theme.Soft, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                x += hw + Theme.S(6);
                // For example, "1 step" or "3 steps  ·  12.5s"; the seconds part appears only when
                // Seconds is positive.
                string s = M.Steps.Count + (M.Steps.Count == 1 ? " step" : " steps") + (M.Seconds > 0 ? "  ·  " + M.Seconds.ToString("0.0") + "s" : "");
                int sw = TextRenderer.MeasureText(s, Theme.F95).Width;
                TextRenderer.DrawText(g, s, Theme.F95, new Rectangle(x, 0, sw + Theme.S(4), hh), Theme.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                x += sw + Theme.S(4);
                Theme.Glyph(g, Expanded ? "\uE70D" : "\uE76C", 6.5f, new Rectangle(x, 1, Theme.S(16), hh), Theme.Faint);
            }
            if (Expanded || Running)
            {
                // Step rows start under the header at the same row height Measure reserves.
                int yy = hh;
                foreach (string k in M.Steps)
                {
                    Theme.Glyph(g, "\uE73E", 8, new Rectangle(Theme.S(26), yy, Theme.S(16), Theme.S(24)), Theme.Faint);
                    TextRenderer.DrawText(g, k, Theme.F95, new Rectangle(Theme.S(48), yy, Width - Theme.S(52), Theme.S(24)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    yy += Theme.S(24);
                }
            }
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only a left click on the header row of a finished run with steps toggles;
            // AskRelayout is required because the height Measure returns changes.
            if (e.Button == MouseButtons.Left && e.Y < HeadH && M.Steps.Count > 0 && !Running)
            {
                Expanded = !Expanded; AskRelayout(); Invalidate();
            }
        }
    }
    // Prose and a markdown subset: emphasis markers are dropped, `[label](url)` keeps its url,
    // fences become code panels with a language label and a code-only Copy.
    class TextBlock : Block
    {
        // [label](url) → "label (url)"
        static readonly Regex Link = new Regex(@"\[([^\]]+)\]\((https?://[^)\s]+)\)", RegexOptions.Compiled);
        const TextFormatFlags TF = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        public readonly Msg M;
        /// <summary>
        /// Text the current segs were built from; Parse skips work while M.Text is unchanged.
        /// </summary>
        string parsedFrom;
        List<Seg> segs = new List<Seg>();
        /// <summary>
        /// Code segment under the cursor when the context menu opened.
        /// </summary>
        Seg menuSeg;
        Seg hoverCopy;
        /// <summary>
        /// Segment whose Copy button shows "Copied" until copiedTimer fires.
        /// </summary>
        Seg copied;
        readonly ToolStripMenuItem copyCode;
        /// <summary>
        /// Interval is in milliseconds.
        /// </summary>
        readonly Timer copiedTimer = new Timer { Interval = 1400 };
        class Seg
        {
            public int Kind; // 0 prose, 1 heading, 2 code
            public string Text, Lang;
            public Rectangle R;   // code: whole panel
            public Rectangle Copy;// code: the Copy button
        }
        public TextBlock(Msg m)
        {
            M = m;
            var menu = Theme.Menu();
            copyCode = Theme.Item("Copy code", (s, e) => { if (menuSeg != null) CopyText(menuSeg.Text); });
            menu.Items.Add(copyCode);
            menu.Items.Add(Theme.Item("Copy message", (s, e) => CopyText(M.Text)));
            // The target is resolved when the menu opens; "Copy code" is hidden unless the cursor
            // is over a code panel.
            menu.Opening += (s, e) =>
            {
                Point p = PointToClient(Cursor.Position);
                menuSeg = segs.FirstOrDefault(x => x.Kind == 2 && x.R.Contains(p));
                copyCode.Visible = menuSeg != null;
            };
            ContextMenuStrip = menu;
            // Stopping inside Tick makes the timer fire once per Start.
            copiedTimer.Tick += (s, e) => { copiedTimer.Stop(); copied = null; Invalidate(); };
            Disposed += (s, e) => copiedTimer.Dispose();
        }
        int HeadH { get { return Theme.S(34); } }
        /// <summary>
        /// Walks the text line by line. Fences toggle code mode, and lines inside a fence are kept
        /// raw. Outside fences, emphasis markers and backticks are stripped and links rewritten.
        /// Headings become their own segment, while blank lines and rules end the current
        /// paragraph.
        /// </summary>
        void Parse()
        {
            if (parsedFrom == M.Text) return;
            parsedFrom = M.Text;
            var list = new List<Seg>();
            var buf = new StringBuilder();
            bool code = false; string lang = "";
            Action flush = () =>
            {
                // Trailing newlines are trimmed; a code segment is kept even when empty, a prose
                // one only if it has non-blank text.
                string s = buf.ToString().TrimEnd('\n');
                if (code || s.Trim().Length > 0)
                    list.Add(new Seg { Kind = code ? 2 : 0, Text = s, Lang = lang });
                buf.Clear();
            };
            foreach (string raw in M.Text.Replace("\r", "").Split('\n'))
            {
                string line = raw.TrimStart();
                // Indented fences also count. An opening "```python" sets lang to "python", and
                // the closing fence clears it after the code segment has been flushed with it.
                if (line.StartsWith("```")) { flush(); code = !code; lang = code ? line.Substring(3).Trim() : ""; continue; }
                if (code) { buf.Append(raw).Append('\n'); continue; }
                string l = Link.Replace(raw.Replace("**", "").Replace("__", ""), "$1 ($2)");
                string t = l.TrimStart();
                if (t.StartsWith("#")) { flush(); list.Add(new Seg { Kind = 1, Text = t.TrimStart('#').Trim().Replace("`", "") }); continue; }
                if (t.Length == 0 || t == "---" || t == "***") { flush(); continue; }
                // A quote marker is dropped together with the line's leading indentation.
                if (t.StartsWith("> ")) { l = t.Substring(2); t = l; }
                // Leading indentation is kept up to 6 spaces: "   - item" becomes "   •  item".
                if (t.StartsWith("- ") || t.StartsWith("* ")) l = new string(' ', Math.Min(6, l.Length - t.Length)) + "•  " + t.Substring(2);
                buf.Append(l.Replace("`", "")).Append('\n');
            }
            // An unclosed fence still produces a code segment here.
            if (code || buf.Length > 0) flush();
            segs = list;
            // Old segment objects are discarded, so a stale hover reference is cleared.
            hoverCopy = null;
        }
        public override int Measure(int w)
        {
            Parse();
            if (segs.Count == 0) return 0;
            int top = 0, pad = Theme.S(14);
            foreach (Seg s in segs)
            {
                if (s.Kind == 2)
                {
                    // Empty code is measured as one space so the panel keeps one line of height.
                    Size sz = TextRenderer.MeasureText(s.Text.Length == 0 ? " " : s.Text, Theme.Mono, new Size(w - 2 * pad, int.MaxValue), TF | TextFormatFlags.ExpandTabs);
                    int ch = sz.Height;
                    // The panel starts slightly below top and holds the header row plus the padded
                    // code text; Copy sits at its right end within the header.
                    s.R = new Rectangle(0, top + Theme.S(2), w - 1, HeadH + ch + 2 * pad - Theme.S(4));
                    s.Copy = new Rectangle(s.R.Right - Theme.S(84), s.R.Y + Theme.S(4), Theme.S(78), HeadH - Theme.S(8));
                    top = s.R.Bottom + Theme.S(14);
                }
                else
                {
                    int h = TextRenderer.MeasureText(s.Text, s.Kind == 1 ? Theme.B12 : Theme.F105, new Size(w, int.MaxValue), TF).Height;
                    // Headings get extra space above unless they open the block.
                    s.R = new Rectangle(0, top + (s.Kind == 1 && top > 0 ? Theme.S(6) : 0), w - 1, h);
                    top = s.R.Bottom + Theme.S(s.Kind == 1 ? 8 : 12);
                }
            }
            // The result includes the spacing after the last segment.
            return top;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int pad = Theme.S(14);
            foreach (Seg s in segs)
            {
                if (s.Kind == 2)
                {
                    Theme.FillRound(g, s.R, Theme.S(10), Theme.Field);
                    Rectangle hd = new Rectangle(s.R.X, s.R.Y, s.R.Width, HeadH);
                    using (GraphicsPath gp = Theme.Round(s.R, Theme.S(10)))
                    {
                        g.SetClip(gp);
                        // The header strip is filled inside the rounded clip so the panel's top
                        // corners stay rounded.
                        using (var br = new SolidBrush(Theme.Panel)) g.FillRectangle(br, hd);
                        g.ResetClip();
                    }
                    using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, s.R.X, hd.Bottom, s.R.Right, hd.Bottom);
                    Theme.StrokeRound(g, s.R, Theme.S(10), Theme.Border, 1);
                    TextRenderer.DrawText(g, string.IsNullOrEmpty(s.Lang) ? "code" : s.Lang.ToLowerInvariant(), Theme.F9, new Rectangle(s.R.X + pad, hd.Y, Theme.S(160), HeadH), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                    bool hv = hoverCopy == s, done = copied == s;
                    if (hv) Theme.FillRound(g, s.Copy, Theme.S(6), Theme.Panel3);
                    Theme.Glyph(g, done ? "\uE73E" : "\uE8C8", 8.5f, new Rectangle(s.Copy.X + Theme.S(6), s.Copy.Y, Theme.S(18), s.Copy.Height), done ? Theme.Good : (hv ? Theme.Text : Theme.Muted));
                    TextRenderer.DrawText(g, done ? "Copied" : "Copy", Theme.F9, new Rectangle(s.Copy.X + Theme.S(26), s.Copy.Y, s.Copy.Width - Theme.S(26), s.Copy.Height), done ? Theme.Good : (hv ? Theme.Text : Theme.Muted), TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                    // The code text starts below the header line, drawn on the Field color to
                    // match the panel body.
                    TextRenderer.DrawText(g, s.Text, Theme.Mono, new Rectangle(s.R.X + pad, hd.Bottom + pad - Theme.S(2), s.R.Width - 2 * pad, s.R.Bottom - hd.Bottom - pad), Theme.Soft, Theme.Field, TF | TextFormatFlags.ExpandTabs);
                }
                else
                    TextRenderer.DrawText(g, s.Text, s.Kind == 1 ? Theme.B12 : Theme.F105, s.R, Theme.Text, Theme.Bg, TF);
            }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Seg h = segs.FirstOrDefault(s => s.Kind == 2 && s.Copy.Contains(e.Location));
            // Repaints only when the hovered button changes, not on every move.
            if (h != hoverCopy) { hoverCopy = h; Invalidate(); }
            Cursor = h != null ? Cursors.Hand : Cursors.Default;
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hoverCopy != null) { hoverCopy = null; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The click acts on the button found by the last mouse move.
            if (e.Button != MouseButtons.Left || hoverCopy == null) return;
            CopyText(hoverCopy.Text);
            // Restarting the timer gives each click the full interval of "Copied".
            copied = hoverCopy; copiedTimer.Stop(); copiedTimer.Start(); Invalidate();
        }
    }
}
