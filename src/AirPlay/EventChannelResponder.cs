using System.Text;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// Keeps the AirPlay event channel (TCP 7000) alive by responding to inbound
/// device events.
///
/// Real AirPlay 2 senders implement bidirectional event-channel handling: the
/// sender sends FLUSHBUFFERED (after FLUSH), and the device expects a 200 OK
/// response. If the device sends its own KEEPALIVE or similar events, the
/// sender must ACK them or tvOS may tear down the encrypted event channel
/// after a short idle period.
///
/// This class runs a background loop reading inbound HTTP-style messages on
/// the event channel. For every inbound request it sends a 200 OK response
/// with the matching CSeq header.
///
/// The channel must already be encrypted (HAP-framed) before starting this.
/// Call <see cref="Start"/> after the event channel SETUP succeeds.
/// </summary>
internal sealed class EventChannelResponder : IAsyncDisposable
{
    private sealed record EventRequest(string Method, string Uri, string Protocol, Dictionary<string, string> Headers);

    private readonly EncryptedTcpChannel _channel;
    private readonly ILogger _logger;
    private Task? _loopTask;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds decrypted bytes across receives, because a request may span several reads.
    /// </summary>
    private readonly List<byte> _buffer = new(8192);

    public EventChannelResponder(EncryptedTcpChannel channel, ILogger logger)
    {
        _channel = channel;
        _logger = logger;
    }

    /// <summary>Begin the background read loop.</summary>
    public void Start() => _loopTask = Task.Run(() => LoopAsync(_cts.Token));

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends on cancellation or when ReceiveAsync throws, for example on remote
            // close or a decrypt failure. Either way it is logged at debug and not rethrown.
            while (!ct.IsCancellationRequested)
            {
                byte[] data = await _channel.ReceiveAsync(ct).ConfigureAwait(false);
                foreach (byte b in data) _buffer.Add(b);

                // Parse and respond to as many complete messages as are buffered.
                while (TryParseOneRequest(out var request))
                {
                    // Replies go out one per request, in arrival order.
                    await SendEmptyOkAsync(request!, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { /* clean shutdown */ }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "AirPlay event responder loop ended");
        }
    }

    /// <summary>
    /// Try to extract one complete HTTP/RTSP-style request from the buffer.
    /// Removes the consumed bytes from the buffer on success.
    /// </summary>
    private bool TryParseOneRequest(out EventRequest? request)
    {
        request = null;

        // Find header/body boundary.
        int headerEnd = FindHeaderEnd();
        if (headerEnd < 0) return false;

        // headerEnd includes the blank line, so the split yields trailing empty entries. The
        // header loop stops at the first one.
        string headerBlock = Encoding.ASCII.GetString(_buffer.ToArray(), 0, headerEnd);
        var lines = headerBlock.Split("\r\n");
        if (lines.Length == 0)
        {
            _buffer.RemoveRange(0, headerEnd);
            return false;
        }

        var requestLine = lines[0].Split(' ', 3);
        // A malformed request line discards its header block without a reply.
        if (requestLine.Length < 3)
        {
            _buffer.RemoveRange(0, headerEnd);
            return false;
        }

        string method = requestLine[0];
        string uri = requestLine[1];
        string protocol = requestLine[2];

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrEmpty(line)) break;
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        // A missing or unparseable Content-Length counts as zero body bytes.
        int contentLength = 0;
        if (headers.TryGetValue("Content-Length", out var clStr))
            int.TryParse(clStr, out contentLength);

        // Nothing is consumed until the whole body has arrived. The next call parses the same
        // headers again.
        if (_buffer.Count < headerEnd + contentLength) return false;

        // Consume header + any body bytes.
        _buffer.RemoveRange(0, headerEnd + contentLength);

        request = new EventRequest(method, uri, protocol, headers);
        return true;
    }

    /// <summary>Find the end of the header block (\r\n\r\n).</summary>
    private int FindHeaderEnd()
    {
        for (int i = 0; i + 3 < _buffer.Count; i++)
        {
            if (_buffer[i] == '\r' && _buffer[i + 1] == '\n' &&
                _buffer[i + 2] == '\r' && _buffer[i + 3] == '\n')
                return i + 4;
        }
        return -1;
    }

    /// <summary>Send a minimal 200 OK response using the request's protocol.</summary>
    private async Task SendEmptyOkAsync(EventRequest request, CancellationToken ct)
    {
        var sb = new StringBuilder(128);
        // Echoes the request's protocol token, so an RTSP/1.0 request gets "RTSP/1.0 200 OK".
        sb.Append(request.Protocol).Append(" 200 OK\r\n");

        // CSeq is echoed so the device can match this reply to its request.
        if (request.Headers.TryGetValue("CSeq", out var cseq))
            sb.Append("CSeq: ").Append(cseq).Append("\r\n");

        if (request.Headers.TryGetValue("Server", out var server))
            sb.Append("Server: ").Append(server).Append("\r\n");

        sb.Append("Content-Length: 0\r\n");
        sb.Append("Audio-Latency: 0\r\n");
        sb.Append("\r\n");

        var bytes = Encoding.ASCII.GetBytes(sb.ToString());
        await _channel.SendAsync(bytes, ct).ConfigureAwait(false);
        _logger.LogDebug("AirPlay event responder: {Method} {Uri} → 200 OK",
            request.Method, request.Uri);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first unblocks the loop's pending receive. Awaiting the loop afterwards
        // ensures it has finished before the token source is disposed.
        _cts.Cancel();
        if (_loopTask is not null)
        {
            try { await _loopTask.ConfigureAwait(false); }
            catch { /* already cancelled */ }
        }
        _cts.Dispose();
    }
}
