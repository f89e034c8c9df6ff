using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Room.Tests
{
    /// <summary>
    /// The scene that Program builds, once for all tests, in a working folder of its own that holds a
    /// certificate the tests made (so the WebSocket host speaks TLS). A watcher joins before the world fills.
    /// </summary>
    public static class Scene
    {
        /// <summary>
        /// World seconds per frame step: 20 steps make one world second.
        /// </summary>
        public const float Delta = 0.05f;
        /// <summary>
        /// Created once per test process, when Scene is first touched.
        /// </summary>
        public static readonly string Folder = Directory.CreateTempSubdirectory("room-").FullName;
        public static Client Watcher { get; private set; }

        /// <summary>The mobs and statue that the watcher saw appear before their RespawnTime (30 s), and as the world started.</summary>
        public static int EarlySpawns { get; private set; }
        public static List<Reader> StartUp { get; private set; }
        private static readonly object gate = new object();
        private static bool built;

        public static void Ensure()
        {
            lock (gate)
            {
                if (built)
                    return;
                // Set before the build, so a build that throws is not tried again by later calls.
                built = true;
                // The certificate files below, and anything else written by relative path, land in
                // Folder.
                Directory.SetCurrentDirectory(Folder);
                using (RSA key = RSA.Create(2048))
                {
                    // The subject must stay CN=localhost: Client.WebSocket accepts only that
                    // subject, and connects to localhost.
                    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                    File.WriteAllText("certificate.crt", certificate.ExportCertificatePem());
                    // Self-signed, so the certificate is also its own bundle.
                    File.WriteAllText("ca_bundle.crt", certificate.ExportCertificatePem());
                    File.WriteAllText("private.key", key.ExportPkcs8PrivateKeyPem());
                }
                Program.BuildScene();
                FrameLoop.Step(Delta);
                Watcher = Client.Tcp();
                Watcher.Join("watcher");
                // Run until world time reaches 29.5 s, just under the 30 s RespawnTime, so
                // anything spawned by now counts as early.
                Run(29.5f - Time.time);
                // Messages arrive on the reader threads; the pause lets them land before the
                // watcher's inbox is read.
                Thread.Sleep(200);
                EarlySpawns = Watcher.All(27).Count + Watcher.All(29).Count;
                // 1.5 s more takes world time to about 31 s, past the RespawnTime, so every first
                // spawn falls in StartUp.
                Run(1.5f);
                Thread.Sleep(200);
                StartUp = Watcher.All(27).Concat(Watcher.All(29)).ToList();
            }
        }

        /// <summary>
        /// Tests never run in parallel (assembly attribute), so this counter needs no lock.
        /// </summary>
        private static int spots;

        /// <summary>A place of its own outside the world, more than 30 units from any other, where no mob looks.</summary>
        public static Vector2 Spot() => new Vector2(-100f - 50f * ++spots, -100f);

        /// <summary>Steps the frame loop through that much world time.</summary>
        public static void Run(float seconds)
        {
            // Float steps: 1.5 s is about 30 steps; zero or negative seconds step nothing.
            for (float t = 0; t < seconds; t += Delta)
                FrameLoop.Step(Delta);
        }

        /// <summary>Steps frames until the condition holds; fails after that much world time, or as much real time.</summary>
        public static void Until(Func<bool> condition, string what, float seconds = 60f)
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (float t = 0; !condition(); t += Delta)
            {
                // Fails on whichever limit comes first: world time stepped or wall-clock time. A
                // condition already true at the start steps no frame.
                Assert.True(t < seconds && clock.Elapsed.TotalSeconds < seconds, "never came: " + what);
                FrameLoop.Step(Delta);
                // Leaves the reader threads time to queue what the frame sent.
                Thread.Sleep(1);
            }
        }
    }

    /// <summary>A message read field by field, in the layouts that Server.cs writes.</summary>
    public sealed class Reader
    {
        public readonly byte[] Data;
        /// <summary>
        /// Starts at 1, past the type byte.
        /// </summary>
        public int Position = 1;

        public Reader(byte[] data) { Data = data; }

        public byte Type => Data[0];
        /// <summary>
        /// Position moves first; the read uses the old offset. Byte order is the machine's, as Send
        /// writes it.
        /// </summary>
        public int Int() => BitConverter.ToInt32(Data, (Position += 4) - 4);
        public long Long() => BitConverter.ToInt64(Data, (Position += 8) - 8);
        public float Float() => BitConverter.ToSingle(Data, (Position += 4) - 4);
        public byte Byte() => Data[Position++];
        /// <summary>
        /// A 4-byte byte count, then UTF-8 bytes: "ab" takes 4 + 2 = 6 bytes.
        /// </summary>
        public string String() { int n = Int(); Position += n; return Encoding.UTF8.GetString(Data, Position - n, n); }
        public Reader Skip(int count) { Position += count; return this; }
        /// <summary>
        /// Absolute offset, ignoring Position: IntAt(1) is the first field after the type byte.
        /// </summary>
        public int IntAt(int offset) => BitConverter.ToInt32(Data, offset);
        public float FloatAt(int offset) => BitConverter.ToSingle(Data, offset);
        /// <summary>
        /// Fails unless every byte was read, so a layout change shows up here.
        /// </summary>
        public void End() => Assert.Equal(Data.Length, Position);
    }

    /// <summary>A client of the room over TCP (length-prefixed messages) or WebSocket; what it receives
    /// waits in an inbox until a test takes it.</summary>
    public sealed class Client : IDisposable
    {
        /// <summary>
        /// Auto accounts start at 1001; Interlocked keeps them distinct.
        /// </summary>
        private static long accounts = 1000;
        private readonly TcpClient tcp;
        private readonly ClientWebSocket socket;
        private readonly List<Reader> inbox = new List<Reader>();
        private readonly BlockingCollection<byte[]> arriving = new BlockingCollection<byte[]>();
        public int ID { get; private set; }
        public long Account { get; private set; }
        public bool Closed { get; private set; }

        private Client(TcpClient tcp, ClientWebSocket socket)
        {
            this.tcp = tcp;
            this.socket = socket;
            Task.Run(ReadLoop);
        }

        public static Client Tcp()
        {
            Scene.Ensure();
            return new Client(new TcpClient("127.0.0.1", 8567), null);
        }

        public static Client WebSocket()
        {
            Scene.Ensure();
            var socket = new ClientWebSocket();
            // Accepts the self-signed certificate Scene made, by its subject alone.
            socket.Options.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate.Subject == "CN=localhost";
            Task connecting = socket.ConnectAsync(new Uri("wss://localhost:8568"), CancellationToken.None);
            // Steps frames while the handshake is pending; Wait then rethrows a failed connect.
            Scene.Until(() => connecting.IsCompleted, "the WebSocket handshake");
            connecting.Wait();
            return new Client(null, socket);
        }

        private async Task ReadLoop()
        {
            try
            {
                while (true)
                {
                    if (socket == null)
                    {
                        // TCP messages are a 4-byte length, then that many bytes, type byte
                        // included.
                        byte[] length = new byte[4];
                        await tcp.GetStream().ReadExactlyAsync(length);
                        byte[] data = new byte[BitConverter.ToInt32(length)];
                        await tcp.GetStream().ReadExactlyAsync(data);
                        arriving.Add(data);
                        continue;
                    }
                    var message = new MemoryStream();
                    byte[] buffer = new byte[65536];
                    WebSocketReceiveResult result;
                    // A WebSocket message may come in several frames; they are joined until
                    // EndOfMessage.
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    arriving.Add(message.ToArray());
                }
            }
            catch (Exception) { }
            Closed = true;
        }

        /// <summary>Sends one message: a type byte, then ints, longs, floats, bytes, strings (length first) and byte arrays.</summary>
        public void Send(byte type, params object[] fields)
        {
            var bytes = new List<byte> { type };
            foreach (object field in fields)
            {
                // The boxed type sets the width, so pass 0f for a float and 1L for a long; an
                // unsupported type throws.
                bytes.AddRange(field switch
                {
                    int i => BitConverter.GetBytes(i),
                    long l => BitConverter.GetBytes(l),
                    float f => BitConverter.GetBytes(f),
                    byte b => new[] { b },
                    string s => BitConverter.GetBytes(Encoding.UTF8.GetByteCount(s)).Concat(Encoding.UTF8.GetBytes(s)),
                    byte[] a => a,
                    _ => throw new ArgumentException(field.ToString())
                });
            }
            byte[] message = bytes.ToArray();
            if (socket == null)
                tcp.GetStream().Write(BitConverter.GetBytes(message.Length).Concat(message).ToArray());
            else
                socket.SendAsync(message, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
        }

        /// <summary>Takes the first message of that type (and match) received so far, if any.</summary>
        public Reader Take(byte type, Func<Reader, bool> match = null)
        {
            // Moves arrivals into the inbox in order, so a message that does not match waits for a
            // later Take.
            while (arriving.TryTake(out byte[] data))
                inbox.Add(new Reader(data));
            // match gets its own Reader, so its reads leave the stored message untouched.
            Reader found = inbox.FirstOrDefault(r => r.Type == type && (match == null || match(new Reader(r.Data))));
            if (found != null)
                inbox.Remove(found);
            // A fresh Reader, positioned just past the type byte.
            return found == null ? null : new Reader(found.Data);
        }

        /// <summary>Steps frames until a message of that type (and match) has come, and takes it.</summary>
        public Reader Expect(byte type, Func<Reader, bool> match = null)
        {
            Reader found = null;
            Scene.Until(() => (found = Take(type, match)) != null, "message " + type);
            return found;
        }

        /// <summary>Steps that much world time and tells whether such a message came in it (and takes it).</summary>
        public bool Gets(byte type, float seconds, Func<Reader, bool> match = null)
        {
            for (float t = 0; t < seconds; t += Scene.Delta)
            {
                FrameLoop.Step(Scene.Delta);
                Thread.Sleep(1);
            }
            // Lets messages of the last frames arrive before looking; used to show that something
            // did not come.
            Thread.Sleep(50);
            return Take(type, match) != null;
        }

        /// <summary>Every message of that type received so far, taken.</summary>
        public List<Reader> All(byte type)
        {
            var all = new List<Reader>();
            for (Reader r; (r = Take(type, null)) != null;)
                all.Add(r);
            return all;
        }

        /// <summary>Forgets what has come so far.</summary>
        public void Clear()
        {
            // Waits for messages still in flight so they are dropped too, not seen later.
            Thread.Sleep(50);
            while (arriving.TryTake(out _)) { }
            inbox.Clear();
        }

        /// <summary>Joins with a new account (or the given one) and returns the Joined message, read past the player id.</summary>
        public Reader Join(string nickname = "player", int skin = 0, long account = 0)
        {
            // Account 0 means a new account.
            Account = account != 0 ? account : Interlocked.Increment(ref accounts);
            Send(0, Account, nickname, skin);
            Reader joined = Expect(0);
            // The player id leads the Joined message.
            ID = joined.Int();
            return joined;
        }

        /// <summary>A new player, joined and moved to a spot of its own.</summary>
        public static Client Player(string nickname = "player")
        {
            Client client = Tcp();
            client.Join(nickname);
            client.MoveTo(Scene.Spot());
            return client;
        }

        /// <summary>
        /// Read straight from the server, which runs in this process.
        /// </summary>
        public Vector3 Position => Server.Players[ID].Character.Transform.position;

        /// <summary>Moves this player (MovePlayer, standing still) and steps until the server has it there.</summary>
        public void MoveTo(Vector2 position)
        {
            Send(1, ID, position.x, position.y, 0f, 0f, 0f);
            Scene.Until(() => (Vector2)Position == position, "the move");
        }

        public void Dispose()
        {
            if (socket != null)
                socket.Abort();
            else
                tcp.Close();
        }
    }
}
