/*
 * Connects browser pages, held in the shared WebSocket_Server.SocketList, with a cloud recipe
 * store. Page requests become CloudCore.CloudRequestAsync calls, and the results are broadcast
 * back to the connected pages as JSON objects tagged with "forwhat" and "who" through wssend. Each
 * recipe carries a history array and a one-based "Current" index; the load, save, delete and
 * history operations rewrite that pair and then reload the recipe list, the grid and the note
 * sections. A heartbeat loop started in the constructor broadcasts every timeout seconds and
 * closes sockets whose recorded tick has grown too old. A notebook (webbook) is started on a
 * worker task, and its section names plus the note fields are pushed to the pages.
 */
using Devices;
using Fleck;
using Infos;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OneNoteWR;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace M_Cloud
{
    /// <summary>
    /// Subclasses supply the four abstract members; the base class holds the heartbeat task, the
    /// notebook and the current note fields.
    /// </summary>
    public abstract class LabClient : IDisposable
    {
        /// <summary>
        /// Cancelled only in Dispose; the heartbeat loop checks it once per second while it sleeps.
        /// </summary>
        private CancellationTokenSource cancel_HeartBeat;
        private Task HeartBeat;
        /// <summary>
        /// Called with (message, model, "webpage") and awaited for the reply text; it must be
        /// assigned before SubmitHistory or getAIResponse runs.
        /// </summary>
        public Form_com.AIstart AIstart;
        protected WebOneNoteBook webbook;
        /// <summary>
        /// These note fields are cleared at each recipe load, refilled from the recipe's Archive or
        /// by FileSaved, and reported back to the cloud in SaveArchive.
        /// </summary>
        protected string notesection;
        protected string notetitle;
        protected string notetitle_id;
        protected string note;
        protected string note_id;
        /// <summary>
        /// Only a change of value acts: false to true starts the notebook on a worker task, and
        /// true to false disposes it and drops the reference; setting the same value again only
        /// stores it.
        /// </summary>
        public bool SaveToOnenote
        {
            get
            {
                return _SaveToOnenote;
            }
            set
            {
                if (!_SaveToOnenote && value)//设置参数为true
                {
                    Task.Run(() => Start_NoteBook());
                }
                else if (_SaveToOnenote && !value)//设置参数为false
                {
                    webbook?.Dispose();
                    webbook = null;
                }
                _SaveToOnenote = value;
            }
        }
        public string ClientName = "";
        /// <summary>
        /// Starts as true and the setter is not virtual, so the constructor always starts the
        /// notebook.
        /// </summary>
        private bool _SaveToOnenote = true;
        public string DataGridFileName = "";
        protected string user = "";
        /// <summary>
        /// Heartbeat period in seconds; a socket is closed once its tick is more than twice this
        /// old, 600 seconds.
        /// </summary>
        private readonly int timeout = 300;
        public LabClient(string clientName)
        {
            ClientName = clientName;
            // Not awaited, so DataGridFileName may still be empty when the constructor returns; it
            // is filled in once the cloud answers.
            LoadArchive();
            if (SaveToOnenote)
            {
                Task.Run(() => Start_NoteBook());
            }
            cancel_HeartBeat = new CancellationTokenSource();
            // The task is bound to the token and started explicitly; cancelling the token in
            // Dispose ends the loop.
            HeartBeat = new Task(HearBeats, cancel_HeartBeat.Token);
            HeartBeat.Start();
        }
        /// <summary>
        /// Each round gathers the stale sockets first, closes and removes them in a second pass,
        /// broadcasts a HeartBeat and then sleeps for timeout seconds.
        /// </summary>
        private void HearBeats()
        {
            while (!cancel_HeartBeat.IsCancellationRequested)
            {
                List<IWebSocketConnection> list = new List<IWebSocketConnection>();
                foreach (KeyValuePair<IWebSocketConnection, WebSocket_Server.wsState> sock in WebSocket_Server.SocketList)
                {
                    // Ticks are 100 ns units, converted here to seconds: a tick 650 seconds old
                    // gives 650 > 600 and the socket is closed, while one 590 seconds old survives
                    // until the next round, 300 seconds later.
                    if (new TimeSpan(DateTime.Now.Ticks - sock.Value.TimeTick).TotalSeconds > timeout * 2)
                    {
                        list.Add(sock.Key);
                    }
                }
                foreach (IWebSocketConnection sock in list)
                {
                    // Built before Close and removal, so the log line still names the peer.
                    string adress = sock.ConnectionInfo.ClientIpAddress + ":" + sock.ConnectionInfo.ClientPort.ToString();
                    sock.Close();
                    ShowMessage("HeartBeat_Response Timeout: " + adress + " closed");
                    WebSocket_Server.SocketList.TryRemove(sock, out _);
                }
                list.Clear();
                JObject jo = new JObject();
                jo.Add("forwhat", "HeartBeat");
                // Not awaited; wssend adds "who" = ClientName before sending.
                wssend(jo);
                // Sleeping in one-second slices lets cancellation take effect within about a
                // second instead of after the full 300.
                for (int i = 0; i < timeout; i++)
                {
                    Thread.Sleep(1000);
                    if (cancel_HeartBeat.IsCancellationRequested)
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Receives every status and error line from this class, including lines from background
        /// tasks and from the notebook's ShowMsg event.
        /// </summary>
        public abstract void ShowMessage(object msg);
        public abstract Task ToWebPage(JObject jo);
        public abstract void ToLabClient(JObject jo);
        public abstract void Webpage_Load(string text);
        /// <summary>
        /// Each of the five keys must be present, because a missing key yields null and ToString
        /// then throws; saveRecipe calls this only when "notesection" exists.
        /// </summary>
        private void FileSaved(JObject jo)
        {
            notesection = jo["notesection"].ToString();
            notetitle = jo["notetitle"].ToString();
            notetitle_id = jo["notetitle_id"].ToString();
            note = jo["note"].ToString();
            note_id = jo["note_id"].ToString();
        }
        /// <summary>
        /// Stores the current tick, so the heartbeat's age check starts from now; a socket that is
        /// already known keeps its old tick.
        /// </summary>
        public void AddWebPage(IWebSocketConnection socket)
        {
            if (!WebSocket_Server.SocketList.ContainsKey(socket))
            {
                WebSocket_Server.SocketList.TryAdd(socket, new WebSocket_Server.wsState()
                {
                    TimeTick = DateTime.Now.Ticks
                });
            }
        }
        /// <summary>
        /// Removing a socket that is not in the list does nothing.
        /// </summary>
        public void RemoveWebPage(IWebSocketConnection socket)
        {
            if (WebSocket_Server.SocketList.ContainsKey(socket))
            {
                WebSocket_Server.SocketList.TryRemove(socket, out _);
            }
        }
        /// <summary>
        /// Adds "who" unless the caller set it, which changes the passed object, and serialises the
        /// object once. It then awaits a send of the same text to each available socket in turn. A
        /// socket that throws is reported and skipped, so the others still receive the message.
        /// </summary>
        protected async Task wssend(JObject jo)
        {
            try
            {
                if (!jo.ContainsKey("who"))
                {
                    jo.Add("who", ClientName);
                }
                string msg = jo.ToString();
                foreach (IWebSocketConnection sock in WebSocket_Server.SocketList.Keys)
                {
                    try
                    {
                        if (sock.IsAvailable)
                        {
                            await sock.Send(msg);
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowMessage("wssend: " + ex.Message);
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Three independent refreshes: the recipe list, the grid for DataGridFileName and the note
        /// sections. The two async calls are not awaited, so their messages can reach pages in any
        /// order.
        /// </summary>
        protected void LoadPage()
        {
            LoadFilename();
            JObject wjo = new JObject();
            wjo.Add("filename", DataGridFileName);
            LoadHistory(wjo);
            LoadNoteSection();
        }
        /// <summary>
        /// The raw response string is forwarded unchanged as "data"; on a cloud error nothing is
        /// sent.
        /// </summary>
        protected async Task LoadFilename()
        {
            JObject jo = new JObject();
            jo.Add("forwhat", "GetRecipeList");
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            jo = new JObject();
            jo.Add("forwhat", "LoadFilename");
            jo.Add("data", response);
            await wssend(jo);
        }
        /// <summary>
        /// The recipe name comes from "filename" when that key is present, and from "data"
        /// otherwise. With an "index" key, the grid comes from that one-based history entry;
        /// without one, it comes from the recipe's Content and Current.
        /// </summary>
        protected async Task LoadHistory(JObject wjo)
        {
            string name;
            if (wjo.ContainsKey("filename"))
            {
                name = (string)wjo["filename"];
            }
            else
            {
                name = (string)wjo["data"];
            }
            JObject jo = new JObject()
            {
                { "forwhat", "GetRecipe" },
                { "Name", name }
            };
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            JObject wjo2 = new JObject();
            // Cleared first, so a recipe without an Archive does not keep the previous recipe's
            // note fields.
            notesection = notetitle = notetitle_id = note = note_id = null;
            try
            {
                JObject jo2 = JsonConvert.DeserializeObject<JObject>(response);
                string history = (string)jo2["History"];
                JArray history_jo = new JArray();
                // A stored History equal to the string "null" means no history, and history_jo
                // stays empty.
                if (history != "null")
                {
                    history_jo = (JArray)JToken.Parse(history);
                }
                if (wjo.ContainsKey("index"))
                {
                    // Index 1 reads history_jo[0]; that entry's Content is itself a JSON string
                    // and is parsed into the grid.
                    wjo2.Add("grid", JToken.Parse((string)history_jo[(int)wjo["index"] - 1]["Content"]));
                    wjo2.Add("current", wjo["index"]);
                }
                else
                {
                    wjo2.Add("grid", jo2["Content"]);
                    wjo2.Add("current", jo2["Current"]);
                }
                // The raw History string is parsed again here, so "null" is sent to the page as a
                // JSON null.
                wjo2.Add("history", JToken.Parse(history));
                try
                {
                    notesection = jo2["Archive"]["notesection"].ToString();
                    notetitle = jo2["Archive"]["notetitle"].ToString();
                    notetitle_id = jo2["Archive"]["notetitle_id"].ToString();
                    note = jo2["Archive"]["note"].ToString();
                    note_id = jo2["Archive"]["note_id"].ToString();
                }
                catch { }
            }
            catch
            {
                // A response that does not fit the object shape above is read as a bare array and
                // sent as the grid, without history or current.
                wjo2.Add("grid", JsonConvert.DeserializeObject<JArray>(response));
            }
            wjo2.Add("filename", name);
            jo = new JObject();
            jo.Add("forwhat", "LoadGrid");
            jo.Add("data", wjo2);
            await wssend(jo);
            // The name is set only after the grid has been sent, then persisted by SaveArchive,
            // which also reports the note title and the note.
            DataGridFileName = name;
            SaveArchive();
        }
        /// <summary>
        /// Expects JSON text holding filename and table; the note fields are stored as Archive only
        /// when notesection is present. Being async void, it cannot be awaited by callers.
        /// </summary>
        protected async void saveRecipe(string text)
        {
            JObject wjo = JsonConvert.DeserializeObject<JObject>(text);
            string name = wjo["filename"].ToString();
            string table = wjo["table"].ToString();
            JObject jo = new JObject()
            {
                {"forwhat","UpdateRecipe" },
                {"Name",name },
                {"Content",table },
            };
            if (wjo.ContainsKey("notesection"))
            {
                jo.Add("Archive", new JObject
                {
                    { "notesection", wjo["notesection"] },
                    { "notetitle", wjo["notetitle"] },
                    { "notetitle_id", wjo["notetitle_id"] },
                    { "note", wjo["note"] },
                    { "note_id", wjo["note_id"] },
                });
                FileSaved(wjo);
            }
            // Sent before the cloud update is issued; only the reload below depends on the update
            // succeeding.
            wjo = new JObject() { { "forwhat", "Saved" } };
            await wssend(wjo);
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            ShowMessage(name + "已保存");
            DataGridFileName = name;
            LoadPage();
        }
        /// <summary>
        /// Filters the history by age, builds a prompt and awaits AIstart, then broadcasts the
        /// reply together with the original prompt as RecipeGeneration. Any exception is reported
        /// through ShowMessage, and nothing is sent.
        /// </summary>
        protected async void SubmitHistory(JObject jo)
        {
            try
            {
                // A missing or unrecognised model label keeps this default.
                string model = "Claude3 Haiku";
                string model_name = (string)jo["model"];
                switch (model_name)
                {
                    case "Fast (Cheap)":
                        model = "Claude3 Haiku";
                        break;
                    case "Balanced (Moderate)":
                        model = "Claude3 Sonnet";
                        break;
                    case "Accurate (Expensive)":
                        model = "Claude3 Opus";
                        break;
                }
                string name = jo["filename"].ToString();
                // Milliseconds since the Unix epoch; each entry's TimeStamp must use the same
                // unit.
                double timestamp = DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
                JArray history_array = new JArray();
                foreach (JObject history_jo in (JArray)jo["history"])
                {
                    // With "within 3 days" the limit is 259,200,000 ms, so an entry 2 days old is
                    // kept and one 4 days old is dropped. An unrecognised range keeps every entry
                    // stamped after the epoch.
                    if (timestamp - (double)history_jo["TimeStamp"] < getTimeStampRange((string)jo["range"]))
                    {
                        history_array.Add(new JObject() {
                            { "Recipe", history_jo["Content"] },
                            { "Score", history_jo["Score"] }, });
                    }
                }
                string history = history_array.ToString();
                string prompt = (string)jo["prompt"];
                string message;
                // Three prompt forms: with the kept history, with only a name, or with neither;
                // only an empty filename counts as having no name.
                if (history_array.Count > 0)
                {
                    message = "\r\nThe following Recipe history that is an array of \r\n1. Content: the recipe;\r\n2. Evaluation: the evaluation of the corresponding recipe, in which the score is in a range of 0 to 100.\r\n"
                        + history + "\r\nAccording this Recipe history and the following prompt, please use Bayesian optimization to generate a better recipe with the name of '" + name + "'.\r\nPrompt: " + prompt;
                }
                else if (name != "")
                {
                    message = "\r\nAccording the following prompt, please generate a recipe with the name of '" + name + "'.\r\nPrompt: " + prompt;
                }
                else
                {
                    message = "\r\nAccording the following prompt, please generate a recipe.\r\nPrompt: " + prompt;
                }
                string res = await AIstart(message, model, "webpage");
                jo = new JObject()
                {
                        { "forwhat", "RecipeGeneration" },
                        { "data", new JObject(){ { "result",res},{ "prompt",prompt} } }
                };

                await wssend(jo);
            }
            catch (Exception ex)
            {
                ShowMessage(ex.ToString());
            }
        }
        /// <summary>
        /// Builds one history entry from the page fields. The entry either overwrites the one-based
        /// "current" slot or is appended and becomes current. The table also replaces the recipe's
        /// Content.
        /// </summary>
        protected async void SaveHistory(JObject jo)
        {
            string name = jo["filename"].ToString();
            string table = jo["table"].ToString();
            JObject jo2 = new JObject()
            {
                { "Content", jo["table"]},
                { "Evaluation", jo["evaluation"]},
                { "Model", jo["model"]},
                { "Score", jo["score"]},
                { "TimeStamp", jo["timestamp"]},
                { "Range", jo["range"]},
                { "Prompt", jo["prompt"]},
            };
            JArray jArray = (JArray)jo["history"];
            int index;
            if (jo.ContainsKey("current"))
            {
                index = (int)jo["current"];
                // A current of zero or less aborts without saving. Current 2 overwrites jArray[1];
                // with no current, a 3-entry history gets a fourth entry and Current becomes 4.
                if (index <= 0)
                {
                    return;
                }
                jArray[index - 1] = jo2;
            }
            else
            {
                jArray.Add(jo2);
                index = jArray.Count;
            }
            JObject jo3 = new JObject()
            {
                {"forwhat","UpdateRecipe" },
                {"Name",name },
                {"Content",table },
                { "History", jArray},
                { "Current", index},
            };
            jo = new JObject() { { "forwhat", "Saved" } };
            await wssend(jo);
            string response = await CloudCore.CloudRequestAsync("post", jo3.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            ShowMessage(name + " New history");
            DataGridFileName = name;
            LoadPage();
        }
        /// <summary>
        /// After a successful delete, pages receive Removepaged and a fresh recipe list; the grid
        /// is not reloaded here.
        /// </summary>
        protected async Task removepage(string name)
        {
            JObject jo = new JObject
            {
                { "forwhat", "DeleteRecipe" },
                { "Name", name }
            };
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            jo = new JObject() { { "forwhat", "Removepaged" } };
            await wssend(jo);
            LoadFilename();
        }
        /// <summary>
        /// Removes the one-based entry and keeps the same position unless the last entry was
        /// removed. The entry now at that position supplies the recipe Content. An index of 0 or
        /// less does nothing.
        /// </summary>
        protected async Task DeleteHistory(JObject wjo)
        {
            JArray history = (JArray)wjo["history"];
            int index = (int)wjo["index"];
            if (index > 0)
            {
                history.Remove(history[index - 1]);
                // With 3 entries, deleting index 3 leaves 2 entries and Current moves to 2;
                // deleting index 2 keeps Current at 2, which is now the former third entry;
                // deleting the only entry gives Current 0 and an empty Content array.
                if (history.Count < index)
                {
                    index--;
                }
                JToken t = new JArray();
                if (index > 0)
                {
                    t = JToken.Parse((string)history[index - 1]["Content"]);
                }
                JObject jo = new JObject()
                {
                    { "forwhat", "UpdateRecipe" },
                    { "Name", wjo["filename"] },
                    { "Content", t },
                    { "History", history },
                    { "Current", index },
                };
                JObject wjo2 = new JObject() { { "forwhat", "Saved" } };
                await wssend(wjo2);
                string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
                if (CloudCore.CloudInError(response))
                {
                    return;
                }
                ShowMessage(wjo["filename"]?.ToString() + " Delete history");
                DataGridFileName = (string)wjo["filename"];
                LoadPage();
            }
        }
        /// <summary>
        /// Subscribes to the events before loading, so messages and section refreshes raised during
        /// Load reach the pages. The worker thread is blocked, polling the static start flag every
        /// 500 ms, until it turns true.
        /// </summary>
        protected async Task Start_NoteBook()
        {
            webbook = new WebOneNoteBook(ClientName);
            webbook.ShowMsg += ShowMessage;
            webbook.SectionsRefreshed += LoadNoteSection;
            try
            {
                while (!WebOneNote.IsStarted)
                {
                    Thread.Sleep(500);
                }
                await webbook.Load();
            }
            catch (Exception ex)
            {
                ShowMessage("Start_NoteBook: " + ex.Message);
            }
        }
        /// <summary>
        /// Each section key is sent as both id and text, together with the selected notesection;
        /// with no notebook the list is empty, but the message is still sent.
        /// </summary>
        private async void LoadNoteSection()
        {
            JObject jo = new JObject();
            JArray jsa = new JArray();
            if (webbook != null)
            {
                foreach (string s in webbook.Sections.Keys)
                {
                    JObject j = new JObject
                    {
                        { "id", s },
                        { "text", s }
                    };
                    jsa.Add(j);
                }
            }
            jo.Add("list", jsa);
            jo.Add("notesection", notesection);
            JObject wjo = new JObject();
            wjo.Add("forwhat", "NoteSection");
            wjo.Add("data", jo);
            await wssend(wjo);
        }
        /// <summary>
        /// Any failure, including a missing datagridfilename key, is swallowed and leaves
        /// DataGridFileName unchanged.
        /// </summary>
        private async Task LoadArchive()
        {
            try
            {
                JObject jo = new JObject
                {
                    { "forwhat", "GetArchive" }
                };
                string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
                if (CloudCore.CloudInError(response))
                {
                    return;
                }
                jo = JsonConvert.DeserializeObject<JObject>(response);
                DataGridFileName = jo["datagridfilename"].ToString();
            }
            catch { }
        }
        /// <summary>
        /// Makes three cloud calls in order: store the workspace file name, then report the note
        /// title, then the note. Each successful reply is forwarded to the pages, and the section
        /// list goes last. A failed first call stops everything; a failure in either later call
        /// skips only that call.
        /// </summary>
        public virtual async void SaveArchive()
        {
            JObject ajo = new JObject
            {
                ["datagridfilename"] = DataGridFileName
            };
            JObject jo = new JObject()
            {
                { "forwhat", "UpdateWorkspace" },
                { "Archive", ajo }
            };
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            ajo = new JObject()
            {
                { "notetitle",notetitle },
                { "notetitle_id",notetitle_id }
            };
            jo = new JObject() { { "forwhat", "NoteTitleChange" }, { "data", ajo } };
            response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (!CloudCore.CloudInError(response))
            {
                jo = JsonConvert.DeserializeObject<JObject>(response);
                await wssend(jo);
            }
            ajo = new JObject()
            {
                { "note",note },
                { "note_id",note_id }
            };
            jo = new JObject() { { "forwhat", "NoteChange" }, { "data", ajo } };
            response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (!CloudCore.CloudInError(response))
            {
                jo = JsonConvert.DeserializeObject<JObject>(response);
                await wssend(jo);
            }
            LoadNoteSection();
        }
        /// <summary>
        /// Passes the page request to the cloud unchanged and broadcasts the parsed reply, which
        /// must be a JSON object.
        /// </summary>
        public virtual async void Forward_Backward(JObject jo)
        {
            string response = await CloudCore.CloudRequestAsync("post", jo.ToString());
            if (CloudCore.CloudInError(response))
            {
                return;
            }
            jo = JsonConvert.DeserializeObject<JObject>(response);
            await wssend(jo);
        }
        /// <summary>
        /// Sends the text and model name straight to AIstart, without the label mapping used in
        /// SubmitHistory.
        /// </summary>
        public async void getAIResponse(JObject jo)
        {
            string message = (string)jo["content"];
            string model = (string)jo["model"];
            string res = await AIstart(message, model, "webpage");
            jo = new JObject()
            {
                { "forwhat", "AIResponse" },
                { "data", res }
            };
            await wssend(jo);
        }
        /// <summary>
        /// Converts a range label to milliseconds; for example, "within 1 week" gives 7 ×
        /// 86,400,000 = 604,800,000. A month counts as 30 days and a year as 365.
        /// </summary>
        private double getTimeStampRange(string range)
        {
            int days;
            switch (range)
            {
                case "within 1 day":
                    days = 1;
                    break;
                case "within 3 days":
                    days = 3;
                    break;
                case "within 1 week":
                    days = 7;
                    break;
                case "within 2 weeks":
                    days = 14;
                    break;
                case "within 1 month":
                    days = 30;
                    break;
                case "within 3 months":
                    days = 90;
                    break;
                case "within 6 months":
                    days = 180;
                    break;
                case "within 1 year":
                    days = 365;
                    break;
                default:
                    // An unknown label returns the time since the epoch, which spans every
                    // timestamp stamped after the epoch.
                    return DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            }
            return days * 24.0 * 60 * 60 * 1000;
        }
        /// <summary>
        /// Releases the notebook and cancels the heartbeat, which returns within about a second;
        /// the task itself is not awaited.
        /// </summary>
        public void Dispose()
        {
            webbook?.Dispose();
            cancel_HeartBeat.Cancel();
        }
    }
}
