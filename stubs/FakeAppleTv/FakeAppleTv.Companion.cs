// STAND-IN FOR AN APPLE TV: the Companion side (see FakeAppleTv.cs). It answers pair-setup and
// pair-verify, then the encrypted OPack requests, and pushes _iMC events when the media changes.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using AppleTvHomeKit;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace FakeAppleTv;

public sealed partial class FakeAppleTv
{
    /// <summary>What the current item accepts whether it plays or not; Play or Pause is added.</summary>
    private const MediaControlFeatures AlwaysFeatures = MediaControlFeatures.NextTrack | MediaControlFeatures.PreviousTrack
        | MediaControlFeatures.SkipForward | MediaControlFeatures.SkipBackward
        | MediaControlFeatures.FastForward | MediaControlFeatures.Rewind;

    private readonly List<CompanionClient> _companionClients = new();
    private readonly List<(int Button, int State)> _buttons = new();
    private readonly List<(int Command, IReadOnlyDictionary<string, object?> Args)> _mediaCommands = new();
    private TcpListener? _companionListener;
    private string? _pin;
    private string? _foregroundApp;
    private int _attentionState = (int)SystemStatus.Screensaver;
    // Pushed events take ids far from the client's request ids (1, 2, 3...), which a response echoes.
    private int _nextEventId = 1_000_000;

    /// <summary>The PIN shown for the latest pair-setup M1 (null before any).</summary>
    public string? Pin { get { lock (_lock) return _pin; } }

    /// <summary>Every _hidC received, in order: button code and 1 down / 2 up.</summary>
    public IReadOnlyList<(int Button, int State)> Buttons { get { lock (_lock) return _buttons.ToArray(); } }

    /// <summary>Every _mcc received, in order: command code and the other fields of its content.</summary>
    public IReadOnlyList<(int Command, IReadOnlyDictionary<string, object?> Args)> MediaCommands
    {
        get { lock (_lock) return _mediaCommands.ToArray(); }
    }

    /// <summary>The bundle id of the last app launched (null before any).</summary>
    public string? ForegroundApp { get { lock (_lock) return _foregroundApp; } }

    /// <summary>The FetchAttentionState answer (SystemStatus values): Screensaver until a button press.</summary>
    public int AttentionState { get { lock (_lock) return _attentionState; } }

    /// <summary>How many Companion clients are connected right now.</summary>
    public int CompanionClientCount { get { lock (_companionClients) return _companionClients.Count; } }

    /// <summary>Close every Companion client socket; the listener stays up, so clients can reconnect.</summary>
    public void DropConnections()
    {
        CompanionClient[] clients;
        lock (_companionClients) clients = _companionClients.ToArray();
        foreach (var client in clients) client.Close();
    }

    partial void StartCompanion(int port)
    {
        // The listener binds to the loopback address only, so only clients on the same machine can
        // connect; the real device accepts Companion connections from the network.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _companionListener = listener;
        CompanionPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        RunInBackground(ct => AcceptCompanionAsync(listener, ct));
    }

    partial void StopCompanion()
    {
        _companionListener?.Stop();
        DropConnections();
    }

