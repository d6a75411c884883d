using System.Linq;
using Google.Protobuf;
using AppleTvHomeKit.AirPlay.Mrp.Protobuf;
using AppleTvHomeKit.Pairing;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.AirPlay.Mrp;

/// <summary>
/// Runs the MRP (Media Remote Protocol) handshake and message pump on an
/// already-paired + established encrypted channel.
///
/// Lifecycle:
///   1. Spawn a background read loop that decrypts incoming frames and
///      dispatches ProtocolMessage values to the right per-use-case handler.
///   2. Send DEVICE_INFO_MESSAGE (identifies us as a controller).
///   3. Send SET_CONNECTION_STATE_MESSAGE { state = Connected }.
///   4. Send CLIENT_UPDATES_CONFIG_MESSAGE so Apple TV pushes
///      now-playing / keyboard / volume updates, then GET_KEYBOARD_SESSION.
///   5. Expose now-playing state via the NowPlayingChanged event.
///
/// All sends are async and seqno-tagged so replies can be correlated if a
/// later command needs to wait for ACTION_RESULT.
/// </summary>
internal sealed class MrpProtocolClient : IAsyncDisposable
{
    private readonly EncryptedTcpChannel _channel;
    private readonly ControllerIdentity _controller;
    private readonly ILogger<MrpProtocolClient> _logger;
    private readonly ExtensionRegistry _registry;
    private readonly object _stateLock = new();
    private readonly CancellationTokenSource _readCts = new();

    // Started at the beginning of the handshake.
    private Task? _readTask;

    // Outbound sequence number, seeded randomly in the range
    // [0x100000000, 0x200000000) so our sequence numbers stay clear of
    // the Apple TV's own.
    private ulong _sendSeqno = (ulong)(0x100000000L + Random.Shared.NextInt64(0, 0x100000000L));

    // Tracks pending replies by seqno. The read loop fires the TCS when a
    // matching Reply frame arrives. Entries are removed on completion or cancel.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<ulong,
        TaskCompletionSource<ProtocolMessage>> _pendingReplies = new();

    // Content-item / playback-state cache. Snapshotted on SET_STATE_MESSAGE
    // and UPDATE_CONTENT_ITEM_MESSAGE; diffed against _lastFiredNowPlaying
    // before firing NowPlayingChanged to avoid event storms.
    private readonly OrderedDictionary<string, ContentItem> _items = new();
    /// <summary>
    /// Stays Unknown until a SET_STATE message carries a playback state.
    /// </summary>
    private Protobuf.PlaybackState.Types.Enum _lastPlaybackState = Protobuf.PlaybackState.Types.Enum.Unknown;
    private NowPlayingInfo? _lastFiredNowPlaying;

    /// <summary>
    /// Raised on the read-loop thread.
    /// </summary>
    public event EventHandler<NowPlayingInfo>? NowPlayingChanged;

    // Read buffer for incoming DataStream frames. Reassembled across
    // TCP packet boundaries because Apple TV may split a single frame
    // over multiple TCP segments under load.
    private readonly List<byte> _readBuffer = new(16 * 1024);

    public MrpProtocolClient(
        EncryptedTcpChannel channel,
        ControllerIdentity controller,
        ILogger<MrpProtocolClient> logger)
    {
        _channel = channel;
        _controller = controller;
        _logger = logger;
        // The registry lists the extensions that incoming messages can be read through. A newly
        // handled message type needs its extension added here.
        var registry = new ExtensionRegistry();
        registry.Add(DeviceInfoMessageExtensions.DeviceInfoMessage);
        registry.Add(SetConnectionStateMessageExtensions.SetConnectionStateMessage);
        registry.Add(ClientUpdatesConfigMessageExtensions.ClientUpdatesConfigMessage);
        registry.Add(SetStateMessageExtensions.SetStateMessage);
        registry.Add(UpdateContentItemMessageExtensions.UpdateContentItemMessage);
        _registry = registry;
    }

