/*
 * Tests Notes against a fresh game name: reading, appending, listing and searching, and that
 * hostile note or game names still end up inside the notes folder under Paths.Data. The second
 * test checks that the notes tool fails through Bridge.CallTool while no game is connected, and
 * that Notes.Prompt is then empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace RoCaptain
{
    public class NotesTests
    {
        [Fact]
        public void NotesKeepTheirFoldersAndNeverLeaveTheirGame()
        {
            // A random GUID suffix gives each run a game with no notes, so the first asserts see
            // the empty state even when earlier runs left files behind.
            string game = "Test " + Guid.NewGuid().ToString("N");
            Assert.Null(Notes.Read(game, "Game Overview"));
            Assert.Equal("(none yet)", Notes.Index(game));

            Notes.Write(game, "Systems/Shop", "Sells swords.", false);
            // The backslash and the ".md" suffix still name the same note as the line above, and
            // the true flag appends as a new line, which the next assert confirms.
            Notes.Write(game, "Systems\\Shop.md", "Prices in coins.", true);
            Assert.Equal("Sells swords.\nPrices in coins.", Notes.Read(game, "Systems/Shop"));
            Assert.Equal("- Systems/Shop", Notes.Index(game));
            Assert.Equal("Found in the notes:\nSystems/Shop, line 2: Prices in coins.", Notes.Search(game, "coins"));
            Assert.Equal("No note mentions \"dragons\".", Notes.Search(game, "dragons"));

            // Names that try to climb out land inside the game's own folder.
            string root = Path.Combine(Paths.Data, "notes");
            // The count is taken over all of Paths.Data, but the later assert counts only under
            // root, so both writes must add exactly one file each there, and no .md file anywhere
            // may sit outside root.
            int before = Directory.GetFiles(Paths.Data, "*.md", SearchOption.AllDirectories).Length;
            Notes.Write(game, "../../../Escaped", "no", false);
            Notes.Write("../" + game, "x", "no", false);
            foreach (string f in Directory.GetFiles(Paths.Data, "*.md", SearchOption.AllDirectories))
                Assert.StartsWith(root + Path.DirectorySeparatorChar, f);
            Assert.Equal(before + 2, Directory.GetFiles(root, "*.md", SearchOption.AllDirectories).Length);
            Assert.Contains("Escaped", Notes.Index(game));
            // A name made only of a slash and spaces leaves nothing to name a note with, so Write
            // throws instead of writing.
            Assert.Throws<ArgumentException>(() => Notes.Write(game, " / ", "no", false));
        }

        [Fact]
        public void TheNotesToolNeedsAConnectedGame()
        {
            bool failed;
            // A null run with no connected game must be reported through the out flag and the
            // returned text rather than by throwing.
            string text = Bridge.CallTool(null, "notes", new Dictionary<string, object> { { "action", "list" } }, out failed);
            Assert.True(failed);
            Assert.Contains("isn't connected", text);
            Assert.Equal("", Notes.Prompt());
        }
    }
}
