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
            AiHelp.Install(true);
            Secrets.SaveKey("sk-chosen");
            using (var form = Window(new Store { Provider = "codex" }))
            {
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
                for (int i = 0; i < 600 && !run.Finished; i++) { Application.DoEvents(); Thread.Sleep(50); }
                var saved = Store.Load().Chats.Single(c => c.Id == run.Chat.Id).Msgs.Last();
                Assert.StartsWith("You said: Make a door", saved.Text);
                Assert.Contains(saved.Steps, s => s.StartsWith("Tokens"));
            }
        }

        [Fact]
        public void DeletingAChatRemovesThePicturesItCopied()
        {
            using (var form = Window(new Store()))
            {
                form.Attach(new[] { Picture() });
                form.Send("look at this");
                var side = form.Controls.OfType<Panel>().SelectMany(p => p.Controls.OfType<SideList>()).Single();
                var chat = side.Active;
                Assert.Equal("look at this", chat.Title);
                string copy = chat.Msgs[0].Images.Single();
                Assert.True(File.Exists(copy) && Paths.IsOurMedia(copy));
                side.DeleteChat(chat);
                Assert.False(File.Exists(copy));
                Assert.DoesNotContain(Store.Load().Chats, c => c.Id == chat.Id);
            }
        }

        [Fact]
        public void APairingAnswerReachesBridgeAndIsKept()
        {
            using (var form = Window(new Store()))
            {
                string client = "pairtest" + System.Guid.NewGuid().ToString("N").Substring(0, 12);
                form.Pair(client, true);
                for (int i = 0; i < 20; i++) Application.DoEvents();
                Assert.Contains(client, Bridge.Paired);
                Assert.Contains(client, Store.Load().PairedPlugins);
            }
        }
    }
}
