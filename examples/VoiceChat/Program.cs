// Plays the engine's part for a scene with the voice chat add-on: builds the client, the local
// player, the remote player prefab and the microphone, then runs the stand-in's frame loop.
// Typed lines stand for the UI buttons: mic, broadcast, quit.
using System.Reflection;
using Ixvomex;
using UnityEngine;
using UnityEngine.UI;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
string Option(string name, string fallback) => options.TryGetValue(name, out string value) ? value : fallback;

string username = Option("name", "Player");
string outFolder = Option("out", "out");
Microphone.AddDevice("WAV microphone", Option("mic", "mic.wav"));

var client = new GameObject("IxvomexClient").AddComponent<IxvomexClient>();
client.serverHostname = Option("host", client.serverHostname);
client.serverPort = int.Parse(Option("port", client.serverPort.ToString()));
typeof(IxvomexClient).GetField("netProtocolMode", BindingFlags.Instance | BindingFlags.NonPublic)
    .SetValue(client, Enum.Parse<NetworkingProtocol>(Option("protocol", "UDP"), true));
client.SecureWS = bool.Parse(Option("secure-ws", client.SecureWS.ToString()));
client.audioEncodingType = Enum.Parse<AudioEncodingType>(Option("encoding", client.audioEncodingType.ToString()), true);
client.encryptionKey = Option("key", client.encryptionKey);
client.encryptionIV = Option("iv", client.encryptionIV);
client.enableEncryption = options.ContainsKey("key");
client.interestGroup = Option("group", client.interestGroup);
client.sampleRate = int.Parse(Option("rate", client.sampleRate.ToString()));
client.debugEnabled = bool.Parse(Option("debug", "false"));
client.MicButtonIcon = new GameObject("MicButton").AddComponent<Image>();
client.BroadcastButtonIcon = new GameObject("BroadcastButton").AddComponent<Image>();

IxvomexPlayer AddPlayer(GameObject go, bool local)
{
    var player = go.AddComponent<IxvomexPlayer>();
    player.isLocalVoiceActor = local;
    player.UserLabel = AddText(go, "UserLabel");
    player.VoiceMeter_Left = AddText(go, "VoiceMeter_Left");
    player.VoiceMeter_Right = AddText(go, "VoiceMeter_Right");
    return player;
}

Text AddText(GameObject parent, string name)
{
    var text = new GameObject(name).AddComponent<Text>();
    text.transform.SetParent(parent.transform);
    return text;
}

AddPlayer(new GameObject("LocalPlayer"), true).username = username;
client.playerPrefab = EngineLoop.CreatePrefab("RemotePlayer");
AddPlayer(client.playerPrefab, false);

bool quit = false;
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    EngineLoop.Post(() => quit = true);
};
new Thread(() =>
{
    for (string line; (line = Console.ReadLine()) != null;)
    {
        switch (line.Trim())
        {
            case "mic": EngineLoop.Post(client.ToggleMic); break;
            case "broadcast": EngineLoop.Post(client.ToggleBroadcastMode); break;
            case "quit": EngineLoop.Post(() => quit = true); break;
        }
    }
}) { IsBackground = true }.Start();

// Remote players' sources and names, kept after a timed-out player is destroyed.
var heard = new Dictionary<AudioSource, string>(ReferenceEqualityComparer.Instance);
while (!EngineLoop.RunUntil(() => quit, 1f))
{
    Console.WriteLine($"[{Time.time:F1}s] {username}: mic icon {client.MicButtonIcon.color}, broadcast icon {client.BroadcastButtonIcon.color}");
    foreach (PlayerTrackerEntry entry in client.PlayerTracker.Where(e => e.playerGameObj != null))
    {
        var player = entry.playerGameObj.GetComponent<IxvomexPlayer>();
        Console.WriteLine($"    {player.UserLabel.text} {player.VoiceMeter_Left.text}|{player.VoiceMeter_Right.text}");
        if (!player.isLocalVoiceActor)
        {
            heard[entry.playerGameObj.GetComponent<AudioSource>()] = entry.username;
        }
    }
}
EngineLoop.End();

Directory.CreateDirectory(outFolder);
foreach (var speaker in heard.GroupBy(pair => pair.Value))
{
    string file = Path.Combine(outFolder, string.Concat(speaker.Key.Split(Path.GetInvalidFileNameChars())) + ".wav");
    WavFile.Write(file, speaker.SelectMany(pair => pair.Key.playedSamples).ToArray(), speaker.Last().Key.playedFrequency);
    Console.WriteLine("Wrote " + file);
}
