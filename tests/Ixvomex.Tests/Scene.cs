/*
 * Builds the example scene against a relay on a loopback port and acts as a second peer in channel
 * "room". It sends AudioData as JSON over UDP or a WebSocket and queues every packet the relay
 * forwards back. The constructor probes until the client's traffic returns through the relay, so
 * tests start with both peers connected. Voice and Decode follow the transports' pipeline: encode,
 * then compress or encrypt, then base64 inside JSON, and the reverse. Next, OwnVoice, Tracked and
 * Hear run the engine loop until a condition holds or a timeout passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using VoiceRelay;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvomex.Tests
{
    /// <summary>
    /// The example's scene (Alice, channel "room") against a relay on a free loopback port; the
    /// test is the other peer, over the same protocol, with the project's AudioData and IxvomexCore.
    /// </summary>
    sealed class Scene : IDisposable
    {
        /// <summary>
        /// Sample rate of the generated speech, the voice packets and the probe packets.
        /// </summary>
        internal const int Rate = 8000;
        /// <summary>
        /// The WAV file the client is given as its "mic" option.
        /// </summary>
        internal static readonly string SpeechFilePath = Path.Combine(Path.GetTempPath(), "ixvomex-speech.wav");

        /// <summary>
        /// What the microphone gives: three seconds at 8000 Hz, as read back from its WAV file.
        /// </summary>
        internal static readonly float[] Speech = MakeSpeech();

        /// <summary>
        /// The client and local player returned by VoiceChatScene.Build for this scene.
        /// </summary>
        internal readonly IxvomexClient client;
        internal readonly IxvomexPlayer localPlayer;
        internal readonly IxvomexCore core = new IxvomexCore();
        internal readonly int port;
        /// <summary>
        /// Filled by the background receive task and drained on the test thread, hence a concurrent
        /// queue.
        /// </summary>
        readonly ConcurrentQueue<AudioData> received = new ConcurrentQueue<AudioData>();
        readonly Relay relay;
        readonly UdpClient udp;
        readonly ClientWebSocket ws;
        /// <summary>
        /// The key and IV stay null unless options supply them, and then Voice compresses instead
        /// of encrypting.
        /// </summary>
        readonly string key;
        readonly string iv;

        /// <summary>
        /// Later options replace the defaults by name. For example, passing ("key", k) and ("iv",
        /// v) makes every packet from Voice encrypted.
        /// </summary>
        internal Scene(string protocol = "UDP", params (string name, string value)[] options)
        {
            // The relay listens on the port that FreePort found, and the client's options point at
            // the same port.
            port = FreePort();
            relay = new Relay(port);
            var all = new Dictionary<string, string> { ["host"] = "localhost", ["port"] = port.ToString(), ["protocol"] = protocol, ["secure-ws"] = "false", ["group"] = "room", ["name"] = "Alice", ["mic"] = SpeechFilePath };
            foreach (var (name, value) in options)
            {
                all[name] = value;
            }
            all.TryGetValue("key", out key);
            all.TryGetValue("iv", out iv);
            (client, localPlayer) = VoiceChatScene.Build(all);
            client.voiceChunkSize = 0.2f;
            if (protocol == "UDP")
            {
                // The peer's own UDP socket sits on a port the OS picks. Its receive loop runs
                // forever and ends by throwing once Dispose closes the socket.
                udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                Task.Run(async () =>
                {
                    while (true)
                    {
                        Enqueue((await udp.ReceiveAsync()).Buffer);
                    }
                });
            }
            else
            {
                ws = new ClientWebSocket();
                // Blocks the constructor until the WebSocket is connected.
                ws.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), CancellationToken.None).Wait();
                Task.Run(async () =>
                {
                    var buffer = new byte[1 << 20];
                    while (true)
                    {
                        WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                        // Each receive is taken as one whole packet and copied out, so the buffer
                        // can be reused by the next receive.
                        Enqueue(buffer.Take(result.Count).ToArray());
                    }
                });
            }
            // Until the client's first packet comes back, the relay may not have both in the channel.
            for (int i = 0; i < 40 && received.IsEmpty; i++)
            {
                // The probe has a blank id and no audio, so it spawns no player. With up to 40
                // rounds of 0.2 s, the constructor waits about 8 s before failing.
                Send(new AudioData("", "", "", 0, 0, 0, Rate, false, "room", false, 0));
                EngineLoop.RunUntil(() => !received.IsEmpty, 0.2f);
            }
            Assert.False(received.IsEmpty, "the client never reached the relay");
        }

        public void Dispose()
        {
            // Ends the engine loop before closing the relay and sockets. Removing every microphone
            // device keeps this scene's devices out of the next test.
            EngineLoop.End();
            relay.Dispose();
            udp?.Dispose();
            ws?.Dispose();
            foreach (string device in Microphone.devices)
            {
                Microphone.RemoveDevice(device);
            }
        }

        void Enqueue(byte[] packet)
        {
            // Runs on the receive task. Each datagram or WebSocket message is one JSON AudioData.
            received.Enqueue(JsonUtility.FromJson<AudioData>(Encoding.UTF8.GetString(packet)));
        }

        internal void Send(AudioData packet)
        {
            // A UDP datagram goes to the relay's port, or a single final text message goes over
            // the WebSocket, and the call blocks until it is sent.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(packet));
            if (udp != null)
            {
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
            }
            else
            {
                ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
        }

        /// <summary>
        /// A voice packet from another player, built as the transports build it.
        /// </summary>
        internal AudioData Voice(string id, float[] samples, AudioEncodingType encoding = AudioEncodingType.UncompressedPCM, int rate = Rate, bool broadcast = false, string withKey = null)
        {
            // The default key is the scene's own key, and the encrypted flag is set whenever a key
            // is used. An explicit withKey lets a test send data the scene's key cannot open. Any
            // encoding other than PCM or MuLaw is encoded as ADPCM.
            byte[] encoded = encoding == AudioEncodingType.UncompressedPCM ? core.EncodeAudio(samples) : encoding == AudioEncodingType.MuLaw ? core.EncodeAudioMuLaw(samples) : core.EncodeAudioADPCM(samples);
            withKey = withKey ?? key;
            byte[] payload = withKey == null ? core.Compress(encoded, CompressionLevel.Optimal) : core.EncryptAudioData(encoded, withKey, iv, CompressionLevel.Optimal);
            return new AudioData(id, "Carol", Convert.ToBase64String(payload), 1, 2, 3, rate, broadcast, "room", withKey != null, (int)encoding);
        }

        internal float[] Decode(AudioData packet)
        {
            byte[] payload = Convert.FromBase64String(packet.audioData);
            // Always decrypts with the scene's key. Item2 is the data, which is empty when
            // decryption fails.
            payload = packet.encrypted ? core.DecryptAudioData(payload, key, iv).Item2 : core.Decompress(payload);
            var encoding = (AudioEncodingType)packet.encodingType;
            return encoding == AudioEncodingType.UncompressedPCM ? core.DecodeAudio(payload) : encoding == AudioEncodingType.MuLaw ? core.DecodeAudioMuLaw(payload) : core.DecodeAudioADPCM(payload);
        }

        /// <summary>
        /// Runs the scene until the peer gets a packet that matches.
        /// </summary>
        internal AudioData Next(Func<AudioData, bool> match, float timeout = 5f)
        {
            AudioData found = null;
            // Every packet dequeued before the match is discarded, so later calls cannot see it.
            // The test fails if nothing matches within the timeout.
            EngineLoop.RunUntil(() =>
            {
                while (found == null && received.TryDequeue(out AudioData packet))
                {
                    found = match(packet) ? packet : null;
                }
                return found != null;
            }, timeout);
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// The local player's voice packets, until they hold at least that many samples.
        /// </summary>
        internal List<AudioData> OwnVoice(int samples)
        {
            var packets = new List<AudioData>();
            // Decodes all collected packets on each pass and stops once their total sample count
            // reaches the target. Packets from our id with empty audio are skipped.
            while (packets.Sum(p => Decode(p).Length) < samples)
            {
                packets.Add(Next(p => p.uuid == client.LocalPlayerId && p.audioData != ""));
            }
            return packets;
        }

        internal PlayerTrackerEntry Tracked(string id, float timeout = 5f)
        {
            // The result of RunUntil is ignored, so a timeout simply returns null.
            EngineLoop.RunUntil(() => client.PlayerTracker.Any(e => e.idn == id), timeout);
            return client.PlayerTracker.FirstOrDefault(e => e.idn == id);
        }

        /// <summary>
        /// Sends packets from a remote player until its AudioSource has played something.
        /// </summary>
        internal AudioSource Hear(AudioData packet)
        {
            // The first packet creates the tracked player. A second copy is sent once its
            // AudioSource exists, then the method waits up to 5 s for samples to play.
            Send(packet);
            AudioSource source = Tracked(packet.uuid).playerGameObj.GetComponent<AudioSource>();
            Send(packet);
            Assert.True(EngineLoop.RunUntil(() => source.playedSamples.Length > 0, 5f), "nothing played");
            return source;
        }

        internal static void AssertClose(float[] expected, float[] actual, double tolerance)
        {
            Assert.Equal(expected.Length, actual.Length);
            // The same RMS measure as in CoreTests, after the lengths are checked equal.
            double rms = Math.Sqrt(expected.Zip(actual, (a, b) => (a - b) * (a - b)).Average());
            Assert.True(rms < tolerance, $"rms error {rms}");
        }

        static float[] MakeSpeech()
        {
            // Writes 24000 samples, three seconds at 8000 Hz, and reads them back. Speech
            // therefore holds what the WAV file yields, including any rounding in its sample
            // format.
            WavFile.Write(SpeechFilePath, CoreTests.Voice(3 * Rate), Rate);
            return WavFile.Read(SpeechFilePath).samples;
        }

        static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped so the
            // relay can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
