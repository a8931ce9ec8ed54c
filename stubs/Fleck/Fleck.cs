// 替身 (stand-in): Fleck WebSocket 库中本项目调用到的成员。Fleck 不在包源中，此处转交给 NuGet 包
// deniszykov.WebSocketListener 完成真正的 WebSocket 工作（双向文本消息、页面离开时 OnClose、连接出错时 OnError）。
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace Fleck
{
    /// <summary>
    /// 一个 WebSocket 连接
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        Task Send(string message);
        void Close();
        bool IsAvailable { get; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
    }

    /// <summary>
    /// 连接的客户端信息
    /// </summary>
    public interface IWebSocketConnectionInfo
    {
        /// <summary>
        /// Fleck's connection info also carries the request's origin, path, headers and cookies.
        /// This stub offers only the client address and port.
        /// </summary>
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }

    /// <summary>
    /// 监听套接字的设置
    /// </summary>
    public class ListenerSocketOptions
    {
        /// <summary>
        /// In Fleck, ListenerSocket is the live listening socket, so setting NoDelay takes effect
        /// at once. In this stub the value is read only when Start runs, so a later change does
        /// nothing.
        /// </summary>
        public bool NoDelay { get; set; }
    }

    /// <summary>
    /// WebSocket 服务器
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        private readonly IPEndPoint endPoint;
        private readonly bool dualStack;
        private WebSocketListener listener;
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        public ListenerSocketOptions ListenerSocket { get; } = new ListenerSocketOptions();
        public bool RestartAfterListenError { get; set; }

        public WebSocketServer(string location, bool supportDualStack = true)
        {
            // The scheme is never read, so a wss location is served here as plain WebSocket. Fleck
            // serves wss over TLS using its Certificate property, which this stub lacks.
            Uri uri = new Uri(location);
            IPAddress address = IPAddress.Parse(uri.Host);
            dualStack = supportDualStack && address.Equals(IPAddress.Any);
            endPoint = new IPEndPoint(dualStack ? IPAddress.IPv6Any : address, uri.Port);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            WebSocketListenerOptions options = new WebSocketListenerOptions();
            options.Standards.Add(new WebSocketFactoryRfc6455());
            options.Transports.ConfigureTcp(tcp =>
            {
                tcp.NoDelay = ListenerSocket.NoDelay;
                tcp.DualMode = dualStack;
            });
            listener = new WebSocketListener(endPoint, options);
            listener.StartAsync().Wait();
            Task.Run(() => Accept(config));
        }

        private async Task Accept(Action<IWebSocketConnection> config)
        {
            while (!cancel.IsCancellationRequested)
            {
                try
                {
                    WebSocket webSocket = await listener.AcceptWebSocketAsync(cancel.Token);
                    if (webSocket == null) continue;
                    WebSocketConnection connection = new WebSocketConnection(webSocket);
                    config(connection);
                    Task.Run(() => connection.Receive());
                }
                catch (Exception)
                {
                    if (!RestartAfterListenError) return;
                }
            }
        }

        public void Dispose()
        {
            cancel.Cancel();
            listener?.Dispose();
        }
    }

    /// <summary>
    /// 一个连接：读循环把文本消息交给 OnMessage，发送逐条排队
    /// </summary>
    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket webSocket;
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<Exception> OnError { get; set; } = exception => { };
        public IWebSocketConnectionInfo ConnectionInfo { get { return this; } }
        public string ClientIpAddress { get; }
        public int ClientPort { get; }
        public bool IsAvailable { get { return webSocket.IsConnected; } }

        public WebSocketConnection(WebSocket webSocket)
        {
            this.webSocket = webSocket;
            IPEndPoint remote = (IPEndPoint)webSocket.RemoteEndpoint;
            ClientIpAddress = (remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address).ToString();
            ClientPort = remote.Port;
        }

        public async Task Receive()
        {
            OnOpen();
            try
            {
                string message;
                while ((message = await webSocket.ReadStringAsync(CancellationToken.None)) != null)
                {
                    OnMessage(message);
                }
            }
            catch (Exception e)
            {
                OnError(e);
                return;
            }
            OnClose();
        }

        public async Task Send(string message)
        {
            await sending.WaitAsync();
            try
            {
                await webSocket.WriteStringAsync(message, CancellationToken.None);
            }
            finally
            {
                sending.Release();
            }
        }

        public void Close()
        {
            webSocket.CloseAsync();
        }
    }
}
