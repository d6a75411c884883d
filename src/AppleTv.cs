using System.Text.Json;
using AppleTvHomeKit.AirPlay;
using AppleTvHomeKit.AirPlay.Mrp;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Transport;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit;

/// <summary>
/// Application-level entry point for a single Apple TV accessory. Owns the companion connection,
/// the RPC client, and the background pump that drains outbound commands and
/// forwards unsolicited events to subscribers.
///
/// Public API beyond connection management:
/// <list type="bullet">
/// <item><see cref="PressAsync"/> — inject a button press (fire-and-forget)</item>
/// <item><see cref="SendRpcAsync"/> — REQUEST/RESPONSE round-trip for service-specific commands (query currently playing, fetch artwork, etc.)</item>
/// <item><see cref="SubscribeEventsAsync"/> — register for async events (media session state changes, volume, etc.)</item>
/// <item><see cref="NotificationReceived"/> — raised for every unsolicited payload the Apple TV pushes</item>
/// </list>
/// </summary>
public sealed class AppleTv : IAsyncDisposable
{
    /// <summary>
    /// The same string serves as the intent name and as the key carrying the button code.
    /// </summary>
    private const string HidCommandIntent = "_hidC";

    private readonly AppleTvOptions _options;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<AppleTv> _logger;

    // Lifecycle state — all guarded by _stateLock.
    private readonly object _stateLock = new();
    private AppleTvConnectionState _state = AppleTvConnectionState.Disconnected;
    private CompanionConnection? _connection;
    private CompanionRpcClient? _rpc;
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;
    private CancellationTokenSource? _reconnectCts;
    private Task? _reconnectTask;
    // AirPlay metadata channel — opened in parallel with the companion pump when
    // _options.EnableMetadata is true. Null when EnableMetadata is false or after teardown.
    private AP2Session? _airplay;
    private MrpProtocolClient? _mrp;
    // Missed-fault transport latch — guarded by _stateLock, see ConnectAsync.
    private (CompanionConnection Transport, Exception? Reason)? _pendingFault;
    // Media state — read-through mirrors of what MRP/DataStream pushes into. Each event
    // handler below writes here BEFORE raising its user-facing event, so a handler reading
    // NowPlaying/MediaControlFeatures inside its callback sees the triggering payload
    // already applied. Do not reorder any of this.
    private NowPlayingInfo? _nowPlaying;
    private MediaControlFeatures _mediaControlFeatures;
    // Combined session ID from the _sessionStart exchange.
    private long _sessionId;

    /// <summary>
    /// The queue is unbounded, so commands issued while Reconnecting accumulate without
    /// backpressure.
    /// </summary>
    private readonly System.Threading.Channels.Channel<QueuedCommand> _commandQueue =
        System.Threading.Channels.Channel.CreateUnbounded<QueuedCommand>(new System.Threading.Channels.UnboundedChannelOptions
        {
            SingleReader = true,   // one pump task drains
            SingleWriter = false,  // multiple callers can enqueue concurrently
        });

    // Reconnect-observability state.
    //  _jitterRng: random source for backoff jitter.
    //  _subscribedEvents: session-scoped event registrations the consumer has asked for. Re-issued
    //                     after every reconnect so long-running apps don't silently lose push filtering.
    //  _teardownLock: serialises the concurrent teardown paths. Dispose, DisconnectAsync, and the
    //                 reconnect-loop's PerformConnectInternalAsync can all race on the same pump /
    //                 heartbeat / CompanionConnection instances. Without this guard, two callers can
    //                 each grab the same nullable refs out of the state lock and both call
    //                 cts.Cancel() / task.WaitAsync() / transport.DisposeAsync() on them — the second
    //                 caller then sees an already-disposed CTS or a CancellationTokenSource whose
    //                 Dispose happened under its feet. One-at-a-time.
    private readonly Random _jitterRng = new();
    /// <summary>
    /// The set ignores duplicate registrations, so repeated subscribes replay each event name once.
    /// </summary>
    private readonly HashSet<string> _subscribedEvents = new();
    private readonly SemaphoreSlim _teardownLock = new(1, 1);

    public AppleTv(AppleTvOptions options, ILoggerFactory loggerFactory)
    {
        _options = options;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<AppleTv>();

        // Pre-register the Now-Playing event so ResubscribeEventsAsync replays the
        // registration after every reconnect. Callers can add more events with
        // SubscribeEventsAsync; the set accumulates for the object's lifetime.
        _subscribedEvents.Add("_iMC");
    }

    public string Id => _options.Id;
    public string Name => _options.Name;
    public string Host => _options.Host;
    public int Port => _options.Port;

    /// <summary>The pairing identity of this accessory (from its stored LTPK). Useful for persistence.</summary>
    public string AccessoryPairingId => _options.AccessoryPairing.PairingId;

    public AppleTvConnectionState State
    {
        get
        {
            lock (_stateLock) return _state;
        }
    }

    /// <summary>
    /// These are read without _stateLock. Writers are the notification and MRP handlers.
    /// </summary>
    public NowPlayingInfo? NowPlaying => _nowPlaying;

    public MediaControlFeatures MediaControlFeatures => _mediaControlFeatures;

    public event EventHandler<ConnectionStateChangedEventArgs>? ConnectionStateChanged;
    public event EventHandler<NotificationReceivedEventArgs>? NotificationReceived;

    public event EventHandler<NowPlayingChangedEventArgs>? NowPlayingChanged;

    /// <summary>
    /// Raised when a fire-and-forget command (the <c>SendXxxAsync</c> family) fails on the pump
    /// side. The returned <see cref="Task"/> still throws to the original caller, exactly as
    /// before — this event exists additionally so a long-running app can surface failed commands
    /// to telemetry/logs without having to subscribe-each-call. Subscribers should not throw —
    /// exceptions raised inside handlers are caught and logged at <c>Error</c> level.
    /// </summary>
    public event EventHandler<CommandFailedEventArgs>? CommandFailed;

    public event EventHandler<MediaControlFeaturesChangedEventArgs>? MediaControlFeaturesChanged;

    /// <summary>
    /// Establish the companion connection, verify pairing, start the init handshake, and
    /// block until <c>_sessionStart</c> succeeds. On return the session is live.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        lock (_stateLock)
        {
            // Only Disconnected and Faulted may connect. While Reconnecting, the background loop
            // owns connection attempts.
            if (_state is not (AppleTvConnectionState.Disconnected or AppleTvConnectionState.Faulted))
                throw new InvalidOperationException($"Cannot connect from state {_state}");
            TransitionTo(AppleTvConnectionState.Connecting);
        }

