/*
 * Runs a Fleck WebSocket server that keeps its open client connections in the static SocketList
 * dictionary, which every instance of the class shares, and reports status text through ShowMsg
 * and each incoming message through DataReceive. start moves the port up while WebTool.PortInUse
 * reports it taken, listens on all interfaces, and gives each new connection open, close, message
 * and error handlers that add it to SocketList or remove it. send broadcasts to every listed
 * connection, Read returns the last message received, and shutdownIllegalId closes one connection.
 * Dispose closes the listed connections on background tasks and disposes the server. The delegate
 * types used for these events and by other handlers are declared at the end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Runtime;
#region Nugets 引用
using Fleck;//websocket
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
#endregion
#region 依赖库引用
using Pen = System.Drawing.Pen;
using Form_com;
using Notebook_cs = M_NoteBook.NoteBook;
using BasicTool;
#endregion
namespace M_Cloud
{
    #region 主要类
    /// <summary>
    /// WebSocket 服务类
    /// </summary>
    internal class WebSocket_Server: IDisposable
    {
        #region 数据
        /// <summary>
        /// Null until start runs, which is why Dispose reaches it through a null-conditional call.
        /// </summary>
        private WebSocketServer server;
        /// <summary>
        /// 记录websocket 每个状态时刻
        /// </summary>

        public struct wsState
        {
            /// <summary>
            /// Holds DateTime.Now.Ticks (100-nanosecond units) from the moment the connection
            /// opened.
            /// </summary>
            public long TimeTick;
        }
        /// <summary>
        /// 在线的socket list
        /// </summary>
        public static ConcurrentDictionary<IWebSocketConnection, wsState> SocketList = new ConcurrentDictionary<IWebSocketConnection, wsState>();
        /// <summary>
        /// Every message from any client overwrites this field, so only the most recent one
        /// survives for Read.
        /// </summary>
        private string Msg;
        /// <summary>
        /// 服务器端IP
        /// </summary>
        public string IP;
        /// <summary>
        /// 服务器端口
        /// </summary>
        public int Port;
        #endregion
        #region 事件
        /// <summary>
        /// 标准输出流事件回调函数
        /// </summary>
        public event ShowMsgHandle ShowMsg;
        /// <summary>
        /// 数据接收到时的处理
        /// </summary>
        public event ReceiveData DataReceive;
        #endregion
        #region 方法
        /// <summary>
        /// 建构函数
        /// </summary>
        public WebSocket_Server()
        {

        }
        /// <summary>
        /// 启动服务器
        /// </summary>
        /// <param name="port"></param>
        public void start(int port)
        {
            // Moves up one port at a time until PortInUse reports the port free. For example, a
            // request for 8080 while 8080 and 8081 are taken ends at 8082.
            while (WebTool.PortInUse(port))//检查端口是否已经被占用
            {
                port++;
            }
            // The chosen port is stored because it can differ from the argument, and callers need
            // it to learn where the server actually listens.
            Port = port;
            // 使用非阻塞模式
            server = new WebSocketServer("ws://0.0.0.0:" + Port, true);
            // Turns off Nagle's algorithm so that small WebSocket frames go out at once instead of
            // being held back to be batched.
            server.ListenerSocket.NoDelay = true;
            // Asks Fleck to start listening again after a listener error, rather than leaving the
            // server stopped.
            server.RestartAfterListenError = true;
            ShowMsg?.Invoke("The client is listening...");
            // Fleck calls this configuration lambda once for each new connection, so every socket
            // gets its own set of handlers.
            server.Start(
                socket =>
                {
                    //连接
                    socket.OnOpen = () =>
                    {
                        try
                        {
                            string clientIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort;
                            wsState ws = new wsState
                            {
                                TimeTick = System.DateTime.Now.Ticks
                            };
                            // The indexer inserts the connection or replaces its entry, so a
                            // repeated open only refreshes the timestamp and does not throw.
                            SocketList[socket] = ws;
                            ShowMsg?.Invoke("WebPage:" + clientIP + " Connected");
                        }
                        catch (Exception ex)
                        {
                            ShowMsg?.Invoke("WebPage OnOpen Error: " + ex.Message);
                        }
                    };
                    //关闭
                    socket.OnClose = () =>
                    {
                        try
                        {
                            string clientIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort;
                            // Both the close and error handlers remove the connection, but only
                            // the one that finds it in the list logs "Closed", so one connection
                            // is not reported twice.
                            if (SocketList.ContainsKey(socket))
                            {
                                SocketList.TryRemove(socket, out _);
                                ShowMsg?.Invoke("WebPage:" + clientIP + " Closed");
                            }
                        }
                        catch (Exception ex)
                        {
                            ShowMsg?.Invoke("WebPage OnClose Error: " + ex.Message);
                        }
                    };
                    //收到消息
                    socket.OnMessage = message =>
                    {
                        try
                        {
                            // Msg and IP are shared by all connections and are written without a
                            // lock. After concurrent messages, both hold whichever sender wrote
                            // last.
                            Msg = message;
                            string clientIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort;
                            this.IP = clientIP;
                            // Passes this server, the sending socket and the raw text. An
                            // exception thrown by a subscriber is caught below and only reported
                            // through ShowMsg.
                            DataReceive?.Invoke(this, socket, message);
                        }
                        catch (Exception ex)
                        {
                            ShowMsg?.Invoke("WebPage OnMessage Error: " + ex.Message);
                        }
                    };
                    //错误处理
                    socket.OnError = exception =>
                    {
                        // The error is reported before cleanup, so it still appears if reading the
                        // client address or closing the socket fails below.
                        ShowMsg?.Invoke("WebSocketServer Error: " + exception.Message);
                        try
                        {
                            string clientIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort;
                            if (SocketList.ContainsKey(socket))
                            {
                                SocketList.TryRemove(socket, out _);
                                ShowMsg?.Invoke("WebPage Error:" + clientIP + " Closed");
                            }
                            // The socket is closed even when it was not in SocketList.
                            socket.Close();
                        }
                        catch (Exception ex)
                        {
                            ShowMsg?.Invoke("WebSocketServer Error Close Error: " + ex.Message);
                        }
                    };
                }
            );
        }

        /// <summary>
        /// 发送文本
        /// </summary>
        /// <param name="msg">文本</param>
        public void send(string msg)
        {
            // Enumerating ConcurrentDictionary.Keys works on a snapshot, so connections that open
            // or close during the broadcast do not break the loop.
            foreach (IWebSocketConnection socket in SocketList.Keys)
            {
                try
                {
                    // Connections that are not available are skipped without being closed or
                    // removed.
                    if (socket.IsAvailable) socket.Send(msg);
                }
                catch (Exception ex)
                {
                    ShowMsg?.Invoke("WebSocketServer send Error: " + ex.Message);
                    try
                    {
                        // A connection whose send failed is closed, and the loop goes on so that
                        // the remaining clients still get the message.
                        socket.Close();
                    }
                    catch (Exception ex1)
                    {
                        ShowMsg?.Invoke("WebSocketServer send Close Error: " + ex1.Message);
                    }
                }
            }
        }
        /// <summary>
        /// 读取
        /// </summary>
        /// <returns></returns>
        public string Read()
        {
            // Returns null until the first message arrives, and after that the latest message from
            // any client.
            return Msg;
        }

        /// <summary>
        /// 非法id关闭
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="em"></param>
        public void shutdownIllegalId(IWebSocketConnection socket, string em)
        {
            try
            {
                string clientIP = socket.ConnectionInfo.ClientIpAddress + ":" + socket.ConnectionInfo.ClientPort;
                // The connection is closed here without being removed from SocketList directly.
                // The em text is put in front of the log message so that the caller can state the
                // reason.
                socket.Close();
                ShowMsg?.Invoke(em + "Webpage " + clientIP + " 断开连接");
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("WebSocketServer shutdownIllegalId Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 生命周期结束时关闭
        /// </summary>
        public void Dispose()
        {
            ShowMsg?.Invoke("The client is closed");
            // Each close runs on its own task after a 10 ms pause. Dispose does not wait for these
            // tasks, so the server below may be disposed before the connections close.
            foreach (IWebSocketConnection socket in SocketList.Keys)
            {
                System.Threading.Tasks.Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(10);
                    try
                    {
                        socket.Close();

                    }
                    catch (Exception ex)
                    {
                        ShowMsg?.Invoke("WebSocketServer Dispose Error: " + ex.Message);
                    }
                });
            }
            try
            {

                // The null-conditional call lets Dispose run even when start was never called.
                server?.Dispose();
            }
            catch (Exception ex)
            {
                ShowMsg?.Invoke("WebSocketServer Dispose Error: " + ex.Message);
            }
        }

        #endregion
    }
    #endregion
    #region 委托定义
    /// <summary>
    /// 获得组key的命令
    /// </summary>
    public delegate void RequestGroupKeyHandle();
    /// <summary>
    /// 数据接收到时的处理
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="socket"></param>
    /// <param name="message"></param>
    internal delegate void ReceiveData(object sender, IWebSocketConnection socket, string message);
    /// <summary>
    /// 页面加载成功
    /// </summary>
    internal delegate void PageLoadedHandle();
    /// <summary>
    /// 表格行方法
    /// </summary>
    internal delegate void GridLoadedHandle();
    /// <summary>
    /// 调用网页js和NoteBook端的方法
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="text"></param>
    internal delegate void ToWebPage(object sender, string text);
    /// <summary>
    /// 文件保存回调
    /// </summary>
    /// <param name="jo"></param>
    internal delegate void FileSavedHandle(JObject jo);
    /// <summary>
    /// 修改点连接状况
    /// </summary>
    /// <param name="point"></param>
    /// <param name="connected"></param>
    internal delegate void PointConnected(string point,bool connected);
    /// <summary>
    /// 通过组key事件委托
    /// </summary>
    /// <param name="cloud"></param>
    /// <param name="key"></param>
    /// <param name="code"></param>
    public delegate void GroupKeyLoadHandle(string cloud, string key, string code);
    /// <summary>
    /// 标准输出流事件类
    /// </summary>
    /// <param name="text">输出的数据</param>
    public delegate void ShowMsgHandle(object text);
    /// <summary>
    /// 父figure的回调函数委托
    /// </summary>
    /// <param name="forwhat"></param>
    /// <param name="data"></param>
    public delegate void TextHandlerHandle(string forwhat, string data);
    /// <summary>
    /// 用来更新父figure的工作区数据
    /// </summary>
    /// <returns></returns>
    public delegate System.Threading.Tasks.Task UpdateWorkspaceHandle();

    #endregion
}
