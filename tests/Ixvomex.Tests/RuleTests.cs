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
        static readonly float[] Chunk = Scene.Speech.Take(800).ToArray();

        [Fact]
        public void UdpListenerTakesPacketsFromTheRelayOnly()
        {
            using var scene = new Scene();
            var transport = scene.client.GetComponent<IxvomexUDPClient>();
            var socket = (UdpClient)typeof(IxvomexUDPClient).GetField("udpClient", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transport);
            using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

            byte[] packet = Encoding.UTF8.GetBytes(JsonUtility.ToJson(scene.Voice("mallory", Chunk)));
            stranger.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)socket.Client.LocalEndPoint).Port));
            Assert.Null(scene.Tracked("mallory", 1f));

            scene.Send(scene.Voice("mallory", Chunk));
            Assert.NotNull(scene.Tracked("mallory"));
        }

        [Fact]
        public void APacketForOurOwnIdSpawnsNoPlayer()
        {
            using var scene = new Scene();

            scene.Send(scene.Voice(scene.client.LocalPlayerId, Chunk));
            scene.Send(scene.Voice("carol", Chunk));

            Assert.NotNull(scene.Tracked("carol"));
            Assert.Equal(2, scene.client.PlayerTracker.Count);
        }

        [Fact]
        public void ARemotePlayerDestroyedElsewhereIsDroppedThenSpawnedAgain()
        {
            using var scene = new Scene();
            scene.Send(scene.Voice("carol", Chunk));
            GameObject first = scene.Tracked("carol").playerGameObj;

            Object.Destroy(first);
            scene.Send(scene.Voice("carol", Chunk));
            Assert.True(EngineLoop.RunUntil(() => scene.client.PlayerTracker.All(e => e.idn != "carol"), 5f));

            scene.Send(scene.Voice("carol", Chunk));
            GameObject second = scene.Tracked("carol").playerGameObj;
            Assert.True(second != null && !ReferenceEquals(first, second));
        }
    }
}
