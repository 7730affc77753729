using System.Drawing;
using System.IO;
using System.Linq;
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
