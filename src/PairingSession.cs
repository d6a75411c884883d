/*
 * Makes sure the PIN step runs at most once and the connection is always released. CompleteAsync
 * and DisposeAsync share one flag, so whichever runs first owns disposal: a later CompleteAsync
 * throws and a later DisposeAsync does nothing.
 */
using Microsoft.Extensions.Logging;
using AppleTvHomeKit.Pairing;
using AppleTvHomeKit.Protocol;
using AppleTvHomeKit.Transport;

namespace AppleTvHomeKit;

internal sealed class PairingSession : IPairingSession
{
    private readonly CompanionConnection _connection;
    private readonly CompanionPairSetupClient _setup;
    private int _completed;

    internal PairingSession(CompanionConnection connection, CompanionPairSetupClient setup)
    {
        _connection = connection;
        _setup = setup;
    }

    public async Task<AccessoryPairing> CompleteAsync(string pin, CancellationToken ct)
    {
        if (Interlocked.Exchange(ref _completed, 1) == 1)
            throw new InvalidOperationException("PairingSession has already been completed or disposed");

        try
        {
            return await _setup.CompleteAsync(pin, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure alike, so a rejected PIN or a cancelled call still
            // closes the connection.
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _completed, 1) == 1) return;
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
