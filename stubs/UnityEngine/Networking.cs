// Stands in for Unity's low-level transport (UnityEngine.Networking.NetworkTransport), over .NET's own sockets.
// A host made by AddHost takes TCP connections: each message, both ways, is a 4-byte little-endian length and
// then its bytes. A host made by AddWebsocketHost takes WebSocket clients (the HTTP upgrade, then one binary
// message per message), over TLS when the configuration names an SSL certificate, CA bundle and private key
// (PEM files). Channels and their QoS are kept and left unused: a stream delivers everything in order.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public enum QosType
    {
        Reliable,
        ReliableFragmented,
        UnreliableFragmented
    }

    public enum NetworkEventType
    {
        DataEvent,
        ConnectEvent,
        DisconnectEvent,
        Nothing
    }

    public enum NetworkError
    {
        Ok,
        WrongConnection = 2
    }

    public class GlobalConfig { }

    public class ConnectionConfig
    {
        /// <summary>
        /// Nothing in this stub reads FragmentSize or either receive-buffer size, which in Unity
        /// limit fragments and receive buffers.
        /// </summary>
        public ushort FragmentSize;
        public ushort WebSocketReceiveBufferMaxSize;
        public ushort UdpSocketReceiveBufferMaxSize;
        public string SSLCertFilePath;
        public string SSLCAFilePath;
        public string SSLPrivateKeyFilePath;
        public readonly List<QosType> Channels = new List<QosType>();

        public byte AddChannel(QosType value)
        {
            Channels.Add(value);
            return (byte)(Channels.Count - 1);
        }
    }

    public class HostTopology
    {
        public ConnectionConfig DefaultConfig { get; }
        public int MaxDefaultConnections { get; }

        public HostTopology(ConnectionConfig defaultConfig, int maxDefaultConnections)
        {
            DefaultConfig = defaultConfig;
            MaxDefaultConnections = maxDefaultConnections;
        }
    }

    public static class NetworkTransport
    {
        private class Host
        {
            public int id;
            public int maxConnections;
            public bool webSocket;
            public SslStreamCertificateContext certificate;
            public int lastConnection;
            public readonly ConcurrentDictionary<int, Connection> connections = new ConcurrentDictionary<int, Connection>();
        }

        private class Connection
        {
            public Stream stream;
            public WebSocket webSocket;
            public readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>();
        }

        private static readonly List<Host> hosts = new List<Host>();
        private static readonly ConcurrentQueue<(NetworkEventType type, int host, int connection, byte[] data)> events =
            new ConcurrentQueue<(NetworkEventType, int, int, byte[])>();

        /// <summary>
        /// The body is empty here, while Unity's Init sets up the transport and must come before
        /// AddHost.
        /// </summary>
        public static void Init(GlobalConfig config) { }

        /// <summary>
        /// Unity takes a null ip as any address, but here IPAddress.Parse throws on null before any
        /// socket opens.
        /// </summary>
        public static int AddHost(HostTopology topology, int port, string ip) => Listen(topology, port, ip, false);

        public static int AddWebsocketHost(HostTopology topology, int port, string ip) => Listen(topology, port, ip, true);

        private static int Listen(HostTopology topology, int port, string ip, bool webSocket)
        {
            ConnectionConfig config = topology.DefaultConfig;
            Host host = new Host { id = hosts.Count, maxConnections = topology.MaxDefaultConnections, webSocket = webSocket };
            if (webSocket && config.SSLCertFilePath != null)
            {
                X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(config.SSLCertFilePath, config.SSLPrivateKeyFilePath);
                X509Certificate2Collection chain = new X509Certificate2Collection();
                chain.ImportFromPemFile(config.SSLCAFilePath);
                host.certificate = SslStreamCertificateContext.Create(certificate, chain, offline: true);
            }
            TcpListener listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            hosts.Add(host);
            _ = Accept(host, listener);
            return host.id;
        }

        private static async Task Accept(Host host, TcpListener listener)
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                if (host.connections.Count >= host.maxConnections)
                    client.Close();
                else
                    _ = Serve(host, client, Interlocked.Increment(ref host.lastConnection));
            }
        }

        private static async Task Serve(Host host, TcpClient client, int id)
        {
            Connection connection = new Connection();
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                if (host.certificate != null)
                {
                    SslStream ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificateContext = host.certificate });
                    stream = ssl;
                }
                if (host.webSocket)
                {
                    await Upgrade(stream);
                    connection.webSocket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                }
                connection.stream = stream;
                host.connections[id] = connection;
                events.Enqueue((NetworkEventType.ConnectEvent, host.id, id, null));
                _ = Write(connection);
                for (byte[] message; (message = await Read(connection)) != null;)
                    events.Enqueue((NetworkEventType.DataEvent, host.id, id, message));
            }
            catch (Exception) { } // the connection failed or was reset: it ends as a closed one does
            if (host.connections.TryRemove(id, out _))
                events.Enqueue((NetworkEventType.DisconnectEvent, host.id, id, null));
            connection.outbox.Writer.TryComplete();
            client.Close();
        }

        /// <summary>Answers the HTTP request that opens a WebSocket.</summary>
        private static async Task Upgrade(Stream stream)
        {
            StringBuilder request = new StringBuilder();
            byte[] one = new byte[1];
            while (request.Length < 4 || request.ToString(request.Length - 4, 4) != "\r\n\r\n")
            {
                await stream.ReadExactlyAsync(one);
                request.Append((char)one[0]);
            }
            string key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (key.Length == 0)
                throw new InvalidDataException("not a WebSocket request");
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                            $"Sec-WebSocket-Accept: {accept}\r\n\r\n"));
        }

        /// <summary>The next whole message, or null when the other side closes.</summary>
        private static async Task<byte[]> Read(Connection connection)
        {
            if (connection.webSocket == null)
            {
                byte[] length = new byte[4];
                await connection.stream.ReadExactlyAsync(length);
                byte[] data = new byte[BitConverter.ToInt32(length)];
                await connection.stream.ReadExactlyAsync(data);
                return data;
            }
            MemoryStream message = new MemoryStream();
            byte[] buffer = new byte[8192];
            WebSocketReceiveResult result;
            do
            {
                result = await connection.webSocket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await connection.webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return null;
                }
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return message.ToArray();
        }

        private static async Task Write(Connection connection)
        {
            try
            {
                await foreach (byte[] message in connection.outbox.Reader.ReadAllAsync())
                {
                    if (connection.webSocket != null)
                        await connection.webSocket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None);
                    else
                        await connection.stream.WriteAsync(message);
                }
            }
            catch (Exception) { } // the reading side sees the connection end
        }

        /// <summary>Hands over one event a call: a connection, a message copied into the buffer, a closed
        /// connection, or Nothing when none waits.</summary>
        public static NetworkEventType Receive(out int hostId, out int connectionId, out int channelId, byte[] buffer,
            int bufferSize, out int receivedSize, out byte error)
        {
            channelId = 0;
            error = (byte)NetworkError.Ok;
            if (!events.TryDequeue(out var e))
            {
                hostId = connectionId = receivedSize = 0;
                return NetworkEventType.Nothing;
            }
            hostId = e.host;
            connectionId = e.connection;
            receivedSize = e.data?.Length ?? 0;
            if (e.data != null)
                Array.Copy(e.data, buffer, Math.Min(receivedSize, bufferSize));
            return e.type;
        }

        public static bool Send(int hostId, int connectionId, int channelId, byte[] buffer, int size, out byte error)
        {
            // A host id out of range also gives WrongConnection here, while Unity's NetworkError
            // has WrongHost for that case.
            if (hostId < 0 || hostId >= hosts.Count || !hosts[hostId].connections.TryGetValue(connectionId, out Connection connection))
            {
                error = (byte)NetworkError.WrongConnection;
                return false;
            }
            byte[] message;
            if (hosts[hostId].webSocket)
                message = buffer[..size];
            else
            {
                message = new byte[size + 4];
                BitConverter.GetBytes(size).CopyTo(message, 0);
                Array.Copy(buffer, 0, message, 4, size);
            }
            error = (byte)NetworkError.Ok;
            return connection.outbox.Writer.TryWrite(message);
        }
    }
}
