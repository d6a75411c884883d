// STAND-IN FOR AN APPLE TV: see FakeAppleTv.cs. This part plays the device's side of the AirPlay 2
// remote-control session that AP2Session and MrpProtocolClient open: pair-verify over HTTP, HAP
// session encryption, the RTSP SETUP / RECORD / feedback requests, the event channel and the MRP
// DataStream channel on which the now-playing state is pushed as SET_STATE messages.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using AppleTvHomeKit.AirPlay;
using AppleTvHomeKit.AirPlay.Mrp;
using AppleTvHomeKit.AirPlay.Mrp.Protobuf;
using AppleTvHomeKit.Protocol;
using Google.Protobuf;

namespace FakeAppleTv;

public sealed partial class FakeAppleTv
{
    private const int RemoteControlStreamType = 130;

    private static readonly ExtensionRegistry MrpRegistry = new()
    {
        DeviceInfoMessageExtensions.DeviceInfoMessage,
        SetConnectionStateMessageExtensions.SetConnectionStateMessage,
        ClientUpdatesConfigMessageExtensions.ClientUpdatesConfigMessage,
        SetStateMessageExtensions.SetStateMessage,
        UpdateContentItemMessageExtensions.UpdateContentItemMessage,
    };

    /// <summary>While set, the data stream reads MRP messages and answers none, as a hung media service would.</summary>
    public volatile bool MrpSilent;

    private TcpListener? _airPlayListener;
    // Event and data listeners opened by SETUP, and every accepted AirPlay socket, so StopAirPlay can close them.
    private readonly ConcurrentDictionary<TcpListener, byte> _airPlaySideListeners = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _airPlayClients = new();

    partial void StartAirPlay(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _airPlayListener = listener;
        AirPlayPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        RunInBackground(async ct =>
        {
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                    RunInBackground(c => ServeAirPlayClientAsync(client, "control", ServeControlAsync, c));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { }
        });
    }

    partial void StopAirPlay()
    {
        try { _airPlayListener?.Stop(); } catch { }
        foreach (var listener in _airPlaySideListeners.Keys) try { listener.Stop(); } catch { }
        foreach (var client in _airPlayClients.Keys) try { client.Dispose(); } catch { }
    }

