/*
 * Reports pairing failures, either a local check's message with an optional cause or the
 * accessory's Error TLV code, which callers read from ErrorCode.
 */
namespace AppleTvHomeKit.Pairing;

/// <summary>The Error TLV an accessory answers with.</summary>
public enum HapPairingErrorCode : byte
{
    /// <summary>
    /// Values match the Error TLV byte; an undefined byte still casts and prints as its number.
    /// </summary>
    Unknown = 1,
    Authentication = 2,
    Backoff = 3,
    MaxPeers = 4,
    MaxTries = 5,
    Unavailable = 6,
    Busy = 7,
}

public sealed class PairingException : Exception
{
    public PairingException(string message) : base(message)
    {
    }

    public PairingException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Only this constructor sets ErrorCode, so the message-based ones leave it null.
    /// </summary>
    public PairingException(HapPairingErrorCode errorCode)
        : base($"Accessory rejected pairing: {errorCode}")
    {
        ErrorCode = errorCode;
    }

    /// <summary>The accessory's error, when it sent one.</summary>
    public HapPairingErrorCode? ErrorCode { get; }
}
