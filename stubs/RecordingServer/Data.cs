// Stand-in for the recording server and its archiver: the data they serve, read from data.json
// (settings, users, sessions with their bursts, encryption keys), and the audio made from it.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RecordingServer
{
    /// <summary>Contents of data.json. Times are Unix ms, UTC.</summary>
    public class ServerData
    {
        public string server_nonce { get; set; }
        public string archiver_nonce { get; set; }
        public int udp_port { get; set; } = 6670;
        public int http_port { get; set; } = 6680;
        /// <summary>Audio pacing: 1.0 = real time, 20 = twenty times faster.</summary>
        public double speed { get; set; } = 1.0;
        /// <summary>Most bursts returned by one bursts request.</summary>
        public int max_bursts { get; set; } = 50;
        public string server_version { get; set; } = "";
        public string iprs_version { get; set; } = "";
        public string download_url { get; set; } = "";
        public List<UserData> users { get; set; } = new List<UserData>();
        public List<SessionData> sessions { get; set; } = new List<SessionData>();
        public List<KeyData> keys { get; set; } = new List<KeyData>();

        public static ServerData Load(string path)
        {
            var data = JsonConvert.DeserializeObject<ServerData>(File.ReadAllText(path));
            foreach (var s in data.sessions)
                s.bursts.Sort((a, b) => a.start.CompareTo(b.start));
            return data;
        }

        public string UserName(ulong id)
        {
            return users.FirstOrDefault(u => u.id == id)?.name ?? "";
        }

        public SessionData Session(ulong id)
        {
            return sessions.FirstOrDefault(s => s.id == id);
        }

        /// <summary>The key whose [start, end] holds the given time, or null.</summary>
        public KeyData KeyAt(ulong time)
        {
            return keys.FirstOrDefault(k => k.start <= time && time <= k.end);
        }
    }

    public class UserData
    {
        public ulong id { get; set; }
        public string name { get; set; }
        public string password { get; set; }
    }

    public class SessionData
    {
        public ulong id { get; set; }
        public string name { get; set; }
        /// <summary>Common's SESSION_TYPE value.</summary>
        public int type { get; set; }
        /// <summary>Common's SESSION_PRIORITY value.</summary>
        public int priority { get; set; }
        public ulong receiver_id { get; set; }
        public ulong sender_id { get; set; }
        public bool encrypted { get; set; }
        /// <summary>Sorted by start once loaded; the index in this list gives the sequence ids.</summary>
        public List<BurstData> bursts { get; set; } = new List<BurstData>();

        [JsonIgnore] public ulong Start => bursts.Count == 0 ? 0 : bursts.Min(b => b.start);
        [JsonIgnore] public ulong End => bursts.Count == 0 ? 0 : bursts.Max(b => b.end);

        /// <summary>A session belongs to a user who talks in it, sent it or receives it; user 0 = any.</summary>
        public bool Involves(ulong user)
        {
            return user == 0 || sender_id == user || receiver_id == user || bursts.Any(b => b.talker == user);
        }

        /// <summary>Sequence id of the first packet of burst i; bursts lie 1000 apart.</summary>
        public static ulong SequenceBase(int burstIndex)
        {
            return (ulong)(burstIndex + 1) * 1000;
        }
    }

    public class BurstData
    {
        public ulong talker { get; set; }
        public ulong start { get; set; }
        public ulong end { get; set; }
    }

    public class KeyData
    {
        public ulong start { get; set; }
        public ulong end { get; set; }
        /// <summary>Hex of N*32 bytes (N 32-byte keys).</summary>
        public string key { get; set; }

        [JsonIgnore]
        public byte[] Bytes => Enumerable.Range(0, key.Length / 2).Select(i => Convert.ToByte(key.Substring(2 * i, 2), 16)).ToArray();
    }

    public static class AudioMaker
    {
        public const int BytesPerMs = 16;   // 8000 Hz, 16-bit, mono

        public static int Pitch(ulong talker)
        {
            return 300 + 50 * (int)(talker % 10);
        }

        /// <summary>
        /// PCM of [fromMs, toMs) for a talker: a sine of amplitude 8000 at the talker's pitch, phase
        /// taken from absolute time so that pieces made separately join without a seam.
        /// </summary>
        public static byte[] Tone(ulong talker, ulong fromMs, ulong toMs)
        {
            long f = Pitch(talker), first = (long)fromMs * 8, count = (long)(toMs - fromMs) * 8;
            var pcm = new byte[count * 2];
            for (long i = 0; i < count; i++)
            {
                short v = (short)Math.Round(8000 * Math.Sin(2 * Math.PI * (f * (first + i) % 8000) / 8000.0));
                pcm[2 * i] = (byte)v;
                pcm[2 * i + 1] = (byte)(v >> 8);
            }
            return pcm;
        }

        /// <summary>The plain scheme: byte i ^= key[(sequence % keyCount) * 32 + i % 32]; no keys = unchanged.</summary>
        public static void Xor(byte[] audio, byte[] keys, ulong sequence)
        {
            int count = keys.Length / 32;
            if (count == 0) return;
            int k = (int)(sequence % (ulong)count) * 32;
            for (int i = 0; i < audio.Length; i++)
                audio[i] ^= keys[k + i % 32];
        }
    }
}