    /// <summary>Open a listener on a free loopback port that serves the first client to connect.</summary>
    private int ListenOnce(string name, Func<AirPlayLink, CancellationToken, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _airPlaySideListeners[listener] = 0;
        RunInBackground(async ct =>
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            finally
            {
                _airPlaySideListeners.TryRemove(listener, out _);
                listener.Stop();
            }
            await ServeAirPlayClientAsync(client, name, serve, ct).ConfigureAwait(false);
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task ServeAirPlayClientAsync(
        TcpClient client, string name, Func<AirPlayLink, CancellationToken, Task> serve, CancellationToken ct)
    {
        _airPlayClients[client] = 0;
        using var link = new AirPlayLink(client);
        try { await serve(link, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or SocketException) { }
        catch (Exception ex) { Print($"AirPlay {name}: failed ({ex.GetType().Name}: {ex.Message})"); }
        finally { _airPlayClients.TryRemove(client, out _); }
        Print($"AirPlay {name}: connection closed");
    }

    // ----- Control connection: HTTP pair-verify, then encrypted RTSP -----

    private async Task ServeControlAsync(AirPlayLink link, CancellationToken ct)
    {
        var verify = new PairVerifyServer(this);
        byte[]? shared = null;
        while (await link.ReadMessageAsync(ct).ConfigureAwait(false) is { } request)
        {
            var parts = request.StartLine.Split(' ', 3);
            if (parts.Length < 3) throw new InvalidDataException($"bad request line '{request.StartLine}'");
            var (method, uri, protocol) = (parts[0], parts[1], parts[2]);
            int status = 200;
            byte[] body = Array.Empty<byte>();
            string? contentType = null;

            if (method == "POST" && uri == "/pair-verify")
            {
                body = verify.Handle(request.Body);
                contentType = "application/octet-stream";
                Print($"AirPlay: pair-verify M{Tlv8.Decode(request.Body).TryGetByte(TlvType.State)} answered");
            }
            else if (shared is null)
            {
                status = 403;
                Print($"AirPlay: {method} {uri} refused before pair-verify");
            }
            else if (method == "SETUP")
            {
                var setup = request.Body.Length > 0 ? BinaryPlist.Decode(request.Body) as IDictionary<string, object?> : null;
                if (setup is null || !setup.TryGetValue("streams", out var streamsValue))
                {
                    var keys = shared;
                    int eventPort = ListenOnce("event", (l, c) => ServeEventAsync(l, keys, c));
                    Print($"AirPlay: SETUP event channel on port {eventPort}");
                    body = BinaryPlist.Encode(new Dictionary<string, object?> { ["eventPort"] = eventPort });
                    contentType = "application/x-apple-binary-plist";
                }
                else if (streamsValue is IList<object?> { Count: > 0 } streams
                         && streams[0] is IDictionary<string, object?> stream
                         && stream.TryGetValue("type", out var type) && Convert.ToInt64(type) == RemoteControlStreamType
                         && stream.TryGetValue("seed", out var seedValue) && seedValue is not null)
                {
                    long seed = Convert.ToInt64(seedValue);
                    var keys = shared;
                    int dataPort = ListenOnce("data", (l, c) => ServeDataAsync(l, keys, seed, c));
                    Print($"AirPlay: SETUP data channel (seed {seed}) on port {dataPort}");
                    body = BinaryPlist.Encode(new Dictionary<string, object?>
                    {
                        ["streams"] = new List<object?>
                        {
                            new Dictionary<string, object?> { ["type"] = RemoteControlStreamType, ["dataPort"] = dataPort },
                        },
                    });
                    contentType = "application/x-apple-binary-plist";
                }
                else
                {
                    status = 400;
                    Print("AirPlay: SETUP with an unsupported stream refused");
                }
            }
            else if (method == "RECORD")
            {
                Print("AirPlay: RECORD");
            }
            else if (method == "POST" && uri == "/feedback")
            {
                Print("AirPlay: feedback");
            }
            else
            {
                status = 404;
                Print($"AirPlay: {method} {uri} not handled");
            }

            var head = new StringBuilder()
                .Append(protocol).Append(' ').Append(status).Append(' ').Append(ReasonPhrase(status)).Append("\r\n");
            if (request.Headers.TryGetValue("CSeq", out var cseq)) head.Append("CSeq: ").Append(cseq).Append("\r\n");
            if (contentType is not null) head.Append("Content-Type: ").Append(contentType).Append("\r\n");
            head.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
            await link.WriteAsync([.. Encoding.ASCII.GetBytes(head.ToString()), .. body], ct).ConfigureAwait(false);

            // The answer to M4 went out in plaintext; everything after it is encrypted.
            if (shared is null && verify.SharedSecret is { } secret)
            {
                shared = secret;
                link.Codec = new HapSessionCodec(
                    readKey: HapHkdf.DeriveKey(shared, "Control-Salt", "Control-Write-Encryption-Key"),
                    writeKey: HapHkdf.DeriveKey(shared, "Control-Salt", "Control-Read-Encryption-Key"));
                Print("AirPlay: control connection encrypted");
            }
        }
    }

    private static string ReasonPhrase(int status) => status switch
    {
        200 => "OK",
        400 => "Bad Request",
        403 => "Forbidden",
        _ => "Not Found",
    };

    // ----- Event channel: the device sends one request and reads the answer -----

    private async Task ServeEventAsync(AirPlayLink link, byte[] shared, CancellationToken ct)
    {
        link.Codec = new HapSessionCodec(
            readKey: HapHkdf.DeriveKey(shared, "Events-Salt", "Events-Read-Encryption-Key"),
            writeKey: HapHkdf.DeriveKey(shared, "Events-Salt", "Events-Write-Encryption-Key"));
        Print("AirPlay event: connected");
        await link.WriteAsync("POST /command RTSP/1.0\r\nCSeq: 1\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), ct).ConfigureAwait(false);
        if (await link.ReadMessageAsync(ct).ConfigureAwait(false) is { } answer)
            Print($"AirPlay event: answer '{answer.StartLine}' CSeq {answer.Headers.GetValueOrDefault("CSeq")}");
        // Hold the channel open until the client closes it.
        while (await link.FillAsync(ct).ConfigureAwait(false)) link.Buffer.Clear();
    }

    // ----- Data channel: MRP over DataStream frames -----

    private async Task ServeDataAsync(AirPlayLink link, byte[] shared, long seed, CancellationToken ct)
    {
        var salt = "DataStream-Salt" + seed.ToString(CultureInfo.InvariantCulture);
        link.Codec = new HapSessionCodec(
            readKey: HapHkdf.DeriveKey(shared, salt, "DataStream-Output-Encryption-Key"),
            writeKey: HapHkdf.DeriveKey(shared, salt, "DataStream-Input-Encryption-Key"));
        Print("AirPlay data: connected");

        long seqno = 0;
        async Task PushStateAsync(string why)
        {
            try
            {
                var message = BuildSetState();
                var frame = DataStreamFraming.EncodeProtobufFrame(message, (ulong)Interlocked.Increment(ref seqno));
                await link.WriteAsync(frame, ct).ConfigureAwait(false);
                var set = message.GetExtension(SetStateMessageExtensions.SetStateMessage);
                Print($"AirPlay data: SET_STATE pushed ({why}): {set.PlaybackQueue.ContentItems[0].Metadata.Title}, {set.PlaybackState}");
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException or SocketException) { }
        }
        Action onMediaChanged = () => _ = PushStateAsync("media changed");
        bool subscribed = false;
        try
        {
            while (await link.FillAsync(ct).ConfigureAwait(false))
            {
                while (DataStreamFraming.TryDecodeFrame(CollectionsMarshal.AsSpan(link.Buffer), out var frame, out int consumed))
                {
                    link.Buffer.RemoveRange(0, consumed);
                    // The client's empty replies to our own sync frames need nothing.
                    if (frame!.Kind == DataStreamFraming.FrameKind.Reply) continue;

                    var types = new List<ProtocolMessage.Types.Type>();
                    foreach (var bytes in DataStreamFraming.ExtractProtobufsFromFramePayload(frame.Payload))
                    {
                        var message = ProtocolMessage.Parser.WithExtensionRegistry(MrpRegistry).ParseFrom(bytes);
                        Print($"AirPlay data: MRP {message.Type} (seqno {frame.Seqno})");
                        types.Add(message.Type);
                    }
                    if (MrpSilent) continue;
                    await link.WriteAsync(DataStreamFraming.EncodeEmptyReplyFrame(frame.Seqno), ct).ConfigureAwait(false);

                    if (types.Contains(ProtocolMessage.Types.Type.ClientUpdatesConfigMessage))
                    {
                        if (!subscribed)
                        {
                            MediaChanged += onMediaChanged;
                            subscribed = true;
                        }
                        await PushStateAsync("updates requested").ConfigureAwait(false);
                    }
                }
            }
        }
        finally
        {
            if (subscribed) MediaChanged -= onMediaChanged;
        }
    }

    /// <summary>SET_STATE_MESSAGE with the current item and the play state.</summary>
    private ProtocolMessage BuildSetState()
    {
        FakeMediaItem item;
        bool playing;
        double elapsed;
        lock (_lock) (item, playing, elapsed) = (Queue[_itemIndex], _playing, _elapsed);

        var queue = new PlaybackQueue();
        queue.ContentItems.Add(new ContentItem
        {
            Identifier = item.Identifier,
            Metadata = new ContentItemMetadata
            {
                Title = item.Title,
                TrackArtistName = item.Artist,
                AlbumName = item.Album,
                Duration = item.Duration,
                ElapsedTime = elapsed,
            },
        });
        var message = new ProtocolMessage { Type = ProtocolMessage.Types.Type.SetStateMessage };
        message.SetExtension(SetStateMessageExtensions.SetStateMessage, new SetStateMessage
        {
            PlaybackQueue = queue,
            PlaybackState = playing ? PlaybackState.Types.Enum.Playing : PlaybackState.Types.Enum.Paused,
        });
        return message;
    }

    /// <summary>One AirPlay socket: plaintext or HAP-encrypted, read into a buffer of plaintext bytes.</summary>
    private sealed class AirPlayLink : IDisposable
    {
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly byte[] _chunk = new byte[8192];
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public AirPlayLink(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>Once set, everything read is decrypted and everything written is encrypted.</summary>
        public HapSessionCodec? Codec { get; set; }

        /// <summary>Plaintext received and not yet consumed.</summary>
        public List<byte> Buffer { get; } = new();

        /// <summary>Read one socket chunk into <see cref="Buffer"/>; false when the peer closed.</summary>
        public async Task<bool> FillAsync(CancellationToken ct)
        {
            int read = await _stream.ReadAsync(_chunk, ct).ConfigureAwait(false);
            if (read == 0) return false;
            Buffer.AddRange(Codec is null ? _chunk.AsSpan(0, read).ToArray() : Codec.Decrypt(_chunk.AsSpan(0, read)));
            return true;
        }

        /// <summary>Read one HTTP/RTSP request or response (start line, headers, Content-Length body); null on close.</summary>
        public async Task<RtspMessage?> ReadMessageAsync(CancellationToken ct)
        {
            int headerEnd;
            while ((headerEnd = FindHeaderEnd()) < 0)
                if (!await FillAsync(ct).ConfigureAwait(false)) return null;

            var lines = Encoding.ASCII.GetString(CollectionsMarshal.AsSpan(Buffer)[..headerEnd]).Split("\r\n");
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in lines.Skip(1))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
            int length = headers.TryGetValue("Content-Length", out var value) && int.TryParse(value, out var n) && n > 0 ? n : 0;
            while (Buffer.Count < headerEnd + length)
                if (!await FillAsync(ct).ConfigureAwait(false)) return null;

            var body = Buffer.GetRange(headerEnd, length).ToArray();
            Buffer.RemoveRange(0, headerEnd + length);
            return new RtspMessage(lines[0], headers, body);
        }

        private int FindHeaderEnd()
        {
            var span = CollectionsMarshal.AsSpan(Buffer);
            int index = span.IndexOf("\r\n\r\n"u8);
            return index < 0 ? -1 : index + 4;
        }

        /// <summary>Encrypt (when a codec is set) and write, one writer at a time so frames stay in order.</summary>
        public async Task WriteAsync(byte[] plaintext, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var wire = Codec is null ? plaintext : Codec.Encrypt(plaintext);
                await _stream.WriteAsync(wire, ct).ConfigureAwait(false);
            }
            finally { _writeLock.Release(); }
        }

        public void Dispose()
        {
            _client.Dispose();
            Codec?.Dispose();
        }
    }

    private sealed record RtspMessage(string StartLine, Dictionary<string, string> Headers, byte[] Body);
}
