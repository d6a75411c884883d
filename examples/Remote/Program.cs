// Example: pair with an Apple TV (or the stand-in in stubs/FakeAppleTv), connect, and send one
// command per line. Usage: Remote <host> <companionPort> <airPlayPort> <credentials.json>
using System.Text.Json;
using AppleTvHomeKit;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Protocol;
using Microsoft.Extensions.Logging;

if (args.Length != 4)
{
    Console.WriteLine("usage: Remote <host> <companionPort> <airPlayPort> <credentials.json>");
    return 1;
}
string host = args[0];
int port = int.Parse(args[1]);
int airPlayPort = int.Parse(args[2]);
string credentialsFile = args[3];
var ct = CancellationToken.None;
using var loggerFactory = LoggerFactory.Create(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Information));

Credentials credentials;
if (File.Exists(credentialsFile))
{
    credentials = JsonSerializer.Deserialize<Credentials>(File.ReadAllText(credentialsFile))!;
}
else
{
    var (publicKey, privateKey) = Ed25519.GenerateKeyPair();
    var controller = new ControllerIdentity(Guid.NewGuid().ToString().ToUpperInvariant(), publicKey, privateKey);
    await using var pairing = await AppleTv.BeginPairingAsync(host, port, controller, loggerFactory, ct);
    Console.Write("PIN shown on the Apple TV: ");
    var accessory = await pairing.CompleteAsync(Console.ReadLine()!.Trim(), ct);
    credentials = new Credentials(controller, accessory);
    File.WriteAllText(credentialsFile, JsonSerializer.Serialize(credentials));
    Console.WriteLine($"Paired with {accessory.PairingId}; saved to {credentialsFile}");
}

await using var tv = new AppleTv(new AppleTvOptions
{
    Host = host,
    Port = port,
    AirPlayPort = airPlayPort,
    Controller = credentials.Controller,
    AccessoryPairing = credentials.Accessory,
    EnableMetadata = true,
}, loggerFactory);
tv.ConnectionStateChanged += (_, e) => Console.WriteLine($"state {e.Previous} -> {e.Current} {e.Reason?.Message}");
tv.NowPlayingChanged += (_, e) => Console.WriteLine($"now playing: {e.NowPlaying.Title} / {e.NowPlaying.Artist} / {e.NowPlaying.Album} ({e.NowPlaying.PlaybackState})");
tv.MediaControlFeaturesChanged += (_, e) => Console.WriteLine($"features: {e.Features}");
tv.NotificationReceived += (_, e) => Console.WriteLine($"event: {JsonSerializer.Serialize(e.Payload)}");
tv.CommandFailed += (_, e) => Console.WriteLine($"command failed: {e.Exception.Message}");
await tv.ConnectAsync(ct);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string arg = words.Length > 1 ? words[1] : "";
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "quit":
                await tv.DisconnectAsync(ct);
                return 0;
            case "long": await tv.LongPressAsync(Button(arg), TimeSpan.FromMilliseconds(int.Parse(words[2])), ct); break;
            case "down" when words.Length > 1: await tv.ButtonDownAsync(Button(arg), ct); break;
            case "up" when words.Length > 1: await tv.ButtonUpAsync(Button(arg), ct); break;
            case "play": await tv.PlayAsync(ct); break;
            case "pause": await tv.PauseAsync(ct); break;
            case "playpause": await tv.PlayPauseAsync(ct); break;
            case "stop": await tv.StopAsync(ct); break;
            case "next": await tv.SkipNextAsync(ct); break;
            case "previous": await tv.SkipPreviousAsync(ct); break;
            case "skip": await tv.SkipByAsync(int.Parse(arg), ct); break;
            case "ff": await tv.FastForwardBeginAsync(ct); break;
            case "ffend": await tv.FastForwardEndAsync(ct); break;
            case "rewind": await tv.RewindBeginAsync(ct); break;
            case "rewindend": await tv.RewindEndAsync(ct); break;
            case "home": await tv.HomeAsync(ct); break;
            case "menu": await tv.MenuAsync(ct); break;
            case "select": await tv.SelectAsync(ct); break;
            case "back": await tv.BackAsync(ct); break;
            case "close": await tv.CloseForegroundAppAsync(ct); break;
            case "launch": await tv.LaunchAppAsync(arg, ct); break;
            case "apps":
                foreach (var app in await tv.ListInstalledAppsAsync(ct)) Console.WriteLine($"{app.BundleId}: {app.DisplayName}");
                break;
            case "status": Console.WriteLine(await tv.GetSystemStatusAsync(ct)); break;
            case "subscribe": await tv.SubscribeEventsAsync(new[] { arg }, ct); break;
            case "rpc": Console.WriteLine(JsonSerializer.Serialize(await tv.SendRpcAsync(arg, new Dictionary<string, object?>(), ct))); break;
            default: await tv.PressAsync(Button(words[0]), ct); break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    }
}
await tv.DisconnectAsync(ct);
return 0;

static RemoteButton Button(string name) =>
    Enum.TryParse<RemoteButton>(name, ignoreCase: true, out var button)
        ? button
        : throw new ArgumentException($"Unknown button '{name}'");

record Credentials(ControllerIdentity Controller, AccessoryPairing Accessory);
