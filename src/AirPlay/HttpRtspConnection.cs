/*
 * Opens one TCP connection and runs request/response exchanges over it in HTTP/RTSP text framing.
 * ConnectAsync must run before ExchangeAsync. After EnableEncryption, outgoing bytes go through
 * the session codec and incoming bytes are decrypted. Each exchange serializes the request, writes
 * it, and then parses one response. PumpFromSocketAsync fills a shared plaintext buffer, and the
 * response is taken from it first as headers, then as a body sized by Content-Length. Bytes beyond
 * one response stay in that buffer for the next exchange.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// Cleartext TCP connection to an AirPlay endpoint speaking HTTP/RTSP. After the
/// pair-verify handshake completes, both directions are wrapped in HAP-style session
/// encryption. This class hides that encryption from the rest of the AirPlay stack —
/// callers see plaintext HTTP/RTSP.
/// </summary>
internal sealed class HttpRtspConnection : IAsyncDisposable
{
    private readonly ILogger<HttpRtspConnection> _logger;
    private TcpClient? _tcp;
    private NetworkStream? _stream;
    /// <summary>
    /// Null means cleartext. It is set once by EnableEncryption and never cleared, so every later
    /// exchange is encrypted.
    /// </summary>
    private HapSessionCodec? _codec;
    private bool _disposed;

    /// <summary>
    /// Serialises outbound exchanges on this connection, so that each request is
    /// followed by reading its own response before the next request is written.
    /// </summary>
    private readonly SemaphoreSlim _exchangeLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Holds decrypted but unconsumed bytes across calls, so extra bytes that arrive with one
    /// response are not lost before the next one.
    /// </summary>
    private readonly List<byte> _plaintextBuffer = new List<byte>(16 * 1024);
    /// <summary>
    /// Scratch buffer for reads. Each socket read takes at most 8 KiB, which is then copied or
    /// decrypted into the plaintext buffer.
    /// </summary>
    private readonly byte[] _socketReadBuffer = new byte[8 * 1024];

    public HttpRtspConnection(ILogger<HttpRtspConnection> logger)
    {
        _logger = logger;
    }

    public async Task ConnectAsync(string host, int port, CancellationToken ct)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        _stream = _tcp.GetStream();
        _logger.LogInformation("AirPlay HTTP/RTSP connected to {Host}:{Port}", host, port);
    }

    public void EnableEncryption(ReadOnlySpan<byte> readKey, ReadOnlySpan<byte> writeKey)
    {
        // A second call throws, so the keys can be installed only once per connection.
        if (_codec is not null) throw new InvalidOperationException("Encryption is already enabled");
        _codec = new HapSessionCodec(readKey: readKey, writeKey: writeKey);
        _logger.LogInformation("AirPlay HAP session encryption enabled");
    }

    /// <summary>Send one HTTP/RTSP request, read one full response.</summary>
    public async Task<HttpRtspResponse> ExchangeAsync(HttpRtspRequest request, CancellationToken ct)
    {
        if (_stream is null) throw new InvalidOperationException("Not connected");

        // Serializing outside the lock also writes a Content-Length header into the caller's
        // request object.
        var requestBytes = SerializeRequest(request);
        await _exchangeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var wire = _codec is not null ? _codec.Encrypt(requestBytes) : requestBytes;
            await _stream.WriteAsync(wire, ct).ConfigureAwait(false);

            // Reading the response while still holding the lock keeps each response paired with
            // the request that produced it.
            return await ReadResponseAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _exchangeLock.Release();
        }
    }

    private static byte[] SerializeRequest(HttpRtspRequest request)
    {
        var sb = new StringBuilder(512);
        sb.Append(request.Method).Append(' ').Append(request.Uri).Append(' ').Append(request.Protocol).Append("\r\n");

        var body = request.Body ?? Array.Empty<byte>();
        // The header dictionary is case-insensitive, so a caller's "content-length" also counts.
        // An absent or empty body yields "0".
        if (!request.Headers.ContainsKey("Content-Length"))
            request.Headers["Content-Length"] = body.Length.ToString();

        foreach (var (name, value) in request.Headers)
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        sb.Append("\r\n");

        // Header text is ASCII-encoded, so any non-ASCII character in a name, value or URI becomes
        // '?'.
        var headerBytes = Encoding.ASCII.GetBytes(sb.ToString());
        if (body.Length == 0) return headerBytes;

        var combined = new byte[headerBytes.Length + body.Length];
        Buffer.BlockCopy(headerBytes, 0, combined, 0, headerBytes.Length);
        Buffer.BlockCopy(body, 0, combined, headerBytes.Length, body.Length);
        return combined;
    }

    /// <summary>
    /// Read one full HTTP/RTSP response. Bytes are decrypted (via the session codec)
    /// as they're pulled across the wire.
    /// </summary>
    private async Task<HttpRtspResponse> ReadResponseAsync(CancellationToken ct)
    {
        var headerEnd = await ReadUntilHeaderEndAsync(ct).ConfigureAwait(false);

        // The header text includes the terminating blank line, and those bytes are removed so the
        // buffer then starts at the body.
        var headerText = Encoding.ASCII.GetString(_plaintextBuffer.GetRange(0, headerEnd).ToArray());
        _plaintextBuffer.RemoveRange(0, headerEnd);

        var response = ParseHeaders(headerText);
        // A missing, non-numeric, zero or negative Content-Length leaves Body as the empty default
        // and reads nothing more.
        if (response.Headers.TryGetValue("Content-Length", out var lenStr) &&
            int.TryParse(lenStr, out var contentLen) && contentLen > 0)
        {
            // Pull more plaintext until we have the full body.
            while (_plaintextBuffer.Count < contentLen)
                await PumpFromSocketAsync(ct).ConfigureAwait(false);

            var body = _plaintextBuffer.GetRange(0, contentLen).ToArray();
            _plaintextBuffer.RemoveRange(0, contentLen);
            response.Body = body;
        }
        return response;
    }

    private async Task<int> ReadUntilHeaderEndAsync(CancellationToken ct)
    {
        while (true)
        {
            var idx = FindHeaderEnd();
            if (idx >= 0) return idx;
            await PumpFromSocketAsync(ct).ConfigureAwait(false);
        }
    }

    private int FindHeaderEnd()
    {
        // The scan restarts at offset 0 on every call. For a buffer holding "RTSP/1.0 200
        // OK\r\n\r\n" (19 bytes), the match is at i=15 and 19 is returned.
        for (var i = 0; i + 3 < _plaintextBuffer.Count; i++)
        {
            if (_plaintextBuffer[i] == (byte)'\r' &&
                _plaintextBuffer[i + 1] == (byte)'\n' &&
                _plaintextBuffer[i + 2] == (byte)'\r' &&
                _plaintextBuffer[i + 3] == (byte)'\n')
                return i + 4;
        }
        return -1;
    }

    private async Task PumpFromSocketAsync(CancellationToken ct)
    {
        if (_stream is null) throw new InvalidOperationException("Not connected");

        var read = await _stream.ReadAsync(_socketReadBuffer, ct).ConfigureAwait(false);
        // A zero-byte read means the peer closed the stream, which would otherwise make the read
        // loops spin forever.
        if (read == 0) throw new IOException("Remote closed AirPlay connection");

        if (_codec is null)
        {
            for (var i = 0; i < read; i++) _plaintextBuffer.Add(_socketReadBuffer[i]);
        }
        else
        {
            // Only the decrypted output is appended, so the plaintext buffer never holds
            // ciphertext.
            var plain = _codec.Decrypt(_socketReadBuffer.AsSpan(0, read));
            foreach (var b in plain) _plaintextBuffer.Add(b);
        }
    }

    private static HttpRtspResponse ParseHeaders(string headerText)
    {
        var lines = headerText.Split("\r\n");
        if (lines.Length == 0 || string.IsNullOrEmpty(lines[0]))
            throw new InvalidDataException("Empty response from AirPlay endpoint");

        var statusLine = lines[0];
        var firstSpace = statusLine.IndexOf(' ');
        // Two spaces are required. "RTSP/1.0 200 OK" gives protocol "RTSP/1.0", code 200 and text
        // "OK", while "RTSP/1.0 200" with no reason text throws.
        var secondSpace = firstSpace < 0 ? -1 : statusLine.IndexOf(' ', firstSpace + 1);
        if (firstSpace < 0 || secondSpace < 0)
            throw new InvalidDataException($"Malformed status line: '{statusLine}'");

        var protocol = statusLine.Substring(0, firstSpace);
        // A non-numeric code makes int.Parse throw FormatException rather than
        // InvalidDataException.
        var code = int.Parse(statusLine.Substring(firstSpace + 1, secondSpace - firstSpace - 1));
        var text = statusLine[(secondSpace + 1)..];
        var response = new HttpRtspResponse(protocol, code, text);

        for (var i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // The split leaves empty strings from the trailing CRLFCRLF, so the first empty line
            // ends the headers.
            if (string.IsNullOrEmpty(line)) break;
            var sep = line.IndexOf(':');
            if (sep < 0) continue;
            var name = line.Substring(0, sep).Trim();
            var value = line[(sep + 1)..].Trim();
            // A repeated header name keeps only its last value.
            response.Headers[name] = value;
        }
        return response;
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return early, so the lock and codec are disposed only once.
        if (_disposed) return;
        _disposed = true;
        try { _stream?.Dispose(); } catch { /* ignored */ }
        try { _tcp?.Dispose(); } catch { /* ignored */ }
        _codec?.Dispose();
        _exchangeLock.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}

internal sealed class HttpRtspRequest
{
    public HttpRtspRequest(string method, string uri, string protocol)
    {
        Method = method;
        Uri = uri;
        Protocol = protocol;
    }

    public string Method { get; }
    public string Uri { get; }
    public string Protocol { get; }
    /// <summary>
    /// Case-insensitive, so header lookups and the Content-Length check in serialization ignore
    /// casing.
    /// </summary>
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public byte[]? Body { get; set; }
}

internal sealed class HttpRtspResponse
{
    public HttpRtspResponse(string protocol, int statusCode, string statusText)
    {
        Protocol = protocol;
        StatusCode = statusCode;
        StatusText = statusText;
    }

    public string Protocol { get; }
    public int StatusCode { get; }
    public string StatusText { get; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to empty rather than null, so callers can test Length without a null check.
    /// </summary>
    public byte[] Body { get; set; } = Array.Empty<byte>();
}
