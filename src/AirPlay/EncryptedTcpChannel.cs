using System.Buffers.Binary;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace AppleTvHomeKit.AirPlay;

/// <summary>
/// TCP socket whose traffic is HAP-framed + ChaCha20-Poly1305-encrypted
/// using the session keys derived during HAP setup.
///
/// Separate channels (e.g. event 7000 and audio 7100) each use their own
/// instance; each direction has its own key and counter and this class
/// encapsulates the per-socket cipher state.
///
/// Lifetime: caller's responsibility to call <see cref="ConnectAndEncryptAsync"/>,
/// use Send/Receive, then <see cref="DisposeAsync"/>. Disposing closes the
/// underlying TCP client and disposes the cipher state.
/// </summary>
internal sealed class EncryptedTcpChannel : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly string _name; // "event" or "audio" — log/debug only

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private HapSessionCodec? _codec;   // owns the ChaCha20-Poly1305 ciphers

    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public EncryptedTcpChannel(ILogger logger, string name)
    {
        _logger = logger;
        _name = name;
    }

    /// <summary>
    /// Open a TCP connection to <paramref name="host"/>:<paramref name="port"/>
    /// and bring up the encrypted channel using the given keys.
    /// </summary>
    /// <param name="readKey">
    /// Key used by the device to encrypt traffic TO us (= OutputKey from the
    /// HAP sequence; Apple reverses the naming in the other direction).
    /// </param>
    /// <param name="writeKey">
    /// Key we use to encrypt traffic TO the device (= InputKey).
    /// </param>
    public async Task ConnectAndEncryptAsync(
        string host, int port,
        ReadOnlyMemory<byte> readKey, ReadOnlyMemory<byte> writeKey,
        CancellationToken ct)
    {
        _tcp = new TcpClient();
        await _tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        _stream = _tcp.GetStream();
        // The codec is created only after ConnectAsync succeeds. If the connect throws, Send and
        // Receive keep reporting "not connected".
        _codec = new HapSessionCodec(readKey.Span, writeKey.Span);

        _logger.LogInformation(
            "AirPlay {Name} channel connected {Host}:{Port} (encrypted)",
            _name, host, port);
    }

    /// <summary>Encrypt and write a HAP-framed session frame.</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> plaintext, CancellationToken ct)
    {
        if (_stream is null || _codec is null) throw new InvalidOperationException("Channel not connected");
        // Encrypting under the write lock puts frames on the stream in counter order, and keeps
        // each caller's frames contiguous.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] wire = _codec.Encrypt(plaintext.Span);
            await _stream.WriteAsync(wire, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Block until the device sends some data, then decrypt and return the
    /// cleartext frames concatenated. Throws on TCP close.
    /// </summary>
    public async Task<byte[]> ReceiveAsync(CancellationToken ct)
    {
        if (_stream is null || _codec is null) throw new InvalidOperationException("Channel not connected");
        // One read returns at most 8192 bytes and may end mid-frame. The codec keeps the partial
        // frame, so the result can be empty.
        var buffer = new byte[8192];
        int read = await _stream.ReadAsync(buffer, ct).ConfigureAwait(false);
        // A zero-byte read means the peer closed the connection.
        if (read == 0) throw new IOException($"AirPlay {_name} channel: remote closed");
        return _codec.Decrypt(buffer.AsSpan(0, read));
    }

    public async ValueTask DisposeAsync()
    {
        // Socket disposal errors are swallowed so the codec's cipher state is still disposed.
        try { _stream?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        _codec?.Dispose();
        _writeLock.Dispose();
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
