// STAND-IN FOR AN APPLE TV. No Apple TV can be had on these machines, so this program plays the
// device's side of the Companion link and of the AirPlay 2 remote-control session on 127.0.0.1,
// with the library's own codecs and real cryptography, so that AppleTvHomeKit's jobs can run
// against it. It is not a device and not part of the library.
using System.Collections.Concurrent;
using System.Text;
using AppleTvHomeKit;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Protocol;

namespace FakeAppleTv;

/// <summary>One item of the stand-in's play queue.</summary>
public sealed record FakeMediaItem(string Identifier, string Title, string Artist, string Album, double Duration);

/// <summary>
/// The stand-in device: its identity, its paired controllers and its state, shared by the Companion
/// side (FakeAppleTv.Companion.cs) and the AirPlay side (FakeAppleTv.AirPlay.cs).
/// </summary>
public sealed partial class FakeAppleTv : IAsyncDisposable
{
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _tasks = new();
    private readonly byte[] _privateKey;
    private readonly ConcurrentDictionary<string, byte[]> _controllers = new();

    private int _itemIndex;
    private bool _playing = true;
    private double _elapsed;

    public FakeAppleTv(TextWriter? log = null)
    {
        Log = log ?? TextWriter.Null;
        (PublicKey, _privateKey) = Ed25519.GenerateKeyPair();
    }

    /// <summary>Where the stand-in prints what it receives.</summary>
    public TextWriter Log { get; }

    /// <summary>The device's pairing identifier and long-term Ed25519 public key.</summary>
    public string PairingId { get; } = Guid.NewGuid().ToString().ToUpperInvariant();
    public byte[] PublicKey { get; }

    /// <summary>The launchable apps: bundle id to display name.</summary>
    public IReadOnlyDictionary<string, string> Apps { get; } = new Dictionary<string, string>
    {
        ["com.apple.TVMusic"] = "Music",
        ["com.apple.TVWatchList"] = "TV",
        ["com.example.podcasts"] = "Podcasts",
    };

    public IReadOnlyList<FakeMediaItem> Queue { get; } = new[]
    {
        new FakeMediaItem("item-1", "First Song", "Some Artist", "Some Album", 215),
        new FakeMediaItem("item-2", "Second Song", "Other Artist", "Other Album", 187),
        new FakeMediaItem("item-3", "Third Song", "Some Artist", "Some Album", 242),
    };

    /// <summary>Raised after a media command changed the current item, the play state or the position.</summary>
    public event Action? MediaChanged;

    public FakeMediaItem CurrentItem { get { lock (_lock) return Queue[_itemIndex]; } }
    public bool Playing { get { lock (_lock) return _playing; } }
    public double Elapsed { get { lock (_lock) return _elapsed; } }

    /// <summary>True when a controller with this id finished pair-setup.</summary>
    public bool IsPaired(string controllerId) => _controllers.ContainsKey(controllerId);

    private void Print(string line)
    {
        lock (Log) Log.WriteLine(line);
    }

    /// <summary>Change the media state under the lock, then tell the AirPlay side.</summary>
    private void ChangeMedia(Action change)
    {
        lock (_lock) change();
        MediaChanged?.Invoke();
    }

    public int CompanionPort { get; private set; }
    public int AirPlayPort { get; private set; }

    /// <summary>Listen on 127.0.0.1; port 0 takes a free port (see CompanionPort and AirPlayPort).</summary>
    public void Start(int companionPort = 0, int airPlayPort = 0)
    {
        StartCompanion(companionPort);
        StartAirPlay(airPlayPort);
    }

    partial void StartCompanion(int port);
    partial void StartAirPlay(int port);
    partial void StopCompanion();
    partial void StopAirPlay();

    private void RunInBackground(Func<CancellationToken, Task> work)
    {
        lock (_tasks) _tasks.Add(Task.Run(() => work(_cts.Token)));
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        StopCompanion();
        StopAirPlay();
        Task[] tasks;
        lock (_tasks) tasks = _tasks.ToArray();
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch { /* shutting down */ }
    }