    /// <summary>
    /// Start the read pump and run the MRP handshake.
    /// </summary>
    public async Task RunHandshakeAsync(CancellationToken ct)
    {
        _logger.LogInformation("MRP handshake: starting read loop, then DEVICE_INFO (send+receive)");

        // The read loop must be running before the first send-and-receive, because only the loop
        // completes pending replies. Without it the DEVICE_INFO wait would end only by timeout.
        _readTask = Task.Run(() => ReadLoopAsync(_readCts.Token));

        // DEVICE_INFO is sent with send+receive semantics and must be
        // acknowledged within 10 seconds.
        using var devInfoTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires on caller cancellation or after 10 seconds, whichever comes
        // first.
        devInfoTimeout.CancelAfter(TimeSpan.FromSeconds(10));
        await SendAndReceiveAsync(BuildDeviceInfo(), devInfoTimeout.Token).ConfigureAwait(false);
        _logger.LogDebug("MRP handshake: DEVICE_INFO acknowledged");

        // SET_CONNECTION_STATE is fire-and-forget (no reply needed);
        // CLIENT_UPDATES_CONFIG and GET_KEYBOARD_SESSION each wait up to
        // 5 seconds for their reply.
        await SendAsync(BuildSetConnectionStateConnected(), ct).ConfigureAwait(false);

        using var configTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        configTimeout.CancelAfter(TimeSpan.FromSeconds(5));
        await SendAndReceiveAsync(BuildClientUpdatesConfig(), configTimeout.Token).ConfigureAwait(false);
        _logger.LogDebug("MRP handshake: CLIENT_UPDATES_CONFIG acknowledged");

        using var keyboardTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        keyboardTimeout.CancelAfter(TimeSpan.FromSeconds(5));
        await SendAndReceiveAsync(BuildGetKeyboardSession(), keyboardTimeout.Token).ConfigureAwait(false);
        _logger.LogDebug("MRP handshake: GET_KEYBOARD_SESSION acknowledged");

        _logger.LogInformation("MRP handshake complete");
    }

    // --- Outbound: seqno-allocated, send, optionally send-and-receive ---

    /// <summary>
    /// Send-only: marshal the ProtocolMessage into DataStream-frame + wire
    /// bytes and write it on the channel. Returns once the bytes are on the
    /// socket (synchronous confirmation).
    /// </summary>
    private async Task SendAsync(ProtocolMessage message, CancellationToken ct)
    {
        ulong seqno;
        lock (_stateLock)
        {
            // Incrementing under the lock keeps concurrent sends from ever sharing a seqno.
            seqno = _sendSeqno++;
        }

        var frame = DataStreamFraming.EncodeProtobufFrame(message, seqno);
        await _channel.SendAsync(frame, ct).ConfigureAwait(false);
        _logger.LogDebug("MRP →  {Type} seqno={Seqno} ({Bytes} bytes)", message.Type, seqno, frame.Length);
    }

    /// <summary>
    /// Send a message and wait for the Apple TV's Reply frame with matching
    /// seqno. Throws OperationCanceledException if the token fires before
    /// the reply arrives.
    /// </summary>
    private async Task<ProtocolMessage> SendAndReceiveAsync(ProtocolMessage message, CancellationToken ct)
    {
        ulong seqno;
        lock (_stateLock)
        {
            seqno = _sendSeqno++;
        }

        // RunContinuationsAsynchronously matters because the read loop calls TrySetResult. Without
        // it, the awaiting handshake code could run inline on the read-loop thread and stall frame
        // processing.
        var tcs = new TaskCompletionSource<ProtocolMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the bytes go out. A reply that arrives right after the
        // send then always finds a waiting entry.
        _pendingReplies[seqno] = tcs;

        var frame = DataStreamFraming.EncodeProtobufFrame(message, seqno);
        try
        {
            await _channel.SendAsync(frame, ct).ConfigureAwait(false);
            _logger.LogDebug("MRP →  {Type} seqno={Seqno} (send+receive, {Bytes} bytes)", message.Type, seqno, frame.Length);
        }
        catch
        {
            // If the send fails, no reply can come, so the entry is dropped here instead of
            // waiting for the token.
            _pendingReplies.TryRemove(seqno, out _);
            throw;
        }

        // Cancel handling: when `ct` fires, remove the pending entry and
        // cancel the TCS. We can't pass `ct` directly to TaskCompletionSource
        // when we need to also clean up _pendingReplies and cancel on the
        // same event — different types of cancellation.
        await using var registration = ct.Register(() =>
        {
            if (_pendingReplies.TryRemove(seqno, out var pending))
                pending.TrySetCanceled(ct);
        });

        // Completes with the empty ProtocolMessage set by ProcessFrame, not with the reply's
        // contents.
        return await tcs.Task.ConfigureAwait(false);
    }

