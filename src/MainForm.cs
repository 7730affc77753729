/*
 * Runs a borderless chat window with three parts: the sidebar lists the chats, the transcript
 * shows the active chat as blocks, and the composer sends text and attached pictures to the AI
 * chosen in Settings. Each chat has at most one RunBase in runs. Watch registers it there, and its
 * Ended callback removes it, saves the Store and redraws. Bridge and Licence raise events on their
 * own threads, so Ui posts them onto the window's thread before any control is touched. The
 * settings modal is rebuilt in place by Refill whenever something it shows changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace RoCaptain
{
    /// <summary>
    /// The main window. It joins everything else: the chats and their runs, the transcript and
    /// its blocks, the composer, Studio's connection through Bridge, the account through Licence,
    /// and the settings, pairing and rename modals.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// The folder that SelfTest writes its .png pictures and selftest.txt into. It has to be
        /// set whenever RunSelfTest is used, because SelfTest builds every path from it.
        /// </summary>
        public string SelfTestDir;

        /// <summary>
        /// Loaded once in the constructor. Changes to chats, the model, the provider, paired
        /// plugins and auto-apply are followed by store.Save.
        /// </summary>
        readonly Store store;
        /// <summary>The reply each chat is waiting for. One run a chat at a time.</summary>
        readonly Dictionary<Chat, RunBase> runs = new Dictionary<Chat, RunBase>();
        /// <summary>Pictures waiting to go with the next message, already copied into Paths.Media.</summary>
        readonly List<string> attached = new List<string>();
        /// <summary>
        /// The chat shown in the transcript. It is null until Open picks or creates a chat, and
        /// briefly again while DeleteChat removes the chat on screen.
        /// </summary>
        Chat active;
        /// <summary>
        /// aiChecked stays false while CheckAi's background check runs, and the pills and Settings
        /// read it to show "checking". selfTest is set by RunSelfTest. It makes OnShown start
        /// SelfTest and makes ShowModal photograph and cancel each modal.
        /// </summary>
        bool aiChecked, selfTest;
        /// <summary>
        /// The open settings modal, or null. OpenSettings refuses a second one while this is set,
        /// and Refill rebuilds only this one.
        /// </summary>
        Modal settings;
        /// <summary>
        /// Counts timer ticks of 80 ms each. Animate acts on every 6th tick (480 ms) and every 12th
        /// tick (960 ms).
        /// </summary>
        int ticks;

        readonly Panel sidebar = new Panel { BackColor = Theme.Side };
        readonly BufferedPanel brand = new BufferedPanel { BackColor = Theme.Side };
        readonly DragPanel topBar = new DragPanel { BackColor = Theme.Bg };
        readonly PillButton newChat = new PillButton("New chat", false) { BackColor = Theme.Side };
        readonly SideList side = new SideList();
        readonly StatusPill studioPill = new StatusPill(), aiPill = new StatusPill();
        readonly IconButton settingsButton = new IconButton("\uE713", Theme.Side);
        readonly CaptionButton minButton = new CaptionButton("\uE921", false), maxButton = new CaptionButton("\uE922", false), closeButton = new CaptionButton("\uE8BB", true);
        readonly Transcript transcript = new Transcript();
        readonly Panel composer = new Panel { BackColor = Theme.Bg };
        readonly TextBox box = new TextBox { Multiline = true, AcceptsReturn = true, BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text, Font = Theme.F105 };
        readonly Label note = new Label { BackColor = Theme.Bg, ForeColor = Theme.Muted, Font = Theme.F9, UseMnemonic = false, AutoEllipsis = true };
        /// <summary>
        /// The clear button uses Theme.Bg rather than Theme.Field because Place puts it in the row
        /// above the rounded field, on the composer's own background.
        /// </summary>
        readonly IconButton attach = new IconButton("\uE723", Theme.Field), send = new IconButton("\uE724", Theme.Field), clear = new IconButton("\uE711", Theme.Bg) { GlyphSize = 7.5f };
        readonly ToggleChip modelChip = new ToggleChip("Model", Theme.Field) { Glyph = "\uE950" };
        readonly ToggleChip autoChip = new ToggleChip("Auto-apply", Theme.Field) { Glyph = "\uE73E" };
        readonly DarkTip tips = new DarkTip();
        /// <summary>
        /// Drives Animate. It is started at the end of OnLoad and stopped in OnFormClosing.
        /// </summary>
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 80 };
        string problem;   // shown beside the composer until the next attach or send

        public MainForm()
        {
            Text = "RoCaptain";
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.F10;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(Theme.S(1280), Theme.S(820));
            MinimumSize = new Size(Theme.S(760), Theme.S(520));
            KeyPreview = true; DoubleBuffered = true;
            // If the icon can't be made, the window keeps its default icon rather than failing to
            // open.
            try { Icon = Icon.FromHandle(Theme.LogoBitmap(32).GetHicon()); } catch { }

            Paths.Ensure();
            store = Store.Load();
            // A failed save is shown beside the composer, unless the window is already gone.
            store.SaveFailed = text => { problem = text; if (!IsDisposed) SyncComposer(); };
            // The stored auto-apply choice goes into both Bridge and the chip, so they start in
            // agreement. SetAutoApply keeps all three in step after that.
            Bridge.AutoApply = autoChip.On = store.AutoApply;

            brand.Paint += (s, e) =>
            {
                // The logo is made at Theme.S(24) and disposed after each paint. The name is drawn
                // to its right at Theme.S(48).
                using (var logo = Theme.LogoBitmap(Theme.S(24))) e.Graphics.DrawImage(logo, Theme.S(16), Theme.S(16));
                TextRenderer.DrawText(e.Graphics, "RoCaptain", Theme.B12, new Point(Theme.S(48), Theme.S(16)), Theme.Text);
            };
            sidebar.Controls.AddRange(new Control[] { brand, newChat, side, studioPill, aiPill, settingsButton });
            topBar.Controls.AddRange(new Control[] { minButton, maxButton, closeButton });
            composer.Controls.AddRange(new Control[] { note, clear, box, attach, modelChip, autoChip, send });
            Controls.AddRange(new Control[] { sidebar, topBar, transcript, composer });
            // Draws the rounded field behind the text box and the button row. Place invalidates
            // the composer so this follows every resize.
            composer.Paint += (s, e) => { var r = Field(); Theme.FillRound(e.Graphics, r, Theme.S(14), Theme.Field); Theme.StrokeRound(e.Graphics, r, Theme.S(14), Theme.Border, 1); };
            tips.SetToolTip(settingsButton, "Settings");
            tips.SetToolTip(attach, "Attach pictures or a video");
            tips.SetToolTip(clear, "Remove the attached pictures");

            // Open(null) reuses any chat that has no messages, so pressing New chat repeatedly
            // doesn't pile up empty chats.
            newChat.Pressed += () => Open(null);
            side.Chats = store.Chats;
            // The sidebar asks this live, so a Rebuild or Invalidate is enough to show or hide a
            // chat's running state.
            side.IsRunning = c => runs.ContainsKey(c);
            side.OpenChat = Open;
            side.DeleteChat = DeleteChat;
            // Right-clicking a chat shows Rename and Delete at point p. Both act on the chat
            // captured as c, not on the active one.
            side.ChatMenu = (c, p) =>
            {
                var menu = Theme.Menu();
                menu.Items.Add(Theme.Item("Rename", delegate { Rename(c); }));
                menu.Items.Add(Theme.Item("Delete", delegate { DeleteChat(c); }));
                menu.Show(p);
            };
            // The lists don't scroll themselves on the wheel. Both forward the wheel delta to
            // their own Wheel method.
            side.MouseWheel += (s, e) => side.Wheel(e.Delta);
            transcript.MouseWheel += (s, e) => transcript.Wheel(e.Delta);
            settingsButton.Pressed += () => OpenSettings();
            minButton.Pressed += () => WindowState = FormWindowState.Minimized;
            maxButton.Pressed += () => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
            closeButton.Pressed += Close;
            // Three states in order: connected, with the place name when known; Port 0, taken as
            // the local connection failing to open (SyncStudio then shows Bridge.StartError); and
            // otherwise not connected.
            studioPill.Label = () => Bridge.PluginConnected ? "Studio  ·  " + (Bridge.PlaceName ?? "connected") : Bridge.Port == 0 ? "Studio can't connect" : "Studio not connected";
            studioPill.Dot = () => Bridge.PluginConnected ? Theme.Good : Bridge.Port == 0 ? Theme.Danger : Theme.Faint;
            studioPill.Pressed += () => OpenSettings();
            aiPill.Label = () => AiName() + (aiChecked ? "" : "  ·  checking");
            // The dot is Faint while checking, Good when connected, AccentHover when not signed
            // in, and Danger for any other state.
            aiPill.Dot = () => !aiChecked ? Theme.Faint : ClaudeLink.State == LinkState.Connected ? Theme.Good : ClaudeLink.State == LinkState.NotSignedIn ? Theme.AccentHover : Theme.Danger;
            aiPill.Pressed += () => OpenSettings();

            // SuppressKeyPress keeps the Enter key from also being typed into the box as a line
            // break before the text is sent.
            box.KeyDown += (s, e) =>
            {
                // Enter sends; Shift+Enter is a new line.
                if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; Send(box.Text); }
            };
            // The filter joins every picture and video extension as a pattern, so an extension x
            // becomes "*x". An "All files" choice is kept so Attach can report anything else.
            attach.Pressed += () =>
            {
                using (var pick = new OpenFileDialog { Multiselect = true, Title = "Attach pictures or a video",
                    Filter = "Pictures and videos|" + string.Join(";", Images.Ext.Concat(Videos.Ext).Select(x => "*" + x)) + "|All files|*.*" })
                    if (pick.ShowDialog(this) == DialogResult.OK) Attach(pick.FileNames);
            };
            // Deletes only the copies made for the attachments, then clears the list and any
            // problem note.
            clear.Pressed += () => { DeleteMedia(attached); attached.Clear(); problem = null; SyncComposer(); };
            // The same button sends or stops. While the active chat has a run it stops that run;
            // otherwise it sends the box's text.
            send.Pressed += () => { RunBase r; if (active != null && runs.TryGetValue(active, out r)) r.Stop(); else Send(box.Text); };
            // Lists ClaudeLink.Models with the stored model checked. The menu opens above the chip
            // because its y is minus the menu's own height.
            modelChip.Pressed += () =>
            {
                var menu = Theme.Menu();
                menu.ShowCheckMargin = true;
                foreach (var m in ClaudeLink.Models)
                {
                    // id is copied per item, so each item's click stores its own model.
                    var id = m.Id;
                    var item = Theme.Item(m.Label, delegate { store.Model = id; store.Save(); SyncComposer(); });
                    item.Checked = id == store.Model;
                    item.ToolTipText = m.Detail;
                    menu.Items.Add(item);
                }
                // With no models known yet, the menu holds a single item that opens Settings.
                if (menu.Items.Count == 0) menu.Items.Add(Theme.Item(AiName() + " isn't ready yet: see Settings", delegate { OpenSettings(); }));
                menu.Show(modelChip, new Point(0, -menu.PreferredSize.Height));
            };
            autoChip.Pressed += () => SetAutoApply(!autoChip.On);

            // Bridge and Licence raise these on their own threads: the window answers on its own.
            Bridge.Changed += () => Ui(SyncStudio);
            // Copies the allowed plugins into the store so that the next OnLoad can hand them back
            // to Bridge.LoadPaired.
            Bridge.PairedChanged += () => Ui(() => { store.PairedPlugins = Bridge.Paired; store.Save(); Refill(); });
            Bridge.PairRequested += (client, place) => Ui(() => AskPairing(client, place));
            Licence.Changed += () => Ui(Refill);
            timer.Tick += (s, e) => Animate();

            // Reopens the chat that was active at the last close. With no match, active stays null
            // and the transcript shows the welcome block.
            active = store.Chats.FirstOrDefault(c => c.Id == store.ActiveChat);
            side.Active = active;
            side.Rebuild();
            ShowChat();
            SyncComposer();
        }

        /// <summary>
        /// Starts the background services only once the window is loading, so their events find a
        /// handle for Ui to post to. Place runs last with the final size.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Bridge.LoadPaired(store.PairedPlugins);
            Bridge.Start();
            Licence.Start();
            PluginFile.UpdateIfOld();
            CheckAi();
            SyncStudio();
            timer.Start();
            Place();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            box.Focus();
            // BeginInvoke lets Shown finish and the window paint before SelfTest starts taking
            // pictures.
            if (selfTest) BeginInvoke((Action)SelfTest);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // ToList takes a copy because each run's Ended handler removes it from runs. Saving
            // ActiveChat here is what the constructor reads back on the next start.
            foreach (var r in runs.Values.ToList()) r.Stop();
            store.ActiveChat = active == null ? null : active.Id;
            store.Save();
            Bridge.Stop();
            timer.Stop();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Place(); }

        /// <summary>
        /// PageUp and PageDown scroll the transcript by a page even while the text box has the
        /// focus. Returning true stops the key there.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.PageUp || keyData == Keys.PageDown) { transcript.Page(keyData == Keys.PageUp ? -1 : 1); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The window has no frame: its edges resize it and the top bar drags it. The drag
            // panels answer "transparent", so these points reach the window itself.
            if (m.Msg == 0x84 && (int)m.Result == 1 && WindowState == FormWindowState.Normal)
            {
                // The screen point is packed into LParam, with x in the low 16 bits and y in the
                // high 16 bits.
                long lp = m.LParam.ToInt64();
                // The (short) casts keep coordinates negative when the window sits left of or
                // above the primary screen.
                var p = PointToClient(new Point((short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF)));
                int edge = Theme.S(6);
                // Each edge band is Theme.S(6) thick inside the client area, so a point can be on
                // two edges at once.
                bool left = p.X < edge, right = p.X >= ClientSize.Width - edge, top = p.Y < edge, bottom = p.Y >= ClientSize.Height - edge;
                // Corners are tested before single edges so that a point in a corner gets the
                // corner result. The last branch covers the top Theme.S(52) away from the edges,
                // which is the part that drags the window.
                if (top && left) m.Result = (IntPtr)13;
                else if (top && right) m.Result = (IntPtr)14;
                else if (bottom && left) m.Result = (IntPtr)16;
                else if (bottom && right) m.Result = (IntPtr)17;
                else if (left) m.Result = (IntPtr)10;
                else if (right) m.Result = (IntPtr)11;
                else if (top) m.Result = (IntPtr)12;
                else if (bottom) m.Result = (IntPtr)15;
                else if (p.Y < Theme.S(52)) m.Result = (IntPtr)2;
            }
        }

        /// <summary>
        /// Posts a to the window's thread so background events never touch controls directly.
        /// </summary>
        void Ui(Action a)
        {
            // Events can arrive before the window exists or after it is gone; those are dropped.
            if (!IsHandleCreated || IsDisposed) return;
            // BeginInvoke can still fail if the handle goes away between the check and the call.
            // That call is dropped as well.
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        // ---------- layout ----------

        /// <summary>The composer's rounded field, in the composer's coordinates.</summary>
        Rectangle Field()
        {
            // The field is at most Theme.S(832) wide and otherwise keeps Theme.S(24) of margin on
            // each side, centred. For example, a composer 1016 wide with 832 and 48 from Theme.S
            // gives w 832 and x 92.
            int w = Math.Min(Theme.S(832), composer.Width - Theme.S(48));
            // It starts Theme.S(26) down, leaving the row above it for the note and the clear
            // button.
            return new Rectangle((composer.Width - w) / 2, Theme.S(26), w, composer.Height - Theme.S(42));
        }

        void Place()
        {
            // The sidebar has a fixed width of sw down the left. The top bar (top high) and the
            // composer (ch high) span the rest, and the transcript fills the space between them.
            int W = ClientSize.Width, H = ClientSize.Height, sw = Theme.S(264), top = Theme.S(40), ch = Theme.S(150);
            sidebar.SetBounds(0, 0, sw, H);
            brand.SetBounds(0, 0, sw, Theme.S(56));
            newChat.SetBounds(Theme.S(12), Theme.S(60), sw - Theme.S(24), Theme.S(36));
            // The chat list runs from Theme.S(108) down to Theme.S(96) above the bottom, leaving
            // room for the two pills and the settings button. Math.Max stops a negative height
            // when the window is short.
            side.SetBounds(Theme.S(6), Theme.S(108), sw - Theme.S(12), Math.Max(0, H - Theme.S(108) - Theme.S(96)));
            studioPill.Location = new Point(Theme.S(12), H - Theme.S(84));
            aiPill.Location = new Point(Theme.S(12), H - Theme.S(48));
            settingsButton.Location = new Point(sw - Theme.S(44), H - Theme.S(50));
            topBar.SetBounds(sw, 0, W - sw, top);
            // The caption buttons sit right to left, close, maximise, then minimise, each
            // Theme.S(46) wide and as tall as the top bar.
            closeButton.SetBounds(topBar.Width - Theme.S(46), 0, Theme.S(46), top);
            maxButton.SetBounds(topBar.Width - Theme.S(92), 0, Theme.S(46), top);
            minButton.SetBounds(topBar.Width - Theme.S(138), 0, Theme.S(46), top);
            // Math.Max keeps the transcript height at zero rather than negative when the window is
            // shorter than the top bar plus the composer.
            transcript.SetBounds(sw, top, W - sw, Math.Max(0, H - top - ch));
            composer.SetBounds(sw, H - ch, W - sw, ch);
            var f = Field();
            note.SetBounds(f.X + Theme.S(6), 0, f.Width - Theme.S(40), Theme.S(24));
            clear.SetBounds(f.Right - Theme.S(30), 0, Theme.S(24), Theme.S(24));
            // The box leaves Theme.S(60) at the bottom of the field for the button row.
            box.SetBounds(f.X + Theme.S(16), f.Y + Theme.S(12), f.Width - Theme.S(32), f.Height - Theme.S(60));
            // The button row starts Theme.S(44) above the field's bottom. The icon buttons are set
            // Theme.S(2) lower than the chips.
            int by = f.Bottom - Theme.S(44);
            attach.Location = new Point(f.X + Theme.S(8), by + Theme.S(2));
            modelChip.Location = new Point(attach.Right + Theme.S(4), by);
            autoChip.Location = new Point(modelChip.Right + Theme.S(4), by);
            send.Location = new Point(f.Right - Theme.S(44), by + Theme.S(2));
            composer.Invalidate();
        }

        // ---------- the chats ----------

        /// <summary>Shows a chat; null starts a new one (an empty chat that already exists is reused).</summary>
        public void Open(Chat c)
        {
            // A null c first tries the first chat with no messages. Only when none exists is a new
            // one added.
            if (c == null) c = store.Chats.FirstOrDefault(x => x.Msgs.Count == 0);
            if (c == null)
            {
                // Updated holds DateTime ticks. DeleteChat orders by it to pick the next chat to
                // show.
                c = new Chat { Updated = DateTime.Now.Ticks };
                store.Chats.Add(c);
            }
            active = c;
            side.Active = c;
            // The active chat id is only changed here. It reaches disk at the next store.Save, at
            // the latest when the window closes.
            store.ActiveChat = c.Id;
            side.Rebuild();
            ShowChat();
            SyncComposer();
            box.Focus();
        }

        /// <summary>
        /// Rebuilds every block of the active chat. A user message is one block. A reply is steps,
        /// text, pictures and error blocks, plus an approval block while it is the live one.
        /// </summary>
        void ShowChat()
        {
            var blocks = new List<Block>();
            RunBase run = null;
            if (active != null) runs.TryGetValue(active, out run);
            var msgs = active == null ? new List<Msg>() : active.Msgs;
            foreach (var m in msgs)
            {
                if (m.Role == "user") { blocks.Add(new UserBlock(m) { OpenImage = OpenImage }); continue; }
                // Only the reply that the chat's current run is writing counts as live. The steps
                // and approval blocks get the run only for that reply.
                bool live = run != null && run.Reply == m;
                blocks.Add(new StepsBlock(m) { Run = live ? run : null });
                blocks.Add(new TextBlock(m));
                blocks.Add(new PicturesBlock(m) { OpenImage = OpenImage });
                if (live) blocks.Add(new ApprovalBlock { Run = run, Decided = Decided });
                // Retry captures the chat in c, so it targets the chat shown when the blocks were
                // built even after active changes.
                var error = new ErrorBlock(m);
                // Only the last reply can be tried again, once it has ended.
                if (!live && m == msgs[msgs.Count - 1]) { var c = active; error.Retry = () => Retry(c); }
                blocks.Add(error);
            }
            // Every block forwards the wheel to the transcript, so scrolling works with the
            // pointer over any of them.
            foreach (var b in blocks) b.MouseWheel += (s, e) => transcript.Wheel(e.Delta);
            // With no messages, the transcript shows a WelcomeBlock instead.
            transcript.SetContent(blocks, blocks.Count == 0 ? new WelcomeBlock() : null);
        }

        /// <summary>
        /// Sends a message in the open chat with the attached pictures and starts its reply.
        /// Returns the run, or null when nothing was sent (no text and no pictures, or a reply
        /// still running).
        /// </summary>
        public RunBase Send(string text)
        {
            // Null text is treated as empty. Pictures alone are enough to send.
            text = (text ?? "").Trim();
            if (text.Length == 0 && attached.Count == 0) return null;
            // Opens or creates a chat first, so a message can be sent before any chat was chosen.
            if (active == null) Open(null);
            // A chat with a running reply refuses here before anything changes, so the box text
            // and the attachments are kept.
            if (runs.ContainsKey(active)) return null;
            // The picture paths are copied into a new list because attached is cleared just below.
            var user = new Msg { Role = "user", Text = text, Images = new List<string>(attached) };
            // The chat's title is its first message, cut to one short line.
            if (active.Msgs.Count == 0)
            {
                // Only the first line counts. An empty title becomes "Pictures", and a first line
                // over 48 characters keeps its first 48 (end spaces trimmed) plus "...", so a
                // 60-character line turns into 48 characters and "...".
                string first = text.Split('\n')[0].Trim();
                active.Title = first.Length == 0 ? "Pictures" : first.Length > 48 ? first.Substring(0, 48).TrimEnd() + "..." : first;
            }
            active.Msgs.Add(user);
            attached.Clear();
            problem = null;
            box.Clear();
            return Reply(active, user);
        }

        /// <summary>Starts the reply to a message with the AI chosen in Settings.</summary>
        RunBase Reply(Chat chat, Msg user)
        {
            // The empty assistant reply is added before anything starts, so a failure has a
            // message to carry its Error text.
            var reply = new Msg { Role = "assistant" };
            chat.Msgs.Add(reply);
            chat.Updated = DateTime.Now.Ticks;
            RunBase run = null;
            try
            {
                // Codex is used when chosen. Otherwise an API key is used if that was chosen, and
                // otherwise Claude Code.
                if (store.Provider == "codex")
                {
                    string exe = ClaudeLink.CodexExe;
                    if (exe == null) throw new Exception("Codex isn't installed on this device. Install it, or choose another AI in Settings.");
                    var r = new CodexRun { Chat = chat, Reply = reply };
                    // Watch registers the run before Start, so anything the run reports during
                    // Start finds its handlers. If Start throws, the catch takes it out of runs
                    // again.
                    Watch(run = r);
                    r.Start(exe, user, store.Model);
                }
                else if (store.UseApiKey)
                {
                    // A missing or empty key is refused before any run is created, and the message
                    // ends up on the reply.
                    string key = Secrets.LoadKey();
                    if (string.IsNullOrEmpty(key)) throw new Exception("There is no API key yet. Add yours in Settings, under AI.");
                    var r = new ApiRun { Chat = chat, Reply = reply };
                    Watch(run = r);
                    r.Start(key, user, store.Model);
                }
                else
                {
                    string exe = ClaudeLink.Exe;
                    if (exe == null) throw new Exception("Claude Code isn't installed on this device. Install it, or choose another AI in Settings.");
                    var r = new ClaudeRun { Chat = chat, Reply = reply };
                    Watch(run = r);
                    r.Start(exe, user, store.Model, null);
                }
            }
            catch (Exception e)
            {
                // Any failure is kept on the reply for its ErrorBlock to show, and null is
                // returned as if nothing ran.
                if (run != null) runs.Remove(chat);
                reply.Error = e.Message;
                run = null;
            }
            // The save and redraw happen whether the start worked or not. The transcript is
            // rebuilt only if this chat is on screen.
            store.Save();
            side.Rebuild();
            if (chat == active) ShowChat();
            SyncComposer();
            return run;
        }

        void Watch(RunBase run)
        {
            // Replaces any earlier entry for the same chat. Send and Retry refuse a chat that is
            // still in runs, so only finished runs are ever replaced.
            runs[run.Chat] = run;
            // Progress relays out the transcript only when the run's chat is the one on screen.
            run.Changed = r => { if (r.Chat == active && !IsDisposed) transcript.Relayout(false); };
            run.Ended = r =>
            {
                // The chat leaves runs first, so the sidebar and the send button stop showing it
                // as running.
                runs.Remove(r.Chat);
                r.Chat.Updated = DateTime.Now.Ticks;
                store.Save();
                // A run stopped by closing the window ends after the window is gone: only the chat is kept.
                if (IsDisposed) return;
                side.Rebuild();
                if (r.Chat == active) ShowChat();
                SyncComposer();
            };
        }

        /// <summary>
        /// Tries the last reply again. The chat needs at least two messages, and the last one must
        /// not be from the user. For example, [user, failed reply] drops the failed reply and
        /// replies to that user message again.
        /// </summary>
        void Retry(Chat chat)
        {
            if (runs.ContainsKey(chat) || chat.Msgs.Count < 2) return;
            var failed = chat.Msgs[chat.Msgs.Count - 1];
            // The last user message is the one before the removed reply, and it is sent again with
            // its pictures.
            var user = chat.Msgs.LastOrDefault(m => m.Role == "user");
            if (failed.Role == "user" || user == null) return;
            chat.Msgs.Remove(failed);
            Reply(chat, user);
        }

        /// <summary>
        /// Answers only a run in the active chat. Any non-zero choice approves, and 2 also turns
        /// auto-apply on from now on.
        /// </summary>
        void Decided(Approval a, int choice)
        {
            RunBase run;
            if (active == null || !runs.TryGetValue(active, out run)) return;
            if (choice == 2) SetAutoApply(true);
            run.Answer(a, choice != 0);
        }

        void SetAutoApply(bool on)
        {
            // Bridge, the store and the chip are set together so they never disagree. The chip is
            // repainted and the choice saved.
            Bridge.AutoApply = store.AutoApply = autoChip.On = on;
            autoChip.Invalidate();
            store.Save();
        }

        /// <summary>Deletes a chat with the pictures it copied into Paths.Media and its old transcript.</summary>
        void DeleteChat(Chat c)
        {
            RunBase r;
            // A running reply is stopped before its chat is removed. The entry is taken out here
            // as well as by Ended.
            if (runs.TryGetValue(c, out r)) { r.Stop(); runs.Remove(c); }
            foreach (var m in c.Msgs) DeleteMedia(m.Images);
            // Paths.OldTranscript gives null when this session has nothing on disk. A failed
            // delete is ignored.
            string old = Paths.OldTranscript(c.SessionId);
            if (old != null) try { File.Delete(old); } catch { }
            store.Chats.Remove(c);
            store.Save();
            // Deleting the shown chat opens the most recently updated one left. With none left,
            // Open(null) creates a new empty chat, and Open rebuilds the sidebar itself.
            if (active == c)
            {
                active = null;
                Open(store.Chats.OrderByDescending(x => x.Updated).FirstOrDefault());
            }
            else side.Rebuild();
        }

        /// <summary>Deletes the copies among these pictures that Images.Prepare and Videos.Grab made; the user's own files stay.</summary>
        static void DeleteMedia(IEnumerable<string> pictures)
        {
            // Only paths that Paths.IsOurMedia accepts are deleted, and a failed delete is skipped
            // quietly.
            foreach (var p in pictures)
                if (Paths.IsOurMedia(p)) try { File.Delete(p); } catch { }
        }

        void Rename(Chat c)
        {
            var m = new Modal("Rename chat", 440);
            var name = new TextBox { Text = c.Title, Font = Theme.F105, BackColor = Theme.Field, ForeColor = Theme.Text,
                                     BorderStyle = BorderStyle.FixedSingle, Width = m.BodyWidth, Location = new Point(0, Theme.S(4)) };
            var ok = new PillButton("Rename", true);
            ok.Pressed += () =>
            {
                // A blank or all-space name keeps the old title, but the modal still closes.
                if (name.Text.Trim().Length > 0) { c.Title = name.Text.Trim(); store.Save(); side.Rebuild(); }
                m.DialogResult = DialogResult.OK;
            };
            m.Accept = ok;
            m.Body.Controls.Add(name);
            m.ActiveControl = name;
            name.SelectAll();
            // Buttons returns the height after the row, which becomes the body height.
            m.SetBodyHeight(Buttons(m.Body, name.Bottom + Theme.S(16), ok));
            ShowModal(m);
        }

        // ---------- attaching ----------

        public void Attach(IEnumerable<string> files)
        {
            // Each file is tried on its own. Good files are still attached, and when several fail
            // the note shows the last failure.
            problem = null;
            foreach (var f in files)
            {
                try
                {
                    // A picture adds one prepared copy. A video can add several stills, taken by
                    // Videos.Grab with Videos.Stills.
                    if (Images.IsImage(f)) attached.Add(Images.Prepare(f));
                    else if (Videos.IsVideo(f)) attached.AddRange(Videos.Grab(f, Videos.Stills));
                    else problem = Path.GetFileName(f) + " isn't a picture or a video.";
                }
                catch (Exception e)
                {
                    problem = "Couldn't use " + Path.GetFileName(f) + ": " + e.Message;
                }
            }
            SyncComposer();
        }

        void OpenImage(string path)
        {
            // UseShellExecute opens the picture in the app the system has for its type. A failure
            // becomes the note beside the composer.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch { problem = "Couldn't open " + Path.GetFileName(path) + "."; SyncComposer(); }
        }

        // ---------- status ----------

        string AiName()
        {
            // The same three-way choice as Reply: Codex, then Claude with an API key, then Claude
            // Code.
            return store.Provider == "codex" ? "Codex" : store.UseApiKey ? "Claude (API key)" : "Claude Code";
        }

        /// <summary>
        /// Restarts the AI check for the current provider. aiChecked goes false first so the pill
        /// and Settings show "checking" at once.
        /// </summary>
        void CheckAi()
        {
            ClaudeLink.Provider = store.Provider;
            // Provider and key choice are copied before the work is queued, so the check uses the
            // settings as they were when it was asked for.
            bool codex = store.Provider == "codex", key = store.UseApiKey;
            aiChecked = false;
            SyncAi();
            // The check starts programs and can take seconds, so it runs off the window's thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // A check that throws is recorded as the Error state with its message as the
                // detail.
                try { if (codex) Codex.Check(); else ClaudeLink.Check(key); }
                catch (Exception e) { ClaudeLink.State = LinkState.Error; ClaudeLink.Detail = e.Message; }
                Ui(() =>
                {
                    aiChecked = true;
                    // If the stored model isn't among those reported, the first reported model is
                    // stored instead. An empty list leaves the stored model alone.
                    if (ClaudeLink.Models.Count > 0 && !ClaudeLink.Models.Any(m => m.Id == store.Model)) store.Model = ClaudeLink.Models[0].Id;
                    SyncAi();
                });
            });
        }

        void SyncAi()
        {
            // The pill's extra text is ClaudeLink.Detail once checked, or a "Checking ..." line
            // until then.
            aiPill.Sync(aiChecked ? ClaudeLink.Detail : "Checking " + AiName() + "...");
            SyncComposer();
            Refill();
        }

        void SyncStudio()
        {
            // Gives the longer explanation behind the studio pill's three states, including
            // Bridge.StartError when Port is 0.
            studioPill.Sync(Bridge.PluginConnected ? "Roblox Studio is connected to " + (Bridge.PlaceName ?? "a place") + "."
                : Bridge.Port == 0 ? "RoCaptain couldn't open its local connection: " + Bridge.StartError
                : "Open your place in Roblox Studio and press Connect in the RoCaptain plugin.");
            Refill();
        }

        void SyncComposer()
        {
            // running reads runs directly, so calling this after any run starts or ends keeps the
            // send button right.
            bool running = active != null && runs.ContainsKey(active);
            send.Glyph = running ? "\uE71A" : "\uE724";
            tips.SetToolTip(send, running ? "Stop" : "Send (Enter)");
            send.Invalidate();
            var model = ClaudeLink.Models.FirstOrDefault(m => m.Id == store.Model);
            // Falls back to the raw stored id when no model with that id is known.
            modelChip.Text = model != null ? model.Label : store.Model;
            // The chip width follows its text plus Theme.S(40). The auto-apply chip is moved to
            // stay Theme.S(4) after it.
            modelChip.Width = TextRenderer.MeasureText(modelChip.Text, Theme.F95).Width + Theme.S(40);
            modelChip.Invalidate();
            autoChip.Left = modelChip.Right + Theme.S(4);
            note.ForeColor = problem != null ? Theme.Danger : Theme.Muted;
            // A problem replaces the attachment count. Otherwise three pictures read "3 pictures
            // attached", one reads "1 picture attached", and none shows nothing.
            note.Text = problem ?? (attached.Count == 0 ? "" : attached.Count + (attached.Count == 1 ? " picture attached" : " pictures attached"));
            // The clear button shows whenever there is something to clear, including a problem
            // note alone.
            clear.Visible = attached.Count > 0 || problem != null;
        }

        /// <summary>
        /// Runs on every 80 ms timer tick. The block and sidebar animation work is done only while
        /// some run exists.
        /// </summary>
        void Animate()
        {
            ticks++;
            if (runs.Count > 0)
            {
                // The running reply's dots move every tick; the sidebar's dot blinks twice a second.
                foreach (var b in transcript.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<StepsBlock>()))
                    if (b.Run != null && !b.Run.Finished) { b.Tick++; b.Invalidate(); }
                if (ticks % 6 == 0) { side.Pulse = !side.Pulse; side.Invalidate(); }
            }
            // About once a second, Bridge gets its tick and Licence may refresh, with 600 passed
            // as the staleness limit.
            if (ticks % 12 == 0)
            {
                Bridge.Tick();
                Licence.RefreshIfStale(600);
            }
        }

        // ---------- modals ----------

        DialogResult ShowModal(Modal m)
        {
            // Places the modal centred across the window and a third of the way down.
            m.Location = new Point(Left + (Width - m.Width) / 2, Top + (Height - m.Height) / 3);
            if (selfTest)
            {
                // The self-test keeps a picture of each modal, then closes it.
                string name = new string(m.Controls.OfType<Label>().First().Text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
                m.Shown += delegate { m.BeginInvoke((Action)(() => { Snap(m, name + ".png"); m.DialogResult = DialogResult.Cancel; })); };
            }
            // The using disposes the modal as soon as ShowDialog returns.
            using (m) return m.ShowDialog(this);
        }

        /// <summary>The body's buttons in one row at y; returns the height used.</summary>
        static int Buttons(Control body, int y, params PillButton[] buttons)
        {
            int x = 0;
            // Buttons are laid out left to right, Theme.S(8) apart, and get Theme.Panel as their
            // background.
            foreach (var b in buttons) { b.Location = new Point(x, y); b.BackColor = Theme.Panel; body.Controls.Add(b); x = b.Right + Theme.S(8); }
            // The row is counted as Theme.S(36) high, whatever the buttons' own size.
            return y + Theme.S(36);
        }

        static int Heading(Control body, string text, int y)
        {
            body.Controls.Add(new Label { Text = text, Font = Theme.B10, ForeColor = Theme.Soft, AutoSize = true, Location = new Point(0, y), UseMnemonic = false });
            // Headings take a fixed Theme.S(26) of height.
            return y + Theme.S(26);
        }

        static int Words(Control body, string text, Color color, int y)
        {
            // Measured by hand, since a label only wraps to a width it is given.
            int h = TextRenderer.MeasureText(text, Theme.F9, new Size(body.Width, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
            body.Controls.Add(new Label { Text = text, Font = Theme.F9, ForeColor = color, UseMnemonic = false, Bounds = new Rectangle(0, y, body.Width, h) });
            // The next item starts Theme.S(6) below the measured text.
            return y + h + Theme.S(6);
        }

        void OpenSettings()
        {
            // Only one settings window at a time. The field is set for as long as ShowDialog
            // blocks and is cleared once it returns.
            if (settings != null) return;
            settings = new Modal("Settings", 560);
            Fill(settings);
            ShowModal(settings);
            settings = null;
        }

        /// <summary>Fills the open settings again, after something it shows has changed.</summary>
        void Refill() { if (settings != null && !settings.IsDisposed) Fill(settings); }

        /// <summary>
        /// Rebuilds the whole body from the current state. The old controls are removed and
        /// disposed first, so this can run again while the modal is open.
        /// </summary>
        void Fill(Modal m)
        {
            var body = m.Body;
            body.SuspendLayout();
            foreach (var c in body.Controls.Cast<Control>().ToList()) { body.Controls.Remove(c); c.Dispose(); }
            int w = m.BodyWidth, y = 0;

            // The account and plan. The paid build tools follow the plan the server signs.
            y = Heading(body, "Account", y);
            var account = new InfoCard { Width = w, Location = new Point(0, y) };
            account.Add("Account", Licence.SignedIn ? Licence.Email : "Not signed in", Theme.Text, false);
            account.Add("Plan", Licence.PlanName + (Licence.SignedIn ? "  ·  " + Licence.DevicesUsed + " of " + Licence.DeviceLimit + " devices" : ""), Theme.Text, false);
            if (Licence.Linking) account.Add("Sign-in code", Licence.LinkCode ?? "Asking for a code...", Theme.AccentHover, false);
            if (Licence.Asked) account.Add("Account server", Licence.Offline ? "Can't be reached" : "Online", Licence.Offline ? Theme.Danger : Theme.Good, true);
            body.Controls.Add(account);
            y = account.Bottom + Theme.S(10);
            if (Licence.LinkNote != null) y = Words(body, Licence.LinkNote, Theme.Danger, y);
            if (Licence.OverLimit) y = Words(body, "All the devices on your plan are in use. Remove one on your account page.", Theme.Danger, y);
            // The button cancels a sign-in in progress, signs out an existing account, or signs
            // in. It is highlighted only for signing in.
            var signIn = new PillButton(Licence.Linking ? "Cancel" : Licence.HasAccount ? "Sign out" : "Sign in", !Licence.HasAccount && !Licence.Linking);
            signIn.Pressed += () =>
            {
                if (Licence.Linking) Licence.CancelSignIn();
                else if (Licence.HasAccount) Licence.SignOut();
                else Licence.SignIn();
            };
            var page = new PillButton("Account page", false);
            page.Pressed += Licence.OpenAccountPage;
            y = Buttons(body, y, signIn, page) + Theme.S(18);

            // The AI that answers, and its state.
            y = Heading(body, "AI", y);
            var ai = new InfoCard { Width = w, Location = new Point(0, y) };
            ai.Add("Answers with", AiName(), Theme.Text, false);
            // The detail text is coloured Good only in the Connected state, and Danger for every
            // other checked state.
            ai.Add("Status", !aiChecked ? "Checking..." : ClaudeLink.Detail ?? "", !aiChecked ? Theme.Muted : ClaudeLink.State == LinkState.Connected ? Theme.Good : Theme.Danger, aiChecked);
            // The key row only shows whether a key is saved, never the key itself.
            if (store.UseApiKey && store.Provider != "codex") ai.Add("API key", Secrets.LoadKey() != null ? "Saved on this device" : "None yet", Theme.Text, false);
            body.Controls.Add(ai);
            y = ai.Bottom + Theme.S(10);
            // The second argument is true only for the button matching the current provider and
            // key choice.
            var claude = new PillButton("Claude Code", store.Provider != "codex" && !store.UseApiKey);
            var codex = new PillButton("Codex", store.Provider == "codex");
            var apiKey = new PillButton("Anthropic API key", store.Provider != "codex" && store.UseApiKey);
            claude.Pressed += () => Choose(null, false);
            codex.Pressed += () => Choose("codex", false);
            apiKey.Pressed += () => Choose(null, true);
            var row = new List<PillButton> { claude, codex, apiKey };
            // The ChatGPT sign-in button is added only after a finished check has found Codex not
            // signed in.
            if (store.Provider == "codex" && aiChecked && ClaudeLink.State == LinkState.NotSignedIn)
            {
                var codexSignIn = new PillButton("Sign in to ChatGPT", false);
                codexSignIn.Pressed += () => { Codex.SignIn(); };
                row.Add(codexSignIn);
            }
            y = Buttons(body, y, row.ToArray()) + Theme.S(10);
            if (store.UseApiKey && store.Provider != "codex")
            {
                // The key box hides what is typed. Saving ignores a blank entry, and both saving
                // and removing re-run CheckAi, which refills this modal.
                var key = new TextBox { Font = Theme.F10, BackColor = Theme.Field, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle,
                                        UseSystemPasswordChar = true, Location = new Point(0, y + Theme.S(5)), Width = w - Theme.S(240) };
                body.Controls.Add(key);
                var save = new PillButton("Save key", false);
                save.Pressed += () => { if (key.Text.Trim().Length > 0) { Secrets.SaveKey(key.Text.Trim()); CheckAi(); } };
                var remove = new PillButton("Remove", false);
                remove.Pressed += () => { Secrets.ClearKey(); CheckAi(); };
                save.Location = new Point(key.Right + Theme.S(8), y);
                remove.Location = new Point(save.Right + Theme.S(8), y);
                body.Controls.Add(save); body.Controls.Add(remove);
                y += Theme.S(46);
            }
            // This extra gap is added whether or not the key row was shown.
            y += Theme.S(8);

            // Roblox Studio: the plugin, the connection and the plugins allowed to connect.
            y = Heading(body, "Roblox", y);
            var roblox = new InfoCard { Width = w, Location = new Point(0, y) };
            roblox.Add("Roblox Studio", PluginFile.RobloxFound ? "Found on this device" : "Not found on this device", PluginFile.RobloxFound ? Theme.Text : Theme.Muted, false);
            roblox.Add("Plugin", !PluginFile.Installed ? "Not installed" : PluginFile.UpToDate ? "Installed, up to date" : "Installed, an update is ready",
                       PluginFile.UpToDate ? Theme.Good : Theme.Muted, true);
            roblox.Add("Studio", Bridge.PluginConnected ? "Connected to " + (Bridge.PlaceName ?? "a place") : "Not connected", Bridge.PluginConnected ? Theme.Good : Theme.Muted, true);
            int count = Bridge.Paired.Count;
            roblox.Add("Allowed plugins", count == 0 ? "None" : count.ToString(), Theme.Text, false);
            body.Controls.Add(roblox);
            y = roblox.Bottom + Theme.S(10);
            // The install button is highlighted and enabled only when the plugin is missing or out
            // of date.
            var install = new PillButton(PluginFile.Installed ? "Update plugin" : "Install plugin", !PluginFile.UpToDate);
            install.Enabled = !PluginFile.UpToDate;
            install.Pressed += () =>
            {
                try { PluginFile.Install(); }
                catch (Exception e) { MessageBox.Show(this, "Couldn't install the plugin: " + e.Message, "RoCaptain"); }
                // Refills after the attempt so the plugin's new state shows even when installing
                // failed.
                Refill();
            };
            var forget = new PillButton("Forget allowed plugins", false);
            // Forgetting is possible only while at least one plugin is allowed.
            forget.Enabled = count > 0;
            forget.Pressed += Bridge.ForgetAll;
            y = Buttons(body, y, install, forget);
            body.ResumeLayout();
            m.SetBodyHeight(y);
            // The control that had the focus may be gone, and Escape and Enter need it inside.
            if (m.Visible) m.Focus();
        }

        /// <summary>
        /// A null provider with apiKey false means Claude Code, and a null provider with apiKey
        /// true means the API key. The new choice is saved and checked straight away.
        /// </summary>
        void Choose(string provider, bool apiKey)
        {
            store.Provider = provider;
            store.UseApiKey = apiKey;
            store.Save();
            CheckAi();
        }

        /// <summary>Asks whether a plugin that said hello may connect.</summary>
        void AskPairing(string client, string place)
        {
            var m = new Modal("Connect Roblox Studio?", 480);
            // The place name comes straight from the plugin and is shown in quotes.
            int y = Words(m.Body, "The RoCaptain plugin in Roblox Studio wants to connect to this app, so the AI can look at \"" + place + "\".", Theme.Text, 0);
            var card = new InfoCard { Width = m.BodyWidth, Location = new Point(0, y) };
            card.Add("Plugin code", client, Theme.AccentHover, false);
            m.Body.Controls.Add(card);
            y = Words(m.Body, "Allow it only if the plugin in Studio shows the same code.", Theme.Muted, card.Bottom + Theme.S(10));
            // Set by either button, so that closing the modal any other way can be told apart
            // afterwards.
            bool answered = false;
            var allow = new PillButton("Allow", true);
            var deny = new PillButton("Don't allow", false);
            allow.Pressed += () => { answered = true; Bridge.Decide(client, true); m.DialogResult = DialogResult.OK; };
            deny.Pressed += () => { answered = true; Bridge.Decide(client, false); m.DialogResult = DialogResult.Cancel; };
            m.Accept = allow;
            m.SetBodyHeight(Buttons(m.Body, y + Theme.S(6), allow, deny));
            ShowModal(m);
            // Closing the question without an answer refuses, so the plugin isn't left waiting.
            // Bridge keeps the answer; PairedChanged saves it.
            if (!answered) Bridge.Decide(client, false);
        }

        // ---------- the self-test ----------

        public void RunSelfTest()
        {
            // Sets the flags before the window is shown. OnShown reads selfTest to start SelfTest.
            selfTest = true;
            RoCaptain.Modal.Quiet = true;
        }

        /// <summary>
        /// Photographs the main window, then opens Settings, a pairing question and Rename. Each
        /// modal is photographed and cancelled by ShowModal. The report lists the pictures, or the
        /// exception, and the window closes either way.
        /// </summary>
        void SelfTest()
        {
            string report = Path.Combine(SelfTestDir, "selftest.txt");
            try
            {
                Snap(this, "window.png");
                OpenSettings();
                // Cancelling this question without an answer makes AskPairing refuse this made-up
                // client.
                AskPairing("selftest0000000000000000", "Self-test place");
                // With no active chat a throwaway Chat is used. Since Rename is cancelled, nothing
                // is saved.
                Rename(active ?? new Chat());
                File.WriteAllText(report, "ok\r\n" + string.Join("\r\n", Directory.GetFiles(SelfTestDir, "*.png").Select(Path.GetFileName)) + "\r\n");
            }
            catch (Exception e)
            {
                File.WriteAllText(report, "FAILED: " + e);
            }
            Close();
        }

        /// <summary>A picture of a window as it is on the screen, children and all.</summary>
        void Snap(Form f, string name)
        {
            // Pumps messages five times with 40 ms pauses, about 200 ms, so the window has painted
            // before it is copied.
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(40); }
            using (var bmp = new Bitmap(f.Width, f.Height))
            {
                // Copies the screen area under the form, so whatever is drawn there at that moment
                // is what the picture holds.
                using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(f.Location, Point.Empty, f.Size);
                bmp.Save(Path.Combine(SelfTestDir, name), ImageFormat.Png);
            }
        }
    }
}
