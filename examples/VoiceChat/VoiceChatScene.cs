// What a scene with the voice chat add-on holds, built as the engine would load it: the client with
// its Inspector fields, the local player, the remote player prefab and the microphone device.
using System.Reflection;
using Ixvomex;
using UnityEngine;
using UnityEngine.UI;

public static class VoiceChatScene
{
    public const string MicrophoneName = "WAV microphone";

    /// <summary>
    /// Options name the client's fields (see the README); a field left out keeps its default.
    /// </summary>
    public static (IxvomexClient client, IxvomexPlayer localPlayer) Build(IReadOnlyDictionary<string, string> options)
    {
        // A missing option gives the fallback, and most fields pass their own current value, so
        // the Inspector default stays.
        string Option(string name, string fallback) => options.TryGetValue(name, out string value) ? value : fallback;

        // Reads the WAV file straight away, so a missing file, one that is not RIFF or one that is
        // not 16-bit PCM makes Build throw before the client exists.
        Microphone.AddDevice(MicrophoneName, Option("mic", "mic.wav"));
        var client = new GameObject("IxvomexClient").AddComponent<IxvomexClient>();
        client.serverHostname = Option("host", client.serverHostname);
        // int.Parse, bool.Parse and Enum.Parse throw on text they can't read, so a bad port,
        // secure-ws, encoding, rate or debug value stops Build.
        client.serverPort = int.Parse(Option("port", client.serverPort.ToString()));
        // The field isn't public, so it is set by reflection; unlike the other options it defaults
        // to UDP rather than the field's own value, and its name is matched ignoring case.
        typeof(IxvomexClient).GetField("netProtocolMode", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(client, Enum.Parse<NetworkingProtocol>(Option("protocol", "UDP"), true));
        client.SecureWS = bool.Parse(Option("secure-ws", client.SecureWS.ToString()));
        client.audioEncodingType = Enum.Parse<AudioEncodingType>(Option("encoding", client.audioEncodingType.ToString()), true);
        client.encryptionKey = Option("key", client.encryptionKey);
        client.encryptionIV = Option("iv", client.encryptionIV);
        // Encryption turns on only when a key option is given; an iv option alone leaves it off.
        client.enableEncryption = options.ContainsKey("key");
        client.interestGroup = Option("group", client.interestGroup);
        client.sampleRate = int.Parse(Option("rate", client.sampleRate.ToString()));
        client.debugEnabled = bool.Parse(Option("debug", "false"));
        client.MicButtonIcon = new GameObject("MicButton").AddComponent<Image>();
        client.BroadcastButtonIcon = new GameObject("BroadcastButton").AddComponent<Image>();

        IxvomexPlayer localPlayer = AddPlayer(new GameObject("LocalPlayer"), true);
        localPlayer.username = Option("name", "Player");
        // The prefab sits outside the running scene and gets a non-local player with the same
        // three labels.
        client.playerPrefab = EngineLoop.CreatePrefab("RemotePlayer");
        AddPlayer(client.playerPrefab, false);
        return (client, localPlayer);
    }

    static IxvomexPlayer AddPlayer(GameObject go, bool local)
    {
        var player = go.AddComponent<IxvomexPlayer>();
        player.isLocalVoiceActor = local;
        player.UserLabel = AddText(go, "UserLabel");
        player.VoiceMeter_Left = AddText(go, "VoiceMeter_Left");
        player.VoiceMeter_Right = AddText(go, "VoiceMeter_Right");
        return player;
    }

    static Text AddText(GameObject parent, string name)
    {
        var text = new GameObject(name).AddComponent<Text>();
        // Parenting gives the label the player's root, so the label is in or out of the scene
        // along with the player.
        text.transform.SetParent(parent.transform);
        return text;
    }
}
