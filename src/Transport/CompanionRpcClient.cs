/*
 * Correlates OPack requests and responses over one encrypted Companion connection. Start launches
 * a single background read loop, and the send methods refuse to run before it. SendAsync records a
 * TaskCompletionSource in the shared pending map under a new message id before sending. The read
 * loop completes the entry whose id matches an incoming dictionary's _x and raises every other
 * dictionary through Notification. NoOp frames, other frame types and undecodable payloads are
 * logged and dropped without stopping the loop. If the loop faults, or the client is disposed, the
 * requests still pending are failed.
 */
using System.Collections.Concurrent;
using AppleTvHomeKit.Protocol;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.Transport;

/// <summary>Carries an unsolicited (uncorrelated) OPack message received on the Companion link.</summary>
internal sealed class CompanionNotificationEventArgs : EventArgs
{
    public CompanionNotificationEventArgs(IDictionary<string, object> payload)
    {
        Payload = payload;
    }

    public IDictionary<string, object> Payload { get; }
}

/// <summary>
/// Request/response layer over an encrypted Companion connection. Requests carry an <c>_x</c>
/// message id; incoming messages whose id matches a pending request complete it, everything else is
/// raised through <see cref="Notification"/>.
/// </summary>
internal sealed class CompanionRpcClient : IAsyncDisposable
{
    private readonly CompanionConnection _connection;
    private readonly ILogger<CompanionRpcClient> _logger;
    private Task _readerTask;
    /// <summary>
    /// Incremented before use, so the first id is 1; requests and events draw from this one
    /// counter.
    /// </summary>
    private long _nextMessageId;
    /// <summary>
    /// 0 until Start sets it to 1 atomically, so a second Start throws instead of launching a
    /// second reader.
    /// </summary>
    private int _started;
    /// <summary>
    /// Whichever path removes an entry first (a response, cancellation, a failed send or
    /// FailAllPending) is the one that completes it, so each request task completes at most once.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<IDictionary<string, object>>> _pending = new();
    private readonly CancellationTokenSource _readerCts = new();

    public CompanionRpcClient(CompanionConnection connection, ILogger<CompanionRpcClient> logger)
    {
        _connection = connection;
        _logger = logger;
    }

