/*
 * Connects the desktop application to a cloud service and to browser pages over local sockets.
 * Cloud wires UI buttons, OneNote token storage and data-upload events to a CloudCore, and applies
 * AI replies to the local configuration. CloudCore keeps its connection settings in static
 * members, so CloudRequestAsync and CloudInError can be called without an instance. Reset restarts
 * the WebSocket server, the CVD client, the log and an hourly timer, then re-registers the
 * workspace with the cloud. Messages arriving from pages must pass CheckIdentification before they
 * are handed to the CVD client.
 */
using Fleck;
using Microsoft.Identity.Client;
using BasicTool;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Net;
using System.Windows.Forms;
using PortWrapper;
using Infos;
using M_Cloud;
using Devices;

namespace M_Cloud
{
	/// <summary>
	/// Links the main form, the cloud window and optional data-table and notebook modules to one
	/// CloudCore instance.
	/// </summary>
	public class Cloud
	{
		M_DataTable.DataTableButton DataTableButton;
		M_NoteBook.NoteBook NoteBook;
		CloudCore cloudCore;
		CloudForm CloudForm;

		#region 公共变量
		public ToolStripButton CloudButton;
		Form_com.MainForm1 MainForm;
		[System.Runtime.InteropServices.DllImport("User32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);
		public event ShowMsgHandle ShowMsg;
		public Form_com.ConfigFileForm ConfigFileForm;
		#endregion

		/// <summary>
		/// The CloudCore is created and started before the extra modules are wired in, so their
		/// UploadData events always find a live core. Each entry of oa is matched by its full type
		/// name, and any other type is ignored.
		/// </summary>
		public Cloud(Form_com.MainForm1 mainForm, params object[] oa)
		{
			CloudForm = new M_Cloud.CloudForm();
			CloudButton = new ToolStripButton("Cloud");

			MainForm = mainForm;
			//  云服务创建
			cloudCore = new CloudCore(CloudForm.Cloud.Text, CloudForm.GroupKey.Text, CloudForm.groupCode);
			// ShowMessage and RequestGroupKey are static, so these handlers receive messages from
			// every CloudCore, not only this one.
			CloudCore.ShowMessage += new ShowMsgHandle(this.CloudForm.ShowMsg);
			CloudCore.RequestGroupKey += new RequestGroupKeyHandle(CloudCore_RequestGroupKey);
			OneNoteWR.WebOneNote.ShowMsg += new OneNoteWR.ShowMsgHandle(cloudCore.ShowMsg);
			ShowMsg += new ShowMsgHandle(cloudCore.ShowMsg);

			// The cloud window's workspace-update request is turned into a synchronous Reset; the
			// returned Task is already completed.
			CloudForm.UpdateWorkspace += new UpdateWorkspaceHandle(() => { Reset(); return Task.CompletedTask; });
			// This delegate must be set before Start, because Reset copies it onto each new CVD
			// client.
			cloudCore._AIstart = new Form_com.AIstart(AIstart);
			cloudCore.Start();

			foreach (var item in oa)
			{
				switch (item.GetType().ToString())
				{
					case "M_DataTable.DataTableButton":
						this.DataTableButton = (M_DataTable.DataTableButton)item;
						DataTableButton.UploadData += new M_DataTable.UploadDataHandle(cloudCore.ToWebPage);
						CloudCore.TextHandler += new TextHandlerHandle(DataTableButton.TextHandler);
						break;
					case "M_NoteBook.NoteBook":
						this.NoteBook = (M_NoteBook.NoteBook)item;
						NoteBook.UploadData += new M_NoteBook.UploadDataHandle(cloudCore.ToWebPage);
						break;
				}
			}

			CloudButton.Click += new EventHandler(this.CloudButton_Click);

			OneNoteWR.Auth.GetTokenCache += new OneNoteWR.GetTokenCacheHandle(GetOnenote_token);
			OneNoteWR.Auth.SetTokenCache += new OneNoteWR.SetTokenCacheHandle(SetOnenote_token);

			mainForm.RunningStateChange += new Form_com.RunningStateChangeHandle(MainForm_RunningStateChange);
			System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += new System.Net.NetworkInformation.NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
		}

		/// <summary>
		/// Gets the AI reply and applies any JSON it contains. Only the text from the first '{'
		/// through the last '}' is parsed. For example, Here {"Text":"ok"} done is cut to
		/// {"Text":"ok"} and returns ok followed by a blank line. A reply without '{' is returned
		/// as it is, and a parse failure returns the exception message followed by the reply.
		/// </summary>
		public async Task<string> AIstart(string msg, string model, string privilege)
		{
			string warning = "";
			string s = await cloudCore.AIstart(msg, model, privilege);
			// Responses that already carry an error are passed back without the newline conversion
			// or parsing.
			if (s.IndexOf("Error") >= 0) return s;
			s = s.Replace("\n", "\r\n");
			JObject o = new JObject();
			// Serves as the reply text if parsing never replaces o.
			o.Add("Text", "Error");
			try
			{
				int n1 = s.IndexOf('{');
				if (n1 < 0) return s;
				int n2 = s.LastIndexOf("}");
				s = s.Substring(n1, n2 - n1 + 1);
				o = JsonConvert.DeserializeObject<JObject>(s);
				if (o.ContainsKey("Configuration") && (string)o["Configuration"] != "")
				{
					// Configuration and driver files are changed only while no port is running and
					// Stop is disabled; otherwise the reply gets a warning instead.
					if (!MainForm.IsRunning && !MainForm.StopButton.Enabled)
					{
						Info.InfoXml.LoadXml((string)o["Configuration"]);
						ConfigFileForm.saveButton.PerformClick();
						ConfigFileForm.Reset();
					}
					else
					{
						warning = "\r\n Please close the ports and try again!";
					}
				}
				if (o.ContainsKey("PyDriver") && o["PyDriver"] is JArray)
				{
					if (!MainForm.IsRunning && !MainForm.StopButton.Enabled)
					{
						string path = "";
						if (Info.InfoXml.SelectSingleNode(Info.root + "Info/DriverPath") != null) path = Info.InfoXml.SelectSingleNode(Info.root + "Info/DriverPath").InnerText;
						foreach (var j in (JArray)o["PyDriver"])
						{
							string device = (string)j["Device"];
							string dirverCode = (string)j["PyDriver"];
							// A device name is accepted only if it holds no directory part, so
							// each driver is written directly into the DriverPath folder under
							// that name.
							if (Path.GetFileName(device.Replace('\\', '/')) == device) File.WriteAllText(path + "\\" + device, dirverCode);
							else warning += "\r\n Invalid device name: " + device;
						}
					}
					else
					{
						warning = "\r\n Please close the ports and try again!";
					}
				}
				// A recipe is sent to the lab client as a Save command carrying the recipe's Name
				// and its Recipe table.
				if (o.ContainsKey("Recipe") && o["Recipe"] is JObject)
				{
					JObject jo1 = new JObject();
					jo1.Add("forwhat", "Save");
					JObject jo2 = new JObject();
					jo2.Add("filename", o["Recipe"]["Name"]);
					jo2.Add("table", o["Recipe"]["Recipe"]);
					jo1.Add("data", jo2);
					cloudCore.Client.ToLabClient(jo1);
				}
			}
			catch (Exception e)
			{
				return e.Message + "\r\n" + s;
			}
			return (string)o["Text"] + warning + "\r\n\r\n";
		}

		#region 自定义函数
		/// <summary>
		/// A network address change can alter the client IP, so the workspace is registered again.
		/// </summary>
		private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
		{
			cloudCore.UpdateWorkspace();
		}

		/// <summary>
		/// Raised when the cloud rejects the GroupKey or GroupCode. It re-runs itself on the UI
		/// thread, stops the core and brings the cloud window forward so the user can correct the
		/// values.
		/// </summary>
		private void CloudCore_RequestGroupKey()
		{
			if (CloudForm.InvokeRequired)
			{
				CloudForm.BeginInvoke(new RequestGroupKeyHandle(CloudCore_RequestGroupKey));
				return;
			}
			cloudCore.Dispose();
			this.CloudForm.WindowState = FormWindowState.Normal;
			this.CloudForm.Show();
			SetForegroundWindow(CloudForm.Handle);
			MessageBox.Show("Please check your Cloud, GroupKey or GroupCode.", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
		/// <summary>
		/// Reports the running state to the cloud without awaiting the reply.
		/// </summary>
		private void MainForm_RunningStateChange(bool isRunning)
		{
			JObject jo = new JObject();
			jo.Add("forwhat", "UpdateWorkspace");
			jo.Add("RunningState", isRunning);
			CloudCore.CloudRequestAsync("post", jo.ToString());
		}

		/// <summary>
		/// Returns null when the cloud reply is an error, which CloudInError also reports;
		/// otherwise the reply is decoded from Base64 into the token cache bytes.
		/// </summary>
		private async Task<byte[]> GetOnenote_token()
		{
			JObject jo = new JObject();
			jo.Add("forwhat", "GetOnenote_token");
			string s = await CloudCore.CloudRequestAsync("post", jo.ToString());
			if (CloudCore.CloudInError(s)) return null;
			return Convert.FromBase64String(s);
		}

		/// <summary>
		/// Stores the OneNote token cache as Base64 in the workspace record and shows the cloud's
		/// reply.
		/// </summary>
		private async Task SetOnenote_token(byte[] token)
		{
			JObject jo = new JObject();
			jo.Add("forwhat", "UpdateWorkspace");
			jo.Add("Onenote_token", Convert.ToBase64String(token));
			ShowMsg?.Invoke(await CloudCore.CloudRequestAsync("post", jo.ToString()));
		}

		private void CloudButton_Click(object sender, EventArgs e)
		{
			this.CloudForm.WindowState = FormWindowState.Normal;
			this.CloudForm.Show();
			SetForegroundWindow(CloudForm.Handle);
			this.CloudForm.textlog.SelectionStart = this.CloudForm.textlog.TextLength;
			this.CloudForm.textlog.ScrollToCaret();
		}
		#endregion
		public void Reset()
		{
			cloudCore.Reset();
		}
	}

	/// <summary>
	/// Owns the local WebSocket and socket servers, the CVD client, the log file and the hourly
	/// update timer.
	/// </summary>
	public class CloudCore : IDisposable
	{
		/// <summary>
		/// 固定1小时查询workspace更新,解决粘滞
		/// </summary>
		System.Timers.Timer update_timer;
		/// <summary>
		/// Not read by any member other than Update.
		/// </summary>
		CancellationTokenSource cancel_task;
		private static bool cancel_flag;
		Task task;
		public CVD Client;
		public Form_com.AIstart _AIstart;
		/// <summary>
		/// 用于记录软件运行状态，便于诊断
		/// </summary>
		FileStream log;
		/// <summary>
		/// The IPv4 address picked by UpdateWorkspace and reused by IsLocalMachineRunning.
		/// </summary>
		private static string ClientIP;
		public static TextHandlerHandle TextHandler;
		public static string GroupKey { get; set; }
		public static string GroupCode { get; set; }
		public static string CloudName { get; set; }
		public static string Workspace { get; set; }
		/// <summary>
		/// The workspace's unique id. It is empty unless the info list has a _workspace entry.
		/// </summary>
		public static string _Workspace { get; set; } = "";
		public static event ShowMsgHandle ShowMessage;
		public static event RequestGroupKeyHandle RequestGroupKey;

		/// <summary>
		/// Enables TLS 1.0, 1.1 and 1.2 for every HttpWebRequest made by CloudRequestAsync.
		/// </summary>
		static CloudCore()
		{
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
		}

		/// <param name="cloud">云端服务器地址</param>
		/// <param name="groupkey">注册组密钥</param>
		/// <param name="groupcode">注册组代码</param>
		public CloudCore(string cloud, string groupkey, string groupcode)
		{
			CloudName = cloud;
			GroupKey = groupkey;
			GroupCode = groupcode;
			Workspace = Info.InfoList["workspace"];
			if (Info.InfoList.ContainsKey("_workspace")) _Workspace = Info.InfoList["_workspace"];
			OneNoteWR.Auth.SignedIn += new OneNoteWR.SignInStateHandle(() => { return Task.Run(() => { this.ShowMsg("OneNote Account Signed In: " + OneNoteWR.Auth.AuthResult.Account.Username); }); });
			OneNoteWR.Auth.SignedOut += new OneNoteWR.SignInStateHandle(() => { return Task.Run(() => { this.ShowMsg("OneNote Account Signed Out"); }); });
			WebSocket_Server.DataReceive += new ReceiveData(ToLabClient);
			WebSocket_Server.ShowMsg += new ShowMsgHandle(this.ShowMsg);
			Socket_Server.ShowMsg += new ShowMsgHandle(this.ShowMsg);
			Socket_Server.DataReceive += new ToWebPage((sender, text) => ToWebPage("Socket_Server", text));
			Interface.WebSocketPort.CloudRequestAsync = new Interface.CloudRequestAsyncHandle(CloudRequestAsync);
		}

		/// <summary>
		/// Starts the plain socket server once on port 6010. It is not restarted by Reset, unlike
		/// the WebSocket server.
		/// </summary>
		public void Start()
		{
			try
			{
				Reset();
				Socket_Server.start(websocketport);
			}
			catch (System.Exception e)
			{
				ShowMsg("CloudCore_Start: " + e.Message);
			}
		}

		WebSocket_Server WebSocket_Server = new WebSocket_Server();
		Socket_Server Socket_Server = new Socket_Server();
		int websocketport = 6010;
		/// <summary>
		/// Users already confirmed by the cloud, so repeated messages skip the UserExists request.
		/// It is emptied by each UpdateWorkspace.
		/// </summary>
		List<string> UserList = new List<string>();

		private void Update_timer_Elapsed(object sender, ElapsedEventArgs e)
		{
			UpdateWorkspace();
		}
		private void Update()
		{
			while (!cancel_task.IsCancellationRequested) Thread.Sleep(3600 * 1000);
		}

		/// <summary>
		/// Dispose runs first, so calling Reset again replaces the timer, WebSocket server, client
		/// and log instead of stacking them. UpdateWorkspace runs even if a step in the try block
		/// fails.
		/// </summary>
		public void Reset()
		{
			try
			{
				Dispose();

				// The log sits beside the info file, with .xml replaced by .log, and is opened for
				// appending when it already exists.
				string f = Info.InfoFilePath.Replace(".xml", ".log");
				if (File.Exists(f)) log = new FileStream(f, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				else if (f != "") log = new FileStream(f, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);

				Workspace = Info.InfoList["workspace"];
				if (Info.InfoList.ContainsKey("_workspace")) _Workspace = Info.InfoList["_workspace"];

				// The WebSocket port is 6010 plus an offset in 0 to 999 drawn from a Random seeded
				// with the workspace name's hash, so it falls between 6010 and 7009.
				Random R = new Random(Workspace.GetHashCode());
				WebSocket_Server.start(websocketport + R.Next(0, 1000));
				Client = new CVD(Workspace);
				Client.ShowMsg += new ShowMsgHandle(ShowMsg);
				Client.AIstart = _AIstart;

				// A notebook name with '@' after its first character turns on saving to OneNote.
				if (Info.InfoList["notebook"].IndexOf('@') > 0)
				{
					Client.SaveToOnenote = true;
				}
				else
				{
					Client.SaveToOnenote = false;
				}

				// The timer calls UpdateWorkspace every hour.
				update_timer = new System.Timers.Timer(3600 * 1000);
				update_timer.Elapsed += new ElapsedEventHandler(Update_timer_Elapsed);
                update_timer.Start();
            }
            catch (System.Exception e)
			{
				ShowMsg("CloudCore_Reset: " + e.ToString());
			}
			UpdateWorkspace();
		}
		/// <summary>
		/// Registers this machine with the cloud, sending the workspace ids, client IP, WebSocket
		/// port and page layout.
		/// </summary>
		public async Task UpdateWorkspace()
		{
			try
			{
				UserList = new List<string>();
				JObject jo = new JObject();
				jo.Add("forwhat", "UpdateWorkspace");
				jo.Add("Name", Workspace);
				jo.Add("_Workspace", _Workspace);
				int i = 0;
				List<string> ips = WebTool.GetIpAddress("InterNetwork");
				while (i < ips.Count && (ips[i].IndexOf("192.168") == 0 || ips[i].IndexOf("169.254") == 0)) i++;
				if (i == ips.Count) i--;
				ClientIP = ips[i];
				jo.Add("ClientIP", ClientIP);
				jo.Add("wsPort", WebSocket_Server.Port);
				jo.Add("PageUI", Webpage_Load());
				string s = await CloudRequestAsync("post", jo.ToString());
				// A reply containing existed stops the WebSocket server, and pages can then no
				// longer connect.
				if (s.IndexOf("existed") >= 0)
				{
					WebSocket_Server.Dispose();
					MessageBox.Show(s + "\r\n\r\nCloud service stopped!", "Notice", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
				}
				if (CloudInError(s)) return;
				ShowMsg(s);
				// Tells connected pages to reload their layout after a successful registration.
				ToWebPage("Webpage_Load", "");
				// A reply containing Added shows the unique id to the user.
				if (s.IndexOf("Added") >= 0) MessageBox.Show(string.Format("Please keep the unique id of {0} properly: {1}", Info.InfoList["workspace"], _Workspace), "Notice", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			catch (System.Exception e)
			{
				ShowMsg("UpdateWorkspace Error: " + e.Message);
			}
		}
		/// <summary>
		/// Builds four parts separated by '|': column headers for device readings, one header per
		/// class spanning its fields, editable field columns, and a chart panel with a Highcharts
		/// script per reading. A device is listed only under the port whose name its
		/// Device_Port_Index entry starts with.
		/// </summary>
		private string Webpage_Load()
		{
			string ui = "";
			foreach (Port p in PortWrapper.Port.PortList.Values)
			{
				foreach (var d in p.DeviceList)
				{
					if (Info.Device_Port_Index[d.Key].IndexOf(p.PortName) == 0)
					{
						foreach (var dd in d.Value.ReadControlList)
						{
							ui += "<th data-options = \"field:'" + d.Key + "_" + dd + "',width:40,align:'center'\">" + d.Key + " " + dd + "</th>\n";
						}
					}
				}
			}
			ui += @"|";
			foreach (var d in Info.ClassList)
			{
				ui += "<th colspan = \"" + d.Value.Count.ToString() + "\"><b> " + d.Key + " </b></th>\n";
			}
			ui += @"|";
			foreach (var d in Info.ClassList)
			{
				foreach (var dd in d.Value)
				{
					// Fields whose names contain onoff or inout get a checkbox editor with On/Off
					// values; every other field gets a textbox editor.
					if (dd.IndexOf("onoff") >= 0 || dd.IndexOf("inout") >= 0) ui += "<th data-options = \"field:'" + dd + "',width:40,align:'center',editor:{type:'checkbox',options:{on:'On',off:'Off'}}\">" + dd.Replace('_', ' ') + "</th>\n";
					else ui += "<th data-options = \"field:'" + dd + "',width:40,align:'center',editor:{type:'textbox'}\">" + dd.Replace('_', ' ') + "</th>\n";
				}
			}
			ui += @"|";
			foreach (Port p in PortWrapper.Port.PortList.Values)
			{
				foreach (var d in p.DeviceList)
				{
					if (Info.Device_Port_Index[d.Key].IndexOf(p.PortName) == 0)
					{
						foreach (var dd in d.Value.ReadControlList)
						{
							ui += "<div title = \"" + d.Key + "_" + dd + "\" style = \"padding:10px; width:100% !important; height:100% !important\">" +
								"<div id=\"" + d.Key + "_" + dd + "\" style=\"width:100% !important; height:100% !important\"></div></div>\n";
							ui += "<script type=\"text/javascript\">\r\n" +
								"ChartList.add('" + d.Key + "_" + dd + "', Highcharts.chart('" + d.Key + "_" + dd + "', {\r\n" +
								"    chart:{\r\n" +
								"        animation: false,\r\n" +
								"        marginRight: 10,\r\n" +
								"        zoomType: 'xy',\r\n" +
								"        resetZoomButton:{\r\n" +
								"            position:{\r\n" +
								"                align:'left'\r\n" +
								"            }\r\n" +
								"        }\r\n" +
								"    },\r\n" +
								"    title:{\r\n" +
								"        text: '" + d.Key + "_" + dd + "'\r\n" +
								"    },\r\n" +
								"    xAxis:{\r\n" +
								"        allowDecimals: false,\r\n" +
								"        tickPixelInterval: 150,\r\n" +
								"\t\ttitle: {\r\n" +
								"\t\t\tenabled: true,\r\n" +
								"\t\t\ttext: 'Time (s)',\r\n" +
								"\t\t\tstyle: {\r\n" +
								"\t\t\t\tfontWeight: 'normal'\r\n" +
								"\t\t\t}\r\n" +
								"        }\r\n" +
								"    },\r\n" +
								"    yAxis:{\r\n" +
								"        plotLines: [{\r\n" +
								"            value: 0,\r\n" +
								"            width: 1,\r\n" +
								"            color: '#808080'\r\n" +
								"        }],\r\n" +
								"\t\ttitle: {\r\n" +
								"\t\t\tenabled: true,\r\n" +
								"\t\t\ttext: 'Value',\r\n" +
								"\t\t\tstyle: {\r\n" +
								"\t\t\t\tfontWeight: 'normal'\r\n" +
								"\t\t\t}\r\n" +
								"        }\r\n" +
								"    },\r\n" +
								"    tooltip:{\r\n" +
								"        headerFormat: '<b>{series.name}</b><br/>',\r\n" +
								"        pointFormat: '{point.x:}<br/>{point.y:.2f}'\r\n" +
								"    },\r\n" +
								"    legend:{\r\n" +
								"        enabled: false\r\n" +
								"    },\r\n" +
								"    exporting:{\r\n" +
								"        enabled: true,\r\n" +
								"        buttons:{\r\n" +
								"            contextButton:{\r\n" +
								"                align:'left'\r\n" +
								"            }\r\n" +
								"        }\r\n" +
								"    },\r\n" +
								"    series: [{\r\n" +
								"        name: '" + d.Key + "_" + dd + "'\r\n" +
								"    }]\r\n" +
								"}));\r\n" +
								"</script>\r\n";
						}
					}
				}
			}
			return ui;
		}
		public async void RemoveWorkspace(string workspace)
		{
			JObject jo = new JObject();
			jo.Add("forwhat", "RemoveWorkspace");
			jo.Add("Name", workspace);
			ShowMsg(await CloudRequestAsync("post", jo.ToString()));
		}

		/// <summary>
		/// Handles a WebSocket message from a page. Non-JSON input, or input without who or user,
		/// is dropped without a reply.
		/// </summary>
		private async void ToLabClient(object sender, IWebSocketConnection socket, string msg)
		{
			string webIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort.ToString();
			string user = "";
			string who = "";
			try
			{
				if (msg != "")
				{
					JObject jo;
					try
					{
						jo = JsonConvert.DeserializeObject<JObject>(msg);
						who = jo["who"].ToString();
						user = jo["user"].ToString();
					}
					catch
					{
						return;
					}

					if (await CheckIdentification(who, user, socket))
					{
						string forwhat = jo["forwhat"].ToString();
						switch (forwhat)
						{
							case "HeartBeat":
								// The echo: answer lets the page confirm that the connection is
								// alive.
								await socket.Send("echo:");
								break;
							case "HeartBeat_Response":
								// The reply time is stored in ticks on the socket's entry in
								// SocketList.
								WebSocket_Server.SocketList[socket] = new WebSocket_Server.wsState() { TimeTick = DateTime.Now.Ticks };
								break;
							default:
								ShowMsg(jo.ToString());
								// The socket is registered as a page before the command is
								// forwarded, so CVD can send replies back to it.
								Client.AddWebPage(socket);
								Client.ToLabClient(jo);
								break;
						}
					}
					else
					{
						ShowMsg("--Unauthorized Command--" + webIP + ":" + who + ": " + user + ":  " + msg);
					}
				}
			}
			catch (System.Exception e)
			{
				// A failure while handling the message drops the socket from the client's page
				// list.
				Client.RemoveWebPage(socket);
				ShowMsg("ToLabClient: " + e.Message);
			}
		}
		/// <summary>
		/// The who field must equal this Workspace. An unknown user is checked with the cloud's
		/// UserExists request, retried once after 100 ms. If both replies are not true, the socket
		/// is shut down and the message rejected. An accepted user is cached in UserList.
		/// </summary>
		private async Task<bool> CheckIdentification(string id, string user, IWebSocketConnection socket)
		{
			if (id != Workspace) return false;
			if (UserList.Contains(user)) return true;
			else
			{
				JObject jo = new JObject();
				jo.Add("forwhat", "UserExists");
				jo.Add("Name", user);
				string s = await CloudRequestAsync("post", jo.ToString());
				bool b;
				if (!bool.TryParse(s, out b) || !b)
				{
					System.Threading.Thread.Sleep(100);
					s = await CloudRequestAsync("post", jo.ToString());
					if (!bool.TryParse(s, out b) || !b)
					{
						WebSocket_Server.shutdownIllegalId(socket, "Unknown ID msg: " + s + " ");
						return false;
					}
				}
				if (!UserList.Contains(user)) UserList.Add(user);
				return true;
			}
		}

		/// <summary>
		/// Wraps the data with this workspace's name and the forwhat tag. Before the first Reset
		/// creates Client, nothing is sent.
		/// </summary>
		public void ToWebPage(string forwhat, string datainfo)
		{
			JObject jo = new JObject();
			jo.Add("who",Info.InfoList["workspace"]);
			jo.Add("forwhat", forwhat);
			jo.Add("data", datainfo);
			Client?.ToWebPage(jo);
		}

		public void SendCmd(string ip, string cmd)
		{
			var buffer = System.Text.Encoding.ASCII.GetBytes(cmd);
			Socket_Server.SocketList[ip].Send(buffer);
		}

		public static async Task<string> IsLocalMachineRunning()
		{
			JObject jo = new JObject();
			jo.Add("forwhat", "IsLocalMachineRunning");
			jo.Add("ClientIP", ClientIP);
			return await CloudRequestAsync("post", jo.ToString());
		}
		/// <summary>
		/// Sends the prompt with the full configuration XML to the AI endpoint. Driver code is
		/// added only for the client privilege. Returns content[0].text from the JSON reply, or the
		/// raw reply when that path cannot be read.
		/// </summary>
		public async Task<string> AIstart(string msg, string model, string privilege)
		{
			JObject o = new JObject();
			o.Add("Configuration", Info.InfoXml.InnerXml);
			o.Add("PyDriver", new JArray());
			o.Add("Prompt", msg);
			if (privilege == "client")
			{
				o.Add("Privilege", "client");
				foreach (var i in Info.CodeList)
				{
					((JArray)o["PyDriver"]).Add(new JObject() { { "Device", i.Key }, { "PyDriver", i.Value } });
				}
			}
			if (privilege == "webpage")
			{
				o.Add("Privilege", "webpage");
			}
			o.Add("forwhat", "GetAIResponse");
			o.Add("model", model);
			string s = await CloudRequestAsync("post", o.ToString(), "ai");
			try
			{
				o = JsonConvert.DeserializeObject<JObject>(s);
				return (string)o["content"][0]["text"];
			}
			catch
			{
				return s;
			}
		}
		public static async Task<string> CloudRequestAsync(string method, string Content)
		{
			return await CloudRequestAsync(method, Content, "none");
		}
		/// <summary>
		/// Posts Content to the cloud named in the configuration, at /UserData, or at /aiInterface
		/// for the ai privilege. The group and workspace settings travel as headers. A bad URL or a
		/// failed send or receive comes back as a string starting with Error: and is not thrown.
		/// </summary>
		public static async Task<string> CloudRequestAsync(string method, string Content, string privilege)
		{
			string url = ConfigInfo.GetConfigValue(CloudName).Trim(new char[] { '/' }) + "/UserData";
			if (privilege == "ai") url = ConfigInfo.GetConfigValue(CloudName).Trim(new char[] { '/' }) + "/aiInterface";
			HttpWebRequest request;
			try
			{
				request = (HttpWebRequest)WebRequest.Create(url);
			}
			catch
			{
				return "Error: BadUrl";
			}
			request.Method = method.ToUpper();
			request.ContentType = "text/json";
			request.Headers.Add("AppType", ConfigInfo.GetConfigValue("AppType"));
			request.Headers.Add("GroupKey", GroupKey);
			request.Headers.Add("GroupCode", GroupCode);
			request.Headers.Add("Workspace", Workspace);
			request.Headers.Add("_Workspace", _Workspace);
			request.Headers.Add("Privilege", privilege);
			try
			{
				if (method.ToUpper() != "HEAD")
				{
					// The body and the reply are both encoded with Encoding.Default.
					byte[] data = System.Text.Encoding.Default.GetBytes(Content);
					var stream = await request.GetRequestStreamAsync();
					stream.Write(data, 0, data.Length);
					stream.Close();
				}
				string s = "";

				var w = (HttpWebResponse)await request.GetResponseAsync();
				using (StreamReader st = new StreamReader(w.GetResponseStream(), System.Text.Encoding.Default))
				{
					s = st.ReadToEnd();
					st.Close();
				}
				// For HEAD the result is the response's state header rather than the body.
				if (method.ToUpper() == "HEAD")
				{
					try
					{
						s = w.Headers["state"];
					}
					catch
					{ }
				}
				w.Close();
				w.Dispose();
				request.Abort();
				return s;
			}
			catch (System.Exception e)
			{
				request.Abort();
				return "Error: " + e.Message;
			}
		}
		/// <summary>
		/// An empty reply or any reply containing Error counts as a failure. For Error: Unknown
		/// GroupKey, IndexOf gives 7, which is greater than 0, so RequestGroupKey is raised; other
		/// failures go to ShowMessage.
		/// </summary>
		public static bool CloudInError(string msg)
		{
			if (msg == "" || msg.IndexOf("Error") >= 0)
			{
				if (msg.IndexOf("Unknown GroupKey") > 0 || msg.IndexOf("BadGroupCode") > 0)
				{
					RequestGroupKey?.Invoke();
				}
				else ShowMessage?.Invoke(msg);
				return true;
			}
			return false;
		}
		/// <summary>
		/// Writes a timestamped line to the log when it is open and flushes it at once, then raises
		/// the static ShowMessage.
		/// </summary>
		public void ShowMsg(object msg)
		{
			byte[] buffer = System.Text.Encoding.Default.GetBytes(DateTime.Now.ToString() + ":  " + msg.ToString() + "\r\n");
			if (log != null && log.CanWrite)
			{
				log.Write(buffer, 0, buffer.Length);
				log?.Flush();
			}
			ShowMessage?.Invoke(msg);
		}
		/// <summary>
		/// Stops the timer, the WebSocket server and the client and closes the log; the plain
		/// socket server keeps running.
		/// </summary>
		public void Dispose()
		{
			update_timer?.Stop();
			update_timer?.Dispose();
			WebSocket_Server?.Dispose();

			Client?.Dispose();

			log?.Close();
		}
	}
}
