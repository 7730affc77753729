/*
 * Drives each of the three ways of reaching a model (the Claude Code run, the Codex run and the
 * API-key run) through AiHelp.Reply. It checks the reply text, the step lines and the error text
 * each run ends with. xUnit builds a new instance per test, so the constructor prepares folders
 * and calls AiHelp.Install(true) before every test. The last test calls Install with false and
 * true itself to walk ClaudeLink through its states. The API-key tests wrap AiHelp.Api in a using
 * block and call Kill in finally, so Kill runs even when an assertion throws.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RoCaptain
{
    public class AiTests
    {
        /// <summary>
        /// A user message whose second line is a tool line with a JSON argument. The Studio test
        /// expects both replies to carry the tree tool's answer for Workspace, so this text must
        /// keep the "tool: tree" form.
        /// </summary>
        const string Tree = "Show me the place\ntool: tree {\"path\":\"Workspace\"}";

        /// <summary>
        /// Runs before every Fact, so a test that switched Install off still leaves the next test
        /// starting from Install(true).
        /// </summary>
        public AiTests()
        {
            Paths.Ensure();
            AiHelp.Install(true);
        }

        // Forty paragraphs, so every stand-in takes several seconds over the reply.
        static string Long()
        {
            var b = new StringBuilder();
            // Each paragraph is the same sentence with its index, about 75 characters with the
            // blank line. Forty of them give roughly three thousand characters, enough for a stop
            // to land before the whole text is echoed.
            for (int i = 0; i < 40; i++) b.Append("Paragraph " + i + " of a long story about a castle with towers, gates and a moat.\n\n");
            return b.ToString();
        }

        [Fact]
        public void ClaudeCodeStreamsAReplyWithItsStepsAndTokenLine()
        {
            var run = new ClaudeRun();
            var user = AiHelp.Ask("Make a door that opens");
            // The start call is passed as a delegate, not made here. Reply returns an object whose
            // Text, Steps and Error are checked below.
            var reply = AiHelp.Reply(run, user, () => run.Start(ClaudeLink.Exe, user, "opus", null));
            Assert.Null(reply.Error);
            // The prompt text holds no picture or earlier message, so the counts in the echo come
            // from what else AiHelp.Ask put into the message.
            Assert.StartsWith("You said: Make a door that opens\n\n(opus answering, with 1 picture(s) and 2 earlier message(s).)", reply.Text);
            Assert.Equal("Connected to Claude  ·  opus", reply.Steps[0]);
            // The token line is matched by its prefix only, leaving its counts unchecked.
            Assert.StartsWith("Tokens  ·  ", reply.Steps.Last());
        }

        [Fact]
        public void CodexStreamsAReplyWithItsStepsAndTokenLine()
        {
            var run = new CodexRun();
            var user = AiHelp.Ask("Make a door that opens");
            var reply = AiHelp.Reply(run, user, () => run.Start(ClaudeLink.CodexExe, user, "gpt-default-high"));
            Assert.Null(reply.Error);
            // "gpt-default" leaves the model to Codex; "-high" becomes the reasoning effort.
            Assert.Equal("You said: Make a door that opens\n\n(gpt-5-codex answering at high effort, with 1 picture(s) and 2 earlier message(s).)", reply.Text);
            // Take(2) compares the first two steps in order: the connection line, then "Thought it
            // through" straight after it.
            Assert.Equal(new[] { "Connected to ChatGPT  ·  gpt-default-high", "Thought it through" }, reply.Steps.Take(2));
            Assert.StartsWith("Tokens  ·  ", reply.Steps.Last());
        }

        [Fact]
        public void ApiKeyChatStreamsAReplyWithItsStepsAndTokenLine()
        {
            // The failure test shows this endpoint refuses a key other than the one it was given,
            // so the run must be started with the same "sk-right".
            using (var api = AiHelp.Api("sk-right"))
            {
                try
                {
                    var run = new ApiRun();
                    var user = AiHelp.Ask("Make a door that opens");
                    var reply = AiHelp.Reply(run, user, () => run.Start("sk-right", user, "claude-sonnet-5-5"));
                    Assert.Null(reply.Error);
                    Assert.Equal("You said: Make a door that opens\n\n(claude-sonnet-5-5 answering, with 1 picture(s) and 2 earlier message(s).)", reply.Text);
                    Assert.Equal("Connected to Claude  ·  claude-sonnet-5-5", reply.Steps[0]);
                    // Unlike the two app runs, the API run's last step is "Wrote the reply" rather
                    // than a Tokens line.
                    Assert.StartsWith("Wrote the reply  ·  ", reply.Steps.Last());
                }
                finally { api.Kill(); }
            }
        }

        [Fact]
        public void FailuresEndInTheRunsOwnErrorText()
        {
            var claude = new ClaudeRun();
            // A bare Msg with only Text set is enough for the failure cases. No pictures or
            // earlier messages are needed.
            var user = new Msg { Text = "Hello" };
            // Claude Code exits with 1 and says why on standard error.
            var reply = AiHelp.Reply(claude, user, () => claude.Start(ClaudeLink.Exe, user, "nonexistent", null));
            // StartsWith lets more of standard error follow these two lines without breaking the
            // test.
            Assert.StartsWith("Claude stopped before answering.\nThere's an issue with the selected model (nonexistent).", reply.Error);

            // Codex says why in its turn.failed event.
            var codex = new CodexRun();
            // The "-low" suffix is taken off the model string, since the error names only
            // "o-nonexistent".
            reply = AiHelp.Reply(codex, user, () => codex.Start(ClaudeLink.CodexExe, user, "o-nonexistent-low"));
            Assert.Equal("ChatGPT couldn't answer: The 'o-nonexistent' model is not supported when using Codex with a ChatGPT account.", reply.Error);

            using (var api = AiHelp.Api("sk-right"))
            {
                try
                {
                    var run = new ApiRun();
                    reply = AiHelp.Reply(run, user, () => run.Start("sk-wrong", user, "claude-sonnet-5-5"));
                    // The endpoint's own reason, "invalid x-api-key", is appended in parentheses
                    // after the app's advice.
                    Assert.Equal("Your API key was refused. Check it in Settings. (invalid x-api-key)", reply.Error);
                }
                finally { api.Kill(); }
            }
        }

        [Fact]
        public void StopEndsALongReplyWithTheStepStopped()
        {
            // All three runs get the same long message and stop: true. Each must end shorter than
            // that message.
            var user = new Msg { Text = Long() };
            var claude = new ClaudeRun();
            var codex = new CodexRun();
            // The two app runs need no endpoint, so they are gathered first. The API run is added
            // inside the using block so its endpoint exists while it streams.
            var replies = new[] {
                AiHelp.Reply(claude, user, () => claude.Start(ClaudeLink.Exe, user, "opus", null), stop: true),
                AiHelp.Reply(codex, user, () => codex.Start(ClaudeLink.CodexExe, user, "gpt-default"), stop: true),
            }.ToList();
            using (var api = AiHelp.Api("sk-right"))
            {
                try
                {
                    var run = new ApiRun();
                    replies.Add(AiHelp.Reply(run, user, () => run.Start("sk-right", user, "claude-sonnet-5-5"), stop: true));
                }
                finally { api.Kill(); }
            }
            foreach (var reply in replies)
            {
                Assert.Null(reply.Error);
                Assert.Equal("Stopped", reply.Steps.Last());
                // Non-empty text shorter than the prompt shows some words streamed before the stop
                // cut the reply off. The text itself is the failure message, so a wrong result can
                // be read.
                Assert.True(reply.Text.Length > 0 && reply.Text.Length < user.Text.Length, reply.Text);
            }
        }

        [Fact]
        public void AToolLineReachesStudioOverMcpAndThePlaceComesBack()
        {
            // Studio.Connected is disposed only after both WaitFor calls below have seen the tree
            // calls.
            using (var studio = Studio.Connected())
            {
                var claude = new ClaudeRun();
                var codex = new CodexRun();
                var user = new Msg { Text = Tree };
                var replies = new[] {
                    AiHelp.Reply(claude, user, () => claude.Start(ClaudeLink.Exe, user, "opus", null)),
                    AiHelp.Reply(codex, user, () => codex.Start(ClaudeLink.CodexExe, user, "gpt-default")),
                };
                foreach (var reply in replies)
                {
                    Assert.Null(reply.Error);
                    // Both runs must bring the tool's answer back into the reply, with Baseplate
                    // indented under Workspace, plus a "Looked at Workspace" step.
                    Assert.Contains("The tree tool answered:\nWorkspace (Workspace)\n  Baseplate (Part)", reply.Text);
                    Assert.Contains("Looked at Workspace", reply.Steps);
                }
                // One wait for each of the two runs' tree calls.
                studio.WaitFor("did tree");
                studio.WaitFor("did tree");
            }
        }

        [Fact]
        public void ChecksSayNotFoundWithoutTheAppsThenSignedOutThenConnected()
        {
            // Codex.Check is read back through ClaudeLink.State and Detail, the same fields
            // ClaudeLink.Check sets.
            AiHelp.Install(false);
            ClaudeLink.Check(false);
            Assert.Equal(LinkState.NotFound, ClaudeLink.State);
            Codex.Check();
            Assert.Equal(LinkState.NotFound, ClaudeLink.State);

            AiHelp.Install(true);
            // Deleting the two account files after a full install is what moves both checks from
            // NotFound to NotSignedIn. The next Install(true) restores them for the Connected
            // case.
            File.Delete(AiHelp.ClaudeAccount);
            File.Delete(AiHelp.CodexAccount);
            ClaudeLink.Check(false);
            Assert.Equal(LinkState.NotSignedIn, ClaudeLink.State);
            Codex.Check();
            Assert.Equal(LinkState.NotSignedIn, ClaudeLink.State);

            AiHelp.Install(true);
            ClaudeLink.Check(false);
            Assert.Equal(LinkState.Connected, ClaudeLink.State);
            Assert.Equal("Claude Max  ·  Claude Code 2.1.0", ClaudeLink.Detail);
            Assert.Equal("maker@example.com", ClaudeLink.Email);
            Assert.Contains(ClaudeLink.Models, m => m.Id == "opus");
            Codex.Check();
            Assert.Equal(LinkState.Connected, ClaudeLink.State);
            Assert.Equal("ChatGPT  ·  Codex 0.50.0", ClaudeLink.Detail);

            // With an API key no app is asked, and the models are the API's; without a saved key it says to add one.
            AiHelp.Install(false);
            // ClearKey gives the signed-out case with the add-your-key note. SaveKey then makes
            // the same Check(true) report Connected, with only claude- model ids.
            Secrets.ClearKey();
            ClaudeLink.Check(true);
            Assert.Equal(LinkState.NotSignedIn, ClaudeLink.State);
            Assert.Contains("Add your Anthropic API key", ClaudeLink.Detail);
            Secrets.SaveKey("sk-check");
            ClaudeLink.Check(true);
            Assert.Equal(LinkState.Connected, ClaudeLink.State);
            Assert.All(ClaudeLink.Models, m => Assert.StartsWith("claude-", m.Id));
        }
    }
}
