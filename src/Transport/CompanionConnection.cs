/*
 * Owns one TCP connection to a Companion Link peer. ConnectAsync opens the socket and starts a
 * background read loop that splits incoming bytes into frames, decrypts encrypted ones and queues
 * them on a channel that ReadFrameAsync drains. SendFrameAsync builds and writes outbound frames,
 * and seals encrypted ones once EnableEncryptedFraming has installed a cipher for each direction.
 * State goes Disconnected, Connecting, Connected, then Faulted on a connect or read error or
 * Closed on DisposeAsync; a read error completes the channel with that exception and raises
 * ConnectionFaulted.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using AppleTvHomeKit.Protocol;

namespace AppleTvHomeKit.Transport;

internal sealed class CompanionConnection : IAsyncDisposable
{
    private readonly string _host;
    private readonly int _port;
    private readonly ILogger<CompanionConnection> _logger;

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _readerCts;
    private Task? _readerTask;

    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Only the read loop writes, so SingleWriter holds, while any number of callers may read.
    /// Because the channel is unbounded, the read loop never waits for consumers.
    /// </summary>
    private readonly Channel<CompanionFrame> _frames = Channel.CreateUnbounded<CompanionFrame>(new UnboundedChannelOptions
    {
        SingleReader = false,
        SingleWriter = true,
    });
    private readonly object _stateLock = new();
    private readonly object _cipherLock = new();
    private CompanionConnectionState _state = CompanionConnectionState.Disconnected;

    // Encrypted-framing state. Populated by EnableEncryptedFraming once the HAP pair-verify
    // wrap has produced directional keys; null in plaintext phase (pair-setup, pair-verify-M1).
    private ChaCha20Poly1305Codec? _readCipher;
    private ChaCha20Poly1305Codec? _writeCipher;
    /// <summary>
    /// Each counter is the nonce for the next encrypted frame in its direction and advances once
    /// per frame, so both ends must count exactly the same frames to keep agreeing on nonces.
    /// </summary>
    private uint _readCounter;
    private uint _writeCounter;

    public CompanionConnection(string host, int port, ILogger<CompanionConnection> logger)
    {
        _host = host;
        _port = port;
        _logger = logger;
    }

    public string Host => _host;
    public int Port => _port;

    public event EventHandler<Exception>? ConnectionFaulted;

    public CompanionConnectionState State
    {
        get { lock (_stateLock) return _state; }
    }

    public bool IsEncrypted
    {
        get { lock (_cipherLock) return _readCipher is not null; }
    }

    /// <summary>
    /// Only a Disconnected connection may connect, so one that has faulted or been closed cannot
    /// reconnect and recovery needs a new instance.
    /// </summary>
    public async Task ConnectAsync(CancellationToken ct)
    {
        lock (_stateLock)
        {
            if (_state is not CompanionConnectionState.Disconnected)
                throw new InvalidOperationException($"Cannot connect from state {_state}");
            _state = CompanionConnectionState.Connecting;
        }

        try
        {
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(_host, _port, ct).ConfigureAwait(false);
            _stream = _tcp.GetStream();
            _readerCts = new CancellationTokenSource();
            // The reader gets its own token rather than ct, so cancelling ct after a successful
            // connect does not stop reading; only DisposeAsync cancels it.
            _readerTask = Task.Run(() => ReadLoopAsync(_readerCts.Token));

            lock (_stateLock) _state = CompanionConnectionState.Connected;
            _logger.LogInformation("Companion Link TCP connected to {Host}:{Port}", _host, _port);
        }
        catch
        {
            // Leaves the state at Faulted, so any later ConnectAsync on this instance throws.
            lock (_stateLock) _state = CompanionConnectionState.Faulted;
            _tcp?.Dispose();
            _tcp = null;
            _stream = null;
            throw;
        }
    }

    public async Task SendFrameAsync(CompanionFrameType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        lock (_stateLock)
        {
            // Sends are refused before ConnectAsync finishes and after a fault or dispose.
            if (_state is not CompanionConnectionState.Connected)
                throw new InvalidOperationException($"Cannot send in state {_state}");
        }

        // The frame is built under the lock, so frames reach the stream in counter order and each
        // frame's bytes stay together when several callers send at once.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            byte[] wire = BuildOutboundFrame(type, payload.Span);
            await _stream!.WriteAsync(wire, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public ValueTask<CompanionFrame> ReadFrameAsync(CancellationToken ct)
        => _frames.Reader.ReadAsync(ct);

    /// <summary>
    /// Installs directional ChaCha20-Poly1305 ciphers. Subsequent E_OPACK frames use
    /// a monotonic 32-bit counter per direction (little-endian, zero-padded to 12 bytes
    /// in the Nonce field). Called by the pair-verify handshake once session keys are derived.
    /// </summary>
    public void EnableEncryptedFraming(ReadOnlySpan<byte> readKey, ReadOnlySpan<byte> writeKey)
    {
        var readCipher = new ChaCha20Poly1305Codec(readKey);
        var writeCipher = new ChaCha20Poly1305Codec(writeKey);
        // The codecs are built outside the lock, so the lock only guards swapping them in and
        // resetting both counters to zero.
        lock (_cipherLock)
        {
            if (_readCipher is not null)
                throw new InvalidOperationException("Encrypted framing is already enabled on this connection");
            _readCipher = readCipher;
            _writeCipher = writeCipher;
            _readCounter = 0;
            _writeCounter = 0;
        }
        _logger.LogInformation("Companion Link session encryption enabled");
    }

    private byte[] BuildOutboundFrame(CompanionFrameType type, ReadOnlySpan<byte> payload)
    {
        // Only OpackEncrypted frames are sealed; every other type goes out as plaintext, even
        // after encryption has been enabled.
        if (type != CompanionFrameType.OpackEncrypted)
            return CompanionFrameCodec.Encode(type, payload);

        ChaCha20Poly1305Codec cipher;
        uint counter;
        lock (_cipherLock)
        {
            cipher = _writeCipher
                ?? throw new InvalidOperationException("Cannot send E_OPACK frame before EnableEncryptedFraming has been called");
            // The counter is read and advanced under the lock, so two frames never get the same
            // nonce.
            counter = _writeCounter++;
        }

        // The tag adds 16 bytes to the length. A 100-byte payload gives innerLen 116.
        int innerLen = payload.Length + ChaCha20Poly1305Codec.TagLength;
        // MaxPayloadLength is 16,777,215, so the largest payload is 16,777,199 bytes.
        if (innerLen > CompanionFrameCodec.MaxPayloadLength)
            throw new ArgumentException($"Encrypted payload length {innerLen} exceeds 24-bit frame-length limit", nameof(payload));

        byte[] wire = new byte[CompanionFrameCodec.HeaderSize + innerLen];
        wire[0] = (byte)type;
        // The 24-bit length is written big-endian after the type byte, so innerLen 116 becomes 00
        // 00 74.
        wire[1] = (byte)((innerLen >> 16) & 0xFF);
        wire[2] = (byte)((innerLen >> 8) & 0xFF);
        wire[3] = (byte)(innerLen & 0xFF);

        var nonce = BuildSessionNonce(counter);
        // The header, already holding the type and sealed length, is authenticated as AAD, so a
        // changed type or length byte fails the peer's check.
        var aad = wire.AsSpan(0, CompanionFrameCodec.HeaderSize);
        var sealed_ = cipher.Seal(nonce, payload, aad);
        sealed_.AsSpan().CopyTo(wire.AsSpan(CompanionFrameCodec.HeaderSize));
        return wire;
    }

    private CompanionFrame DecryptInboundFrame(CompanionFrame rawFrame)
    {
        // Plain frames pass through unchanged, so pair-setup traffic still flows whether or not
        // encryption is on.
        if (rawFrame.Type != CompanionFrameType.OpackEncrypted)
            return rawFrame;

        ChaCha20Poly1305Codec cipher;
        uint counter;
        lock (_cipherLock)
        {
            // An encrypted frame that arrives before the keys are installed throws here, and the
            // read loop turns that into a connection fault.
            cipher = _readCipher
                ?? throw new InvalidDataException("Received E_OPACK frame but encryption has not been enabled on this connection");
            counter = _readCounter++;
        }

        var nonce = BuildSessionNonce(counter);
        // AAD is the 4-byte header: type byte + 24-bit inner length (post-encryption length).
        var aad = new byte[CompanionFrameCodec.HeaderSize];
        aad[0] = (byte)rawFrame.Type;
        // The length here is the received payload length, ciphertext plus tag, which matches the
        // length the sender put in the header it authenticated.
        aad[1] = (byte)((rawFrame.Payload.Length >> 16) & 0xFF);
        aad[2] = (byte)((rawFrame.Payload.Length >> 8) & 0xFF);
        aad[3] = (byte)(rawFrame.Payload.Length & 0xFF);

        // If Open throws, the read counter has already advanced and the exception reaches
        // ReadLoopAsync, which faults the connection.
        var plaintext = cipher.Open(nonce, rawFrame.Payload, aad);
        return new CompanionFrame(rawFrame.Type, plaintext);
    }

    // 12-byte nonce: the 32-bit counter little-endian in the first four bytes, the rest zero.
    private static byte[] BuildSessionNonce(uint counter)
    {
        // Counter 258 (0x102) gives the bytes 02 01 00 00, followed by eight zeros.
        var nonce = new byte[HapNonce.Length];
        nonce[0] = (byte)(counter & 0xFF);
        nonce[1] = (byte)((counter >> 8) & 0xFF);
        nonce[2] = (byte)((counter >> 16) & 0xFF);
        nonce[3] = (byte)((counter >> 24) & 0xFF);
        // bytes 4..11 remain zero
        return nonce;
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // Each read is appended to the accumulator, so a frame split across several reads stays
        // buffered until it is complete.
        byte[] readBuffer = new byte[8192];
        List<byte> accumulator = new(16 * 1024);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                int read = await _stream!.ReadAsync(readBuffer, ct).ConfigureAwait(false);
                // A zero-byte read means the peer closed, and throwing sends it to FaultConnection
                // like any other read error.
                if (read == 0) throw new IOException("Remote closed connection");

                for (int i = 0; i < read; i++)
                    accumulator.Add(readBuffer[i]);

                // One read can hold several frames, so extraction repeats until the bytes left do
                // not form a whole frame.
                while (TryExtractFrame(accumulator, out var rawFrame, out int consumed))
                {
                    accumulator.RemoveRange(0, consumed);
                    // Frames are decrypted in arrival order, so the read counter follows the
                    // sender's write counter.
                    var frame = DecryptInboundFrame(rawFrame);
                    await _frames.Writer.WriteAsync(frame, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // graceful shutdown
        }
        catch (Exception ex)
        {
            // Any other error, including a decryption failure, faults the connection.
            FaultConnection(ex);
        }
    }

    /// <summary>
    /// CollectionsMarshal.AsSpan views the list's current bytes without copying them.
    /// </summary>
    private static bool TryExtractFrame(List<byte> accumulator, out CompanionFrame frame, out int consumed)
        => CompanionFrameCodec.TryDecode(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(accumulator), out frame, out consumed);

    private void FaultConnection(Exception ex)
    {
        lock (_stateLock)
        {
            // Once DisposeAsync has set Closed, errors from the reader being torn down are not
            // reported as faults.
            if (_state is CompanionConnectionState.Closed) return;
            _state = CompanionConnectionState.Faulted;
        }
        _logger.LogError(ex, "Companion Link connection faulted");
        // Completing with ex makes ReadFrameAsync fail with this error once the frames already
        // queued have been read.
        _frames.Writer.TryComplete(ex);
        // A throwing subscriber cannot escape into the read loop's catch block.
        try { ConnectionFaulted?.Invoke(this, ex); } catch { /* swallow subscriber errors */ }
    }

    public async ValueTask DisposeAsync()
    {
        lock (_stateLock)
        {
            // A second call returns at once.
            if (_state is CompanionConnectionState.Closed) return;
            _state = CompanionConnectionState.Closed;
        }

        // The reader is stopped and awaited before the stream is disposed, so it is not left
        // reading from a disposed stream.
        _readerCts?.Cancel();
        if (_readerTask is not null)
        {
            try { await _readerTask.ConfigureAwait(false); }
            catch { /* reader already terminated or being cancelled */ }
        }

        // Completes without an error so readers see a normal end; if a fault already completed the
        // channel, this call has no effect.
        _frames.Writer.TryComplete();
        _stream?.Dispose();
        _tcp?.Dispose();
        _readerCts?.Dispose();
        _writeLock.Dispose();
        // Clearing the ciphers makes IsEncrypted report false after disposal.
        lock (_cipherLock)
        {
            _readCipher?.Dispose();
            _writeCipher?.Dispose();
            _readCipher = null;
            _writeCipher = null;
        }
    }
}
