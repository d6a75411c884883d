using System.Collections;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// Thin RTSP/HTTP control layer over an <see cref="HttpRtspConnection"/>. Tracks the CSeq
/// counter, serialises requests with binary-plist bodies, and parses binary-plist responses.
///
/// URLs are AirPlay-logical (<c>rtsp://LocalHost/&lt;random-number&gt;</c>);
/// the wire path doesn't have to match.
/// </summary>
internal sealed class RtspSession
{
    private readonly HttpRtspConnection _connection;
    private readonly string _baseUri;
    private readonly string _dacpId;
    private readonly string _activeRemote;
    private readonly string _clientInstance;
    /// <summary>
    /// Starts at 0, so the first request carries CSeq 1.
    /// </summary>
    private int _cseq;

    public RtspSession(HttpRtspConnection connection, string localHost)
    {
        _connection = connection;
        // These identifiers are drawn once per session and repeated on every request it sends.
        var uniq = Random.Shared.NextInt64(0, long.MaxValue);
        _baseUri = $"rtsp://{localHost}/{uniq}";
        // Always 16 uppercase hex digits, zero-padded.
        _dacpId = Random.Shared.NextInt64(0, long.MaxValue).ToString("X16");
        // The lower bound of 1 keeps Active-Remote from ever being 0.
        _activeRemote = Random.Shared.Next(1, int.MaxValue).ToString();
        _clientInstance = Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    /// <summary>Send an RTSP request with optional body and return the response body (decoded
    /// by Content-Type — binary-plist → IDictionary).</summary>
    public async Task<IDictionary<string, object?>?> ExchangeAsync(
        string method,
        IDictionary<string, object?>? body,
        CancellationToken ct)
    {
        var request = new HttpRtspRequest(method, _baseUri, "RTSP/1.0");
        // Interlocked keeps numbers unique across concurrent callers. The number is fixed before
        // the connection lock is taken.
        request.Headers["CSeq"] = Interlocked.Increment(ref _cseq).ToString();
        request.Headers["User-Agent"] = "AirPlay/550.10";
        request.Headers["DACP-ID"] = _dacpId;
        request.Headers["Active-Remote"] = _activeRemote;
        request.Headers["Client-Instance"] = _clientInstance;

        if (body is not null)
        {
            var bodyBytes = BinaryPlist.Encode(body);
            request.Headers["Content-Type"] = "application/x-apple-binary-plist";
            request.Body = bodyBytes;
        }

        var response = await _connection.ExchangeAsync(request, ct).ConfigureAwait(false);
        // Only 4xx and 5xx throw. 1xx–3xx responses are returned like success.
        if (response.StatusCode >= 400)
            throw new InvalidOperationException(
                $"RTSP {method} {_baseUri} failed: HTTP {response.StatusCode} {response.StatusText}");

        // An empty body returns null whatever its Content-Type.
        if (response.Body.Length == 0) return null;

        var contentType = response.Headers.TryGetValue("Content-Type", out var typeHeader) ? typeHeader : "";
        // Treat any non-plist body as opaque.
        if (!contentType.Contains("apple-binary-plist", StringComparison.OrdinalIgnoreCase))
            return null;
        var decoded = BinaryPlist.Decode(response.Body);
        // A plist whose top level is not a dictionary also yields null.
        return decoded as IDictionary<string, object?>;
    }

    /// <summary>Send a 'feedback' POST, discarding the response.</summary>
    public async Task SendFeedbackAsync(CancellationToken ct)
    {
        // This uses the literal path "/feedback", not _baseUri. It sends no body (Content-Length
        // 0) and does not check the status.
        var request = new HttpRtspRequest("POST", "/feedback", "RTSP/1.0");
        request.Headers["CSeq"] = Interlocked.Increment(ref _cseq).ToString();
        request.Headers["User-Agent"] = "AirPlay/550.10";
        request.Headers["DACP-ID"] = _dacpId;
        request.Headers["Active-Remote"] = _activeRemote;
        request.Headers["Client-Instance"] = _clientInstance;
        await _connection.ExchangeAsync(request, ct).ConfigureAwait(false);
    }
}
