/*
 * Runs a plain TCP server that accepts clients on a background thread and keys each socket by its
 * remote endpoint text in SocketList. Each client is read on its own background thread, and every
 * received chunk is raised through DataReceive as UTF-8 text. PointConnected reports connects and
 * disconnects by endpoint, and send writes one message to every connected client.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;

namespace M_Cloud
{
    class Socket_Server
    {
        Socket server;
        public int Port;
        public ConcurrentDictionary<string, Socket> SocketList = new ConcurrentDictionary<string, Socket>();
        public event ToWebPage DataReceive;
        public event ShowMsgHandle ShowMsg;
        public event PointConnected PointConnected;
        public Socket_Server()
        {
            
        }
        /// <summary>
        /// Probes upward from the requested port until one is free, so Port can differ from the
        /// argument.
        /// </summary>
        public void start(int port)
        {
            while (BasicTool.WebTool.PortInUse(port))
            {
                port++;
            }
            Port = port;
            IPEndPoint ipEP = new IPEndPoint(IPAddress.Any, Port);
            server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(ipEP);
            server.Listen(2);
            ShowMsg?.Invoke("Service Started");
            Thread thread = new Thread(AcceptInfo)
            {
                IsBackground = true
            };
            thread.Start();
        }
        void AcceptInfo()
        {
            while (true)
            {
                try
                {
                    // Blocks until a client connects; a failure is reported and the loop goes on
                    // accepting.
                    Socket c = server.Accept();
                    string point = c.RemoteEndPoint.ToString();
                    ShowMsg?.Invoke(point + "连接成功！");
                    PointConnected?.Invoke(point, true);
                    // Assigning through the indexer replaces any earlier socket that has the same
                    // endpoint text.
                    SocketList[point] = c;
                    Thread thread = new Thread(Receiving)
                    {
                        IsBackground = true
                    };
                    thread.Start(c);
                }
                catch (Exception ex)
                {
                    ShowMsg.Invoke("Socket_Server_AcceptInfo: " + ex.Message);
                }
            }
        }
        void Receiving(object sender)
        {
            Socket skt = sender as Socket;
            // Looks up the endpoint key once; AcceptInfo adds it before this thread starts.
            string point = SocketList.FirstOrDefault(p => p.Value == skt).Key;
            while (true)
            {
                try
                {
                    // Each Receive reads up to 1 MiB, and the bytes of one call are passed on as
                    // one chunk.
                    byte[] buffer = new byte[1048576];
                    int count = skt.Receive(buffer);
                    // Zero bytes means the peer closed, which is handled by the same cleanup as
                    // errors.
                    if (count == 0)
                    {
                        throw new Exception("Closed");
                    }
                    DataReceive?.Invoke(skt, Encoding.UTF8.GetString(buffer, 0, count));
                }
                catch (Exception ex)
                {//Socket已经关闭时
                    ShowMsg.Invoke("socket receive: " + ex.Message + " " + point);
                    PointConnected?.Invoke(point, false);
                    SocketList.TryRemove(point, out _);
                    if (skt.Connected) skt.Shutdown(SocketShutdown.Both);
                    skt.Close();
                    break;
                }
            }
        }
        /// <summary>
        /// A client whose send throws is shut down here; its removal is left to its receive loop.
        /// </summary>
        public void send(string msg)
        {
            foreach (Socket skt in SocketList.Values)
            {
                try
                {
                    if (skt.Connected)
                    {
                        skt.Send(Encoding.Default.GetBytes(msg));
                    }
                }
                catch
                {
                    if (skt.Connected) skt.Shutdown(SocketShutdown.Both);
                }
            }
        }
    }
}