    // --- Read loop + Sync-frame handshake ---

    /// <summary>
    /// Continuously read DataStream frames from the channel, accumulate
    /// TCP segments, decode complete frames, and dispatch.
    /// </summary>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var chunk = await _channel.ReceiveAsync(ct).ConfigureAwait(false);
                foreach (var b in chunk) _readBuffer.Add(b);

                // Drain as many complete frames as the buffer holds. A single
                // ReceiveAsync may carry a fragment of one frame, multiple
                // whole frames, or whole-plus-partial — keep draining until
                // TryDecodeFrame says "need more data".
                while (true)
                {
                    // The span is taken again on every pass because RemoveRange shifts the list
                    // contents.
                    if (!DataStreamFraming.TryDecodeFrame(
                            System.Runtime.InteropServices.CollectionsMarshal.AsSpan(_readBuffer),
                            out var frame, out var consumed))
                    {
                        break;
                    }

                    // Consumed bytes are dropped before processing, so the buffer only ever holds
                    // bytes not yet decoded.
                    _readBuffer.RemoveRange(0, consumed);
                    ProcessFrame(frame);
                }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            // Any other failure ends the loop. After that, outstanding send-and-receive calls
            // complete only through their own cancellation tokens.
            _logger.LogError(ex, "MRP read loop faulted");
        }
    }

    /// <summary>
    /// Dispatch a decoded DataStream frame. Handles protocol-level frame
    /// kinds directly; parses the Protobuf payloads and hands them to
    /// <see cref="Dispatch"/>.
    /// </summary>
    private void ProcessFrame(DataStreamFraming.Frame frame)
    {
        _logger.LogTrace("MRP ←  raw frame kind={Kind} command={Cmd} seqno={Seqno} payload={Bytes}b",
            frame.Kind, frame.Command, frame.Seqno, frame.Payload.Length);

        // Apple TV uses Sync as a handshake: it sends SYNC and expects an
        // empty Reply with the matching seqno. pyatv's _handle_sync
        // implements the same auto-reply.
        if (frame.Kind == DataStreamFraming.FrameKind.Sync)
        {
            var syncReply = DataStreamFraming.EncodeEmptyReplyFrame(frame.Seqno);
            _channel.SendAsync(syncReply, _readCts.Token);  // fire-and-forget; read loop isn't awaiting
        }

        // A Reply whose seqno has no pending entry is not an error. Its payload is still parsed
        // and dispatched below.
        if (frame.Kind == DataStreamFraming.FrameKind.Reply &&
            _pendingReplies.TryRemove(frame.Seqno, out var pending))
        {
            // Any Reply frame completes the pending request; its payload is
            // not needed here, so an empty ProtocolMessage is handed back.
            pending.TrySetResult(new ProtocolMessage());
        }

        // A frame can carry zero or more protobufs. Sync and Reply frames go through this parsing
        // as well.
        var protobufs = DataStreamFraming.ExtractProtobufsFromFramePayload(frame.Payload);
        if (protobufs.Count == 0) return;

        foreach (var bytes in protobufs)
        {
            ProtocolMessage msg;
            try
            {
                // Parsing needs the extension registry. Without it, extension payloads stay
                // unknown fields and GetExtension cannot see them.
                msg = ProtocolMessage.Parser.WithExtensionRegistry(_registry).ParseFrom(bytes);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "MRP: failed to parse ProtocolMessage ({Bytes} bytes)", bytes.Length);
                // One unparsable message is skipped; the rest of the same frame is still
                // dispatched.
                continue;
            }

            _logger.LogDebug("MRP ←  {Type} seqno={Seqno} kind={Kind} ({Bytes} bytes)",
                msg.Type, frame.Seqno, frame.Kind, bytes.Length);

            Dispatch(msg);
        }
    }

    private void Dispatch(ProtocolMessage msg)
    {
        // Only now-playing related messages are handled; everything else
        // falls through.
        switch (msg.Type)
        {
            case ProtocolMessage.Types.Type.SetStateMessage:
                HandleSetState(msg);
                break;
            case ProtocolMessage.Types.Type.UpdateContentItemMessage:
                HandleUpdateContentItem(msg);
                break;
        }
    }

    private void HandleSetState(ProtocolMessage msg)
    {
        var set = msg.GetExtension(SetStateMessageExtensions.SetStateMessage);
        if (set == null) return;

        lock (_stateLock)
        {
            // Playback state is overwritten only when the field is present. A message carrying
            // only queue items keeps the previous play state.
            if (set.HasPlaybackState) _lastPlaybackState = set.PlaybackState;
            if (set.PlaybackQueue != null)
            {
                foreach (var item in set.PlaybackQueue.ContentItems)
                {
                    // Items without an identifier cannot be keyed and are dropped.
                    if (string.IsNullOrEmpty(item.Identifier)) continue;
                    // Merging keeps fields from earlier updates that a partial update leaves out.
                    // New items are cloned so the cache does not share the parsed message.
                    // An updated item is re-added last, so the newest update is the one reported.
                    if (_items.Remove(item.Identifier, out var cached))
                        cached.MergeFrom(item);
                    else
                        cached = item.Clone();
                    _items.Add(item.Identifier, cached);
                }
            }
        }

        // The event is raised outside the lock, so listeners never run while _stateLock is held.
        FireIfChanged();
    }

    private void HandleUpdateContentItem(ProtocolMessage msg)
    {
        var update = msg.GetExtension(UpdateContentItemMessageExtensions.UpdateContentItemMessage);
        if (update == null) return;

        lock (_stateLock)
        {
            foreach (var item in update.ContentItems)
            {
                if (string.IsNullOrEmpty(item.Identifier)) continue;
                // Same merge-or-clone rule as in HandleSetState.
                if (_items.Remove(item.Identifier, out var cached))
                    cached.MergeFrom(item);
                else
                    cached = item.Clone();
                _items.Add(item.Identifier, cached);
            }
        }

        FireIfChanged();
    }

    /// <summary>
    /// Build a NowPlayingInfo snapshot from the cached ContentItemMetadata
    /// and the last-observed playback state. Fires NowPlayingChanged only
    /// if the value differs from what was last broadcast, so re-sent
    /// unchanged metadata does not cause an event storm.
    /// </summary>
    private void FireIfChanged()
    {
        ContentItem? lastWithMetadata;
        Protobuf.PlaybackState.Types.Enum state;
        lock (_stateLock)
        {
            // Pick the last content item with non-empty metadata.
            lastWithMetadata = _items.Values.LastOrDefault(
                i => i.Metadata is { } m && (m.HasTitle || m.HasTrackArtistName || m.HasAlbumName));
            state = _lastPlaybackState;
        }

        // With no item carrying a title, artist or album, nothing fires, even if the play state
        // changed.
        if (lastWithMetadata?.Metadata is not { } meta) return;

        var info = BuildNowPlaying(meta, state);
        // The first snapshot is compared against null. An unchanged snapshot is not re-broadcast.
        if (info.Equals(_lastFiredNowPlaying)) return;
        _lastFiredNowPlaying = info;

        // A throwing listener is logged so the exception cannot escape into the read loop and stop
        // it.
        try { NowPlayingChanged?.Invoke(this, info); }
        catch (Exception ex) { _logger.LogError(ex, "NowPlayingChanged handler threw"); }
    }

    /// <summary>
    /// Absent fields become null rather than protobuf defaults, so listeners can tell "not sent"
    /// from empty or zero. Example: Duration 215.5 gives TimeSpan 00:03:35.5.
    /// </summary>
    private static NowPlayingInfo BuildNowPlaying(ContentItemMetadata m, Protobuf.PlaybackState.Types.Enum state) => new()
    {
        Title = m.HasTitle ? m.Title : null,
        Artist = m.HasTrackArtistName ? m.TrackArtistName : null,
        Album = m.HasAlbumName ? m.AlbumName : null,
        ArtworkUrl = m.HasArtworkURL ? m.ArtworkURL : null,
        Duration = m.HasDuration ? TimeSpan.FromSeconds(m.Duration) : null,
        Position = m.HasElapsedTime ? TimeSpan.FromSeconds(m.ElapsedTime) : null,
        PlaybackState = MapState(state),
    };

    /// <summary>
    /// Any value not listed, including Unknown itself, maps to Unknown.
    /// </summary>
    private static PlaybackState MapState(Protobuf.PlaybackState.Types.Enum state) => state switch
    {
        Protobuf.PlaybackState.Types.Enum.Playing => PlaybackState.Playing,
        Protobuf.PlaybackState.Types.Enum.Paused => PlaybackState.Paused,
        Protobuf.PlaybackState.Types.Enum.Stopped => PlaybackState.Stopped,
        // Interrupted = phone call / alarm etc. — reported as Unknown.
        Protobuf.PlaybackState.Types.Enum.Interrupted => PlaybackState.Unknown,
        Protobuf.PlaybackState.Types.Enum.Seeking => PlaybackState.Buffering,
        _ => PlaybackState.Unknown,
    };

    // --- Message builders ---

    private ProtocolMessage BuildDeviceInfo()
    {
        // Identifies us as the Remote app (com.apple.TVRemote) on an iPhone.
        // UniqueIdentifier is our pairing identifier, kept stable.
        var info = new DeviceInfoMessage
        {
            UniqueIdentifier = _controller.PairingId,
            Name = "AppleTvHomeKit",
            LocalizedModelName = "iPhone",
            SystemBuildVersion = "21C62",
            ApplicationBundleIdentifier = "com.apple.TVRemote",
            ApplicationBundleVersion = "344.28",
            ProtocolVersion = 1,
            LastSupportedMessageType = 108,
            SupportsSystemPairing = true,
            AllowsPairing = true,
            SupportsACL = true,
            SupportsSharedQueue = true,
            SupportsExtendedMotion = true,
            SharedQueueVersion = 2,
            DeviceClass = DeviceClass.Types.Enum.IPhone,
            LogicalDeviceCount = 1,
            SystemMediaApplication = "com.apple.TVMusic",
        };

        // Type must match the extension set below; Dispatch in this class switches on Type alone.
        var msg = new ProtocolMessage { Type = ProtocolMessage.Types.Type.DeviceInfoMessage };
        msg.SetExtension(DeviceInfoMessageExtensions.DeviceInfoMessage, info);
        return msg;
    }

    private static ProtocolMessage BuildSetConnectionStateConnected()
    {
        var set = new SetConnectionStateMessage
        {
            State = SetConnectionStateMessage.Types.ConnectionState.Connected,
        };
        var msg = new ProtocolMessage { Type = ProtocolMessage.Types.Type.SetConnectionStateMessage };
        msg.SetExtension(SetConnectionStateMessageExtensions.SetConnectionStateMessage, set);
        return msg;
    }

    /// <summary>
    /// GET_KEYBOARD_SESSION_MESSAGE, sent right after
    /// CLIENT_UPDATES_CONFIG_MESSAGE during the handshake. The reply's
    /// contents are not read.
    /// </summary>
    private static ProtocolMessage BuildGetKeyboardSession() =>
        new() { Type = ProtocolMessage.Types.Type.GetKeyboardSessionMessage };

    private static ProtocolMessage BuildClientUpdatesConfig()
    {
        var cfg = new ClientUpdatesConfigMessage
        {
            ArtworkUpdates = true,
            NowPlayingUpdates = true,
            VolumeUpdates = true,
            KeyboardUpdates = true,
            OutputDeviceUpdates = true,
        };
        var msg = new ProtocolMessage { Type = ProtocolMessage.Types.Type.ClientUpdatesConfigMessage };
        msg.SetExtension(ClientUpdatesConfigMessageExtensions.ClientUpdatesConfigMessage, cfg);
        return msg;
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the loop's pending ReceiveAsync returns.
        _readCts.Cancel();
        if (_readTask is not null)
        {
            // The loop is awaited before the token source is disposed, since the loop and its Sync
            // replies use that token.
            try { await _readTask.ConfigureAwait(false); }
            catch { /* shutting down */ }
        }
        // Disposed last, after nothing can still read its token.
        _readCts.Dispose();
    }
}
