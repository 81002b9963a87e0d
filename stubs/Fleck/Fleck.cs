// Stand-in for the Fleck WebSocket server library, which the package registry here does not serve:
// only the members that Teste2 uses. It listens, answers each client's HTTP upgrade and hands the
// WebSocket framing on to System.Net.WebSockets.WebSocketProtocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// Each accepted client gets its own task that reads the upgrade request up to the blank line.
    /// It calls the config action and then OnOpen only after the handshake has been answered. It
    /// joins frames into whole messages and passes only text ones to OnMessage. OnClose is raised
    /// once, after a close frame or a dropped connection. A failed Send closes the socket, which
    /// ends that loop.
    /// </summary>
    public enum LogLevel { Info }

    public static class FleckLog
    {
        /// <summary>
        /// Nothing in this stub reads Level, so setting it changes nothing; in Fleck it filters
        /// which log lines are written.
        /// </summary>
        public static LogLevel Level { get; set; }
    }

    public class WebSocketConnectionInfo
    {
        public string ClientIpAddress { get; internal set; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>
        /// Send blocks until the frame is written and returns nothing, unlike Fleck, where it
        /// returns a Task.
        /// </summary>
        void Send(string message);
    }

    public class WebSocketServer : IDisposable
    {
        private readonly Uri location;
        private TcpListener listener;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        Task.Run(() => new WebSocketConnection(client).Run(config));
                    }
                }
                catch (Exception)
                {
                    // Dispose stopped the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener?.Stop();
        }
    }

    internal class WebSocketConnection : IWebSocketConnection
    {
        private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpClient client;
        private WebSocket socket;

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public WebSocketConnectionInfo ConnectionInfo { get; }

        public WebSocketConnection(TcpClient client)
        {
            this.client = client;
            ConnectionInfo = new WebSocketConnectionInfo { ClientIpAddress = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() };
        }

        public async Task Run(Action<IWebSocketConnection> config)
        {
            NetworkStream stream = client.GetStream();
            if (!AnswerUpgrade(stream))
            {
                client.Close();
                return;
            }
            socket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
            config(this);
            OnOpen();
            try
            {
                var buffer = new byte[4096];
                var message = new MemoryStream();
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        if (result.MessageType == WebSocketMessageType.Text)
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception)
            {
                // The client dropped.
            }
            client.Close();
            OnClose();
        }

        public void Send(string message)
        {
            try
            {
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch (Exception)
            {
                client.Close(); // the receive loop then ends and raises OnClose
            }
        }

        private static bool AnswerUpgrade(Stream stream)
        {
            var request = new StringBuilder();
            while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n")
            {
                int next = stream.ReadByte();
                if (next < 0)
                    return false;
                request.Append((char)next);
            }
            Match key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase);
            if (!key.Success)
                return false;
            string accept;
            using (SHA1 sha1 = SHA1.Create())
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key.Groups[1].Value + AcceptGuid)));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return true;
        }
    }
}
