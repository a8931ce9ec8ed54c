/*
 * Tests the program's rules: how a SubmitHistory message picks the model, privilege and prompt
 * text, which cloud error strings request the group key or are shown, and that the socket server
 * moves past a port already in use. Each test swaps in a recorder for a hook (the client's AIstart
 * delegate, the private static RequestGroupKey handler, or a ShowMessage subscriber) and restores
 * it in finally, so the fixture shared by the "Program" collection stays usable for later tests.
 */
using M_Cloud;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace M_Agents.Tests
{
    /// <summary>
    /// 各项工作所依赖的规则、分支与出错路径
    /// </summary>
    [Collection("Program")]
    public class RulesTests
    {
        /// <summary>
        /// Shared fixture from the "Program" collection; its Core and Page are reused across tests,
        /// which is why every hook swapped here is put back.
        /// </summary>
        private readonly ProgramFixture f;

        public RulesTests(ProgramFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void SubmitHistory_ModelNamesAndHistoryRangeChooseTheRequest()
        {
            CVD client = f.Core.Client;
            Form_com.AIstart original = client.AIstart;
            // A BlockingCollection lets the test wait for the AI call, which may arrive on another
            // thread after Send returns.
            BlockingCollection<string[]> requests = new BlockingCollection<string[]>();
            client.AIstart = (msg, model, privilege) =>
            {
                requests.Add(new[] { msg, model, privilege });
                return Task.FromResult("ok");
            };
            // Unix-epoch milliseconds; the entry from two days ago falls inside "within 1 week"
            // and the one from ten days ago falls outside it.
            double twoDaysAgo = DateTime.UtcNow.AddDays(-2).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            double tenDaysAgo = DateTime.UtcNow.AddDays(-10).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            JArray history = new JArray(new JObject() { { "Content", "[1]" }, { "Score", 70 }, { "TimeStamp", twoDaysAgo } },
                new JObject() { { "Content", "[9]" }, { "Score", 10 }, { "TimeStamp", tenDaysAgo } });
            Page page = f.Page();
            Func<string, string, string, string[]> submit = (name, model, range) =>
            {
                page.Send("SubmitHistory", new JObject() { { "filename", name }, { "history", history }, { "prompt", "hotter" }, { "model", model }, { "range", range } });
                string[] request;
                // Waits up to 10 s for one request, so a missing call fails with "no AI request"
                // instead of hanging; taking one item per submit keeps each assertion matched to
                // its own request.
                Assert.True(requests.TryTake(out request, 10000), "no AI request");
                return request;
            };
            try
            {
                // Neither history entry is within one day, so the plain prompt is expected rather
                // than the Bayesian one.
                string[] r = submit("g", "Balanced (Moderate)", "within 1 day");
                Assert.Equal("Claude3 Sonnet", r[1]);
                Assert.Equal("webpage", r[2]);
                Assert.Contains("please generate a recipe with the name of 'g'.\r\nPrompt: hotter", r[0]);

                // "[1]" (2 days old) is expected in the prompt and "[9]" (10 days old) is not, so
                // the range is expected to filter history by TimeStamp.
                r = submit("g", "Accurate (Expensive)", "within 1 week");
                Assert.Equal("Claude3 Opus", r[1]);
                Assert.Contains("use Bayesian optimization to generate a better recipe with the name of 'g'", r[0]);
                Assert.Contains("[1]", r[0]);
                Assert.DoesNotContain("[9]", r[0]);

                r = submit("g", "Fast (Cheap)", "any time");
                Assert.Equal("Claude3 Haiku", r[1]);
                Assert.Contains("Bayesian", r[0]);

                // An unknown model name is expected to fall back to Haiku, and an empty filename
                // drops the "with the name of" clause.
                r = submit("", "unknown", "within 1 day");
                Assert.Equal("Claude3 Haiku", r[1]);
                Assert.Contains("please generate a recipe.\r\nPrompt: hotter", r[0]);
            }
            finally
            {
                client.AIstart = original;
                page.Dispose();
            }
        }

        [Fact]
        public void CloudInError_RequestsTheGroupKeyOnlyForKeyAndCodeErrors()
        {
            // RequestGroupKey is a private static field, so it is read and replaced through
            // reflection.
            FieldInfo field = typeof(CloudCore).GetField("RequestGroupKey", BindingFlags.NonPublic | BindingFlags.Static);
            object cloudHandlers = field.GetValue(null);
            int requested = 0;
            List<object> shown = new List<object>();
            ShowMsgHandle show = msg =>
            {
                lock (shown) shown.Add(msg);
            };
            field.SetValue(null, new RequestGroupKeyHandle(() => requested++));
            CloudCore.ShowMessage += show;
            try
            {
                Assert.True(CloudCore.CloudInError("Error: Unknown GroupKey"));
                Assert.True(CloudCore.CloudInError("Error: BadGroupCode"));
                // Key and code errors each trigger one group-key request, and the code error must
                // not be shown.
                Assert.Equal(2, requested);
                lock (shown) Assert.DoesNotContain("Error: BadGroupCode", shown);

                Assert.True(CloudCore.CloudInError("Error: Unable to connect to the remote server"));
                // A connection error and the empty string still count as errors but request no
                // key, so the count stays at 2.
                Assert.True(CloudCore.CloudInError(""));
                Assert.Equal(2, requested);
                lock (shown) Assert.Contains("Error: Unable to connect to the remote server", shown);

                // A reply that is not an error returns false.
                Assert.False(CloudCore.CloudInError("Updated"));
            }
            finally
            {
                field.SetValue(null, cloudHandlers);
                CloudCore.ShowMessage -= show;
            }
        }

        [Fact]
        public void Servers_MoveToTheNextFreePort()
        {
            // Port 0 lets the OS pick a free port; the listener keeps holding it, so the server
            // has to skip it.
            TcpListener held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            try
            {
                int port = ((IPEndPoint)held.LocalEndpoint).Port;
                Socket_Server server = new Socket_Server();
                server.ShowMsg += msg => { };
                server.start(port);
                // The test only requires a port above the held one, not exactly the next one.
                Assert.True(server.Port > port);
            }
            finally
            {
                held.Stop();
            }
        }
    }
}
