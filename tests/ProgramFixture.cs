/*
 * Starts the program under test once for the whole Program collection. It prepares a temporary
 * working folder with Info.xml and a OneNote section folder, then starts the in-memory
 * CloudService with the Lab-T workspace already present. It runs Program.Main on its own STA
 * thread, waits until the program has registered its wsPort, and finds the Cloud module and its
 * CloudCore by reflection. Field and Recipe read the cloud's state under the lock its listener
 * uses, while OnUi and Wait let tests act on the UI thread and poll. Page and LeavingPage play web
 * pages, over a real WebSocket or placed directly in the server's list.
 */
using BasicTool;
using CloudServer;
using Fleck;
using Form_com;
using M_Cloud;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace M_Agents.Tests
{
    /// <summary>
    /// 程序只启动一次：云服务替身（地址取自 App.config 的 Cloud 设置）与 Program.Main 在其 UI 线程上
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public const string Workspace = "Lab-T";
        public const string Owner = "uid-T";
        /// <summary>
        /// The Info.xml the program starts with. workspace and _workspace equal Workspace and
        /// Owner, and groupkey and groupcode equal the values the CloudService is built with, so
        /// its checks pass. The Port and Class entries produce the PageUI columns CloudTests
        /// checks, and CloudTests also sends altered copies of this text.
        /// </summary>
        public const string Config = "<M-Agents><Info><workspace>Lab-T</workspace><_workspace>uid-T</_workspace>"
            + "<notebook>lab@example.org</notebook><cloud>Cloud</cloud><groupkey>test-key</groupkey><groupcode>test-code</groupcode>"
            + "<DriverPath>drivers</DriverPath></Info><Port Name=\"COM1\"><Device Name=\"Furnace\" Read=\"Temperature,Pressure\" /></Port>"
            + "<Class Name=\"Gas\">Ar_flow,H2_valve_onoff</Class></M-Agents>";
        public CloudService Cloud;
        public MainForm1 MainForm;
        public Cloud CloudModule;
        public CloudCore Core;
        public string InfoPath;

        public ProgramFixture()
        {
            // A fresh temporary folder per run becomes the working directory of the whole test
            // process. Relative paths, such as the OneNote/Lab-T/Growth section folder, then
            // resolve there.
            string dir = Path.Combine(Path.GetTempPath(), "m-agents-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "OneNote", Workspace, "Growth"));
            Directory.SetCurrentDirectory(dir);
            InfoPath = Path.Combine(dir, "Info.xml");
            File.WriteAllText(InfoPath, Config);

            // The address comes from the Cloud key of App.config's appSettings, so it must be a
            // prefix HttpListener accepts, ending in a slash.
            Cloud = new CloudService(ConfigInfo.GetConfigValue("Cloud"), "test-key", "test-code", new[] { "alice" });
            // Lab-T exists before the program starts, so Field can index it while waiting below
            // (Workspaces[Workspace] throws when missing). It also makes the program's
            // registration an update rather than an add.
            Cloud.Workspaces[Workspace] = new Workspace() { Owner = Owner };
            // With an Onenote_token set, GetOnenote_token answers with it instead of Error: No
            // Onenote_token; the notebook test relies on this.
            Cloud.Workspaces[Workspace].Fields["Onenote_token"] = Convert.ToBase64String(Encoding.UTF8.GetBytes("token-T"));
            Cloud.Start();
            // Program.Main runs the message loop and does not return, so it gets its own thread.
            // WinForms needs that thread in STA, and as a background thread it does not keep the
            // test process alive.
            Thread ui = new Thread(() => Program.Main(new[] { InfoPath })) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Ready once the main form is open and the program has sent its wsPort to the cloud;
            // JObject gives null for a field not yet set.
            Wait(() => Application.OpenForms.OfType<MainForm1>().Any() && Field("wsPort") != null, "the program to register");
            MainForm = Application.OpenForms.OfType<MainForm1>().First();
            // The Cloud module is taken as the target of the first handler on MainForm1's private
            // RunningStateChange delegate, so the cast only works while it is the first
            // subscriber.
            Delegate running = (Delegate)typeof(MainForm1).GetField("RunningStateChange", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(MainForm);
            CloudModule = (Cloud)running.GetInvocationList()[0].Target;
            Core = Private<CloudCore>(CloudModule, "cloudCore");
        }

        /// <summary>
        /// Takes the same lock the listener holds while answering, so a read never overlaps a
        /// request being handled. Gives null for a field not set.
        /// </summary>
        public JToken Field(string name)
        {
            lock (Cloud.Workspaces)
            {
                return Cloud.Workspaces[Workspace].Fields[name];
            }
        }

        /// <summary>
        /// Null when the recipe does not exist; otherwise the JObject held in the CloudService is
        /// returned.
        /// </summary>
        public JObject Recipe(string name)
        {
            lock (Cloud.Workspaces)
            {
                JObject recipe;
                Cloud.Workspaces[Workspace].Recipes.TryGetValue(name, out recipe);
                return recipe;
            }
        }

        /// <summary>
        /// Reads a private instance field by name. GetField on the runtime type does not find
        /// private fields declared in base classes, and a wrong name gives null and then a
        /// NullReferenceException.
        /// </summary>
        public static T Private<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        /// <summary>
        /// Control.Invoke runs the function on the UI thread, waits for it and returns its result
        /// as object. An exception thrown there comes back to the caller.
        /// </summary>
        public T OnUi<T>(Func<T> f)
        {
            return (T)MainForm.Invoke(f);
        }

        public void OnUi(Action a)
        {
            MainForm.Invoke(a);
        }

        /// <summary>
        /// Polls every 50 ms for up to 15 seconds, then fails the test with a message naming what
        /// it waited for. A condition that is already true returns at once.
        /// </summary>
        public static void Wait(Func<bool> done, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Connects to the port the program registered in the cloud; the default user is the one
        /// the CloudService knows.
        /// </summary>
        public Page Page(string user = "alice")
        {
            return new Page((int)Field("wsPort"), user);
        }

        /// <summary>
        /// Only the cloud's listener is closed; the program's UI thread is a background thread and
        /// ends with the process.
        /// </summary>
        public void Dispose()
        {
            Cloud.Dispose();
        }
    }

    /// <summary>
    /// Every test class marked with this collection shares one ProgramFixture, created before the
    /// first of them and disposed after the last.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// 扮演网页的 WebSocket 客户端
    /// </summary>
    public class Page : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();
        /// <summary>
        /// Filled by the receive thread and emptied by Next, so every access takes its lock.
        /// </summary>
        private readonly List<string> received = new List<string>();
        private readonly string user;
        public bool Closed;

        public Page(int port, string user)
        {
            this.user = user;
            // The connection is made before the receive thread starts, so no message can be
            // missed.
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + port), CancellationToken.None).Wait();
            new Thread(Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            // Parts of one message are gathered into a 1 MiB buffer until EndOfMessage. A Close
            // frame or any error ends the loop, and Closed then tells tests the program dropped
            // the connection.
            byte[] buffer = new byte[1 << 20];
            try
            {
                while (true)
                {
                    int count = 0;
                    WebSocketReceiveResult r;
                    do
                    {
                        r = socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None).Result;
                        count += r.Count;
                    } while (!r.EndOfMessage);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    lock (received)
                    {
                        received.Add(Encoding.UTF8.GetString(buffer, 0, count));
                    }
                }
            }
            catch (Exception)
            {
            }
            Closed = true;
        }

        public void Send(JObject jo, string who = ProgramFixture.Workspace)
        {
            // Every message carries who, the target workspace (the fixture's by default), and the
            // page's user; the refusal tests depend on both.
            jo["who"] = who;
            jo["user"] = user;
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(jo.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void Send(string forwhat, object data, string who = ProgramFixture.Workspace)
        {
            // For example, Send("LoadHistory", "r1") sends forwhat LoadHistory, data r1, who Lab-T
            // and the user. Null data is sent as JSON null.
            Send(new JObject() { { "forwhat", forwhat }, { "data", data == null ? null : JToken.FromObject(data) } }, who);
        }

        /// <summary>
        /// 取出第一条满足条件的消息，未到则等待
        /// </summary>
        public string Next(Func<string, bool> match)
        {
            // Searches every message received so far, removes the first match and returns it, so
            // each message is taken once and the rest wait for later calls. After 15 seconds
            // without a match the test fails.
            string found = null;
            ProgramFixture.Wait(() =>
            {
                lock (received)
                {
                    found = received.FirstOrDefault(match);
                    return found != null && received.Remove(found);
                }
            }, "a message to the page");
            return found;
        }

        public JObject Next(string forwhat, Func<JObject, bool> match = null)
        {
            // Only text starting with { is parsed, so plain messages such as echo: are skipped;
            // the message is parsed again for each check.
            return JObject.Parse(Next(s => s.StartsWith("{") && (string)JObject.Parse(s)["forwhat"] == forwhat && (match == null || match(JObject.Parse(s)))));
        }

        public void Dispose()
        {
            try
            {
                // The close waits at most 2 seconds and its errors are ignored, as when the
                // program has already closed the connection.
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// 收到消息时离开的网页：Send 中把自己移出 SocketList
    /// </summary>
    public class LeavingPage : IWebSocketConnection
    {
        /// <summary>
        /// The last message the program sent to this page.
        /// </summary>
        public string Received;
        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<Exception> OnError { get; set; }
        public bool IsAvailable { get { return true; } }
        public IWebSocketConnectionInfo ConnectionInfo { get { return null; } }

        public Task Send(string message)
        {
            Received = message;
            // Removing itself from WebSocket_Server.SocketList during Send changes the list while
            // the program is still sending to it.
            WebSocket_Server.SocketList.TryRemove(this, out _);
            return Task.CompletedTask;
        }

        public void Close()
        {
        }
    }
}