        try
        {
            await PerformConnectInternalAsync(ct).ConfigureAwait(false);
            // Transition must become Connected before the awaited Task returns, so callers
            // awaiting ConnectAsync can assume the device is ready. If the transport faulted
            // during the setup handshake, surface it as a connect failure instead of reporting
            // Connected over a dead socket.
            CompleteConnectOrThrowPendingFault();
            _logger.LogInformation("AppleTv {Id} connected", _options.Id ?? _options.AccessoryPairing.PairingId);
        }
        catch (Exception ex)
        {
            // Initial-connect failures also transition to Faulted/Reconnecting so callers can
            // see the state. Reconnect only kicks off when the caller opted in. The exception
            // is still rethrown to the caller, who owns the awaited ConnectAsync Task.
            bool shouldReconnect = _options.ReconnectPolicy.Enabled;
            lock (_stateLock)
            {
                // The state changes before teardown so observers see the failure even while
                // teardown is still awaiting.
                TransitionTo(shouldReconnect ? AppleTvConnectionState.Reconnecting : AppleTvConnectionState.Faulted, ex);
            }
            await TearDownCurrentAsync().ConfigureAwait(false);

            if (shouldReconnect)
            {
                lock (_stateLock)
                {
                    // A DisconnectAsync or DisposeAsync during the teardown above left Reconnecting
                    // and found no loop to cancel, so none is started then. The loop's first step
                    // is another teardown, which returns at once here because everything was
                    // already cleared.
                    if (_state == AppleTvConnectionState.Reconnecting)
                    {
                        _reconnectCts = new CancellationTokenSource();
                        _reconnectTask = Task.Run(() => ReconnectLoopAsync(_reconnectCts.Token));
                    }
                }
            }
            // The caller still gets the exception, even when a background reconnect has just been
            // started.
            throw;
        }
    }

    /// <summary>
    /// Close the underlying transport. Safe to call from any state. Does not tear down pairing
    /// keys — callers keep those and use them to establish a new session later.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct)
    {
        lock (_stateLock)
        {
            // Faulted and Reconnecting fall through, so a caller can stop a running reconnect loop
            // this way.
            if (_state is AppleTvConnectionState.Disconnected or AppleTvConnectionState.Closed)
                return;
            TransitionTo(AppleTvConnectionState.Disconnected);
        }

        // Cancel any reconnect loop kicked off by a previous fault BEFORE tearing down — otherwise
        // the loop would observe our transport drop and try to reconnect against ourselves.
        await CancelReconnectLoopAsync().ConfigureAwait(false);

        await TearDownCurrentAsync().ConfigureAwait(false);
        // This runs after teardown so the pump has stopped and cannot dequeue a command while it
        // is being failed.
        FailPendingCommands(new InvalidOperationException("AppleTv disconnected before command ran"));
        _logger.LogInformation("AppleTv {Id} disconnected", _options.Id ?? _options.AccessoryPairing.PairingId);
    }

    /// <summary>
    /// Factory for the first-time pairing flow — opens a companion connection to
    /// <paramref name="host"/>:<paramref name="port"/>, starts pair-setup and returns a
    /// ready-to-use <see cref="IPairingSession"/>. If setup fails to begin, the connection
    /// is disposed and the exception propagates.
    /// </summary>
    public static async Task<IPairingSession> BeginPairingAsync(
        string host,
        int port,
        ControllerIdentity controller,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        var conn = new CompanionConnection(
            host, port,
            loggerFactory.CreateLogger<CompanionConnection>());
        try
        {
            // The bare catch also disposes the connection when ct is cancelled.
            await conn.ConnectAsync(ct).ConfigureAwait(false);
            var setup = new CompanionPairSetupClient(
                conn,
                controller,
                loggerFactory.CreateLogger<CompanionPairSetupClient>());
            await setup.BeginAsync(ct).ConfigureAwait(false);
            // From here the returned session holds the connection; this method no longer disposes
            // it.
            return new PairingSession(conn, setup);
        }
        catch
        {
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Send a single HID button press — tvOS responds with the default navigation or playback
    /// action (menu, play/pause, volume, etc.). Fire-and-forget — do not wait for a reply;
    /// enforce application-level semantics separately if a follow-up query is needed.
    /// </summary>
    public Task PressAsync(RemoteButton button, CancellationToken ct)
    {
        var code = (int)button;
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("Press {Button} (HID {Code})", button, code);
            // A press is state 1 (down) followed by state 2 (up) for the same code.
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 1,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 2,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Play/pause goes through the HID button, not _mcc.
    /// </summary>
    public Task PlayPauseAsync(CancellationToken ct) => PressAsync(RemoteButton.PlayPause, ct);

    public Task PlayAsync(CancellationToken ct) => SendMediaCommandAsync(MediaControlCommand.Play, null, ct);

    public Task PauseAsync(CancellationToken ct) => SendMediaCommandAsync(MediaControlCommand.Pause, null, ct);

    /// <summary>
    /// Stop and Back both send the Menu button, the same as MenuAsync.
    /// </summary>
    public Task StopAsync(CancellationToken ct) => PressAsync(RemoteButton.Menu, ct);

    public Task SkipNextAsync(CancellationToken ct) => SendMediaCommandAsync(MediaControlCommand.NextTrack, null, ct);

    public Task SkipPreviousAsync(CancellationToken ct) => SendMediaCommandAsync(MediaControlCommand.PreviousTrack, null, ct);

    public Task FastForwardBeginAsync(CancellationToken ct) =>
        SendMediaCommandAsync(MediaControlCommand.FastForwardBegin, null, ct);

    public Task FastForwardEndAsync(CancellationToken ct) =>
        SendMediaCommandAsync(MediaControlCommand.FastForwardEnd, null, ct);

    public Task RewindBeginAsync(CancellationToken ct) =>
        SendMediaCommandAsync(MediaControlCommand.RewindBegin, null, ct);

    public Task RewindEndAsync(CancellationToken ct) =>
        SendMediaCommandAsync(MediaControlCommand.RewindEnd, null, ct);

    public Task SkipByAsync(int seconds, CancellationToken ct) =>
        SendMediaCommandAsync(MediaControlCommand.SkipBy,
            new Dictionary<string, object?> { ["skipInterval"] = seconds }, ct);

    /// <summary>
    /// Single helper for every <c>_mcc</c>-based method. Wraps the typed
    /// <see cref="MediaControlCommand"/> into the request payload and optionally merges in
    /// command-specific arguments (e.g. SkipBy's skip-interval seconds).
    /// </summary>
    private Task SendMediaCommandAsync(
        MediaControlCommand command,
        IDictionary<string, object?>? extraArgs,
        CancellationToken ct)
    {
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            var body = new Dictionary<string, object?>
            {
                ["_mcc"] = (int)command,
            };
            if (extraArgs is not null)
            {
                // Extra arguments are copied after _mcc, so an extra "_mcc" key would replace the
                // command value.
                foreach (var kv in extraArgs) body[kv.Key] = kv.Value;
            }
            _logger.LogDebug("_mcc {Command} ({Value})", command, (int)command);
            await rpc.SendAsync("_mcc", body, innerCt).ConfigureAwait(false);
        }, ct);
    }

    public Task HomeAsync(CancellationToken ct) => PressAsync(RemoteButton.Home, ct);
    public Task MenuAsync(CancellationToken ct) => PressAsync(RemoteButton.Menu, ct);
    public Task SelectAsync(CancellationToken ct) => PressAsync(RemoteButton.Select, ct);
    public Task BackAsync(CancellationToken ct) => PressAsync(RemoteButton.Menu, ct);

    /// <summary>
    /// Hold a button down for <paramref name="holdDuration"/> by sending a down packet (state=1),
    /// sleeping, then sending the up packet (state=2).
    /// </summary>
    public Task LongPressAsync(RemoteButton button, TimeSpan holdDuration, CancellationToken ct)
    {
        // A zero hold is allowed; it sends down then up with a zero delay between them.
        if (holdDuration < TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(holdDuration), "Hold duration must be non-negative");
        var code = (int)button;
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("LongPress {Button} for {Ms}ms", button, (int)holdDuration.TotalMilliseconds);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 1,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
            // If innerCt fires during the hold, the up packet below is not sent.
            await Task.Delay(holdDuration, innerCt).ConfigureAwait(false);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 2,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Send only the key-down event (HID state=1) for the given button. Pair with
    /// <see cref="ButtonUpAsync"/> when the hold duration must be controlled by the
    /// caller.
    /// </summary>
    public Task ButtonDownAsync(RemoteButton button, CancellationToken ct)
    {
        var code = (int)button;
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("ButtonDown {Button} (HID {Code})", button, code);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 1,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Send only the key-up event (HID state=2) for the given button. Pair with
    /// <see cref="ButtonDownAsync"/>; a down without a matching up will leave the
    /// button latched on the Apple TV.
    /// </summary>
    public Task ButtonUpAsync(RemoteButton button, CancellationToken ct)
    {
        var code = (int)button;
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("ButtonUp {Button} (HID {Code})", button, code);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 2,
                [HidCommandIntent] = code,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Close the currently-foregrounded tvOS app by briefly holding the HOME button (long enough
    /// for the system to treat it as a home-screen gesture) and then releasing, followed by an
    /// Up press.
    /// </summary>
    public Task CloseForegroundAppAsync(CancellationToken ct)
    {
        return EnqueueAsync(async (rpc, innerCt) =>
        {
            int homeButton = (int)RemoteButton.Home;
            int upButton = (int)RemoteButton.Up;
            // Two nav events:
            //   1. Home held for 1.2 s.
            //   2. After a short pause, an Up press (down + up).
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 1,
                [HidCommandIntent] = homeButton,
            }, innerCt).ConfigureAwait(false);
            // The 1200 ms hold and the 400 ms pause below are fixed and not scaled by any option.
            await Task.Delay(TimeSpan.FromMilliseconds(1200), innerCt).ConfigureAwait(false);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 2,
                [HidCommandIntent] = homeButton,
            }, innerCt).ConfigureAwait(false);
            // Short pause before the Up press.
            await Task.Delay(400, innerCt).ConfigureAwait(false);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 1,
                [HidCommandIntent] = upButton,
            }, innerCt).ConfigureAwait(false);
            await rpc.SendAsync(HidCommandIntent, new Dictionary<string, object?>
            {
                ["_hBtS"] = 2,
                [HidCommandIntent] = upButton,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Launch an app by bundle identifier (e.g. <c>com.plexapp.plex</c>).
    /// </summary>
    public Task LaunchAppAsync(string bundleId, CancellationToken ct)
    {
        // Validation happens before enqueue, so a bad id throws synchronously and nothing is
        // queued.
        if (string.IsNullOrWhiteSpace(bundleId))
            throw new ArgumentException("Bundle id must not be empty", nameof(bundleId));

        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("LaunchApp {BundleId}", bundleId);
            await rpc.SendAsync("_launchApp", new Dictionary<string, object?>
            {
                ["_bundleID"] = bundleId,
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// List apps the Apple TV can launch. Response is a dictionary keyed by bundle identifier with
    /// the display name as the value; results are returned in the order received.
    /// </summary>
    public async Task<IReadOnlyList<InstalledApp>> ListInstalledAppsAsync(CancellationToken ct)
    {
        var envelope = await SendRpcAsync("FetchLaunchableApplicationsEvent",
            new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        return ParseInstalledApps(envelope);
    }

    /// <summary>
    /// Pure parser for the <c>FetchLaunchableApplicationsEvent</c> response envelope. Split out so
    /// unit tests can exercise the shape-handling without standing up the RPC client.
    /// </summary>
    internal static IReadOnlyList<InstalledApp> ParseInstalledApps(IDictionary<string, object?> envelope)
    {
        // Response shape: { "_c": { <bundleId>: <displayName>, ... } }
        if (!envelope.TryGetValue("_c", out var content)
            || content is not IDictionary<string, object?> apps)
        {
            // A missing or non-dictionary _c yields an empty list rather than an error.
            return Array.Empty<InstalledApp>();
        }
        var list = new List<InstalledApp>(apps.Count);
        foreach (var kv in apps)
        {
            // A non-string display value becomes an empty name, and the entry is kept.
            var display = kv.Value as string ?? "";
            list.Add(new InstalledApp(kv.Key, display));
        }
        return list;
    }

    /// <summary>
    /// Fetch the current system status via the <c>FetchAttentionState</c> request.
    /// </summary>
    public async Task<SystemStatus> GetSystemStatusAsync(CancellationToken ct)
    {
        var envelope = await SendRpcAsync("FetchAttentionState",
            new Dictionary<string, object?>(), ct).ConfigureAwait(false);
        return ParseSystemStatus(envelope);
    }

    /// <summary>
    /// Pure parser for the <c>FetchAttentionState</c> response envelope.
    /// </summary>
    internal static SystemStatus ParseSystemStatus(IDictionary<string, object?> envelope)
    {
        // Response shape: { "_c": { "state": <int> } }
        if (!envelope.TryGetValue("_c", out var content)
            || content is not IDictionary<string, object?> inner
            || !inner.TryGetValue("state", out var state)
            || state is null)
        {
            return SystemStatus.Unknown;
        }
        try
        {
            // Convert.ToInt32 accepts integer, floating and numeric-string values. The enum cast
            // does not check the result, so an integer with no named SystemStatus member is
            // returned as is.
            int stateCode = Convert.ToInt32(state);
            return (SystemStatus)stateCode;
        }
        catch (Exception ex) when (
            ex is InvalidCastException or FormatException or OverflowException)
        {
            return SystemStatus.Unknown;
        }
    }

    /// <summary>
    /// Register for the Now-Playing async events (<c>_iMC</c>).
    /// </summary>
    public Task SubscribeNowPlayingAsync(CancellationToken ct) =>
        SubscribeEventsAsync(new[] { "_iMC" }, ct);

    /// <summary>
    /// Register for server-pushed async events (e.g. <c>"_iMC"</c> for Now Playing). The
    /// <paramref name="eventNames"/> set is also remembered across TCP reconnects: a
    /// transparent reconnect re-issues the same registrations automatically so long-running
    /// apps do not silently lose event-stream filtering. Unsolicited payloads arrive via
    /// <see cref="NotificationReceived"/>.
    /// </summary>
    public Task SubscribeEventsAsync(IEnumerable<string> eventNames, CancellationToken ct)
    {
        // The names are materialised once because they feed both the replay set and the deferred
        // send.
        var events = eventNames.ToList();
        if (events.Count == 0)
            throw new ArgumentException("At least one event name required", nameof(eventNames));

        // Remember for reconnect replay BEFORE we queue the wire send — a reconnect that
        // completes between enqueue and dequeue still has the names recorded.
        lock (_subscribedEvents)
        {
            // _subscribedEvents is locked on itself, separately from _stateLock.
            foreach (var e in events) _subscribedEvents.Add(e);
        }

        return EnqueueAsync(async (rpc, innerCt) =>
        {
            _logger.LogDebug("Subscribe events: {Events}", string.Join(",", events));
            await rpc.SendEventAsync("_interest", new Dictionary<string, object?>
            {
                ["_regEvents"] = events.Cast<object?>().ToList(),
            }, innerCt).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>
    /// Issue a REQUEST/RESPONSE RPC. Intents are specific to tvOS services — common ones include
    /// "_launchApp" and "_mcc". See CompanionRpcClient for payload/response shape. This is the
    /// raw escape hatch.
    /// </summary>
    public Task<IDictionary<string, object?>> SendRpcAsync(
        string intent,
        IDictionary<string, object?> command,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(intent))
            throw new ArgumentException("Intent must not be empty", nameof(intent));

        // RunContinuationsAsynchronously keeps the awaiting caller's code off the pump thread.
        // Otherwise completing the result would run caller code before the pump dispatches the
        // next command.
        var resultTcs = new TaskCompletionSource<IDictionary<string, object?>>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Wrap the pump work so the result Task resolves once the RPC actually returns.
        EnqueueAsync(async (rpc, innerCt) =>
        {
            try
            {
                var response = await rpc.SendAsync(intent, command, innerCt).ConfigureAwait(false);
                resultTcs.TrySetResult(response);
            }
            catch (Exception ex)
            {
                resultTcs.TrySetException(ex);
                // The rethrow lets the pump fault its own completion and raise CommandFailed, as
                // it does for the fire-and-forget commands.
                throw;
            }
        }, ct).ContinueWith(t =>
        {
            // This covers failures that happen before the work runs: a closed queue, caller
            // cancellation, or FailPendingCommands during teardown. Without it, resultTcs would
            // never complete.
            if (t.IsFaulted && !resultTcs.Task.IsCompleted) resultTcs.TrySetException(t.Exception!.InnerException ?? t.Exception);
            if (t.IsCanceled && !resultTcs.Task.IsCompleted) resultTcs.TrySetCanceled(ct);
        }, TaskContinuationOptions.ExecuteSynchronously);

        return resultTcs.Task;
    }

    // ----- command queue + reply matching -----

    /// <summary>
    /// A serialised unit of work the pump drains and dispatches.
    /// </summary>
    private readonly record struct QueuedCommand(
        Func<CompanionRpcClient, CancellationToken, Task> Execute,
        TaskCompletionSource Completion,
        CancellationToken CallerCt);

    /// <summary>
    /// Enqueue a command for the pump and await its completion. The caller's <paramref name="ct"/>
    /// is honoured cooperatively: if it fires before the pump grabs the command, the Task ends
    /// in <see cref="OperationCanceledException"/>; if the pump has already started, the token
    /// is passed on to the command's work.
    /// </summary>
    private Task EnqueueAsync(
        Func<CompanionRpcClient, CancellationToken, Task> work,
        CancellationToken ct)
    {
        // EnqueueAsync is not async, so a wrong-state InvalidOperationException is thrown directly
        // from the calling method rather than through the returned Task. This applies to every
        // public command method.
        lock (_stateLock)
        {
            // Commands are accepted while Reconnecting. They sit in the unbounded queue until the
            // next session's pump drains them, or until FailPendingCommands fails them.
            if (_state is not (AppleTvConnectionState.Connected or AppleTvConnectionState.Reconnecting))
                throw new InvalidOperationException($"AppleTv is not in a state that accepts commands (state: {_state})");
        }

        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var cmd = new QueuedCommand(work, completion, ct);
        // An unbounded channel refuses a write only after the writer is completed, which here
        // happens only in DisposeAsync.
        if (!_commandQueue.Writer.TryWrite(cmd))
        {
            // Channel closed (teardown in progress) — treat as not-connected and let the caller retry.
            completion.TrySetException(new InvalidOperationException("Command queue is closed"));
        }
        return AwaitWithCancellation(completion, ct);
    }

    /// <summary>
    /// Wait on a caller-cancellable TCS. When the caller's token fires, transition the TCS to
    /// cancelled so the returned Task unblocks even if the pump has already started dispatching.
    /// </summary>
    private static async Task AwaitWithCancellation(TaskCompletionSource tcs, CancellationToken ct)
    {
        // Disposing the registration after the await keeps a later cancellation of ct from
        // touching a TCS that has already completed.
        await using var _ = ct.Register(() => tcs.TrySetCanceled(ct));
        await tcs.Task.ConfigureAwait(false);
    }

    // ----- internals -----

    /// <summary>
    /// Inner connect — builds the transport, pairs, creates the RPC client, sends the init
    /// handshake, starts the background pump, and installs success state. Split out so the
    /// public surface (<see cref="ConnectAsync"/> + the reconnect loop) can both reuse the
    /// same code path without duplicating the lifecycle transitions.
    /// </summary>
    private async Task PerformConnectInternalAsync(CancellationToken ct)
    {
        // The endpoint is resolved again on every connect and reconnect attempt, so a moved device
        // is picked up.
        var (host, port) = await ResolveEndpointAsync(ct).ConfigureAwait(false);

        var conn = new CompanionConnection(host, port,
            _loggerFactory.CreateLogger<CompanionConnection>());
        CompanionRpcClient? rpc = null;
        try
        {
            await conn.ConnectAsync(ct).ConfigureAwait(false);

            var verify = new CompanionPairVerifyClient(
                conn, _options.Controller, _options.AccessoryPairing,
                _loggerFactory.CreateLogger<CompanionPairVerifyClient>());
            await verify.ExecuteAsync(ct).ConfigureAwait(false);

            rpc = new CompanionRpcClient(conn, _loggerFactory.CreateLogger<CompanionRpcClient>());
            // The notification handler is attached before the handshake so pushes during setup are
            // delivered.
            rpc.Notification += OnRpcNotification;
            rpc.Start();
            // Until the lock below publishes conn, OnConnectionFaulted ignores its faults because conn
            // is not yet _connection.
            conn.ConnectionFaulted += OnConnectionFaulted;

            await RunInitHandshakeAsync(rpc, ct).ConfigureAwait(false);

            // Re-issue any event subscriptions the consumer asked for in a prior session. The set
            // persists across reconnects and is replayed each time the handshake completes, so
            // long-running apps keep per-event filtering after a TCP drop.
            await ResubscribeEventsAsync(rpc, ct).ConfigureAwait(false);
        }
        catch
        {
            // Until the lock below publishes them, no teardown knows of this connection and
            // client, so a failed attempt releases them here.
            if (rpc is not null) await rpc.DisposeAsync().ConfigureAwait(false);
            await conn.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        // Per-connection CTSes — created BEFORE the pump starts so a teardown racing a pump
        // dispatch can reliably cancel in-flight work.
        var pumpCts = new CancellationTokenSource();
        var heartbeatCts = new CancellationTokenSource();

        // The connection and client are published before the pump starts. The pump reads _rpc and
        // _connection, and seeing null it would requeue its first command and exit.
        lock (_stateLock)
        {
            _connection = conn;
            _rpc = rpc;
            _pumpCts = pumpCts;
            _heartbeatCts = heartbeatCts;
        }

        // The pump and heartbeat start while the state is still Connecting or Reconnecting. The
        // caller moves the state to Connected afterwards.
        var pumpTask = Task.Run(() => PumpAsync(pumpCts.Token));
        var heartbeatTask = Task.Run(() => HeartbeatLoopAsync(conn, rpc, heartbeatCts.Token));

        lock (_stateLock)
        {
            _pumpTask = pumpTask;
            _heartbeatTask = heartbeatTask;
        }

        // Open the AirPlay metadata channel once the companion pump is running. The AirPlay
        // setup can throw (firewall blocks, unsupported devices, etc.) — that's recoverable
        // and should not take the whole session down.
        if (_options.EnableMetadata)
        {
            // AirPlay uses the resolved host, not the configured one.
            await StartAirPlayMetadataAsync(host, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Resolve the current network endpoint. Invokes the configured
    /// <see cref="AppleTvOptions.EndpointResolver"/> first when one is supplied; otherwise
    /// (or when the resolver returns <c>null</c> or throws) falls back to the configured
    /// <see cref="AppleTvOptions.Host"/> / <see cref="AppleTvOptions.Port"/>. The resolver
    /// is wrapped defensively — a misbehaving callback can't take down a reconnect loop.
    /// OperationCanceledException raised because the caller's token fired propagates unchanged
    /// so outer cancellation still short-circuits cleanly.
    /// </summary>
    private async Task<(string Host, int Port)> ResolveEndpointAsync(CancellationToken ct)
    {
        if (_options.EndpointResolver is not null)
        {
            try
            {
                var resolved = await _options.EndpointResolver(ct).ConfigureAwait(false);
                if (resolved is { } endpoint)
                {
                    // A move is logged only when the resolved endpoint differs from the configured
                    // one.
                    if (endpoint.Port != _options.Port || endpoint.Host != _options.Host)
                    {
                        _logger.LogInformation(
                            "Endpoint resolver moved {Id} from configured {Host}:{Port} to {NewHost}:{NewPort}",
                            _options.Id, _options.Host, _options.Port, endpoint.Host, endpoint.Port);
                    }
                    return endpoint;
                }
                _logger.LogDebug("Endpoint resolver returned null; using configured {Host}:{Port}",
                    _options.Host, _options.Port);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of our own token propagates. Any other
                // OperationCanceledException from the resolver falls back to the configured
                // endpoint.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Endpoint resolver threw; using configured {Host}:{Port}",
                    _options.Host, _options.Port);
            }
        }
        return (_options.Host, _options.Port);
    }

    /// <summary>
    /// Open the AirPlay 2 metadata link and run the MRP handshake. Non-fatal on failure:
    /// we log a warning and carry on with the companion connection alive — the only
    /// user-visible effect is that <see cref="NowPlayingChanged"/> stays silent for MRP
    /// updates for the life of the session.
    /// </summary>
    private async Task StartAirPlayMetadataAsync(string host, CancellationToken ct)
    {
        try
        {
            var ap2 = new AP2Session(_loggerFactory);
            await ap2.ConnectAsync(
                host,
                _options.AirPlayPort,
                _options.Controller,
                _options.AccessoryPairing,
                ct).ConfigureAwait(false);
            var mrp = new MrpProtocolClient(
                ap2.DataChannel,
                _options.Controller,
                _loggerFactory.CreateLogger<MrpProtocolClient>());
            // The handler is attached before the handshake so updates sent during it are not lost.
            mrp.NowPlayingChanged += OnMrpNowPlayingChanged;
            try
            {
                await mrp.RunHandshakeAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                // Nothing holds the connected session yet, so a failed handshake closes it here.
                mrp.NowPlayingChanged -= OnMrpNowPlayingChanged;
                await mrp.DisposeAsync().ConfigureAwait(false);
                await ap2.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // Fields are published only after the handshake succeeds. On failure, _airplay and
            // _mrp stay null.
            lock (_stateLock)
            {
                _airplay = ap2;
                _mrp = mrp;
            }
            _logger.LogInformation("AirPlay metadata channel ready");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Outer caller cancelled — let it propagate so ConnectAsync honours the token. An
            // internal timeout is a setup failure like any other and is only logged below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "AirPlay metadata setup failed — control commands will still work, but NowPlayingChanged will not fire. " +
                "Set EnableMetadata=false to suppress this attempt.");
        }
    }

    private void OnMrpNowPlayingChanged(object? sender, NowPlayingInfo info)
    {
        // Same ordering as the companion path: the cache is written before the event fires.
        _nowPlaying = info;
        try { NowPlayingChanged?.Invoke(this, new NowPlayingChangedEventArgs(info)); }
        catch (Exception ex) { _logger.LogError(ex, "NowPlayingChanged handler threw"); }
    }

    // ----- Heartbeat -----
    //
    // Sends a periodic FetchAttentionState request so the Apple TV knows the session is alive.
    // FetchAttentionState has a tiny response (just a state int). Default cadence is 15 s.

    internal static TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Consecutive-failure threshold for the heartbeat. If the send keeps failing
    /// for this many cycles in a row, the underlying transport is presumed dead and we
    /// route into the fault path. Internal + settable for tests.
    /// </summary>
    internal static int HeartbeatFailureThreshold { get; set; } = 3;

    /// <summary>
    /// Grace period to wait for a heartbeat reply. If no reply arrives inside this window,
    /// the heartbeat is logged as unreplied and the loop continues — the connection is treated
    /// as still alive as long as no other error surfaced on the send itself.
    /// </summary>
    internal static TimeSpan HeartbeatReplyGrace { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Sends a tvremoteservices heartbeat every <see cref="HeartbeatInterval"/> until the
    /// cancellation token fires. A reply timeout is not counted as a failure; any other send
    /// error is, and once <see cref="HeartbeatFailureThreshold"/> consecutive failures occur
    /// the connection is declared dead and the loop exits so the fault path can take over.
    /// The setter on <see cref="HeartbeatInterval"/> is non-init so tests can shrink the cadence.
    /// </summary>
    private async Task HeartbeatLoopAsync(CompanionConnection conn, CompanionRpcClient rpc, CancellationToken ct)
    {
        int consecutiveSendFailures = 0;
        try
        {
            // PeriodicTimer's first tick comes one full interval after start. HeartbeatInterval is
            // read once per loop, so a change affects only later connections.
            using var timer = new PeriodicTimer(HeartbeatInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                try
                {
                    // Bounded heartbeat: send the request, then give the peer a short grace
                    // period to reply. If no reply arrives inside HeartbeatReplyGrace, log
                    // and move on — only a non-timeout failure counts toward teardown.
                    using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The grace period bounds each request independently of the interval.
                    sendCts.CancelAfter(HeartbeatReplyGrace);
                    await rpc.SendAsync("FetchAttentionState",
                        new Dictionary<string, object?>(), sendCts.Token).ConfigureAwait(false);
                    consecutiveSendFailures = 0;
                    _logger.LogDebug("Heartbeat OK");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw; // outer teardown path — unwind normally
                }
                catch (OperationCanceledException)
                {
                    // No reply inside HeartbeatReplyGrace — not counted toward the
                    // dead-session threshold.
                    consecutiveSendFailures = 0;
                    // A timeout resets the streak. With threshold 3, the sequence fail, fail,
                    // timeout, fail leaves the count at 1.
                    _logger.LogDebug("Heartbeat written; no reply within grace (connection still alive)");
                }
                catch (Exception ex)
                {
                    consecutiveSendFailures++;
                    _logger.LogDebug(ex,
                        "Heartbeat send failed ({N} consecutive)", consecutiveSendFailures);
                    if (consecutiveSendFailures >= HeartbeatFailureThreshold)
                    {
                        // If the state is not Connected when this runs, OnConnectionFaulted
                        // latches the fault instead of reconnecting.
                        _logger.LogWarning(ex,
                            "Heartbeat send failed {N} consecutive times; declaring the connection dead",
                            consecutiveSendFailures);
                        // Force the fault path so the reconnect loop runs. OnConnectionFaulted
                        // ignores stale transports, so a reader task also noticing the
                        // fault ~simultaneously is harmless.
                        OnConnectionFaulted(conn, ex);
                        // The loop ends here; the teardown started by the fault path then awaits
                        // this finished task.
                        return;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Outer teardown path — expected exit when the loop's CTS is cancelled.
        }
    }

    // ----- Init handshake -----

    /// <summary>
    /// Complete the tvremoteservices bootstrap once encryption is up: system info, touch start,
    /// session start, and text input start.
    /// </summary>
    private async Task RunInitHandshakeAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        // The four steps run in this order, and the first one to throw aborts the connect.
        await SendSystemInfoAsync(rpc, ct).ConfigureAwait(false);
        await SendTouchStartAsync(rpc, ct).ConfigureAwait(false);
        await StartSessionAsync(rpc, ct).ConfigureAwait(false);
        await SendTextInputStartAsync(rpc, ct).ConfigureAwait(false);
    }

    private async Task SendSystemInfoAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        // tvOS service _systemInfo — announces this client to the Apple TV.
        // The model string presents this client as an iOS device.
        string controllerId = _options.Controller.PairingId;
        var body = new Dictionary<string, object?>
        {
            ["_bf"] = 0,
            ["_cf"] = 512,
            ["_clFl"] = 128,
            ["_i"] = controllerId,
            ["_idsID"] = controllerId,
            ["_pubID"] = controllerId,
            ["_sf"] = 256,
            ["_sv"] = "170.18",
            ["model"] = "iPhone14,3",
            ["name"] = "AppleTvHomeKit",
        };
        await rpc.SendAsync("_systemInfo", body, ct).ConfigureAwait(false);
    }

    private async Task SendTouchStartAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        // The touch area is declared as a fixed 1000 by 1000.
        var body = new Dictionary<string, object?>
        {
            ["_height"] = 1000.0,
            ["_tFl"] = 0,
            ["_width"] = 1000.0,
        };
        await rpc.SendAsync("_touchStart", body, ct).ConfigureAwait(false);
    }

    private async Task StartSessionAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        // Local session ID: a random non-negative 32-bit value.
        long localSid = Random.Shared.Next();
        // This runs before the pump starts, so it calls rpc directly and does not go through the
        // command queue.
        var response = await rpc.SendAsync(
            "_sessionStart",
            new Dictionary<string, object?>
            {
                ["_srvT"] = "com.apple.tvremoteservices",
                ["_sid"] = (int)localSid,
            },
            ct).ConfigureAwait(false);

        // Response has "_sid" (tvOS's session ID). The combined session ID is
        // (remoteSid << 32) | localSid.
        if (response.TryGetValue("_c", out var cObj)
            && cObj is IDictionary<string, object?> inner
            && inner.TryGetValue("_sid", out var remoteSidObj)
            && remoteSidObj is not null)
        {
            try
            {
                long remoteSid = Convert.ToInt64(remoteSidObj);
                // Example: with remoteSid 0x12 and localSid 0x7FFFFFFF, the combined ID is
                // 0x000000127FFFFFFF. localSid comes from Random.Shared.Next(), so it is always in
                // [0, int.MaxValue). The mask therefore never changes it, and the (int) cast in
                // the request loses nothing.
                _sessionId = (remoteSid << 32) | (localSid & 0xFFFFFFFF);
                _logger.LogDebug("Session established (sid={Sid:X})", _sessionId);
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                // tvOS response didn't carry the session ID in the expected shape; no follow-up.
            }
        }
    }

    private static async Task SendTextInputStartAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        await rpc.SendAsync("_tiStart", new Dictionary<string, object?>(), ct).ConfigureAwait(false);
    }

    // ----- Reconnect support -----

    /// <summary>
    /// Re-issue every event registration the caller has asked for this session. Uses the same
    /// <c>_interest</c> intent as <see cref="SubscribeEventsAsync"/> so the Apple TV sees an
    /// identical fresh registration, preserving per-event filtering across TCP drops.
    /// </summary>
    private async Task ResubscribeEventsAsync(CompanionRpcClient rpc, CancellationToken ct)
    {
        List<string> toResubscribe;
        lock (_subscribedEvents)
        {
            // The constructor adds _iMC and nothing removes entries, so in practice the set is
            // never empty here.
            if (_subscribedEvents.Count == 0) return;
            toResubscribe = _subscribedEvents.ToList();
        }
        _logger.LogDebug("Resubscribing {Count} event(s) after (re)connect: {Events}",
            toResubscribe.Count, string.Join(",", toResubscribe));
        // This is sent directly on rpc because the pump has not started yet at this point in the
        // connect.
        await rpc.SendEventAsync(
            "_interest",
            new Dictionary<string, object?>
            {
                ["_regEvents"] = toResubscribe.Cast<object?>().ToList(),
            },
            ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared teardown used by DisposeAsync / DisconnectAsync / the reconnect loop / a failed
    /// initial connect, serialised by <see cref="_teardownLock"/>. Snapshots the current session
    /// refs inside the state lock, clears them, then awaits/cancels outside the lock so none of
    /// the long-running Dispose calls deadlock a concurrent state query.
    /// Idempotent — if there is no current session (all null), returns immediately.
    /// </summary>
    private async Task TearDownCurrentAsync()
    {
        await _teardownLock.WaitAsync().ConfigureAwait(false);
        try
        {
            CompanionConnection? conn;
            CompanionRpcClient? rpc;
            CancellationTokenSource? pumpCts;
            Task? pumpTask;
            CancellationTokenSource? heartbeatCts;
            Task? heartbeatTask;
            AP2Session? airplay;
            MrpProtocolClient? mrp;
            lock (_stateLock)
            {
                conn = _connection;
                rpc = _rpc;
                pumpCts = _pumpCts;
                pumpTask = _pumpTask;
                heartbeatCts = _heartbeatCts;
                heartbeatTask = _heartbeatTask;
                airplay = _airplay;
                mrp = _mrp;
                _pendingFault = null;
                _connection = null;
                _rpc = null;
                _pumpCts = null;
                _pumpTask = null;
                _heartbeatCts = null;
                _heartbeatTask = null;
                _airplay = null;
                _mrp = null;
            }

            // Nothing was published, so there is nothing to cancel or dispose. The pending-fault
            // latch has still been cleared above.
            if (conn is null && rpc is null && pumpCts is null && heartbeatCts is null && airplay is null && mrp is null)
                return;

            // Tear down AirPlay before the companion transport so the DataStream stops
            // producing events before the companion side goes away.
            if (mrp is not null)
            {
                mrp.NowPlayingChanged -= OnMrpNowPlayingChanged;
                await mrp.DisposeAsync().ConfigureAwait(false);
            }
            if (airplay is not null)
            {
                await airplay.DisposeAsync().ConfigureAwait(false);
            }

            // Both tokens are cancelled before either task is awaited, so the pump and heartbeat
            // wind down in parallel rather than one after the other.
            heartbeatCts?.Cancel();
            pumpCts?.Cancel();
            if (heartbeatTask is not null) await SwallowAsync(heartbeatTask).ConfigureAwait(false);
            if (pumpTask is not null) await SwallowAsync(pumpTask).ConfigureAwait(false);

            // Handlers are detached before disposal, so a fault or notification raised while
            // disposing no longer reaches this object.
            if (conn is not null) conn.ConnectionFaulted -= OnConnectionFaulted;
            if (rpc is not null) rpc.Notification -= OnRpcNotification;
            heartbeatCts?.Dispose();
            pumpCts?.Dispose();
            // The RPC client is disposed before the connection it reads from.
            if (rpc is not null) await rpc.DisposeAsync().ConfigureAwait(false);
            if (conn is not null) await conn.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            _teardownLock.Release();
        }
    }

    private void OnRpcNotification(object? sender, CompanionNotificationEventArgs args)
    {
        // The copy passed to NotificationReceived is top-level only. Nested dictionaries and lists
        // are the same instances the parsers below read.
        var payload = args.Payload;

        // 1. Raw passthrough — consumers that want every payload see a copy here before any
        //    higher-level parsing, so they can't mutate the payload the parsers below read.
        try { NotificationReceived?.Invoke(this, new NotificationReceivedEventArgs(new Dictionary<string, object?>(payload))); }
        catch (Exception ex) { _logger.LogError(ex, "NotificationReceived handler threw"); }

        // 2. Feature-gate opportunistic parse: `_iMC` payloads can carry `_mcF`
        //    (MediaControlFeatures). Pull it out BEFORE the Now-Playing parse so a consumer
        //    reacting in either event handler sees the cache already applied.
        TryHandleMediaControlFeatures(payload);

        // 3. Now-Playing-specific decode — for consumers who only want metadata
        var nowPlaying = NowPlayingInfo.TryFromNotification(payload);
        if (nowPlaying is not null)
        {
            // Written before the event is raised, as with the MRP path, so a handler reading
            // NowPlaying sees this value.
            _nowPlaying = nowPlaying;
            try { NowPlayingChanged?.Invoke(this, new NowPlayingChangedEventArgs(nowPlaying)); }
            catch (Exception ex) { _logger.LogError(ex, "NowPlayingChanged handler threw"); }
        }
    }

    /// <summary>
    /// Opportunistic extraction of <c>_mcF</c> MediaControlFeatures from an incoming <c>_iMC</c>
    /// payload (<c>_i=_iMC, _c={..., _mcF=...}</c>). Only fires the dedicated
    /// <see cref="MediaControlFeaturesChanged"/> event when the value actually changes —
    /// transitions that carry the same mask are silent. Payloads whose value can't be
    /// converted are ignored.
    /// </summary>
    private void TryHandleMediaControlFeatures(IDictionary<string, object?> payload)
    {
        // Only _iMC payloads carry _mcF here. Any other or missing _i, including a non-string, is
        // ignored.
        if (!payload.TryGetValue("_i", out var iObj) || iObj as string != "_iMC")
            return;
        if (!payload.TryGetValue("_c", out var cObj) ||
            cObj is not IDictionary<string, object?> content)
            return;
        if (!content.TryGetValue("_mcF", out var fObj) || fObj is null)
            return;
        MediaControlFeatures flags;
        try { flags = (MediaControlFeatures)Convert.ToInt32(fObj); }
        catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException) { return; }
        // _mediaControlFeatures starts at its default of 0. A first payload carrying 0 therefore
        // fires no event.
        if (_mediaControlFeatures == flags) return; // no-op transition — don't fire the event
        _mediaControlFeatures = flags;
        try { MediaControlFeaturesChanged?.Invoke(this, new MediaControlFeaturesChangedEventArgs(flags)); }
        catch (Exception ex) { _logger.LogError(ex, "MediaControlFeaturesChanged handler threw"); }
    }

    /// <summary>
    /// Entry point for <see cref="CompanionConnection.ConnectionFaulted"/>. Reroutes based on
    /// <see cref="AppleTvOptions.ReconnectPolicy"/>:
    ///  - Enabled=true → transition to Reconnecting and kick off the background reconnect loop.
    ///  - Enabled=false → transition to Faulted, tear down, fail any pending commands.
    ///
    /// In both cases the RpcClient / reader Tasks get cleaned up; a reconnect creates fresh
    /// instances, so there's nothing to unwind on the client side.
    /// </summary>
    private void OnConnectionFaulted(object? sender, Exception ex)
    {
        bool shouldAutoReconnect;
        lock (_stateLock)
        {
            // Ignore faults from stale transports. After a reconnect replaces _connection,
            // an old reader task can still fault later and must not tear down the new session.
            if (sender is not CompanionConnection faultedTransport || !ReferenceEquals(faultedTransport, _connection))
                return;

            // Setup-phase transport faults can race the caller transitioning Connecting ->
            // Connected. Latch them for that path so ConnectAsync reports a connect failure
            // instead of leaving us in a Connected-but-dead-transport state.
            if (_state != AppleTvConnectionState.Connected)
            {
                // This also covers Reconnecting. The reconnect loop calls
                // CompleteConnectOrThrowPendingFault too, so a fault raised during a reconnect
                // handshake is counted as a failed attempt.
                _pendingFault = (faultedTransport, ex);
                return;
            }

            // Only a fault on a Connected session starts a reconnect or a teardown from here.
            shouldAutoReconnect = _options.ReconnectPolicy.Enabled;
            if (shouldAutoReconnect)
            {
                // The loop runs off-thread: its first step is a teardown that awaits the task
                // which may have raised this fault. It is published under the lock and before the
                // state change, so a DisconnectAsync that follows finds it to cancel.
                _reconnectCts = new CancellationTokenSource();
                _reconnectTask = Task.Run(() => ReconnectLoopAsync(_reconnectCts.Token));
                TransitionTo(AppleTvConnectionState.Reconnecting, ex);
            }
            else TransitionTo(AppleTvConnectionState.Faulted, ex);
        }

        // TearDownCurrentAsync awaits the heartbeat task, and the heartbeat loop calls this method
        // from inside that task. Running teardown inline would make the heartbeat wait on itself.
        if (!shouldAutoReconnect)
        {
            // Tear everything down asynchronously — OnConnectionFaulted may be invoked
            // synchronously from a reader task, so we take it off-thread.
            _ = Task.Run(async () =>
            {
                await TearDownCurrentAsync().ConfigureAwait(false);
                FailPendingCommands(new InvalidOperationException("Connection faulted; reconnect disabled", ex));
            });
        }
    }

    /// <summary>
    /// Under the state lock: if a transport faulted before the caller transitioned to Connected,
    /// convert that latched failure into a ConnectAsync exception. When there is no latched
    /// fault, transition to Connected atomically under this same lock. Doing this here avoids a
    /// gap where a later fault assumes ConnectAsync's caller was the only owner of the teardown path.
    /// </summary>
    private void CompleteConnectOrThrowPendingFault()
    {
        Exception? pendingException = null;
        lock (_stateLock)
        {
            // A latched fault counts only if it came from the connection just published. A fault
            // from an older transport is dropped here.
            if (_pendingFault is { } pendingFault &&
                ReferenceEquals(pendingFault.Transport, _connection))
            {
                pendingException = pendingFault.Reason;
            }
            // The latch is cleared whether or not it applied, so the next connect starts without
            // it.
            _pendingFault = null;

            if (pendingException is null)
                TransitionTo(AppleTvConnectionState.Connected);
        }

        if (pendingException is not null)
        {
            // Thrown as a plain exception so ConnectAsync's catch and the reconnect loop's failure
            // counter both treat it like any other connect error.
            throw new IOException("Connection faulted while the connect attempt was completing", pendingException);
        }
    }

    /// <summary>
    /// Reconnect loop kicked off by <see cref="OnConnectionFaulted"/>. Runs on a background
    /// Task with exponential backoff between attempts, bounded by the policy's
    /// <see cref="ReconnectPolicy.MaxConsecutiveFailures"/>; transitions to Faulted once the
    /// circuit breaker trips. Exits silently on cancellation (user called
    /// <see cref="DisconnectAsync"/> or <see cref="DisposeAsync"/>); in that case state is
    /// already Disconnected/Closed and the cancel path belongs to the caller.
    /// </summary>
    private async Task ReconnectLoopAsync(CancellationToken ct)
    {
        // Tear down the dead session first so there's no lingering _connection for the
        // new connect attempt to deadlock against.
        await TearDownCurrentAsync().ConfigureAwait(false);

        // The policy is read once per loop, so changes apply to the next reconnect episode.
        var policy = _options.ReconnectPolicy;
        // The backoff grows only after a failed attempt. Example: InitialBackoff 1 s,
        // BackoffMultiplier 2 and MaxBackoff 30 s give waits of 1, 2, 4, 8, 16, 30, 30 s before
        // jitter.
        TimeSpan backoff = policy.InitialBackoff;
        int failures = 0;

        // On cancellation the loop leaves the state to whoever cancelled it, which is
        // DisconnectAsync or DisposeAsync.
        while (!ct.IsCancellationRequested)
        {
            TimeSpan delay = ApplyJitter(backoff, policy.JitterFactor);
            _logger.LogInformation("Reconnecting in {Delay}ms (attempt {N})", (int)delay.TotalMilliseconds, failures + 1);

            try
            {
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break; // user disconnected / Dispose called — silent exit
            }

            // Use the shared inner path. The reconnect loop owns failure state transitions
            // and wants plain exceptions for circuit-breaker counting.
            try
            {
                await PerformConnectInternalAsync(ct).ConfigureAwait(false);
                CompleteConnectOrThrowPendingFault();
                _logger.LogInformation("Reconnect succeeded after {N} failure(s)", failures);
                // CompleteConnectOrThrowPendingFault has already moved the state from Reconnecting
                // to Connected.
                break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                failures++;
                _logger.LogWarning(ex, "Reconnect attempt {N} failed", failures);

                // Flush out any partial state the failed connect left behind so the next
                // attempt starts clean.
                await TearDownCurrentAsync().ConfigureAwait(false);

                // With MaxConsecutiveFailures 5, the fifth failed attempt ends in Faulted and no
                // sixth attempt is made. Commands still queued are failed at that point.
                if (failures >= policy.MaxConsecutiveFailures)
                {
                    lock (_stateLock) { TransitionTo(AppleTvConnectionState.Faulted, ex); }
                    FailPendingCommands(new InvalidOperationException(
                        $"Reconnect failed after {failures} consecutive attempts", ex));
                    _logger.LogError("Circuit-breaker: reconnect gave up after {N} failures", failures);
                    return;
                }

                // Exponential backoff, capped to policy.MaxBackoff.
                backoff = TimeSpan.FromMilliseconds(
                    Math.Min(backoff.TotalMilliseconds * policy.BackoffMultiplier, policy.MaxBackoff.TotalMilliseconds));
            }
        }
    }

    private async Task CancelReconnectLoopAsync()
    {
        // The fields are cleared before awaiting, so a second concurrent call finds nothing to
        // cancel. These fields are not guarded by _stateLock.
        var cts = _reconnectCts;
        var task = _reconnectTask;
        _reconnectCts = null;
        _reconnectTask = null;
        cts?.Cancel();
        if (task is not null) await SwallowAsync(task).ConfigureAwait(false);
        cts?.Dispose();
    }

    /// <summary>
    /// Await a background task, swallowing cancellation + any other exceptions. Used during
    /// teardown where we've already decided to discard the task's state.
    /// </summary>
    private static async Task SwallowAsync(Task task)
    {
        try { await task.ConfigureAwait(false); }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception) { /* teardown: who cares why it faulted */ }
    }

    /// <summary>
    /// Jitter the backoff by ±<paramref name="jitterFactor"/> of the baseline. Guards against
    /// thundering herd when a failure clears many clients' backoffs simultaneously. Floors at
    /// zero so a large negative jitter can't produce a negative delay.
    /// </summary>
    private TimeSpan ApplyJitter(TimeSpan baseline, double jitterFactor)
    {
        // A zero or negative factor disables jitter.
        if (jitterFactor <= 0) return baseline;
        // factor is uniform in [1 - jitterFactor, 1 + jitterFactor). Example: a 1000 ms baseline
        // with jitterFactor 0.2 and NextDouble 0.75 gives 1 + 0.5 * 0.2 = 1.1, which is 1100 ms.
        double factor = 1.0 + (_jitterRng.NextDouble() * 2 - 1) * jitterFactor;
        // The zero floor only matters when jitterFactor exceeds 1, because only then can factor go
        // negative.
        return TimeSpan.FromMilliseconds(Math.Max(0, baseline.TotalMilliseconds * factor));
    }

    private async Task PumpAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var cmd in _commandQueue.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                // A caller who cancelled before dispatch gets a cancelled Task and nothing is
                // sent.
                if (cmd.CallerCt.IsCancellationRequested)
                {
                    cmd.Completion.TrySetCanceled(cmd.CallerCt);
                    continue;
                }

                CompanionRpcClient? rpc;
                CompanionConnection? conn;
                lock (_stateLock)
                {
                    rpc = _rpc;
                    conn = _connection;
                }

                // The transport is gone or no longer connected: put the command back for the
                // next session's pump and stop this one.
                if (rpc is null || conn is null
                    || conn.State != CompanionConnectionState.Connected)
                {
                    // The command goes back on the tail of the channel. Commands already queued
                    // behind it will run first once a new session's pump starts. This pump exits
                    // instead of spinning on a dead transport.
                    _commandQueue.Writer.TryWrite(cmd);
                    return;
                }

                try
                {
                    // The command runs under the caller's token, not the pump's. The pump token
                    // only ends the loop between commands.
                    await cmd.Execute(rpc, cmd.CallerCt).ConfigureAwait(false);
                    cmd.Completion.TrySetResult();
                }
                catch (OperationCanceledException) when (cmd.CallerCt.IsCancellationRequested)
                {
                    // Only a cancellation that the caller asked for counts as cancelled. Any other
                    // OperationCanceledException, such as an RPC timeout, takes the failure path
                    // below and raises CommandFailed.
                    cmd.Completion.TrySetCanceled(cmd.CallerCt);
                }
                catch (Exception ex)
                {
                    // The caller's Task faults first. The event is extra and does not replace the
                    // exception.
                    cmd.Completion.TrySetException(ex);
                    // Surface the failure on the public event so a long-running app can record
                    // it without having to subscribe-each-time. Handlers must not throw — any
                    // exceptions escaping are swallowed below and logged.
                    try { CommandFailed?.Invoke(this, new CommandFailedEventArgs(ex)); }
                    catch (Exception ex2) { _logger.LogError(ex2, "CommandFailed handler threw"); }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Pump cancelled via CTS — normal teardown.
        }
    }

    private void FailPendingCommands(Exception ex)
    {
        // Every caller runs this after TearDownCurrentAsync has stopped the pump, so this is the
        // only reader of the channel at that point.
        while (_commandQueue.Reader.TryRead(out var cmd))
        {
            // TrySetException leaves a command alone if it already completed or was cancelled by
            // its caller.
            cmd.Completion.TrySetException(ex);
        }
    }

    private void TransitionTo(AppleTvConnectionState newState, Exception? reason = null)
    {
        var previous = _state;
        // A same-state transition raises no event. Every caller holds _stateLock, so
        // ConnectionStateChanged handlers run while that lock is held.
        if (previous == newState) return;
        _state = newState;
        var args = new ConnectionStateChangedEventArgs(previous, newState, reason);
        try { ConnectionStateChanged?.Invoke(this, args); }
        catch (Exception ex) { _logger.LogError(ex, "ConnectionStateChanged handler threw"); }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_stateLock)
        {
            // A second dispose returns here, so disposal runs once.
            if (_state == AppleTvConnectionState.Closed) return;
            TransitionTo(AppleTvConnectionState.Closed);
        }
        // The writer is completed first so any later write is refused. Items already queued stay
        // readable and are failed by FailPendingCommands after teardown.
        _commandQueue.Writer.TryComplete();
        await CancelReconnectLoopAsync().ConfigureAwait(false);
        await TearDownCurrentAsync().ConfigureAwait(false);
        FailPendingCommands(new ObjectDisposedException(nameof(AppleTv)));
    }
}
