/*
 * Runs each job of the program end to end against the shared ProgramFixture. A Page plays the web
 * page over the program's WebSocket port, and UI actions go through OnUi onto the form's thread.
 * Results are read back from the in-memory CloudService with Field and Recipe, or from messages
 * the page receives. The Program collection gives every test the same running program and keeps
 * the tests from running in parallel. Tests that change shared state (the group key,
 * Info.InfoList, the running state) put it back before they end. Most checks poll with
 * ProgramFixture.Wait, since the program answers on its own threads and reaches the cloud
 * asynchronously.
 */
using BasicTool;
using Infos;
using M_Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace M_Agents.Tests
{
    /// <summary>
    /// 每项工作一个测试：经由 Program.Main 组装的程序、云服务替身与扮演网页的 WebSocket 客户端
    /// </summary>
    [Collection("Program")]
    public class CloudTests
    {
        private readonly ProgramFixture f;

        public CloudTests(ProgramFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void Registration_KeepsClientIpWsPortAndPageUI()
        {
            // ClientIP must be one of the addresses WebTool.GetIpAddress gives for InterNetwork
            // (IPv4). wsPort must be a port something listens on, the same port the Page helper
            // later connects to.
            Assert.Contains((string)f.Field("ClientIP"), WebTool.GetIpAddress("InterNetwork"));
            Assert.True(WebTool.PortInUse((int)f.Field("wsPort")));
            string ui = (string)f.Field("PageUI");
            // PageUI is built from the fixture's Info.xml. Device Furnace with
            // Read="Temperature,Pressure" gives the columns Furnace_Temperature and
            // Furnace_Pressure. Class Gas with two members gives a Gas header spanning 2 columns,
            // and the asserts expect a checkbox editor for H2_valve_onoff and a textbox for
            // Ar_flow.
            Assert.Contains("field:'Furnace_Temperature'", ui);
            Assert.Contains("field:'Furnace_Pressure'", ui);
            Assert.Contains("<th colspan = \"2\"><b> Gas </b></th>", ui);
            Assert.Contains("field:'H2_valve_onoff',width:40,align:'center',editor:{type:'checkbox'", ui);
            Assert.Contains("field:'Ar_flow',width:40,align:'center',editor:{type:'textbox'}", ui);
        }

        [Fact]
        public void CloudButton_ShowsTheCloudWindowWithTheRegistrationAnswer_UpdateAfterAWrongKeyBringsThePageBack()
        {
            // CloudForm is a private field of the Cloud module, read by reflection. The toolbar
            // item is found by its Text, so renaming it breaks the test.
            CloudForm cloudForm = ProgramFixture.Private<CloudForm>(f.CloudModule, "CloudForm");
            f.OnUi(() => f.MainForm.ToolStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Cloud").PerformClick());
            Assert.True(f.OnUi(() => cloudForm.Visible));
            // The fixture created Lab-T with the owner the program sends, so the CloudService
            // answers the registration with Updated rather than Added.
            Assert.Contains("Updated", f.OnUi(() => cloudForm.textlog.Text));

            Button update = ProgramFixture.Private<Button>(cloudForm, "updateButton");
            // With a wrong key the CloudService answers Error: Unknown GroupKey, and the test
            // expects the program to show at least one form titled Notice for it.
            f.OnUi(() => cloudForm.GroupKey.Text = "wrong-key");
            f.OnUi(() => update.PerformClick());
            ProgramFixture.Wait(() => f.OnUi(() => Notices().Any()), "the Notice");
            // Notices are closed until none is left open after a one-second pause, since more than
            // one may arrive.
            while (f.OnUi(() => Notices().Any()))
            {
                f.OnUi(() => Array.ForEach(Notices(), notice => notice.Close()));
                System.Threading.Thread.Sleep(1000);
            }
            // Counting the Updated lines already logged lets the wait below see a new
            // registration, not one that is already in the log.
            int updated = Regex.Matches(f.OnUi(() => cloudForm.textlog.Text), "Updated").Count;
            // Putting test-key back matters for every later test, since the CloudService refuses
            // all requests with another key.
            f.OnUi(() => cloudForm.GroupKey.Text = "test-key");
            f.OnUi(() => update.PerformClick());
            ProgramFixture.Wait(() => Regex.Matches(f.OnUi(() => cloudForm.textlog.Text), "Updated").Count > updated, "the registration");
            // A HeartBeat answered with echo: shows that the WebSocket server serves pages again
            // after the re-registration.
            using (Page page = f.Page())
            {
                page.Send("HeartBeat", null);
                page.Next(s => s == "echo:");
            }

            updated = Regex.Matches(f.OnUi(() => cloudForm.textlog.Text), "Updated").Count;
            // Without _workspace the program registers with no unique id; the test still expects
            // Updated and a working page. The finally block restores the fixture's Owner for the
            // tests that follow.
            Info.InfoList.Remove("_workspace");
            try
            {
                f.OnUi(() => update.PerformClick());
                ProgramFixture.Wait(() => Regex.Matches(f.OnUi(() => cloudForm.textlog.Text), "Updated").Count > updated, "the registration without a unique id");
                using (Page page = f.Page())
                {
                    page.Send("HeartBeat", null);
                    page.Next(s => s == "echo:");
                }
            }
            finally
            {
                Info.InfoList["_workspace"] = ProgramFixture.Owner;
            }
        }

        /// <summary>
        /// Reads Application.OpenForms, which belongs to the UI thread; in this file it is only
        /// called inside OnUi.
        /// </summary>
        private static Form[] Notices()
        {
            return Application.OpenForms.OfType<Form>().Where(form => form.Text == "Notice").ToArray();
        }

        [Fact]
        public void Page_KnownUserIsAnswered_UnknownUserDisconnected_OtherWorkspaceRefused()
        {
            // The CloudService knows one user only, so UserExists answers False for this one. The
            // program is expected to close the socket, which the Page's receive thread reports
            // through Closed.
            using (Page stranger = f.Page("mallory"))
            {
                stranger.Send("Save", new { filename = "by-mallory", table = "[]" });
                ProgramFixture.Wait(() => stranger.Closed, "the unknown user to be disconnected");
            }
            using (Page page = f.Page())
            {
                // who names the workspace a message is for; Lab-X is not the program's own, so
                // this Save must be refused. The HeartBeat echo after it is taken as the sign that
                // the Save was handled before the asserts below.
                page.Send("Save", new { filename = "by-other", table = "[]" }, "Lab-X");
                page.Send("HeartBeat", null);
                page.Next(s => s == "echo:");
            }
            Assert.Null(f.Recipe("by-mallory"));
            Assert.Null(f.Recipe("by-other"));
        }

        [Fact]
        public void Recipes_SaveLoadAndRemove()
        {
            using (Page page = f.Page())
            {
                page.Send("Save", new { filename = "r1", table = "[{\"Ar_flow\":\"20\"}]" });
                // Next removes each message it returns and keeps the others, so Saved,
                // LoadFilename and LoadGrid can be taken in this order whatever order they arrive
                // in.
                page.Next("Saved");
                Assert.Contains("r1", JArray.Parse((string)page.Next("LoadFilename")["data"]).Values<string>());
                Assert.Equal("[{\"Ar_flow\":\"20\"}]", (string)f.Recipe("r1")["Content"]);
                page.Next("LoadGrid");

                // LoadHistory with a bare file name brings the recipe back as a LoadGrid message
                // holding filename and grid.
                page.Send("LoadHistory", "r1");
                JToken grid = page.Next("LoadGrid")["data"];
                Assert.Equal("r1", (string)grid["filename"]);
                Assert.Equal("[{\"Ar_flow\":\"20\"}]", (string)grid["grid"]);

                // Removepage must delete the recipe in the cloud and answer the page with
                // Removepaged.
                page.Send("Removepage", "r1");
                page.Next("Removepaged");
                Assert.Null(f.Recipe("r1"));
            }
        }

        [Fact]
        public void History_SaveReplaceLoadAndDelete()
        {
            using (Page page = f.Page())
            {
                // Trace of the cloud's recipe h1, where Current is 1-based. An entry with no
                // current is appended, giving a History count of 1 and Current 1. With current 1
                // it replaces entry 1, leaving one entry with content [2]. With no current again
                // it appends, giving a count of 2 and Current 2.
                page.Send("SaveHistory", Entry("[1]", new JArray(), null));
                ProgramFixture.Wait(() => f.Recipe("h1")?["History"]?.Count() == 1 && (int)f.Recipe("h1")["Current"] == 1, "a first entry");
                JArray history = (JArray)f.Recipe("h1")["History"];

                page.Send("SaveHistory", Entry("[2]", history, 1));
                ProgramFixture.Wait(() => (string)f.Recipe("h1")["History"][0]["Content"] == "[2]", "the current entry replaced");
                history = (JArray)f.Recipe("h1")["History"];
                Assert.Single(history);

                page.Send("SaveHistory", Entry("[3]", history, null));
                ProgramFixture.Wait(() => f.Recipe("h1")["History"].Count() == 2 && (int)f.Recipe("h1")["Current"] == 2, "a second entry");
                history = (JArray)f.Recipe("h1")["History"];

                // Consumes the LoadGrid this page got for the second entry, so it cannot match a
                // later Next.
                page.Next("LoadGrid", m => (int)m["data"]["current"] == 2);
                using (Page other = f.Page())
                {
                    // A second page asks for entry 1 with an explicit index and must get that
                    // entry's grid, [2], with current 1.
                    other.Send(new JObject() { { "forwhat", "LoadHistory" }, { "filename", "h1" }, { "index", 1 } });
                    JToken grid = other.Next("LoadGrid", m => (int)m["data"]["current"] == 1)["data"];
                    Assert.Equal("[2]", grid["grid"].ToString(Formatting.None));
                }

                // Deleting entry 2 of 2 leaves one entry. Current falls back to 1, and the
                // recipe's Content becomes that entry's content, [2].
                page.Send("DeleteHistory", new JObject() { { "filename", "h1" }, { "history", history }, { "index", 2 } });
                ProgramFixture.Wait(() => f.Recipe("h1")["History"].Count() == 1, "the last entry deleted");
                Assert.Equal(1, (int)f.Recipe("h1")["Current"]);
                Assert.Equal("[2]", f.Recipe("h1")["Content"].ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Builds a SaveHistory payload for recipe h1; the timestamp is milliseconds since the Unix
        /// epoch. current is added only when given: null asks for a new entry, and a number names
        /// the 1-based entry to replace.
        /// </summary>
        private static JObject Entry(string table, JArray history, int? current)
        {
            JObject entry = new JObject()
            {
                { "filename", "h1" }, { "table", table }, { "history", history }, { "evaluation", "ok" }, { "model", "Fast (Cheap)" },
                { "score", 80 }, { "timestamp", DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds }, { "range", "within 1 day" }, { "prompt", "p" },
            };
            if (current != null) entry["current"] = current;
            return entry;
        }

        [Fact]
        public void AI_AnswersSavesRecipesAndReplacesTheConfigurationOnlyWhileStopped()
        {
            using (Page page = f.Page())
            {
                // The content is the AI's reply as JSON. Its Text reaches the page followed by two
                // line breaks (Hello becomes Hello\r\n\r\n), and its Recipe is saved to the cloud
                // as ai1.
                page.Send("GetAIResponse", new { content = "{\"Text\":\"Hello\",\"Recipe\":{\"Name\":\"ai1\",\"Recipe\":\"[{\\\"Ar_flow\\\":\\\"5\\\"}]\"}}", model = "m" });
                Assert.Equal("Hello\r\n\r\n", (string)page.Next("AIResponse")["data"]);
                ProgramFixture.Wait(() => f.Recipe("ai1") != null, "the AI's recipe to be saved");
                Assert.Equal("[{\"Ar_flow\":\"5\"}]", (string)f.Recipe("ai1")["Content"]);

                // The CloudService answers the AI interface with the Prompt it received as the
                // reply text. The result the page gets is therefore the prompt the program built,
                // which lets the test check that it names the recipe g1. The user's own prompt
                // comes back in a separate field.
                page.Send("SubmitHistory", new { filename = "g1", history = new JArray(), prompt = "hotter", model = "Fast (Cheap)", range = "within 1 day" });
                JToken generation = page.Next("RecipeGeneration")["data"];
                Assert.Contains("generate a recipe with the name of 'g1'", (string)generation["result"]);
                Assert.Equal("hotter", (string)generation["prompt"]);

                // A PyDriver reply must store the code per device in Info.CodeList. A
                // Configuration reply must rewrite Info.xml and Info.ClassList; here the config
                // adds a Heat class to the fixture's one.
                page.Send("GetAIResponse", new { content = new JObject() { { "Text", "driver" }, { "PyDriver", new JArray(new JObject() { { "Device", "Furnace" }, { "PyDriver", "print(1)" } }) } }.ToString(), model = "m" });
                page.Next("AIResponse");
                string config = ProgramFixture.Config.Replace("</M-Agents>", "<Class Name=\"Heat\">Heater_onoff</Class></M-Agents>");
                page.Send("GetAIResponse", new { content = new JObject() { { "Text", "cfg" }, { "Configuration", config } }.ToString(), model = "m" });
                Assert.Equal("cfg\r\n\r\n", (string)page.Next("AIResponse")["data"]);
                Assert.Contains("Heater_onoff", File.ReadAllText(f.InfoPath));
                Assert.Equal(new[] { "Heater_onoff" }, Info.ClassList["Heat"]);
                Assert.Equal("print(1)", Info.CodeList["Furnace"]);

                // While running, a new Configuration must be refused with the close-the-ports
                // message, and Info.xml must keep the Heat class. The finally block stops the
                // program so later tests start from the stopped state.
                f.OnUi(() => f.MainForm.RunButton.PerformClick());
                try
                {
                    page.Send("GetAIResponse", new { content = new JObject() { { "Text", "cfg" }, { "Configuration", ProgramFixture.Config } }.ToString(), model = "m" });
                    Assert.Contains("Please close the ports and try again!", (string)page.Next("AIResponse")["data"]);
                    Assert.Contains("Heater_onoff", File.ReadAllText(f.InfoPath));
                }
                finally
                {
                    f.OnUi(() => f.MainForm.StopButton.PerformClick());
                }
            }
        }

        [Fact]
        public void RunAndStop_ReachTheCloudAsRunningState()
        {
            f.OnUi(() => f.MainForm.RunButton.PerformClick());
            // The CloudService answers True only while some workspace has this machine's ClientIP
            // and RunningState true. Polling therefore shows when the Run and Stop clicks have
            // reached the cloud.
            ProgramFixture.Wait(() => CloudCore.IsLocalMachineRunning().Result == "True", "the cloud to see it running");
            f.OnUi(() => f.MainForm.StopButton.PerformClick());
            ProgramFixture.Wait(() => CloudCore.IsLocalMachineRunning().Result == "False", "the cloud to see it stopped");
        }

        [Fact]
        public void Modules_DataTableAndNoteBookReachThePage_PageRowsReachTheDataTable()
        {
            M_DataTable.DataTableButton dataTable = f.MainForm.ToolStrip.Items.OfType<M_DataTable.DataTableButton>().First();
            M_NoteBook.NoteBook noteBook = f.MainForm.ToolStrip.Items.OfType<M_NoteBook.NoteBook>().First();
            using (Page page = f.Page())
            {
                // Rows sent by the page must land in the DataTable module's Table.
                page.Send("DataTable", "[{\"Ar_flow\":\"20\"}]");
                ProgramFixture.Wait(() => f.OnUi(() => dataTable.Table.Rows.Count == 1 && (string)dataTable.Table.Rows[0]["Ar_flow"] == "20"), "the rows in the DataTable");

                f.OnUi(() => dataTable.PerformClick());
                ProgramFixture.Wait(() => f.OnUi(() => dataTable.Grid.Rows.Count > 0), "the grid to show the rows");
                // Two fake pages join WebSocket_Server.SocketList, and each removes itself when
                // sent to, so the rows go out while the list shrinks. The real page and both
                // leaving pages must still get them.
                LeavingPage[] leaving = { new LeavingPage(), new LeavingPage() };
                Array.ForEach(leaving, l => WebSocket_Server.SocketList[l] = new WebSocket_Server.wsState() { TimeTick = DateTime.Now.Ticks });
                // Editing a grid cell on the UI thread must send the changed rows back to the
                // page: Ar_flow 20 becomes 25.
                f.OnUi(() => dataTable.Grid[0, 0].Value = "25");
                Assert.Equal("[{\"Ar_flow\":\"25\"}]", (string)page.Next("DataTable")["data"]);
                ProgramFixture.Wait(() => leaving.All(l => l.Received != null), "every page, while pages leave, to get the rows");

                f.OnUi(() =>
                {
                    noteBook.PerformClick();
                    noteBook.NoteText.Text = "Growth at 950 C";
                    // Setting Text does not raise LostFocus, so the protected OnLostFocus is
                    // called by reflection. This makes the note box send its text as if the user
                    // had left it.
                    typeof(Control).GetMethod("OnLostFocus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(noteBook.NoteText, new object[] { EventArgs.Empty });
                });
                Assert.Equal("Growth at 950 C", (string)page.Next("NoteBook")["data"]);
            }
        }

        [Fact]
        public void Points_ReceiveSendCmdAndReachThePage()
        {
            // The point server is a private field of CloudCore; a TcpClient plays a point
            // connecting to its port.
            Socket_Server server = ProgramFixture.Private<Socket_Server>(f.Core, "Socket_Server");
            using (TcpClient point = new TcpClient("127.0.0.1", server.Port))
            using (Page page = f.Page())
            {
                // The echo shows the page is connected before the point's data is forwarded to
                // pages.
                page.Send("HeartBeat", null);
                page.Next(s => s == "echo:");
                // The server keys points by their remote end point, which is the client's local
                // end point, written as ip:port.
                string key = point.Client.LocalEndPoint.ToString();
                ProgramFixture.Wait(() => server.SocketList.ContainsKey(key), "the point to connect");
                using (Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    reset.Connect("127.0.0.1", server.Port);
                    string resetKey = reset.LocalEndPoint.ToString();
                    ProgramFixture.Wait(() => server.SocketList.ContainsKey(resetKey), "the second point to connect");
                    // Linger on with a zero timeout makes Close reset the connection instead of
                    // closing it gracefully. The server must then drop the reset point from
                    // SocketList.
                    reset.LingerState = new LingerOption(true, 0);
                    reset.Close();
                    ProgramFixture.Wait(() => !server.SocketList.ContainsKey(resetKey), "the reset point to be dropped");
                }
                // SendCmd writes the command to the point with that key. A single Read of up to 64
                // bytes is expected to return all 9 ASCII bytes of it.
                f.Core.SendCmd(key, "SET T 950");
                byte[] buffer = new byte[64];
                Assert.Equal("SET T 950", Encoding.ASCII.GetString(buffer, 0, point.GetStream().Read(buffer, 0, buffer.Length)));

                // Seven bytes from the point must reach the page as a Socket_Server message.
                point.GetStream().Write(Encoding.UTF8.GetBytes("T=949.5"), 0, 7);
                Assert.Equal("T=949.5", (string)page.Next("Socket_Server")["data"]);
            }
        }

        [Fact]
        public void Notes_TokenCacheComesFromTheCloud_TitleComesBackAsTheCloudAnswers_SectionsReachThePage()
        {
            // WebOneNoteBook.Load reports whether a token cache was found, and the test expects
            // that line in the cloud window's log. The fixture stored an Onenote_token for Lab-T
            // in the cloud, so found means the program fetched it and handed it on. The regex
            // captures the rest of the line up to CRLF.
            CloudForm cloudForm = ProgramFixture.Private<CloudForm>(f.CloudModule, "CloudForm");
            Func<Match> notebook = () => Regex.Match(f.OnUi(() => cloudForm.textlog.Text), "OneNote Lab-T: (.*)\r\n");
            ProgramFixture.Wait(() => notebook().Success, "the notebook to load");
            Assert.Equal("token cache found", notebook().Groups[1].Value);

            using (Page page = f.Page())
            {
                // The CloudService stores the data under the NoteTitleChange field and answers
                // with the same forwhat and data, which must come back to the page. The field
                // shows the id reached the cloud.
                page.Send("NoteTitleChange", new { notetitle = "Run 7", notetitle_id = "n7" });
                page.Next("NoteTitleChange", m => (string)m["data"]["notetitle"] == "Run 7");
                Assert.Equal("n7", (string)f.Field("NoteTitleChange")["notetitle_id"]);

                // Webpage_Load must list the notebook's sections: the one folder, Growth, that the
                // fixture made under OneNote/Lab-T. WebOneNoteBook.Load reads that folder relative
                // to the working directory.
                page.Send("Webpage_Load", "");
                JToken sections = page.Next("NoteSection")["data"]["list"];
                Assert.Equal(new[] { "Growth" }, sections.Select(s => (string)s["id"]));
            }
        }
    }
}
