using System.Diagnostics;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Protocol;
using Microsoft.Extensions.Logging.Abstractions;
using Device = FakeAppleTv.FakeAppleTv;
using S = AppleTvHomeKit.AppleTvConnectionState;

namespace AppleTvHomeKit.Tests;

/// <summary>The library's jobs, driven through the public API against the in-process stand-in.</summary>
public class JobTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A 50 ms backoff with no jitter keeps reconnects in the reconnect test quick and free of
    /// random delay.
    /// </summary>
    private static readonly ReconnectPolicy Fast = new() { InitialBackoff = TimeSpan.FromMilliseconds(50), JitterFactor = 0 };
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own token that cancels
    /// after 30 s.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    private static Device StartDevice()
    {
        // A null log makes the device write to TextWriter.Null; port 0 asks for free ports.
        var device = new Device(null);
        device.Start(0, 0);
        return device;
    }

    /// <summary>
    /// Generates a new Ed25519 identity with a random id and runs pair-setup with the device's PIN,
    /// then disposes the pairing session. It returns options for the Companion port with metadata
    /// off and the fast reconnect policy.
    /// </summary>
    private async Task<AppleTvOptions> PairAsync(Device device)
    {
        var (pub, priv) = Ed25519.GenerateKeyPair();
        var me = new ControllerIdentity(Guid.NewGuid().ToString(), pub, priv);
        await using var session = await AppleTv.BeginPairingAsync("127.0.0.1", device.CompanionPort, me, NullLoggerFactory.Instance, _ct);
        var accessory = await session.CompleteAsync(device.Pin!, _ct);
        return new AppleTvOptions
        {
            Host = "127.0.0.1", Port = device.CompanionPort, AccessoryPairing = accessory, Controller = me,
            EnableMetadata = false, ReconnectPolicy = Fast,
        };
    }

    private async Task<AppleTv> ConnectAsync(AppleTvOptions options, Action<AppleTv>? wire = null)
    {
        var tv = new AppleTv(options, NullLoggerFactory.Instance);
        // Handlers are attached before ConnectAsync, so they also see the Connecting state.
        wire?.Invoke(tv);
        await tv.ConnectAsync(_ct).WaitAsync(Timeout);
        return tv;
    }

    private async Task<AppleTv> ConnectAsync(Device device) => await ConnectAsync(await PairAsync(device));

    /// <summary>Completes with the first event args that match; subscribe before causing the event.</summary>
    private static Task<T> When<T>(Action<EventHandler<T>> subscribe, Func<T, bool>? match = null)
    {
        // Continuations run asynchronously, so the awaiting test code does not run inline on the
        // thread raising the event. TrySetResult lets only the first match count.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe((_, e) => { if (match?.Invoke(e) ?? true) tcs.TrySetResult(e); });
        return tcs.Task.WaitAsync(Timeout);
    }

    private static async Task Until(Func<bool> condition)
    {
        var sw = Stopwatch.StartNew();
        // Polls every 10 ms and fails the test once Timeout has passed.
        while (!condition())
        {
            Assert.True(sw.Elapsed < Timeout, "condition not met in time");
            await Task.Delay(10);
        }
    }

    private static bool IsImc(NotificationReceivedEventArgs e) => e.Payload.TryGetValue("_i", out var i) && i as string == "_iMC";

    [Fact]
    public async Task Pairing_stores_the_accessory_and_a_wrong_pin_is_rejected()
    {
        await using var device = StartDevice();
        var options = await PairAsync(device);
        Assert.True(device.IsPaired(options.Controller.PairingId));
        Assert.Equal(device.PairingId, options.AccessoryPairing.PairingId);
        Assert.Equal(device.PublicKey, options.AccessoryPairing.LongTermPublicKey);

        await using var session = await AppleTv.BeginPairingAsync("127.0.0.1", device.CompanionPort, options.Controller, NullLoggerFactory.Instance, _ct);
        // Adding one modulo 10000 and formatting as four digits always gives a different
        // four-digit PIN; for example, "9999" becomes "0000".
        var wrong = ((int.Parse(device.Pin!) + 1) % 10000).ToString("D4");
        var ex = await Assert.ThrowsAsync<PairingException>(() => session.CompleteAsync(wrong, _ct).WaitAsync(Timeout));
        Assert.Equal(HapPairingErrorCode.Authentication, ex.ErrorCode);
    }

    [Fact]
    public async Task Connect_disconnect_dispose_raise_states_and_an_unknown_controller_faults()
    {
        await using var device = StartDevice();
        var options = await PairAsync(device);
        var states = new List<S>();
        var tv = await ConnectAsync(options, t => t.ConnectionStateChanged += (_, e) => states.Add(e.Current));
        Assert.Equal(S.Connected, tv.State);
        await tv.DisconnectAsync(_ct).WaitAsync(Timeout);
        // Waits until the device has seen the connection close before disposing the client.
        await Until(() => device.CompanionClientCount == 0);
        await tv.DisposeAsync().AsTask().WaitAsync(Timeout);
        Assert.Equal(new[] { S.Connecting, S.Connected, S.Disconnected, S.Closed }, states);

        var (pub, priv) = Ed25519.GenerateKeyPair();
        // Same device and accessory, but a controller the device never paired, so pair-verify M3
        // is refused. With reconnect disabled, the failure leaves the state at Faulted.
        var stranger = options with
        {
            Controller = new ControllerIdentity(Guid.NewGuid().ToString(), pub, priv),
            ReconnectPolicy = ReconnectPolicy.Disabled,
        };
        await using var rejected = new AppleTv(stranger, NullLoggerFactory.Instance);
        await Assert.ThrowsAsync<PairingException>(() => rejected.ConnectAsync(_ct).WaitAsync(Timeout));
        Assert.Equal(S.Faulted, rejected.State);
        await Until(() => device.CompanionClientCount == 0); // the failed attempt closed its socket
    }

    [Fact]
    public async Task Buttons_reach_the_device_with_codes_and_states()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);
        await tv.PressAsync(RemoteButton.Select, _ct).WaitAsync(Timeout);
        var sw = Stopwatch.StartNew();
        await tv.LongPressAsync(RemoteButton.Menu, TimeSpan.FromMilliseconds(200), _ct).WaitAsync(Timeout);
        // 190 rather than 200 ms leaves slack for timer granularity.
        Assert.True(sw.ElapsedMilliseconds >= 190, $"long press held {sw.ElapsedMilliseconds} ms");
        await tv.ButtonDownAsync(RemoteButton.Left, _ct).WaitAsync(Timeout);
        await tv.ButtonUpAsync(RemoteButton.Left, _ct).WaitAsync(Timeout);
        await tv.CloseForegroundAppAsync(_ct).WaitAsync(Timeout);
        // Each press appears as (code, 1) then (code, 2), in call order: Select, Menu, Left, then
        // CloseForegroundApp as two presses, 7 and 1.
        Assert.Equal(new[] { (6, 1), (6, 2), (5, 1), (5, 2), (3, 1), (3, 2), (7, 1), (7, 2), (1, 1), (1, 2) }, device.Buttons);
    }

    [Fact]
    public async Task Media_commands_reach_the_device_with_their_codes_and_skip_interval()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);
        foreach (var send in new Func<CancellationToken, Task>[]
        {
            tv.PlayAsync, tv.PauseAsync, tv.SkipNextAsync, tv.SkipPreviousAsync, tv.FastForwardBeginAsync,
            tv.FastForwardEndAsync, tv.RewindBeginAsync, tv.RewindEndAsync, c => tv.SkipByAsync(15, c),
        })
            await send(_ct).WaitAsync(Timeout);
        var sent = device.MediaCommands;
        // The commands are expected in send order, with SkipByAsync last as 7.
        Assert.Equal(new[] { 1, 2, 3, 4, 8, 9, 10, 11, 7 }, sent.Select(c => c.Command));
        // Convert.ToInt32 accepts whatever integer type the argument decoded as.
        Assert.Equal(15, Convert.ToInt32(sent[^1].Args["skipInterval"]));
    }

    [Fact]
    public async Task Launch_app_reaches_the_device_and_an_empty_id_is_refused_unsent()
    {
        var log = new StringWriter();
        await using var device = new Device(log);
        device.Start(0, 0);
        await using var tv = await ConnectAsync(device);
        // Assert.Throws needs a synchronous throw, so the blank id must be rejected before any
        // task is started.
        Assert.Throws<ArgumentException>(() => { _ = tv.LaunchAppAsync(" ", _ct); });
        await tv.LaunchAppAsync("com.apple.TVMusic", _ct).WaitAsync(Timeout);
        Assert.Equal("com.apple.TVMusic", device.ForegroundApp);
        string text;
        // The device's Print locks on this same writer, so reading under that lock cannot overlap
        // a write.
        lock (log) text = log.ToString();
        // Exactly one launch line shows that the blank id sent nothing.
        Assert.Single(text.Split('\n'), l => l.StartsWith("launch "));
    }

    [Fact]
    public async Task Installed_apps_match_the_device()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);
        var apps = await tv.ListInstalledAppsAsync(_ct).WaitAsync(Timeout);
        // The order of the returned apps is not fixed, so both sides are sorted by bundle id
        // before comparing.
        Assert.Equal(device.Apps.Select(a => new InstalledApp(a.Key, a.Value)).OrderBy(a => a.BundleId),
            apps.OrderBy(a => a.BundleId));
    }

    [Fact]
    public async Task System_status_is_screensaver_until_a_press_wakes_the_device()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);
        Assert.Equal(SystemStatus.Screensaver, await tv.GetSystemStatusAsync(_ct).WaitAsync(Timeout));
        await tv.PressAsync(RemoteButton.Select, _ct).WaitAsync(Timeout);
        Assert.Equal(SystemStatus.Awake, await tv.GetSystemStatusAsync(_ct).WaitAsync(Timeout));
    }

    [Fact]
    public async Task Pause_and_play_raise_notifications_and_feature_changes()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);

        // Both waits are subscribed before PauseAsync, as When requires.
        var note = When<NotificationReceivedEventArgs>(h => tv.NotificationReceived += h, IsImc);
        var paused = When<MediaControlFeaturesChangedEventArgs>(h => tv.MediaControlFeaturesChanged += h);
        await tv.PauseAsync(_ct).WaitAsync(Timeout);
        await note;
        var features = (await paused).Features;
        Assert.True(features.HasFlag(MediaControlFeatures.Play) && !features.HasFlag(MediaControlFeatures.Pause), features.ToString());

        // The match skips any update still lacking Pause and waits for the one after play.
        var playing = When<MediaControlFeaturesChangedEventArgs>(h => tv.MediaControlFeaturesChanged += h,
            e => e.Features.HasFlag(MediaControlFeatures.Pause));
        await tv.PlayAsync(_ct).WaitAsync(Timeout);
        Assert.False((await playing).Features.HasFlag(MediaControlFeatures.Play));
        // The property must agree with the last event.
        Assert.Equal(MediaControlFeatures.Pause, tv.MediaControlFeatures & (MediaControlFeatures.Play | MediaControlFeatures.Pause));
    }

    [Fact]
    public async Task SendRpc_returns_the_response_and_an_empty_intent_is_refused()
    {
        await using var device = StartDevice();
        await using var tv = await ConnectAsync(device);
        var response = await tv.SendRpcAsync("FetchAttentionState", new Dictionary<string, object?>(), _ct).WaitAsync(Timeout);
        // The reply carries its content under "_c", whose "state" must equal the device's value.
        var content = Assert.IsAssignableFrom<IDictionary<string, object?>>(response["_c"]);
        Assert.Equal(device.AttentionState, Convert.ToInt32(content["state"]));
        Assert.Throws<ArgumentException>(() => { _ = tv.SendRpcAsync("", new Dictionary<string, object?>(), _ct); });
    }

    [Fact]
    public async Task Now_playing_over_airplay_follows_the_current_item()
    {
        await using var device = StartDevice();
        // Metadata is switched on, so the client also opens the AirPlay session on the device's
        // port.
        var options = await PairAsync(device) with { EnableMetadata = true, AirPlayPort = device.AirPlayPort };
        Task<NowPlayingChangedEventArgs> Showing(AppleTv tv, FakeAppleTv.FakeMediaItem item) =>
            When<NowPlayingChangedEventArgs>(h => tv.NowPlayingChanged += h, e => e.NowPlaying.Title == item.Title);

        Task<NowPlayingChangedEventArgs>? first = null;
        var firstItem = device.CurrentItem;
        // The wait is subscribed during wiring, so a now-playing update that arrives while
        // connecting is not missed.
        await using var tv = await ConnectAsync(options, t => first = Showing(t, firstItem));
        var now = (await first!).NowPlaying;
        // The device starts at queue index 0 and playing.
        Assert.Equal((firstItem.Artist, firstItem.Album, PlaybackState.Playing), (now.Artist, now.Album, now.PlaybackState));

        // Skipping next from index 0 lands on Queue[1].
        var nextItem = device.Queue[1];
        var next = Showing(tv, nextItem);
        await tv.SkipNextAsync(_ct).WaitAsync(Timeout);
        now = (await next).NowPlaying;
        Assert.Equal((nextItem.Artist, nextItem.Album, PlaybackState.Playing), (now.Artist, now.Album, now.PlaybackState));

        // Back to an item seen before: the newest update is reported, not the first one cached.
        var back = Showing(tv, firstItem);
        await tv.SkipPreviousAsync(_ct).WaitAsync(Timeout);
        await back;

        // With nothing on the AirPlay port, the Companion session still connects.
        var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        closed.Start();
        var unused = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await using var plain = await ConnectAsync(options with { AirPlayPort = unused });
        Assert.Equal(S.Connected, plain.State);

        // A media service that never answers times the MRP handshake out (10 s); the session
        // still connects.
        device.MrpSilent = true;
        await using var muted = new AppleTv(options, NullLoggerFactory.Instance);
        // 20 s allows the 10 s handshake timeout to expire before the connect completes.
        await muted.ConnectAsync(_ct).WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(S.Connected, muted.State);
    }

    [Fact]
    public async Task Dropped_link_reconnects_and_runs_queued_commands_or_faults_when_disabled()
    {
        await using var device = StartDevice();
        var options = await PairAsync(device);
        await using (var tv = await ConnectAsync(options))
        {
            var states = new List<S>();
            Task? queued = null;
            tv.ConnectionStateChanged += (_, e) =>
            {
                lock (states) states.Add(e.Current);
                // A press issued while reconnecting must be queued and sent once the link is back.
                if (e.Current == S.Reconnecting) queued = tv.PressAsync(RemoteButton.Select, _ct);
            };
            // Subscribed after the recording handler, so states already holds Connected when this
            // completes.
            var back = When<ConnectionStateChangedEventArgs>(h => tv.ConnectionStateChanged += h, e => e.Current == S.Connected);
            device.DropConnections();
            await back;
            await queued!.WaitAsync(Timeout);
            lock (states) Assert.Equal(new[] { S.Reconnecting, S.Connected }, states);
            // Only the queued press reached the device, exactly once.
            Assert.Equal(new[] { (6, 1), (6, 2) }, device.Buttons);

            // Notifications still arrive over the re-established link.
            var note = When<NotificationReceivedEventArgs>(h => tv.NotificationReceived += h, IsImc);
            await tv.PauseAsync(_ct).WaitAsync(Timeout);
            await note;
        }

        await using var fragile = await ConnectAsync(options with { ReconnectPolicy = ReconnectPolicy.Disabled });
        var faulted = When<ConnectionStateChangedEventArgs>(h => fragile.ConnectionStateChanged += h, e => e.Current == S.Faulted);
        // The 2 s hold keeps Menu down when the link drops, and the Up press is queued behind it.
        var held = fragile.LongPressAsync(RemoteButton.Menu, TimeSpan.FromSeconds(2), _ct);
        var behind = fragile.PressAsync(RemoteButton.Up, _ct);
        // Waits until Menu's down (5, 1) has reached the device before dropping the link.
        await Until(() => device.Buttons.Contains((5, 1)));
        device.DropConnections();
        Assert.NotNull((await faulted).Reason);
        // After the fault, a new command is refused synchronously.
        Assert.Throws<InvalidOperationException>(() => { _ = fragile.PressAsync(RemoteButton.Down, _ct); });
        await Assert.ThrowsAnyAsync<Exception>(() => held.WaitAsync(Timeout));
        await Assert.ThrowsAsync<InvalidOperationException>(() => behind.WaitAsync(Timeout));
        Assert.Equal(S.Faulted, fragile.State);
        // Nothing went out after the drop: neither the release (5, 2) nor any press with code 1 or
        // 2.
        Assert.DoesNotContain(device.Buttons, b => b == (5, 2) || b.Button is 1 or 2);
    }
}
