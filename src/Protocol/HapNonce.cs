using System.Text;

namespace AppleTvHomeKit.Protocol;

/// <summary>
/// 12-byte ChaCha20-Poly1305 nonce construction for HAP and Companion sessions. Pair-setup and
/// pair-verify use a fixed label nonce; per-frame session traffic uses
/// <c>0x00000000</c> ‖ <c>counter (LE 64-bit)</c>.
/// </summary>
public static class HapNonce
{
    /// <summary>Total nonce length in bytes.</summary>
    public const int Length = 12;

    /// <summary>Nonce for pair-setup messages: 4 zero bytes ‖ ASCII label "PS-Msg0N".</summary>
    public static byte[] ForPairSetupMessage(int messageNumber)
    {
        // The range keeps the label within 8 bytes: "PS-Msg" plus two digits. D2 pads, so 5
        // becomes "PS-Msg05".
        if (messageNumber < 1 || messageNumber > 99)
            throw new System.ArgumentOutOfRangeException(nameof(messageNumber), "Message number must be in [1, 99]");
        return BuildLabelNonce($"PS-Msg{messageNumber:D2}");
    }

    /// <summary>Nonce for pair-verify messages: 4 zero bytes ‖ ASCII label "PV-Msg0N".</summary>
    public static byte[] ForPairVerifyMessage(int messageNumber)
    {
        if (messageNumber < 1 || messageNumber > 99)
            throw new System.ArgumentOutOfRangeException(nameof(messageNumber), "Message number must be in [1, 99]");
        return BuildLabelNonce($"PV-Msg{messageNumber:D2}");
    }

    /// <summary>Nonce for an established session frame: 4 zero bytes ‖ counter (LE uint64).</summary>
    public static byte[] ForSessionFrame(ulong counter)
    {
        // Bytes 0–3 stay zero, and the counter fills bytes 4–11.
        var nonce = new byte[Length];
        for (int i = 0; i < 8; i++)
        {
            // Little-endian: counter 0x0102 gives byte 4 = 0x02, byte 5 = 0x01, and zeros after
            // that.
            nonce[4 + i] = (byte)(counter >> (8 * i));
        }
        return nonce;
    }

    private static byte[] BuildLabelNonce(string label)
    {
        var ascii = Encoding.ASCII.GetBytes(label);
        // A longer label would overwrite the 4-byte zero prefix.
        if (ascii.Length > 8)
            throw new System.ArgumentException($"Label must be 8 bytes or fewer, was {ascii.Length}", nameof(label));

        // Right-align inside the trailing 8 bytes.
        var nonce = new byte[Length];
        // A shorter label is zero-padded on the left. An 8-byte label occupies bytes 4–11.
        System.Buffer.BlockCopy(ascii, 0, nonce, Length - ascii.Length, ascii.Length);
        return nonce;
    }
}
