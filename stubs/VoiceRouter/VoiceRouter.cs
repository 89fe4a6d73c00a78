// Stand-in for Sytezo's voice router with Gemini Live (GeminiLiveConnection.Endpoint): a plain WebSocket server on
// 127.0.0.1 that speaks the protocol GeminiLiveInterview uses. It cannot recognise speech: whenever a voiced stretch
// of the microphone audio ends, the patient "said" the next line of a transcript file that goes with the microphone
// file. Its questions and summaries are built from what it received; its speech is a voiced signal as long as the text.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Sytezo.StandIns;

public sealed class VoiceRouter(string? transcriptPath, int port = 0) : IDisposable
{
    public const string ClosingQuestion = "Haben Sie noch weitere Beschwerden?";
    private const string Begin = "Beginne jetzt mit:";
    private const int MillisecondsPerCharacter = 20, VoicedLevel = 500, SilenceEndsAnswerMs = 700;
    private readonly TcpListener listener = new(IPAddress.Loopback, port);
    private readonly string[] transcript = transcriptPath == null ? [] : File.ReadAllLines(transcriptPath).Where(l => l.Trim().Length > 0).ToArray();

    public static void Main(string[] args)
    {
        using var router = new VoiceRouter(args.Length > 1 ? args[1] : null, args.Length > 0 ? int.Parse(args[0]) : 8765);
        Console.WriteLine("Sprachdienst-Stand-in: " + router.Start());
        Thread.Sleep(Timeout.Infinite);
    }

    public Uri Start()
    {
        listener.Start();
        new Thread(() =>
        {
            try { while (true) { var client = listener.AcceptTcpClient(); new Thread(() => new Conversation(this, client).Run()) { IsBackground = true }.Start(); } }
            catch (SocketException) { }
        }) { IsBackground = true }.Start();
        return new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/edda-router/v1/anna-gemini");
    }

    public void Dispose() => listener.Stop();

    private sealed class Conversation(VoiceRouter router, TcpClient client)
    {
        private readonly NetworkStream stream = client.GetStream();
        private readonly List<string> answers = [];
        private int heard;
        private bool voiced;
        private double silenceMs;

        public void Run()
        {
            using (client)
                try
                {
                    Handshake();
                    while (Receive() is { } message) Handle(JsonDocument.Parse(message).RootElement);
                }
                catch (Exception ex) { if (ex is not IOException) Console.Error.WriteLine("Sprachdienst-Stand-in: " + ex); }
        }

        private void Handle(JsonElement message)
        {
            if (message.TryGetProperty("setup", out _)) Send(new { setupComplete = new { } });
            else if (message.TryGetProperty("annaFinalize", out _)) Send(new { annaBilling = new { settled = true } });
            else if (message.TryGetProperty("request", out _)) Speak(Summary());
            else if (message.TryGetProperty("realtimeInput", out var input)) Listen(Convert.FromBase64String(input.GetProperty("audio").GetProperty("data").GetString()!));
            else if (message.TryGetProperty("clientContent", out var content))
            {
                var turns = content.GetProperty("turns").EnumerateArray().Select(t => (Role: t.GetProperty("role").GetString(),
                    Text: string.Concat(t.GetProperty("parts").EnumerateArray().Select(p => p.GetProperty("text").GetString())))).ToList();
                var instruction = turns[turns.Count - 1].Text;
                if (instruction.Contains("vorzeitig beendet")) { Speak(Summary()); return; }
                answers.AddRange(turns.Take(turns.Count - 1).Where(t => t.Role == "user").Select(t => t.Text));
                var begin = instruction.IndexOf(Begin, StringComparison.Ordinal);
                Speak(begin >= 0 ? instruction.Substring(begin + Begin.Length).Trim()
                    : turns.Count > 1 && turns[turns.Count - 2].Role == "model" ? turns[turns.Count - 2].Text : Next());
            }
        }

