/*
 * Routes JSON commands from the web page by their forwhat field to handlers inherited from
 * LabClient, and sends replies and log text out through its overrides. Any forwhat not listed goes
 * to CloudCore.TextHandler together with the data as text.
 */
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace M_Cloud
{
    /// <summary>
    /// 实验室客户端：处理网页发来的命令
    /// </summary>
    public class CVD : LabClient
    {
        public event ShowMsgHandle ShowMsg;

        public CVD(string clientName) : base(clientName)
        {
        }

        public override void ShowMessage(object msg)
        {
            ShowMsg?.Invoke(msg);
        }

        public override Task ToWebPage(JObject jo)
        {
            return wssend(jo);
        }

        public override void Webpage_Load(string text)
        {
            LoadPage();
        }

        /// <summary>
        /// 按 forwhat 分派网页命令，其余交给父模块
        /// </summary>
        public override void ToLabClient(JObject jo)
        {
            string forwhat = (string)jo["forwhat"];
            // Handlers that take text get data as a string. Handlers that cast jo["data"] to
            // JObject need an object there, because a string value fails that cast.
            string data = jo["data"]?.ToString();
            switch (forwhat)
            {
                case "Webpage_Load":
                    Webpage_Load(data);
                    break;
                case "LoadHistory":
                    LoadHistory(jo);
                    break;
                case "Save":
                    saveRecipe(data);
                    break;
                case "SaveHistory":
                    SaveHistory((JObject)jo["data"]);
                    break;
                case "SubmitHistory":
                    SubmitHistory((JObject)jo["data"]);
                    break;
                case "DeleteHistory":
                    DeleteHistory((JObject)jo["data"]);
                    break;
                case "Removepage":
                    removepage(data);
                    break;
                case "GetAIResponse":
                    getAIResponse((JObject)jo["data"]);
                    break;
                case "NoteTitleChange":
                // Both note events share one handler and get the whole message, forwhat included.
                case "NoteChange":
                    Forward_Backward(jo);
                    break;
                default:
                    // Unlisted commands, "DataTable" among them, reach this hook with their
                    // forwhat and the data text.
                    CloudCore.TextHandler?.Invoke(forwhat, data);
                    break;
            }
        }
    }
}
