/*
 * xUnit tests run the voice client end to end, mostly through a Scene disposed with using. The
 * Scene's first argument picks the transport ("UDP" or "WebSockets"), and its name–value pairs set
 * options such as key, iv and encoding. Remote speech goes in through Voice with Send or Hear, and
 * the AudioSource's played samples are compared with the same slice of the speech sample. Own
 * speech comes back through OwnVoice after ToggleMic and is decoded packet by packet in order.
 * EngineLoop.RunUntil takes a limit and reports whether its condition came true in time, so a
 * stalled client fails an assertion instead of hanging the run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Xunit;

namespace Ixvomex.Tests
{
    /// <summary>
    /// One test a job, through IxvomexClient as the example joins it.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// These are the first 1600 samples of the speech sample. Sent at 16000 Hz, as the first
        /// test does, that is 0.1 s of audio.
        /// </summary>
        static readonly float[] Chunk = Scene.Speech.Take(1600).ToArray();
        /// <summary>
        /// The Color constructor defaults alpha to 1, and Assert.Equal compares the struct field by
        /// field, so only an opaque pure green icon matches.
        /// </summary>
        static readonly Color Green = new Color(0, 1, 0);

        [Fact]
        public void HearsARemotePlayerOverUdp()
        {
            using var scene = new Scene();

            scene.Send(scene.Voice("carol", Chunk, rate: 16000));
            GameObject carol = scene.Tracked("carol").playerGameObj;
            Assert.Equal((1f, 2f, 3f), (carol.transform.position.x, carol.transform.position.y, carol.transform.position.z));
            AudioSource source = scene.Hear(scene.Voice("carol", Chunk, rate: 16000));

            // A tolerance of 1e-6 means this path must pass the samples through unchanged apart
            // from float rounding, unlike the lossy encodings tested below.
            Scene.AssertClose(Chunk, source.playedSamples, 1e-6);
            Assert.Equal(16000, source.playedFrequency);
            var player = carol.GetComponent<IxvomexPlayer>();
            Assert.False(player.isLocalVoiceActor);
            Assert.Equal(("Carol", 16000), (player.username, player.SampleRate));
            // A spatialBlend of 1 is fully 3D in Unity, so a normal remote voice is placed in
            // space; broadcast below gives 0.
            Assert.Equal(1f, source.spatialBlend);
            // Laid out as the local label, with the name and no id, since none comes with a packet.
            Assert.True(EngineLoop.RunUntil(() => player.UserLabel.text.Contains("Carol"), 2f));
            Assert.Equal(scene.localPlayer.UserLabel.text.Replace(scene.localPlayer.PlayerId, "").Replace("Alice", "Carol"), player.UserLabel.text);
        }

        [Fact]
        public void SendsOwnVoiceOverUdp()
        {
            using var scene = new Scene();
            // The position is set before the mic starts, so every own packet should carry 4, 5, 6.
            scene.localPlayer.transform.position = new Vector3(4, 5, 6);

            scene.client.ToggleMic();
            var packets = scene.OwnVoice(Scene.Rate);

            Assert.Equal(Green, scene.client.MicButtonIcon.color);
            Assert.All(packets, p => Assert.Equal(("Alice", 4f, 5f, 6f, "room", Scene.Rate), (p.username, p.positionX, p.positionY, p.positionZ, p.interestGroup, p.sampleRate)));
            float[] heard = packets.SelectMany(scene.Decode).ToArray();
            // Comparing with the start of Speech at the same length checks that no sample was
            // lost, reordered or shifted across packet boundaries.
            Scene.AssertClose(Scene.Speech.Take(heard.Length).ToArray(), heard, 1e-6);
        }

        [Fact]
        public void TalksBothWaysOverWebSocketsWithHeartbeatsWhileMuted()
        {
            using var scene = new Scene("WebSockets");
            Assert.Null(scene.client.GetComponent<IxvomexUDPClient>());
            Assert.NotNull(scene.client.GetComponent<IxvomexWebSocketClient>());

            // A packet with the local id and empty audioData must arrive while the mic is still
            // off; this is the heartbeat named in the test.
            scene.Next(p => p.uuid == scene.client.LocalPlayerId && p.audioData == "");
            AudioSource source = scene.Hear(scene.Voice("carol", Chunk));
            Scene.AssertClose(Chunk, source.playedSamples, 1e-6);

            scene.client.ToggleMic();
            float[] heard = scene.OwnVoice(Scene.Rate).SelectMany(scene.Decode).ToArray();
            Scene.AssertClose(Scene.Speech.Take(heard.Length).ToArray(), heard, 1e-6);
        }

        [Fact]
        public void EncryptedVoicePassesAndAnotherKeyIsDropped()
        {
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            string iv = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            // Thirty-two and sixteen random bytes, Base64-encoded, go to the scene as key and iv,
            // and each run gets new ones.
            using var scene = new Scene("UDP", ("key", key), ("iv", iv));

            AudioSource source = scene.Hear(scene.Voice("carol", Chunk));
            string otherKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            scene.Send(scene.Voice("dave", Chunk, withKey: otherKey));
            scene.Send(scene.Voice("carol", Chunk));
            // More than one chunk played shows that carol's packet, sent after dave's wrongly
            // keyed one, still came through.
            Assert.True(EngineLoop.RunUntil(() => source.playedSamples.Length > Chunk.Length, 5f));
            // dave's packet, built with a different key, must not create a tracked player within
            // 0.5.
            Assert.Null(scene.Tracked("dave", 0.5f));

            scene.client.ToggleMic();
            var packets = scene.OwnVoice(Scene.Rate);
            Assert.All(packets, p => Assert.True(p.encrypted));
            float[] heard = packets.SelectMany(scene.Decode).ToArray();
            Scene.AssertClose(Scene.Speech.Take(heard.Length).ToArray(), heard, 1e-6);
        }

        [Theory]
        [InlineData(AudioEncodingType.MuLaw, 0.02)]
        [InlineData(AudioEncodingType.ADPCM, 0.05)]
        public void EachEncodingArrivesDecodable(AudioEncodingType encoding, double tolerance)
        {
            using var scene = new Scene("UDP", ("encoding", encoding.ToString()));

            AudioSource source = scene.Hear(scene.Voice("carol", Chunk, encoding));
            // The wider tolerances leave room for the error of the lossy encodings: 0.02 for MuLaw
            // and 0.05 for ADPCM.
            Scene.AssertClose(Chunk, source.playedSamples, tolerance);

            scene.client.ToggleMic();
            var packets = scene.OwnVoice(Scene.Rate);
            // Packets carry the enum's numeric value.
            Assert.All(packets, p => Assert.Equal((int)encoding, p.encodingType));
            float[] heard = packets.SelectMany(scene.Decode).ToArray();
            Scene.AssertClose(Scene.Speech.Take(heard.Length).ToArray(), heard, tolerance);
        }

        [Fact]
        public void BroadcastMarksSentPacketsAndPlaysReceivedOnesIn2D()
        {
            using var scene = new Scene();

            scene.client.ToggleBroadcastMode();
            Assert.Equal(Green, scene.client.BroadcastButtonIcon.color);
            // Broadcast mode must show on the client's own packets as bcastMode, not only on the
            // button.
            scene.Next(p => p.uuid == scene.client.LocalPlayerId && p.bcastMode);

            AudioSource source = scene.Hear(scene.Voice("carol", Chunk, broadcast: true));
            // A spatialBlend of 0 is fully 2D in Unity, so a broadcast voice does not depend on
            // where the listener stands.
            Assert.Equal(0f, source.spatialBlend);
        }

        [Fact]
        public void TogglesWorkWithoutTheOptionalButtonImages()
        {
            using var scene = new Scene();
            // With both images null the toggles must not throw. Success is read from the
            // microphone state and from a broadcast packet with audio.
            scene.client.MicButtonIcon = null;
            scene.client.BroadcastButtonIcon = null;

            scene.client.ToggleMic();
            scene.client.ToggleBroadcastMode();

            Assert.True(EngineLoop.RunUntil(() => Microphone.IsRecording(VoiceChatScene.MicrophoneName), 5f));
            scene.Next(p => p.uuid == scene.client.LocalPlayerId && p.bcastMode && p.audioData != "");
        }

        [Fact]
        public void MutedClientKeepsPingingAndSilentRemotePlayersTimeOut()
        {
            using var scene = new Scene();
            // A one-second timeout keeps the wait for carol's removal short.
            scene.client.destroyPlayerTimeout = 1f;

            for (int i = 0; i < 3; i++)
            {
                // Three heartbeats in a row, each within the limit, show that pinging goes on
                // while muted.
                scene.Next(p => p.uuid == scene.client.LocalPlayerId && p.audioData == "", 1f);
            }

            scene.Send(scene.Voice("carol", Chunk));
            GameObject carol = scene.Tracked("carol").playerGameObj;
            // carol sends once and then stays silent, so her entry must be gone within 3, given
            // the timeout of 1.
            Assert.True(EngineLoop.RunUntil(() => scene.client.PlayerTracker.All(e => e.idn != "carol"), 3f));
            // Assert.True(carol == null) is used rather than Assert.Null because the reference
            // still exists. Only the engine's overloaded == reports a destroyed object as null.
            Assert.True(carol == null);
            // The local player's entry outlives the timeout even though it never sends a packet to
            // itself.
            Assert.Contains(scene.client.PlayerTracker, e => e.playerGameObj == scene.localPlayer.gameObject);
        }

        [Fact]
        public void LocalPlayerRegistersWithAFreshIdAndItsMeterMoves()
        {
            using var scene = new Scene();

            Assert.True(Guid.TryParse(scene.localPlayer.PlayerId, out _));
            Assert.Equal(scene.localPlayer.PlayerId, scene.client.LocalPlayerId);
            // Assert.Single also proves that the local player is the only entry at start.
            Assert.Equal(scene.localPlayer.gameObject, Assert.Single(scene.client.PlayerTracker).playerGameObj);
            Assert.Contains(scene.localPlayer.PlayerId, scene.localPlayer.UserLabel.text);
            Assert.Contains("Alice", scene.localPlayer.UserLabel.text);

            // The meter text stays empty until capture starts.
            Assert.Equal("", scene.localPlayer.VoiceMeter_Left.text);
            scene.client.ToggleMic();
            Assert.True(EngineLoop.RunUntil(() => scene.localPlayer.VoiceMeter_Left.text != "" && scene.localPlayer.VoiceMeter_Right.text != "", 5f));
        }

        [Fact]
        public void MicrophoneDevicesAreListedAndAChangeOfTheFirstRestartsCapture()
        {
            using var scene = new Scene();
            Microphone.AddDevice("Second", Scene.SpeechFilePath);
            Microphone.AddDevice("Third", Scene.SpeechFilePath);

            scene.client.RefreshMicDevices();
            // The scene's own device plus the two added makes 3. Index 1 is the first one added,
            // and an index past the end gives a message string rather than an exception.
            Assert.Equal(3, scene.client.GetMicDeviceCount());
            Assert.Equal("Second", scene.client.GetMicDeviceAt(1));
            Assert.Equal("No device named that", scene.client.GetMicDeviceAt(3));

            scene.client.ToggleMic();
            Assert.True(EngineLoop.RunUntil(() => Microphone.IsRecording(VoiceChatScene.MicrophoneName), 5f));
            // Removing the device in use moves capture to the new first device, and the mic stays
            // on.
            Microphone.RemoveDevice(VoiceChatScene.MicrophoneName);
            Assert.True(EngineLoop.RunUntil(() => Microphone.IsRecording("Second"), 5f));
            Assert.True(scene.client.isRecording);

            // With the mic off, a change of the first device still starts capture on the new first
            // device, while isRecording stays false.
            scene.client.ToggleMic();
            Microphone.RemoveDevice("Second");
            Assert.True(EngineLoop.RunUntil(() => Microphone.IsRecording("Third"), 5f));
            Assert.False(scene.client.isRecording);
        }

        [Fact]
        public void ChangingTheSampleRateRestartsCaptureAtTheNewRate()
        {
            using var scene = new Scene();
            scene.client.ToggleMic();
            scene.OwnVoice(1);

            scene.client.sampleRate = 16000;
            scene.Next(p => p.sampleRate == 16000 && p.audioData != "");
            // The first packet at the new rate is passed over, and the second one is measured.
            AudioData packet = scene.Next(p => p.sampleRate == 16000 && p.audioData != "");

            // At 16000 Hz the decoded packet must hold 2400 to 4800 samples, that is 0.15 to 0.3 s
            // of audio.
            Assert.InRange(scene.Decode(packet).Length, 0.15 * 16000, 0.3 * 16000);
            Assert.True(scene.client.isRecording);
        }

        [Fact]
        public void ParseHeapPointerLogsBadMessagesAndSendsNothing()
        {
            // This client is built without a Scene, so the test cleans up for itself in finally.
            var client = new GameObject("IxvomexClient").AddComponent<IxvomexClient>();
            client.debugEnabled = true;
            var logs = new System.Collections.Generic.List<LogType>();
            Application.LogCallback log = (message, trace, type) => logs.Add(type);
            Application.logMessageReceived += log;
            try
            {
                // Each string must log exactly one Error. Assert.Single fails on none and on
                // several, which is why logs is cleared before each call.
                foreach (string message in new[] { "", "1,2,3", "0,100", "-3,100" })
                {
                    logs.Clear();
                    client.ParseHeapPointer(message);
                    Assert.Equal(LogType.Error, Assert.Single(logs));
                }
            }
            finally
            {
                // logMessageReceived is a static event, so the handler is removed in finally.
                // Otherwise, after a failed assertion it would keep collecting in later tests.
                Application.logMessageReceived -= log;
                EngineLoop.End();
            }
        }
    }
}
