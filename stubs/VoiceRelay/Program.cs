// Stand-in for the voice relay server (not the real server): dotnet run --project stubs/VoiceRelay -- <port>
using VoiceRelay;

int port = args.Length > 0 ? int.Parse(args[0]) : 5056;
using var relay = new Relay(port);
Console.WriteLine($"Voice relay stand-in on 127.0.0.1:{port} (UDP and WebSockets); Ctrl+C ends it.");
await Task.Delay(Timeout.Infinite);