    public event EventHandler<CompanionNotificationEventArgs> Notification;

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1)
            throw new InvalidOperationException("RpcClient already started");
        // Runs on the thread pool so Start returns at once; the token lets DisposeAsync stop the
        // loop.
        _readerTask = Task.Run(() => ReadLoopAsync(_readerCts.Token));
    }

    /// <summary>Sends a request (<c>_t</c> = 2) and waits for the response with the same message id.</summary>
    public async Task<IDictionary<string, object>> SendAsync(string intent, IDictionary<string, object> command, CancellationToken ct)
    {
        if (_started == 0)
            throw new InvalidOperationException("Start must be called before SendAsync");

        long id = Interlocked.Increment(ref _nextMessageId);
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside the read loop when TrySetResult is called, which would otherwise delay reading
        // later frames.
        var tcs = new TaskCompletionSource<IDictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is added before the frame is sent so that a response arriving quickly still
        // finds it.
        _pending[id] = tcs;
        // A reader that has already ended would complete no entry, so the request is refused
        // before it is sent.
        if (_readerTask.IsCompleted && _pending.TryRemove(id, out _))
            throw new InvalidOperationException("RPC read loop has ended");

        // For example, intent "A" with id 7 encodes as {_i: "A", _t: 2, _x: 7}, with _c added only
        // when a command is given.
        var request = new Dictionary<string, object>
        {
            ["_i"] = intent,
            ["_t"] = 2,
            ["_x"] = (int)id,
        };
        if (command != null) request["_c"] = command;
        byte[] payload = OPack.Encode(request);

        try
        {
            await _connection.SendFrameAsync(CompanionFrameType.OpackEncrypted, payload, ct).ConfigureAwait(false);
        }
        catch
        {
            // A frame that failed to send will get no response, so its entry is dropped before
            // rethrowing.
            _pending.TryRemove(id, out _);
            throw;
        }

        // The callback cancels only an entry that is still pending; if the read loop has already
        // removed it with a response, the response wins.
        await using var registration = ct.Register(() =>
        {
            if (_pending.TryRemove(id, out var pending)) pending.TrySetCanceled(ct);
        });
        return await tcs.Task.ConfigureAwait(false);
    }

    /// <summary>Sends a fire-and-forget event (<c>_t</c> = 1); no response is awaited.</summary>
    public async Task SendEventAsync(string intent, IDictionary<string, object> command, CancellationToken ct)
    {
        if (_started == 0)
            throw new InvalidOperationException("Start must be called before SendEventAsync");

        // Events get an id but no pending entry, so any reply carrying this id is raised as a
        // notification.
        long id = Interlocked.Increment(ref _nextMessageId);
        var request = new Dictionary<string, object>
        {
            ["_i"] = intent,
            ["_t"] = 1,
            ["_x"] = (int)id,
        };
        if (command != null) request["_c"] = command;
        byte[] payload = OPack.Encode(request);
        await _connection.SendFrameAsync(CompanionFrameType.OpackEncrypted, payload, ct).ConfigureAwait(false);
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Any failure here other than cancellation leaves the loop and fails every pending
                // request.
                var frame = await _connection.ReadFrameAsync(ct).ConfigureAwait(false);

                if (frame.Type == CompanionFrameType.NoOp)
                {
                    _logger.LogDebug("RPC: ignoring NoOp frame");
                    continue;
                }
                if (frame.Type != CompanionFrameType.OpackEncrypted)
                {
                    _logger.LogWarning("RPC: unexpected frame type {Type}, dropping", frame.Type);
                    continue;
                }

                IDictionary<string, object> dict;
                try
                {
                    dict = OPack.Decode(frame.Payload) as IDictionary<string, object>;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "RPC: OPack decode failed, dropping frame");
                    continue;
                }

                if (dict == null)
                {
                    _logger.LogWarning("RPC: OPack payload was not a dictionary");
                    continue;
                }

                long? correlationId = null;
                // _x may arrive as any numeric type; Convert.ToInt64 normalises it, and a value
                // that cannot be converted leaves the message uncorrelated.
                if (dict.TryGetValue("_x", out var xObj) && xObj != null)
                {
                    try
                    {
                        correlationId = Convert.ToInt64(xObj);
                    }
                    catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
                    {
                    }
                }

                if (correlationId.HasValue && _pending.TryRemove(correlationId.Value, out var pendingTcs))
                {
                    pendingTcs.TrySetResult(dict);
                }
                else
                {
                    try
                    {
                        // Handler exceptions are caught and logged so one bad subscriber cannot
                        // end the read loop.
                        Notification?.Invoke(this, new CompanionNotificationEventArgs(dict));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "RPC: notification handler threw");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "RPC: read loop faulted");
            FailAllPending(ex);
        }
    }

    private void FailAllPending(Exception ex)
    {
        // Iterates a snapshot; an entry already removed elsewhere fails TryRemove and is not
        // completed twice.
        foreach (var entry in _pending.ToArray())
        {
            if (_pending.TryRemove(entry.Key, out var tcs)) tcs.TrySetException(ex);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The loop is cancelled and awaited first, so it has stopped by the time the remaining
        // entries are failed.
        _readerCts.Cancel();
        if (_readerTask != null)
        {
            try
            {
                await _readerTask.ConfigureAwait(false);
            }
            catch
            {
            }
        }
        // Requests still waiting end with ObjectDisposedException instead of waiting forever.
        FailAllPending(new ObjectDisposedException(nameof(CompanionRpcClient)));
        _readerCts.Dispose();
    }
}
