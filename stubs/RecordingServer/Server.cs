// Stand-in for the recording server and its archiver. Replaces the real server the client talks to:
// UDP requests and replies (Control JSON, Audio and Download packets) and the archiver's HTTP key
// service, every answer computed from the request and data.json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace RecordingServer
{
    public class Server : IDisposable
    {
        public const uint Control = 30101995, Audio = 551991, Download = 4121993;
        public const uint Magic = 0x31414850;
        public const int HeaderSize = 44, PacketMs = 300;
        private const int MaxDatagram = 16000, LeadMs = 1000;

        public ServerData Data { get; }
        /// <summary>Where requests are logged; null = silent.</summary>
        public TextWriter Log { get; set; }

        private readonly Dictionary<string, UserData> tokens = new Dictionary<string, UserData>();
        /// <summary>The last stream to each client, kept when it has sent all until a stop or another stream.</summary>
        private readonly Dictionary<IPEndPoint, StreamJob> streams = new Dictionary<IPEndPoint, StreamJob>();
        private readonly List<Thread> downloads = new List<Thread>();
        private volatile bool stopped;
        private Socket udp;
        private TcpListener http;
        private Thread udpThread, httpThread;

        private class StreamJob
        {
            public volatile bool Cancelled;
            public readonly ManualResetEvent Wake = new ManualResetEvent(false);
            public Thread Thread;
            public ulong SessionId, From, Until;
            public void Cancel() { Cancelled = true; Wake.Set(); }
        }

        public Server(ServerData data)
        {
            Data = data;
        }

        /// <summary>Loads the data file; non-null arguments override its ports and speed.</summary>
        public Server(string dataPath, int? udpPort = null, int? httpPort = null, double? speed = null)
            : this(ServerData.Load(dataPath))
        {
            if (udpPort.HasValue) Data.udp_port = udpPort.Value;
            if (httpPort.HasValue) Data.http_port = httpPort.Value;
            if (speed.HasValue) Data.speed = speed.Value;
        }

        public static string DefaultDataPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");

        public static int Main(string[] args)
        {
            string path = DefaultDataPath;
            int? udpPort = null, httpPort = null;
            double? speed = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--udp": udpPort = int.Parse(args[++i]); break;
                    case "--http": httpPort = int.Parse(args[++i]); break;
                    case "--speed": speed = double.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
                    default: path = args[i]; break;
                }
            }
            var server = new Server(path, udpPort, httpPort, speed) { Log = Console.Out };
            server.Start();
            Console.WriteLine("Recording server on udp 127.0.0.1:" + server.Data.udp_port + ", archiver on http://127.0.0.1:" +
                server.Data.http_port + "/, speed " + server.Data.speed + ". Ctrl+C stops.");
            var done = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
            done.WaitOne();
            server.Stop();
            return 0;
        }

        public void Start()
        {
            stopped = false;
            udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Loopback, Data.udp_port));
            http = new TcpListener(IPAddress.Loopback, Data.http_port);
            http.Start();
            udpThread = new Thread(ReceiveLoop) { IsBackground = true, Name = "RecordingServer UDP" };
            httpThread = new Thread(AcceptLoop) { IsBackground = true, Name = "RecordingServer HTTP" };
            udpThread.Start();
            httpThread.Start();
        }

        public void Stop()
        {
            if (udp == null) return;
            stopped = true;
            http.Stop();
            udp.Close();
            udpThread.Join();
            httpThread.Join();
            List<StreamJob> jobs;
            lock (streams) { jobs = streams.Values.ToList(); streams.Clear(); }
            foreach (var job in jobs) { job.Cancel(); job.Thread.Join(); }
            Thread[] pending;
            lock (downloads) pending = downloads.ToArray();
            foreach (var t in pending) t.Join();
            udp = null;
        }

        public void Dispose() { Stop(); }

        // ---------------------------------------------------------------- UDP

        private void ReceiveLoop()
        {
            var buffer = new byte[65536];
            while (!stopped)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try { n = udp.ReceiveFrom(buffer, ref from); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { continue; }   // e.g. ICMP port unreachable from an earlier send (Windows)
                string text = Encoding.UTF8.GetString(buffer, 0, n);
                try
                {
                    Log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + from + " " + text);
                    Handle(JObject.Parse(text), (IPEndPoint)from);
                }
                catch (Exception e)
                {
                    Log?.WriteLine("Request not handled: " + e.Message);
                }
            }
        }

        private static ulong U(JObject req, string name)
        {
            return (ulong?)req[name] ?? 0;
        }

        private void Handle(JObject req, IPEndPoint client)
        {
            int command = (int?)req["command"] ?? 0;
            int seq = (int?)req["sequence_id"] ?? 0;
            if (command == 100)
            {
                Authorize(req, seq, client);
                return;
            }
            UserData user;
            lock (tokens) tokens.TryGetValue((string)req["token"] ?? "", out user);
            if (user == null)
            {
                Reply(client, command, seq, 0);
                return;
            }
            ulong from = U(req, "time_start"), until = U(req, "time_end");
            switch (command)
            {
                case 101:
                    Reply(client, command, seq, 1, null, "talkers",
                        Data.users.Select(u => (JToken)new JObject { ["user_id"] = u.id, ["user_name"] = u.name }).ToList());
                    break;
                case 111:
                case 104:
                    ulong userId = command == 104 ? U(req, "user_id") : 0;
                    var found = Data.sessions.Where(s => s.Start <= until && s.End >= from && s.Involves(userId))
                        .OrderBy(s => s.Start).Select(SessionInfo).ToList();
                    var extra = command == 104 ? new JObject { ["user_id"] = userId } : null;
                    if (found.Count == 0) Reply(client, command, seq, 0, extra);
                    else Reply(client, command, seq, 1, extra, "sessions", found);
                    break;
                case 112:
                case 105:
                    Bursts(req, command, seq, client, from, until);
                    break;
                case 106:
                case 110:
                    StreamAudio(req, command, seq, client, from, until);
                    break;
                case 114:
                    DownloadAudio(req, seq, client, from, until);
                    break;
                default:
                    Reply(client, command, seq, 0);
                    break;
            }
        }

        private void Authorize(JObject req, int seq, IPEndPoint client)
        {
            string password;
            try
            {
                password = Encoding.UTF8.GetString(Aes(false, Convert.FromBase64String((string)req["password"]), Data.server_nonce));
            }
            catch (Exception)
            {
                Reply(client, 100, seq, 0);
                return;
            }
            string name = (string)req["username"];
            var user = Data.users.FirstOrDefault(u => u.name == name && u.password == password);
            if (user == null)
            {
                Reply(client, 100, seq, -1);
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (tokens) tokens[token] = user;
            Reply(client, 100, seq, 1, new JObject
            {
                ["token"] = token,
                ["server_version"] = Data.server_version,
                ["iprs_version"] = Data.iprs_version,
                ["should_upgrade"] = false,
                ["download_url"] = Data.download_url ?? "",
                ["archiver_ip"] = "127.0.0.1",
                ["archiver_secondary_ip"] = "",
                ["archiver_port"] = Data.http_port
            });
        }

        private JToken SessionInfo(SessionData s)
        {
            return new JObject
            {
                ["session_id"] = s.id,
                ["receiver_id"] = s.receiver_id,
                ["sender_id"] = s.sender_id,
                ["session_type"] = s.type,
                ["session_priority"] = s.priority,
                ["time_start"] = s.Start,
                ["time_end"] = s.End,
                ["session_name"] = s.name ?? "",
                ["user_name"] = Data.UserName(s.sender_id),
                ["is_encrypted"] = s.encrypted
            };
        }

        /// <summary>GET_ALL_BURSTS_SESSION (112) and GET_BURSTS_BY_USER (105, only that user's bursts; user 0 = any).</summary>
        private void Bursts(JObject req, int command, int seq, IPEndPoint client, ulong from, ulong until)
        {
            var session = Data.Session(U(req, "session_id"));
            ulong userId = command == 105 ? U(req, "user_id") : 0;
            var picked = session == null ? new List<int>() : Enumerable.Range(0, session.bursts.Count)
                .Where(i => session.bursts[i].start >= from && session.bursts[i].start < until)
                .Where(i => userId == 0 || session.bursts[i].talker == userId)
                .Take(Data.max_bursts).ToList();
            if (picked.Count == 0)
            {
                Reply(client, command, seq, 0);
                return;
            }
            var items = picked.Select(i => (JToken)new JObject
            {
                ["time_start"] = session.bursts[i].start,
                ["time_end"] = session.bursts[i].end,
                ["talker_name"] = Data.UserName(session.bursts[i].talker),
                ["sender_id"] = session.bursts[i].talker,
                ["talker_priority"] = session.priority,
                ["sequence_id"] = SessionData.SequenceBase(i).ToString()
            }).ToList();
            // Kept <= time_end: the client subtracts the two as unsigned numbers.
            ulong next = Math.Min(session.bursts[picked.Last()].end, until);
            Reply(client, command, seq, 1, new JObject { ["time_end"] = until, ["next_start_time"] = next }, "bursts", items);
        }

        /// <summary>
        /// Sends a Control reply, split into chunks (same sequence id, in order) when the list does not
        /// fit in one datagram.
        /// </summary>
        private void Reply(IPEndPoint client, int command, int seq, int status, JObject extra = null,
            string listName = null, List<JToken> items = null)
        {
            var reply = new JObject
            {
                ["command"] = command,
                ["status"] = status,
                ["total_chunk"] = 1,
                ["current_chunk"] = 1,
                ["sequence_id"] = seq & 0xFFFF
            };
            if (extra != null)
                foreach (var p in extra.Properties()) reply[p.Name] = p.Value;
            var chunks = new List<List<JToken>> { new List<JToken>() };
            if (listName != null)
            {
                reply[listName] = new JArray();
                // 4-byte prefix, the reply without items, room for longer chunk numbers.
                int room = MaxDatagram - 4 - Length(reply) - 20, used = 0;
                foreach (var item in items)
                {
                    int size = Length(item) + 1;
                    if (chunks.Last().Count > 0 && used + size > room)
                    {
                        chunks.Add(new List<JToken>());
                        used = 0;
                    }
                    chunks.Last().Add(item);
                    used += size;
                }
            }
            for (int i = 0; i < chunks.Count; i++)
            {
                reply["total_chunk"] = chunks.Count;
                reply["current_chunk"] = i + 1;
                if (listName != null) reply[listName] = new JArray(chunks[i]);
                Send(client, Control, Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)));
            }
        }

        private static int Length(JToken token)
        {
            return Encoding.UTF8.GetByteCount(token.ToString(Formatting.None));
        }

        private void Send(IPEndPoint client, uint type, byte[] payload)
        {
            var datagram = new byte[4 + payload.Length];
            Put(datagram, 0, type, 4);
            Buffer.BlockCopy(payload, 0, datagram, 4, payload.Length);
            try { udp.SendTo(datagram, client); }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private static void Put(byte[] buffer, int offset, ulong value, int size)
        {
            for (int i = 0; i < size; i++)
                buffer[offset + i] = (byte)(value >> (8 * i));
        }

        // ---------------------------------------------------------------- audio

        /// <summary>
        /// Packets of the session's burst audio from `from` to `to`: 300 ms each on a grid from the
        /// burst's start (the first one cut at from, the last of a burst shorter); a packet starting at
        /// or before to is sent whole. With spans, only packets starting inside one of them.
        /// </summary>
        private List<byte[]> Packets(SessionData session, ulong from, ulong to, List<ulong[]> spans)
        {
            var packets = new List<byte[]>();
            for (int i = 0; i < session.bursts.Count; i++)
            {
                var burst = session.bursts[i];
                for (ulong k = 0; burst.start + k * PacketMs < burst.end; k++)
                {
                    ulong gridStart = burst.start + k * PacketMs, end = Math.Min(gridStart + PacketMs, burst.end);
                    ulong start = Math.Max(gridStart, from);
                    if (start >= end || start > to) continue;
                    if (spans != null && !spans.Any(sp => sp[0] <= start && start < sp[1])) continue;
                    packets.Add(Packet(session, burst.talker, SessionData.SequenceBase(i) + k, start, end));
                }
            }
            return packets;
        }

        private byte[] Packet(SessionData session, ulong talker, ulong seq, ulong start, ulong end)
        {
            byte[] audio = AudioMaker.Tone(talker, start, end);
            int encrypted = 0;
            var key = session.encrypted ? Data.KeyAt(start) : null;
            if (key != null && key.Bytes.Length >= 32)
            {
                AudioMaker.Xor(audio, key.Bytes, seq);
                encrypted = 1;
            }
            var packet = new byte[HeaderSize + audio.Length];
            Put(packet, 0, Magic, 4);
            Put(packet, 4, session.id, 8);
            Put(packet, 12, talker, 8);
            Put(packet, 20, seq, 8);
            Put(packet, 28, start, 8);
            Put(packet, 36, (ulong)encrypted, 4);
            Put(packet, 40, (ulong)audio.Length, 4);
            Buffer.BlockCopy(audio, 0, packet, HeaderSize, audio.Length);
            return packet;
        }

        /// <summary>
        /// STREAM (106) / BURSTS_STREAM (110): the whole span, paced, after a success reply; 0,0 = stop.
        /// A STREAM for the session streaming now that starts inside its span (the player's next batch)
        /// is answered with success and leaves that stream as it is.
        /// </summary>
        private void StreamAudio(JObject req, int command, int seq, IPEndPoint client, ulong from, ulong until)
        {
            ulong sessionId = U(req, "session_id");
            StreamJob previous;
            lock (streams)
            {
                streams.TryGetValue(client, out previous);
                if (command == 106 && previous != null && previous.SessionId == sessionId && previous.From <= from && from <= previous.Until)
                {
                    Reply(client, command, seq, 1);
                    return;
                }
                streams.Remove(client);
            }
            previous?.Cancel();
            if (from == 0 && until == 0)
            {
                Reply(client, command, seq, 1);
                return;
            }
            List<ulong[]> spans = null;
            if (command == 110)
                spans = ((req["spans"] as JArray) ?? new JArray())
                    .Select(sp => new[] { (ulong)sp["time_start"], (ulong)sp["time_end"] }).ToList();
            var session = Data.Session(sessionId);
            var packets = session == null ? new List<byte[]>() : Packets(session, from, until, spans);
            if (packets.Count == 0)
            {
                Reply(client, command, seq, 0);
                return;
            }
            Reply(client, command, seq, 1);
            var job = new StreamJob { SessionId = sessionId, From = from, Until = until };
            job.Thread = new Thread(() =>
            {
                previous?.Thread.Join();
                var clock = Stopwatch.StartNew();
                double sentMs = 0;
                foreach (var packet in packets)
                {
                    int wait = (int)((sentMs - LeadMs) / Data.speed - clock.ElapsedMilliseconds);
                    if (wait > 0) job.Wake.WaitOne(wait);
                    if (job.Cancelled) break;
                    Send(client, Audio, packet);
                    sentMs += (packet.Length - HeaderSize) / (double)AudioMaker.BytesPerMs;
                }
            }) { IsBackground = true, Name = "RecordingServer stream " + client };
            lock (streams) streams[client] = job;
            job.Thread.Start();
        }

        /// <summary>DOWNLOAD_BURST (114): Control status 1, then the span's packets quickly, the last one twice.</summary>
        private void DownloadAudio(JObject req, int seq, IPEndPoint client, ulong from, ulong until)
        {
            var session = Data.Session(U(req, "session_id"));
            var packets = session == null ? new List<byte[]>() : Packets(session, from, until, null);
            if (packets.Count == 0)
            {
                Reply(client, 114, seq, 0);
                return;
            }
            Reply(client, 114, seq, 1);
            packets.Add(packets.Last());
            var thread = new Thread(() =>
            {
                foreach (var packet in packets)
                {
                    if (stopped) return;
                    Send(client, Download, packet);
                    Thread.Sleep(2);   // spares the receiver's socket buffer
                }
            }) { IsBackground = true, Name = "RecordingServer download " + client };
            lock (downloads)
            {
                downloads.RemoveAll(t => !t.IsAlive);
                downloads.Add(thread);
            }
            thread.Start();
        }

        // ---------------------------------------------------------------- archiver (HTTP)

        private void AcceptLoop()
        {
            while (!stopped)
            {
                TcpClient connection;
                try { connection = http.AcceptTcpClient(); }
                catch (Exception) { break; }   // listener stopped
                ThreadPool.QueueUserWorkItem(_ => Serve(connection));
            }
        }

        private void Serve(TcpClient connection)
        {
            using (connection)
            {
                try
                {
                    var stream = connection.GetStream();
                    stream.ReadTimeout = 5000;
                    var head = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!head.ToString().Contains("\r\n\r\n"))
                    {
                        int n = stream.Read(buffer, 0, buffer.Length);
                        if (n == 0) return;
                        head.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    }
                    string target = head.ToString().Split('\r')[0].Split(' ')[1];
                    Log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " HTTP GET " + target);
                    int q = target.IndexOf('?');
                    string path = q < 0 ? target : target.Substring(0, q);
                    var query = (q < 0 ? "" : target.Substring(q + 1)).Split('&').Where(p => p.Contains("="))
                        .Select(p => p.Split(new[] { '=' }, 2))
                        .GroupBy(p => Uri.UnescapeDataString(p[0])).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[1]));

                    if (path == "/")
                    {
                        Respond(stream, "200 OK", "", Encoding.UTF8.GetBytes("{\"message\":\"Archive service is up and running\"}"),
                            "application/json");
                        return;
                    }
                    if (path != "/getKeys")
                    {
                        Respond(stream, "404 Not Found", "", new byte[0]);
                        return;
                    }
                    UserData user = null;
                    if (query.TryGetValue("api_key", out var token))
                        lock (tokens) tokens.TryGetValue(token, out user);
                    if (user == null)
                    {
                        Respond(stream, "401 Unauthorized", "", new byte[0]);
                        return;
                    }
                    query.TryGetValue("date", out var dateText);
                    var key = ulong.TryParse(dateText, out var date) ? Data.KeyAt(date) : null;
                    if (key == null)
                        Respond(stream, "200 OK", "version: 0\r\n", new byte[0]);
                    else
                        Respond(stream, "200 OK", "version: 1\r\nstart: " + key.start + "\r\nend: " + key.end + "\r\n",
                            Aes(true, key.Bytes, Data.archiver_nonce));
                }
                catch (Exception e)
                {
                    Log?.WriteLine("HTTP request not handled: " + e.Message);
                }
            }
        }

        private static void Respond(Stream stream, string status, string headers, byte[] body, string type = "application/octet-stream")
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " +
                body.Length + "\r\nConnection: close\r\n" + headers + "\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>AES-CBC, zero IV, PKCS7, key = UTF-8 bytes of the nonce (as the client's EncryptionHandler).</summary>
        private static byte[] Aes(bool encrypt, byte[] data, string nonce)
        {
            using (var aes = new AesManaged { Key = Encoding.UTF8.GetBytes(nonce), IV = new byte[16], Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }
    }
}
