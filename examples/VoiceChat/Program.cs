// Plays the engine's part: builds the scene (VoiceChatScene) and runs the stand-in's frame loop.
// Typed lines stand for the UI buttons: mic, broadcast, quit. Once a second it prints what the
// screen would show; at the end it writes what each remote player's AudioSource played.
using Ixvomex;
using UnityEngine;

var options = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
var (client, localPlayer) = VoiceChatScene.Build(options);
string outFolder = options.GetValueOrDefault("out", "out");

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
    Console.WriteLine($"[{Time.time:F1}s] {localPlayer.username}: mic icon {client.MicButtonIcon.color}, broadcast icon {client.BroadcastButtonIcon.color}");
    foreach (PlayerTrackerEntry entry in client.PlayerTracker.Where(e => e.playerGameObj != null))
    {
        var player = entry.playerGameObj.GetComponent<IxvomexPlayer>();
        Console.WriteLine($"    {player.UserLabel.text.Replace("\n", "\n    ")} {player.VoiceMeter_Left.text}|{player.VoiceMeter_Right.text}");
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
