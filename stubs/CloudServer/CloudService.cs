// 替身 (stand-in): 云服务的一个小型可运行替代，独立的 HTTP 程序，状态保存在内存中。
// 它回答 CloudCore.CloudRequestAsync 发出的请求（UserData 与 aiInterface），按请求内容真实处理；
// 语言模型无法获得，AI 的回答就是收到的 Prompt。
// 用法：CloudServer.exe <address> <group key> <group code> <user>...
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace CloudServer
{
    /// <summary>
    /// 一个工作区：所有者（_Workspace）、字段与配方
    /// </summary>
    public class Workspace
    {
        public string Owner;
        public JObject Fields = new JObject();
        public Dictionary<string, JObject> Recipes = new Dictionary<string, JObject>();
    }

    /// <summary>
    /// 云服务替身
    /// </summary>
    public class CloudService : IDisposable
    {
        #region 数据
        private readonly HttpListener listener = new HttpListener();
        private readonly string groupKey;
        private readonly string groupCode;
        private readonly List<string> users;
        /// <summary>
        /// 工作区名 -> 工作区
        /// </summary>
        public Dictionary<string, Workspace> Workspaces = new Dictionary<string, Workspace>();
        #endregion

        public CloudService(string address, string groupKey, string groupCode, IEnumerable<string> users)
        {
            listener.Prefixes.Add(address);
            this.groupKey = groupKey;
            this.groupCode = groupCode;
            this.users = users.ToList();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: CloudServer.exe <address> <group key> <group code> <user>...");
                return;
            }
            new CloudService(args[0], args[1], args[2], args.Skip(3)).Start();
            Console.WriteLine("Cloud stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string answer;
                try
                {
                    JObject jo = JObject.Parse(body);
                    lock (Workspaces)
                    {
                        answer = Answer(context.Request.Url.AbsolutePath, context.Request.Headers, jo);
                    }
                    Console.WriteLine("{0} {1}: {2}{3}", jo["forwhat"], context.Request.Headers["Workspace"], answer.Length > 60 ? answer.Substring(0, 60) : answer, jo["wsPort"] == null ? "" : " (wsPort " + jo["wsPort"] + ")");
                }
                catch (Exception e)
                {
                    answer = "Error: " + e.Message;
                }
                byte[] data = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "text/plain; charset=utf-8";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// 处理一个请求，返回回答
        /// </summary>
        private string Answer(string path, NameValueCollection headers, JObject jo)
        {
            if (headers["GroupKey"] != groupKey) return "Error: Unknown GroupKey";
            if (headers["GroupCode"] != groupCode) return "Error: BadGroupCode";
            string forwhat = (string)jo["forwhat"];
            string name = headers["Workspace"];
            string owner = headers["_Workspace"];
            if (path.EndsWith("/aiInterface"))
            {
                if (forwhat != "GetAIResponse") return "Error: Unknown request " + forwhat;
                JObject text = new JObject() { { "type", "text" }, { "text", jo["Prompt"] } };
                return new JObject() { { "content", new JArray() { text } } }.ToString(Formatting.None);
            }
            Workspace workspace;
            Workspaces.TryGetValue(name ?? "", out workspace);
            switch (forwhat)
            {
                case "UpdateWorkspace":
                    if (workspace != null && workspace.Owner != owner) return "Error: Workspace " + name + " existed";
                    string answer = workspace == null ? "Added" : "Updated";
                    if (workspace == null) Workspaces[name] = workspace = new Workspace() { Owner = owner };
                    foreach (string field in new[] { "ClientIP", "wsPort", "PageUI", "RunningState", "Archive", "Onenote_token" })
                    {
                        if (jo[field] != null) workspace.Fields[field] = jo[field];
                    }
                    return answer;
                case "UserExists":
                    return users.Contains((string)jo["Name"]).ToString();
                case "IsLocalMachineRunning":
                    return Workspaces.Values.Any(w => (string)w.Fields["ClientIP"] == (string)jo["ClientIP"] && (bool?)w.Fields["RunningState"] == true).ToString();
                case "RemoveWorkspace":
                    Workspace removed;
                    if (!Workspaces.TryGetValue((string)jo["Name"] ?? "", out removed) || removed.Owner != owner) return "Error: Unknown workspace " + jo["Name"];
                    Workspaces.Remove((string)jo["Name"]);
                    return "Removed";
            }
            if (workspace == null || workspace.Owner != owner) return "Error: Unknown workspace " + name;
            string recipeName = (string)jo["Name"] ?? "";
            JObject recipe;
            workspace.Recipes.TryGetValue(recipeName, out recipe);
            switch (forwhat)
            {
                case "GetArchive":
                    return workspace.Fields["Archive"]?.ToString(Formatting.None) ?? "Error: No archive";
                case "GetOnenote_token":
                    return (string)workspace.Fields["Onenote_token"] ?? "Error: No Onenote_token";
                case "GetRecipeList":
                    return new JArray(workspace.Recipes.Keys).ToString(Formatting.None);
                case "GetRecipe":
                    if (recipe == null) return "Error: Unknown recipe " + recipeName;
                    JToken history = recipe["History"];
                    return new JObject()
                    {
                        { "Name", recipeName },
                        { "Content", recipe["Content"] },
                        { "History", history == null ? "null" : history.ToString(Formatting.None) },
                        { "Current", recipe["Current"] },
                        { "Archive", recipe["Archive"] },
                    }.ToString(Formatting.None);
                case "UpdateRecipe":
                    if (recipe == null) workspace.Recipes[recipeName] = recipe = new JObject();
                    foreach (string field in new[] { "Content", "History", "Current", "Archive" })
                    {
                        if (jo[field] != null) recipe[field] = jo[field];
                    }
                    return "Updated";
                case "DeleteRecipe":
                    return workspace.Recipes.Remove(recipeName) ? "Deleted" : "Error: Unknown recipe " + recipeName;
                case "NoteTitleChange":
                case "NoteChange":
                    workspace.Fields[forwhat] = jo["data"];
                    return new JObject() { { "forwhat", forwhat }, { "data", jo["data"] } }.ToString(Formatting.None);
            }
            return "Error: Unknown request " + forwhat;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
