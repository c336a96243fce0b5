/*
 * Runs the whole scene, with the client, a relay and the test as a second peer, to check the rules
 * on incoming voice packets. UDP is taken only from the relay. A packet with an unknown encoding
 * is dropped while later ones are still handled. Our own id or a blank id spawns no player. A
 * player destroyed outside the tracker is dropped and later spawned again. The peak level is read
 * from the clip. Each test builds and disposes its own Scene.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace Ixvomex.Tests
{
    /// <summary>
    /// The rules that hearing a remote player rests on.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// The first 800 samples of the speech, which is 0.1 s at 8000 Hz.
        /// </summary>
        static readonly float[] Chunk = Scene.Speech.Take(800).ToArray();

        [Fact]
        public void UdpListenerTakesPacketsFromTheRelayOnly()
        {
            using var scene = new Scene();
            var transport = scene.client.GetComponent<IxvomexUDPClient>();
            // Reflection reads the transport's private socket only to learn the client's local
            // port, so the stranger can send to it directly and not through the relay.
            var socket = (UdpClient)typeof(IxvomexUDPClient).GetField("udpClient", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transport);
            using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            byte[] packet = Encoding.UTF8.GetBytes(JsonUtility.ToJson(scene.Voice("mallory", Chunk)));
            stranger.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)socket.Client.LocalEndPoint).Port));
            // Waits up to 1 s. A null result means the direct packet created no tracker entry. The
            // same packet sent next through the relay does create one, so the packet itself was
            // valid.
            Assert.Null(scene.Tracked("mallory", 1f));

            scene.Send(scene.Voice("mallory", Chunk));
            Assert.NotNull(scene.Tracked("mallory"));
        }

        [Fact]
        public void APacketWithAnUnknownEncodingIsDroppedAndListeningGoesOn()
        {
            using var scene = new Scene();
            AudioData unknown = scene.Voice("mallory", Chunk);
            // Sets encodingType to 9, which this test treats as an encoding the client does not
            // know.
            unknown.encodingType = 9;

            scene.Send(unknown);
            scene.Send(scene.Voice("carol", Chunk));

            Assert.NotNull(scene.Tracked("carol"));
            // A zero timeout checks the tracker once without waiting.
            Assert.Null(scene.Tracked("mallory", 0f));
        }

        [Fact]
        public void PacketsForOurOwnIdOrABlankIdSpawnNoPlayer()
        {
            using var scene = new Scene();
            // Every copy made from the prefab runs Awake and adds one. The count is static and
            // outlives each test, so it is reset first.
            scene.client.playerPrefab.AddComponent<SpawnCounter>();
            SpawnCounter.spawned = 0;

            scene.Send(scene.Voice(scene.client.LocalPlayerId, Chunk));
            scene.Send(scene.Voice("  ", Chunk));
            scene.Send(scene.Voice("carol", Chunk));

            Assert.NotNull(scene.Tracked("carol"));
            // Two tracker entries but only one copy of the prefab: carol's entry is the only one
            // that spawned a player.
            Assert.Equal(2, scene.client.PlayerTracker.Count);
            Assert.Equal(1, SpawnCounter.spawned);
        }

        [Fact]
        public void ARemotePlayerDestroyedElsewhereIsDroppedThenSpawnedAgain()
        {
            using var scene = new Scene();
            scene.Send(scene.Voice("carol", Chunk));
            GameObject first = scene.Tracked("carol").playerGameObj;

            // Destroys the spawned object outside the client. The next packet from carol must make
            // the client drop her entry, which RunUntil waits up to 5 s for. A third packet must
            // then spawn a new object.
            Object.Destroy(first);
            scene.Send(scene.Voice("carol", Chunk));
            Assert.True(EngineLoop.RunUntil(() => scene.client.PlayerTracker.All(e => e.idn != "carol"), 5f));

            scene.Send(scene.Voice("carol", Chunk));
            GameObject second = scene.Tracked("carol").playerGameObj;
            // The != null test uses Unity's equality for the object, and ReferenceEquals confirms
            // it is a new instance.
            Assert.True(second != null && !ReferenceEquals(first, second));
        }

        [Fact]
        public void ThePeakLevelIsTakenFromTheClipsFirstSamples()
        {
            using var scene = new Scene();
            // A 4000-sample clip with only its first three samples set. The expected 0.5 is the
            // size of -0.5, so the peak is taken by magnitude.
            AudioClip clip = AudioClip.Create("voice", 4000, 1, Scene.Rate, false);
            clip.SetData(new[] { 0.1f, -0.5f, 0.2f }, 0);
            AudioSource source = scene.localPlayer.GetComponent<AudioSource>();
            source.clip = clip;
            source.Play();

            Assert.Equal(0.5f, scene.localPlayer.GetPeakLevel(source));
        }

        /// <summary>
        /// On the remote player prefab: counts the copies that are made of it.
        /// </summary>
        sealed class SpawnCounter : MonoBehaviour
        {
            /// <summary>
            /// Static, so it counts copies across every instance of this component.
            /// </summary>
            internal static int spawned;

            void Awake()
            {
                spawned++;
            }
        }
    }
}