    /// <summary>
    /// The device's side of pair-verify, shared by both transports: M1 in, M2 out; M3 in, M4 out.
    /// After M4, <see cref="SharedSecret"/> holds the X25519 secret the session keys come from.
    /// </summary>
    internal sealed class PairVerifyServer
    {
        private const string EncryptSalt = "Pair-Verify-Encrypt-Salt";
        private const string EncryptInfo = "Pair-Verify-Encrypt-Info";

        private readonly FakeAppleTv _device;
        private byte[]? _controllerPublic;
        private byte[]? _devicePublic;
        private byte[]? _shared;

        public PairVerifyServer(FakeAppleTv device) => _device = device;

        /// <summary>Set once M3 was accepted.</summary>
        public byte[]? SharedSecret { get; private set; }

        /// <summary>Answer one pair-verify TLV8 message.</summary>
        public byte[] Handle(byte[] tlv8)
        {
            var tlvs = Tlv8.Decode(tlv8);
            return tlvs.TryGetByte(TlvType.State) switch
            {
                1 => HandleM1(tlvs),
                3 => HandleM3(tlvs),
                _ => Error(2, HapPairingErrorCode.Unknown),
            };
        }

        private byte[] HandleM1(IReadOnlyList<TlvEntry> tlvs)
        {
            _controllerPublic = tlvs.RequireValue(TlvType.PublicKey);
            var (devicePublic, devicePrivate) = X25519.GenerateKeyPair();
            _devicePublic = devicePublic;
            _shared = X25519.ComputeSharedSecret(devicePrivate, _controllerPublic);

            var id = Encoding.UTF8.GetBytes(_device.PairingId);
            var signature = Ed25519.Sign(_device._privateKey, CompanionPairSetupClient.Concat(devicePublic, id, _controllerPublic));
            var inner = Tlv8.Encode(new[]
            {
                new TlvEntry(TlvType.Identifier, id),
                new TlvEntry(TlvType.Signature, signature),
            });
            using var cipher = new ChaCha20Poly1305Codec(HapHkdf.DeriveKey(_shared, EncryptSalt, EncryptInfo));
            return Tlv8.Encode(new[]
            {
                TlvEntry.OfByte(TlvType.State, 2),
                new TlvEntry(TlvType.PublicKey, devicePublic),
                new TlvEntry(TlvType.EncryptedData, cipher.Seal(HapNonce.ForPairVerifyMessage(2), inner)),
            });
        }

        private byte[] HandleM3(IReadOnlyList<TlvEntry> tlvs)
        {
            if (_shared is null || _controllerPublic is null || _devicePublic is null)
                return Error(4, HapPairingErrorCode.Unknown);
            try
            {
                using var cipher = new ChaCha20Poly1305Codec(HapHkdf.DeriveKey(_shared, EncryptSalt, EncryptInfo));
                var inner = Tlv8.Decode(cipher.Open(HapNonce.ForPairVerifyMessage(3), tlvs.RequireValue(TlvType.EncryptedData)));
                var id = inner.RequireValue(TlvType.Identifier);
                var signature = inner.RequireValue(TlvType.Signature);
                // Only a controller that pair-setup stored, proving its long-term key, gets in.
                if (!_device._controllers.TryGetValue(Encoding.UTF8.GetString(id), out var ltpk)
                    || !Ed25519.Verify(ltpk, CompanionPairSetupClient.Concat(_controllerPublic, id, _devicePublic), signature))
                {
                    _device.Print("pair-verify: unknown controller or bad signature");
                    return Error(4, HapPairingErrorCode.Authentication);
                }
                _device.Print($"pair-verify: controller {Encoding.UTF8.GetString(id)} verified");
            }
            catch (Exception ex)
            {
                _device.Print($"pair-verify: M3 rejected ({ex.Message})");
                return Error(4, HapPairingErrorCode.Authentication);
            }
            SharedSecret = _shared;
            return Tlv8.Encode(new[] { TlvEntry.OfByte(TlvType.State, 4) });
        }
    }

    internal static byte[] Error(byte state, HapPairingErrorCode code) => Tlv8.Encode(new[]
    {
        TlvEntry.OfByte(TlvType.State, state),
        TlvEntry.OfByte(TlvType.Error, (byte)code),
    });
}
