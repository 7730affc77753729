/*
 * Builds MainForm against a saved Store and drives it as a user would: sending, attaching
 * pictures, switching and deleting chats, closing mid-reply, and answering a pairing request.
 * Window saves the settings first, so the form built next starts from them. It also creates the
 * handle so events the form marshals to itself can run. Tests then pump Application.DoEvents in
 * loops while waiting, and check finished replies and pairings by reloading the Store from disk.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RoCaptain
{
    public class MainFormTests
    {
        static MainForm Window(Store settings)
        {
            settings.Save();
            var form = new MainForm();
            // The handle lets the window marshal events to itself, as it does once shown.
            form.Handle.ToInt64();
            return form;
        }

        static string Picture()
        {
            string file = Path.Combine(Run.Folder(), "pic.png");
            using (var b = new Bitmap(40, 30)) b.Save(file);
            return file;
        }

        [Fact]
        public void SendingPicksTheRunOfTheChosenAIAndTheFinishedReplyIsSaved()
        {
            // Install(true) and a saved key let every provider start. The first two runs are
            // stopped at once.
            AiHelp.Install(true);
            Secrets.SaveKey("sk-chosen");
            using (var form = Window(new Store { Provider = "codex" }))
            {
                // Text that is only spaces and newlines sends nothing and returns null.
                Assert.Null(form.Send("  \n "));
                var run = form.Send("Make a door");
                Assert.IsType<CodexRun>(run);
                run.Stop();
            }
            using (var form = Window(new Store { UseApiKey = true }))
            {
                var run = form.Send("Make a door");
                Assert.IsType<ApiRun>(run);
                run.Stop();
            }
            using (var form = Window(new Store()))
            {
                var run = form.Send("Make a door");
                Assert.IsType<ClaudeRun>(run);
                // Up to 600 rounds of 50 ms, about 30 seconds, pumping messages until the run
                // reports Finished.
                for (int i = 0; i < 600 && !run.Finished; i++) { Application.DoEvents(); Thread.Sleep(50); }
                // The saved reply is the last message of the run's chat, reloaded from disk.
                var saved = Store.Load().Chats.Single(c => c.Id == run.Chat.Id).Msgs.Last();
                Assert.StartsWith("You said: Make a door", saved.Text);
                Assert.Contains(saved.Steps, s => s.StartsWith("Tokens"));
            }
        }

        [Fact]
        public void NewChatReusesTheEmptyChatAndCopiedPicturesGoWithTheCrossOrTheirChat()
        {
            using (var form = Window(new Store()))
            {
                // The side list and the composer are found by control type. The composer is the
                // only Panel holding a TextBox.
                var side = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<SideList>()).Single();
                var composer = form.Controls.OfType<Panel>().Single(p => p.Controls.OfType<TextBox>().Any());
                // Files already in Paths.Media are noted first, so only the copies this test makes
                // are counted.
                var before = Directory.GetFiles(Paths.Media);
                form.Attach(new[] { Picture(), Picture() });
                Assert.Equal("2 pictures attached", composer.Controls.OfType<Label>().Single().Text);
                // Attaching copies each picture into Paths.Media.
                Assert.Equal(2, Directory.GetFiles(Paths.Media).Except(before).Count());
                // The composer's first icon button is the cross beside the note.
                composer.Controls.OfType<IconButton>().First().Press();
                // Pressing the cross removes both copies again.
                Assert.Empty(Directory.GetFiles(Paths.Media).Except(before));

                form.Attach(new[] { Picture() });
                form.Send("look at this");
                var chat = side.Active;
                // The first message becomes the chat's title.
                Assert.Equal("look at this", chat.Title);
                // Open(null) starts a new chat. Asking again after going back to the sent chat
                // returns the same empty chat, so there are still only two.
                form.Open(null);
                var empty = side.Active;
                form.Open(chat);
                form.Open(null);
                Assert.Same(empty, side.Active);
                Assert.Equal(2, side.Chats.Count);

                // The sent picture is kept as a copy in Paths.Media. Deleting the chat removes
                // that copy and drops the chat from the saved Store.
                string copy = chat.Msgs[0].Images.Single();
                Assert.True(File.Exists(copy) && Paths.IsOurMedia(copy));
                side.DeleteChat(chat);
                Assert.False(File.Exists(copy));
                Assert.DoesNotContain(Store.Load().Chats, c => c.Id == chat.Id);
            }
        }

        [Fact]
        public void ClosingMidReplyTouchesNoControlAndKeepsTheStoppedReply()
        {
            AiHelp.Install(true);
            System.Exception thrown = null;
            ThreadExceptionEventHandler log = (s, e) => thrown = e.Exception;
            Application.ThreadException += log;
            var form = Window(new Store());
            RunBase run = null;
            // Closed as the user closes it, from inside the app's message loop, once the reply streams.
            var poll = new System.Windows.Forms.Timer { Interval = 20 };
            // The WinForms timer ticks on the UI thread inside Application.Run, checking every 20
            // ms for streamed text before closing the form as a user would.
            poll.Tick += delegate { if (run.Reply.Text.Length > 0) { poll.Stop(); form.Close(); } };
            // A 300-word prompt keeps the reply streaming long enough for the close to land
            // mid-reply.
            form.Shown += delegate { run = form.Send(string.Join(" ", Enumerable.Range(0, 300).Select(i => "word" + i))); poll.Start(); };
            try { Application.Run(form); }
            finally { Application.ThreadException -= log; }
            // After Run returns, messages are pumped for up to 600 x 20 ms = 12 seconds so the run
            // can finish and save.
            for (int i = 0; i < 600 && !run.Finished; i++) { Application.DoEvents(); Thread.Sleep(20); }
            // Any exception raised on the UI thread meanwhile was caught by the ThreadException
            // handler and fails the test here.
            Assert.Null(thrown);
            var saved = Store.Load().Chats.Single(c => c.Id == run.Chat.Id).Msgs.Last();
            Assert.Contains("Stopped", saved.Steps);
            // The window closes at the reply's first streamed word.
            Assert.StartsWith("You", saved.Text);
        }

        [Fact]
        public void APairingAnswerReachesBridgeAndIsKept()
        {
            using (var form = Window(new Store()))
            {
                // A random suffix gives a client id that no earlier run has paired.
                string client = "pairtest" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
                // Decide approves the client. Twenty DoEvents rounds let the decision be handled
                // before the id is looked for in Bridge.Paired and the saved Store.
                Bridge.Decide(client, true);
                for (int i = 0; i < 20; i++) Application.DoEvents();
                Assert.Contains(client, Bridge.Paired);
                Assert.Contains(client, Store.Load().PairedPlugins);
            }
        }
    }
}