    private async Task AcceptCompanionAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient tcp;
            try { tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (Exception) { return; } // listener stopped
            var client = new CompanionClient(this, tcp);
            RunInBackground(client.RunAsync);
        }
    }

    /// <summary>Answer one request; the result is the response's _c.</summary>
    private Dictionary<string, object?> HandleCompanionRequest(string? intent, Dictionary<string, object?> content)
    {
        switch (intent)
        {
            case "_systemInfo" or "_touchStart" or "_tiStart":
                Print(intent);
                return new();
            case "_sessionStart":
                Print("_sessionStart");
                return new() { ["_sid"] = Random.Shared.Next() };
            case "_hidC":
                int button = Convert.ToInt32(content.GetValueOrDefault("_hidC"));
                int state = Convert.ToInt32(content.GetValueOrDefault("_hBtS"));
                lock (_lock)
                {
                    _buttons.Add((button, state));
                    // In this stub any button press sets the attention state to Awake, and nothing
                    // ever sets it back to Screensaver; the real device changes this state on its
                    // own as it idles, sleeps and wakes.
                    _attentionState = (int)SystemStatus.Awake;
                }
                Print($"hid {button} {state switch { 1 => "down", 2 => "up", _ => state.ToString() }}");
                return new();
            case "_mcc":
                return HandleMediaControl(content);
            case "_launchApp":
                var bundleId = content.GetValueOrDefault("_bundleID") as string;
                Print($"launch {bundleId}");
                if (bundleId is null || !Apps.ContainsKey(bundleId))
                    return Failure($"No launchable app {bundleId}");
                lock (_lock) _foregroundApp = bundleId;
                return new();
            case "FetchLaunchableApplicationsEvent":
                Print("fetch apps");
                return Apps.ToDictionary(app => app.Key, app => (object?)app.Value);
            case "FetchAttentionState":
                Print("fetch attention state");
                return new() { ["state"] = AttentionState };
            default:
                Print($"unknown request {intent}");
                return Failure($"Unknown request {intent}");
        }
    }

    private Dictionary<string, object?> HandleMediaControl(Dictionary<string, object?> content)
    {
        int command = Convert.ToInt32(content.GetValueOrDefault("_mcc"));
        var args = content.Where(kv => kv.Key != "_mcc").ToDictionary();
        lock (_lock) _mediaCommands.Add((command, args));
        Print($"mcc {command} {{{string.Join(", ", args.Select(kv => $"{kv.Key}={kv.Value}"))}}}");

        switch ((MediaControlCommand)command)
        {
            case MediaControlCommand.Play:
                ChangeMedia(() => _playing = true);
                break;
            case MediaControlCommand.Pause:
                ChangeMedia(() => _playing = false);
                break;
            case MediaControlCommand.NextTrack:
                ChangeMedia(() => { _itemIndex = (_itemIndex + 1) % Queue.Count; _elapsed = 0; });
                break;
            case MediaControlCommand.PreviousTrack:
                ChangeMedia(() => { _itemIndex = (_itemIndex + Queue.Count - 1) % Queue.Count; _elapsed = 0; });
                break;
            case MediaControlCommand.SkipBy:
                double interval = Convert.ToDouble(args.GetValueOrDefault("skipInterval"));
                ChangeMedia(() => _elapsed = Math.Clamp(_elapsed + interval, 0, Queue[_itemIndex].Duration));
                break;
            case MediaControlCommand.FastForwardBegin or MediaControlCommand.FastForwardEnd
                or MediaControlCommand.RewindBegin or MediaControlCommand.RewindEnd:
                break; // recorded only
            default:
                return Failure($"Unknown media command {command}");
        }
        return new();
    }

    private static Dictionary<string, object?> Failure(string message) => new() { ["_em"] = message };

    /// <summary>One Companion client: its framing, pairing state, session keys and event interests.</summary>
    private sealed class CompanionClient
    {
        private readonly FakeAppleTv _device;
        private readonly TcpClient _tcp;
        private readonly NetworkStream _stream;
        private readonly SemaphoreSlim _writeLock = new(1, 1);
        private readonly HashSet<string> _events = new();

        private PairVerifyServer? _verify;
        private ChaCha20Poly1305Codec? _readCipher;
        private ChaCha20Poly1305Codec? _writeCipher;
        private uint _readCounter;
        private uint _writeCounter;
        private volatile bool _closed;

        // Pair-setup: the SRP server and salt from M1, B as sent in M2, the session key K after M3.
        private Srp6Server? _srp;
        private byte[]? _salt;
        private byte[]? _serverPublic;
        private byte[]? _sessionKey;

        public CompanionClient(FakeAppleTv device, TcpClient tcp)
        {
            _device = device;
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        public void Close()
        {
            _closed = true;
            _tcp.Close();
        }

        public async Task RunAsync(CancellationToken ct)
        {
            lock (_device._companionClients) _device._companionClients.Add(this);
            _device.MediaChanged += OnMediaChanged;
            _device.Print("companion: client connected");
            string reason = "";
            try
            {
                var header = new byte[CompanionFrameCodec.HeaderSize];
                while (true)
                {
                    await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
                    var payload = new byte[(header[1] << 16) | (header[2] << 8) | header[3]];
                    await _stream.ReadExactlyAsync(payload, ct).ConfigureAwait(false);
                    await HandleFrameAsync((CompanionFrameType)header[0], header, payload, ct).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                reason = _closed ? "dropped" : ex is EndOfStreamException ? "closed by the client" : ex.Message;
            }
            finally
            {
                _device.MediaChanged -= OnMediaChanged;
                lock (_device._companionClients) _device._companionClients.Remove(this);
                Close();
                // A push still under way fails on the closed socket or on the disposed cipher.
                await _writeLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                _readCipher?.Dispose();
                _writeCipher?.Dispose();
                _writeLock.Release();
                _device.Print($"companion: client disconnected ({reason})");
            }
        }

        private async Task HandleFrameAsync(CompanionFrameType type, byte[] header, byte[] payload, CancellationToken ct)
        {
            switch (type)
            {
                case CompanionFrameType.NoOp:
                    return;
                case CompanionFrameType.PairSetupStart or CompanionFrameType.PairSetupNext:
                    await SendAsync(CompanionFrameType.PairSetupNext, PairingReply(PairSetup(ReadPd(payload))), ct).ConfigureAwait(false);
                    return;
                case CompanionFrameType.PairVerifyStart or CompanionFrameType.PairVerifyNext:
                    if (type == CompanionFrameType.PairVerifyStart || _verify is null)
                        _verify = new PairVerifyServer(_device);
                    await SendAsync(CompanionFrameType.PairVerifyNext, PairingReply(_verify.Handle(ReadPd(payload))), ct).ConfigureAwait(false);
                    if (_verify.SharedSecret is { } shared && _readCipher is null)
                    {
                        // The device reads what the controller writes, and the other way round.
                        _readCipher = new ChaCha20Poly1305Codec(HapHkdf.DeriveKey(shared, "", "ClientEncrypt-main"));
                        _writeCipher = new ChaCha20Poly1305Codec(HapHkdf.DeriveKey(shared, "", "ServerEncrypt-main"));
                    }
                    return;
                case CompanionFrameType.OpackEncrypted:
                    if (_readCipher is null)
                        throw new InvalidDataException("Encrypted frame before pair-verify");
                    var plaintext = _readCipher.Open(SessionNonce(_readCounter++), payload, header);
                    var message = OPack.Decode(plaintext) as Dictionary<string, object?>
                        ?? throw new InvalidDataException("OPack message is not a dictionary");
                    await HandleMessageAsync(message, ct).ConfigureAwait(false);
                    return;
                default:
                    _device.Print($"companion: ignoring frame type {(int)type}");
                    return;
            }
        }

        private async Task HandleMessageAsync(Dictionary<string, object?> message, CancellationToken ct)
        {
            var intent = message.GetValueOrDefault("_i") as string;
            var kind = message.GetValueOrDefault("_t") as long?;
            var content = message.GetValueOrDefault("_c") as Dictionary<string, object?> ?? new();

            if (kind == 1)
            {
                if (intent == "_interest" && content.GetValueOrDefault("_regEvents") is List<object?> names)
                {
                    lock (_events) foreach (var name in names.OfType<string>()) _events.Add(name);
                    _device.Print($"interest {string.Join(", ", names)}");
                }
                else
                    _device.Print($"event {intent}");
                return;
            }
            if (kind != 2)
            {
                _device.Print($"companion: ignoring message {intent} with _t {message.GetValueOrDefault("_t")}");
                return;
            }

            Dictionary<string, object?> answer;
            try { answer = _device.HandleCompanionRequest(intent, content); }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                _device.Print($"bad request {intent} ({ex.Message})");
                answer = Failure($"Bad request {intent}: {ex.Message}");
            }
            var response = new Dictionary<string, object?>
            {
                ["_i"] = intent,
                ["_t"] = 3,
                ["_x"] = message.GetValueOrDefault("_x"),
                ["_c"] = answer,
            };
            await SendAsync(CompanionFrameType.OpackEncrypted, OPack.Encode(response), ct).ConfigureAwait(false);
        }

        private void OnMediaChanged()
        {
            lock (_events)
                if (!_events.Contains("_iMC")) return;
            _ = PushMediaFeaturesAsync();
        }

        private async Task PushMediaFeaturesAsync()
        {
            var features = AlwaysFeatures | (_device.Playing ? MediaControlFeatures.Pause : MediaControlFeatures.Play);
            var message = new Dictionary<string, object?>
            {
                ["_i"] = "_iMC",
                ["_t"] = 1,
                ["_x"] = Interlocked.Increment(ref _device._nextEventId),
                ["_c"] = new Dictionary<string, object?> { ["_mcF"] = (int)features },
            };
            try { await SendAsync(CompanionFrameType.OpackEncrypted, OPack.Encode(message), CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { /* the connection is closing */ }
        }

        /// <summary>
        /// Write one frame. E_OPACK frames are sealed under the write lock, so the counter values
        /// go out in order; the AAD is the header, whose length counts the tag.
        /// </summary>
        private async Task SendAsync(CompanionFrameType type, byte[] payload, CancellationToken ct)
        {
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                byte[] wire;
                if (type == CompanionFrameType.OpackEncrypted)
                {
                    var cipher = _writeCipher ?? throw new InvalidOperationException("No session keys yet");
                    wire = CompanionFrameCodec.Encode(type, new byte[payload.Length + ChaCha20Poly1305Codec.TagLength]);
                    cipher.Seal(SessionNonce(_writeCounter++), payload, wire.AsSpan(0, CompanionFrameCodec.HeaderSize))
                        .CopyTo(wire, CompanionFrameCodec.HeaderSize);
                }
                else
                    wire = CompanionFrameCodec.Encode(type, payload);
                await _stream.WriteAsync(wire, ct).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        // The 32-bit counter little-endian in the first four bytes, the rest zero.
        private static byte[] SessionNonce(uint counter)
        {
            var nonce = new byte[HapNonce.Length];
            BinaryPrimitives.WriteUInt32LittleEndian(nonce, counter);
            return nonce;
        }

        private static byte[] ReadPd(byte[] payload) =>
            OPack.Decode(payload) is Dictionary<string, object?> dict && dict.GetValueOrDefault("_pd") is byte[] pd
                ? pd
                : throw new InvalidDataException("Pairing frame without _pd");

        private static byte[] PairingReply(byte[] tlv8) => OPack.Encode(new Dictionary<string, object?> { ["_pd"] = tlv8 });

        // ----- Pair-setup, the device's side of CompanionPairSetupClient -----

        private byte[] PairSetup(byte[] tlv8)
        {
            var tlvs = Tlv8.Decode(tlv8);
            return tlvs.TryGetByte(TlvType.State) switch
            {
                1 => SetupM2(tlvs),
                3 => SetupM4(tlvs),
                5 => SetupM6(tlvs),
                _ => Error(2, HapPairingErrorCode.Unknown),
            };
        }

        private byte[] SetupM2(IReadOnlyList<TlvEntry> tlvs)
        {
            if (tlvs.TryGetByte(TlvType.Method) != 0)
                return Error(2, HapPairingErrorCode.Unknown);

            // The PIN is a random four-digit number, zero-padded as in 0042. It is written to the
            // log and exposed through Pin, whereas the real device shows it on its screen.
            var pin = RandomNumberGenerator.GetInt32(10000).ToString("D4");
            lock (_device._lock) _device._pin = pin;
            _device.Print($"PIN: {pin}");

            _salt = RandomNumberGenerator.GetBytes(16);
            var generator = new Srp6VerifierGenerator();
            generator.Init(HapSrpParameters.N, HapSrpParameters.G, new Sha512Digest());
            var verifier = generator.GenerateVerifier(_salt,
                Encoding.UTF8.GetBytes(HapSrpParameters.PairSetupIdentity), Encoding.UTF8.GetBytes(pin));
            _srp = new Srp6Server();
            _srp.Init(HapSrpParameters.N, HapSrpParameters.G, verifier, new Sha512Digest(), new SecureRandom());
            _serverPublic = PadToModulus(_srp.GenerateServerCredentials());
            _sessionKey = null;

            return Tlv8.Encode(new[]
            {
                TlvEntry.OfByte(TlvType.State, 2),
                new TlvEntry(TlvType.Salt, _salt),
                new TlvEntry(TlvType.PublicKey, _serverPublic),
            });
        }

        private byte[] SetupM4(IReadOnlyList<TlvEntry> tlvs)
        {
            if (_srp is null || _salt is null || _serverPublic is null)
                return Error(4, HapPairingErrorCode.Unknown);
            var clientPublic = tlvs.RequireValue(TlvType.PublicKey);
            var clientProof = tlvs.RequireValue(TlvType.Proof);

            byte[] key;
            try { key = SHA512.HashData(PadToModulus(_srp.CalculateSecret(new BigInteger(1, clientPublic)))); }
            catch (CryptoException) { return Error(4, HapPairingErrorCode.Authentication); }

            // M1 = H(H(N) xor H(g) | H(I) | s | A | B | K), N padded, g not, A and B as sent.
            var hashN = SHA512.HashData(PadToModulus(HapSrpParameters.N));
            var hashG = SHA512.HashData(HapSrpParameters.G.ToByteArrayUnsigned());
            for (var i = 0; i < hashN.Length; i++) hashN[i] ^= hashG[i];
            var hashI = SHA512.HashData(Encoding.UTF8.GetBytes(HapSrpParameters.PairSetupIdentity));
            var expected = SHA512.HashData(CompanionPairSetupClient.Concat(hashN, hashI, _salt, clientPublic, _serverPublic, key));

            // One proof per M2: a retry needs a new M1, and so a new PIN.
            _srp = null;
            if (!CryptographicOperations.FixedTimeEquals(expected, clientProof))
            {
                _device.Print("pair-setup: wrong PIN");
                return Error(4, HapPairingErrorCode.Authentication);
            }
            _sessionKey = key;
            return Tlv8.Encode(new[]
            {
                TlvEntry.OfByte(TlvType.State, 4),
                new TlvEntry(TlvType.Proof, SHA512.HashData(CompanionPairSetupClient.Concat(clientPublic, clientProof, key))),
            });
        }

        private byte[] SetupM6(IReadOnlyList<TlvEntry> tlvs)
        {
            if (_sessionKey is not { } key)
                return Error(6, HapPairingErrorCode.Unknown);
            _sessionKey = null;

            using var cipher = new ChaCha20Poly1305Codec(HapHkdf.DeriveKey(key, "Pair-Setup-Encrypt-Salt", "Pair-Setup-Encrypt-Info"));
            byte[] controllerId, controllerLtpk;
            try
            {
                var inner = Tlv8.Decode(cipher.Open(HapNonce.ForPairSetupMessage(5), tlvs.RequireValue(TlvType.EncryptedData)));
                controllerId = inner.RequireValue(TlvType.Identifier);
                controllerLtpk = inner.RequireValue(TlvType.PublicKey);
                var signed = CompanionPairSetupClient.Concat(
                    HapHkdf.DeriveKey(key, "Pair-Setup-Controller-Sign-Salt", "Pair-Setup-Controller-Sign-Info", 32),
                    controllerId, controllerLtpk);
                if (!Ed25519.Verify(controllerLtpk, signed, inner.RequireValue(TlvType.Signature)))
                    throw new CryptographicException("bad controller signature");
            }
            catch (Exception ex)
            {
                _device.Print($"pair-setup: M5 rejected ({ex.Message})");
                return Error(6, HapPairingErrorCode.Authentication);
            }

            var id = Encoding.UTF8.GetString(controllerId);
            _device._controllers[id] = controllerLtpk;
            _device.Print($"pair-setup: controller {id} paired");

            var deviceId = Encoding.UTF8.GetBytes(_device.PairingId);
            var signature = Ed25519.Sign(_device._privateKey, CompanionPairSetupClient.Concat(
                HapHkdf.DeriveKey(key, "Pair-Setup-Accessory-Sign-Salt", "Pair-Setup-Accessory-Sign-Info", 32),
                deviceId, _device.PublicKey));
            var reply = Tlv8.Encode(new[]
            {
                new TlvEntry(TlvType.Identifier, deviceId),
                new TlvEntry(TlvType.PublicKey, _device.PublicKey),
                new TlvEntry(TlvType.Signature, signature),
            });
            return Tlv8.Encode(new[]
            {
                TlvEntry.OfByte(TlvType.State, 6),
                new TlvEntry(TlvType.EncryptedData, cipher.Seal(HapNonce.ForPairSetupMessage(6), reply)),
            });
        }

        private static byte[] PadToModulus(BigInteger value)
        {
            var raw = value.ToByteArrayUnsigned();
            var padded = new byte[HapSrpParameters.ModulusByteLength];
            raw.CopyTo(padded, padded.Length - raw.Length);
            return padded;
        }
    }
}
