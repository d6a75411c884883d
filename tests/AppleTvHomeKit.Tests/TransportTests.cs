/*
 * Runs the Companion connection, the encrypted TCP channel and the RPC client against a loopback
 * socket that plays the device, sealing or opening frames with fixed keys. The concurrency test
 * releases hundreds of senders at once while the peer decrypts with consecutive nonces, so any
 * reordering or interleaving of frames breaks decryption. The RPC test pushes hand-built frames to
 * check reply matching, notification delivery and refusal of requests after disposal.
 */
using System.Net;
using System.Net.Sockets;
using AppleTvHomeKit.AirPlay;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace AppleTvHomeKit.Tests;

/// <summary>The encrypted links and the RPC layer, against a bare socket playing the device.</summary>
public class TransportTests
{
    private static readonly byte[] K1 = Enumerable.Repeat((byte)1, 32).ToArray();
    private static readonly byte[] K2 = Enumerable.Repeat((byte)2, 32).ToArray();
    /// <summary>
    /// One 30-second budget bounds every read and accept, so a lost frame fails the test instead of
    /// hanging it.
    /// </summary>
    private readonly CancellationToken _ct = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    /// <summary>
    /// Builds a 12-byte nonce: the counter's four bytes in machine byte order, followed by eight
    /// zeros.
    /// </summary>
    private static byte[] Nonce(uint counter) => [.. BitConverter.GetBytes(counter), .. new byte[8]];

    /// <summary>A Companion connection reading with K1 and writing with K2, and the peer's socket.</summary>
    private async Task<(CompanionConnection Conn, Socket Peer)> OpenCompanionAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var conn = new CompanionConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, NullLogger<CompanionConnection>.Instance);
        // The accept is started before connecting, and port 0 lets the system pick a free port.
        var accept = listener.AcceptSocketAsync(_ct);
        await conn.ConnectAsync(_ct);
        conn.EnableEncryptedFraming(K1, K2);
        return (conn, await accept);
    }

    /// <summary>Sends from many threads released at once, a large payload and a one-byte one in turn.</summary>
    private static void SendAll(int n, Func<byte[], Task> send)
    {
        // Every thread blocks on this event until all have started, so the sends overlap as much
        // as possible.
        using var start = new ManualResetEventSlim();
        var threads = Enumerable.Range(0, n).Select(i => new Thread(() =>
        {
            start.Wait();
            try { send(new byte[i % 2 == 0 ? 20000 : 1]).Wait(); } catch { /* the peer's check fails instead */ }
        })).ToList();
        threads.ForEach(t => t.Start());
        start.Set();
        threads.ForEach(t => t.Join());
    }

    [Fact]
    public async Task Concurrent_sends_reach_the_peer_in_counter_order()
    {
        const int n = 400;
        var (conn, peer) = await OpenCompanionAsync();
        await using (conn)
        using (peer)
        using (var open = new ChaCha20Poly1305Codec(K2))
        {
            var read = Task.Run(async () =>
            {
                var stream = new NetworkStream(peer);
                var header = new byte[4];
                for (var i = 0; i < n; i++)
                {
                    await stream.ReadExactlyAsync(header, _ct);
                    // The length is the big-endian 24-bit value in header bytes 1 to 3, and it
                    // covers the sealed body including its tag.
                    var body = new byte[(header[1] << 16) | (header[2] << 8) | header[3]];
                    await stream.ReadExactlyAsync(body, _ct);
                    // Opening frame i with nonce i, with the header as associated data, succeeds
                    // only if frames arrive whole and in counter order.
                    open.Open(Nonce((uint)i), body, header);
                }
            });
            SendAll(n, b => conn.SendFrameAsync(CompanionFrameType.OpackEncrypted, b, _ct));
            await read;
        }

        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        await using var channel = new EncryptedTcpChannel(NullLogger.Instance, "data");
        var accept = listener.AcceptSocketAsync(_ct);
        await channel.ConnectAndEncryptAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, K1, K2, _ct);
        using var device = await accept;
        // The keys mirror the channel's: the device reads with K2, which the channel writes with.
        using var codec = new HapSessionCodec(readKey: K2, writeKey: K1);
        // With 400 sends, 200 of 20000 bytes and 200 of 1 byte give 200 × 20001 = 4,000,200
        // plaintext bytes.
        var total = n / 2 * 20001;
        var decrypted = Task.Run(async () =>
        {
            var stream = new NetworkStream(device);
            var buffer = new byte[8192];
            for (var got = 0; got < total;)
                got += codec.Decrypt(buffer.AsSpan(0, await stream.ReadAsync(buffer, _ct))).Length;
        });
        SendAll(n, b => channel.SendAsync(b, _ct));
        await decrypted;
    }

    [Fact]
    public async Task Rpc_reply_is_matched_past_an_unreadable_id_and_a_request_after_the_reader_ends_is_refused()
    {
        var (conn, peer) = await OpenCompanionAsync();
        await using var _ = conn;
        using var __ = peer;
        using var seal = new ChaCha20Poly1305Codec(K1);
        // Frames pushed to the connection are sealed with K1 and numbered from 0, matching its
        // read side.
        uint counter = 0;
        async Task PushAsync(object x)
        {
            var payload = OPack.Encode(new Dictionary<string, object?> { ["_i"] = "_ping", ["_t"] = 3, ["_x"] = x });
            // The header is a type byte and a 24-bit length that counts the 16-byte tag. Only the
            // low byte is set, so the payload must stay under 240 bytes.
            byte[] header = [0x08, 0, 0, (byte)(payload.Length + 16)];
            await peer.SendAsync((byte[])[.. header, .. seal.Seal(Nonce(counter++), payload, header)]);
        }

        var rpc = new CompanionRpcClient(conn, NullLogger<CompanionRpcClient>.Instance);
        var notified = new TaskCompletionSource<object>();
        rpc.Notification += (_, e) => notified.TrySetResult(e.Payload["_x"]);
        rpc.Start();
        var reply = rpc.SendAsync("_ping", null!, _ct);
        await PushAsync("abc");
        await PushAsync(1);
        // The push with a text _x cannot match a request and surfaces as a notification, while the
        // one with _x 1 completes the pending request.
        Assert.Equal(1L, Convert.ToInt64((await reply.WaitAsync(TimeSpan.FromSeconds(10)))["_x"]));
        Assert.Equal("abc", await notified.Task);

        await rpc.DisposeAsync();
        // Once disposed, the client refuses new requests; the timeout turns a hang into a failure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rpc.SendAsync("_ping", null!, _ct).WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