        /// Takes 16 kHz microphone audio; when a voiced stretch ends, the next transcript line was heard and answered.
        private void Listen(byte[] pcm)
        {
            // Every realtimeInput chunk is taken as 16 kHz 16-bit mono (32 bytes per millisecond),
            // and the mimeType sent with it is ignored; Gemini Live instead reads the input sample
            // rate from that mimeType.
            double sum = 0;
            for (var i = 0; i + 1 < pcm.Length; i += 2) sum += Math.Pow(BitConverter.ToInt16(pcm, i), 2);
            if (pcm.Length >= 2 && Math.Sqrt(sum / (pcm.Length / 2)) > VoicedLevel) { voiced = true; silenceMs = 0; return; }
            if (!voiced || (silenceMs += pcm.Length / 32.0) < SilenceEndsAnswerMs) return;
            voiced = false;
            if (heard == router.transcript.Length) return;
            answers.Add(router.transcript[heard++]);
            Send(new { serverContent = new { inputTranscription = new { text = answers[answers.Count - 1] } } });
            Speak(Next());
        }

        private string Next() => (router.transcript.Length - heard) switch
        {
            <= 0 => Summary(),
            1 => ClosingQuestion,
            _ => $"Sie sagten: {answers[answers.Count - 1]} Können Sie das genauer beschreiben?"
        };

        private string Summary() => "Ich fasse Ihre Angaben zusammen: "
            + (answers.Count > 0 ? "Beschwerden und Verlauf: " + string.Join(" ", answers) + " " : "") + "Die Voranamnese ist jetzt abgeschlossen.";

        /// One model turn: the text, a voiced 24 kHz signal as long as the text (syllable-like loudness), turnComplete.
        private void Speak(string text)
        {
            Send(new { serverContent = new { outputTranscription = new { text } } });
            var pcm = new byte[text.Length * MillisecondsPerCharacter * 48];
            for (var i = 0; i < pcm.Length / 2; i++)
            {
                var t = i / 24000.0;
                var sample = (short)(6000 * (0.6 + 0.4 * Math.Sin(2 * Math.PI * 4 * t)) * Math.Sin(2 * Math.PI * 180 * t));
                pcm[2 * i] = (byte)sample; pcm[2 * i + 1] = (byte)(sample >> 8);
            }
            for (var offset = 0; offset < pcm.Length; offset += 48000)
                Send(new { serverContent = new { modelTurn = new { parts = new[] { new { inlineData = new {
                    mimeType = "audio/pcm;rate=24000", data = Convert.ToBase64String(pcm, offset, Math.Min(48000, pcm.Length - offset)) } } } } } });
            Send(new { serverContent = new { turnComplete = true } });
        }

        private void Handshake()
        {
            var request = new StringBuilder();
            while (!request.ToString().EndsWith("\r\n\r\n")) request.Append((char)ReadExactly(1)[0]);
            var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            using var sha1 = SHA1.Create();
            var accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
            stream.Write(response, 0, response.Length);
        }

        /// The next whole text message (RFC 6455 frames, masked by the client); null when the client closes.
        private byte[]? Receive()
        {
            var message = new MemoryStream();
            while (true)
            {
                var head = ReadExactly(2);
                long length = head[1] & 127;
                if (length >= 126) length = ReadExactly(length == 126 ? 2 : 8).Aggregate(0L, (value, b) => value << 8 | b);
                var mask = (head[1] & 128) != 0 ? ReadExactly(4) : [0, 0, 0, 0];
                var payload = ReadExactly((int)length);
                for (var i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
                switch (head[0] & 15)
                {
                    case 8: return null;
                    case 9: SendFrame(10, payload); continue;
                    case 10: continue;
                }
                message.Write(payload, 0, payload.Length);
                if ((head[0] & 128) != 0) return message.ToArray();
            }
        }

        private byte[] ReadExactly(int count)
        {
            var bytes = new byte[count];
            for (int read = 0, got; read < count; read += got)
                if ((got = stream.Read(bytes, read, count - read)) == 0) throw new IOException("Verbindung beendet.");
            return bytes;
        }

        private void Send(object message) => SendFrame(1, JsonSerializer.SerializeToUtf8Bytes(message));

        private void SendFrame(int opcode, byte[] payload)
        {
            var head = new List<byte> { (byte)(128 | opcode) };
            if (payload.Length < 126) head.Add((byte)payload.Length);
            else if (payload.Length < 65536) head.AddRange([126, (byte)(payload.Length >> 8), (byte)payload.Length]);
            else { head.Add(127); for (var shift = 56; shift >= 0; shift -= 8) head.Add((byte)((long)payload.Length >> shift)); }
            stream.Write(head.ToArray(), 0, head.Count);
            stream.Write(payload, 0, payload.Length);
        }
    }
}
