// STAND-IN FOR AN APPLE TV: see FakeAppleTv.cs. Usage: FakeAppleTv [companionPort] [airPlayPort]
// (0 or nothing takes a free port). It listens on 127.0.0.1 until Ctrl+C.
int companionPort = args.Length > 0 ? int.Parse(args[0]) : 0;
int airPlayPort = args.Length > 1 ? int.Parse(args[1]) : 0;

await using var device = new FakeAppleTv.FakeAppleTv(Console.Out);
device.Start(companionPort, airPlayPort);
Console.WriteLine($"Stand-in Apple TV {device.PairingId}");
Console.WriteLine($"Companion port {device.CompanionPort}");
Console.WriteLine($"AirPlay port {device.AirPlayPort}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
