namespace AppleTvHomeKit.Protocol;

public enum TlvType : byte
{
    Method = 0,
    Identifier = 1,
    Salt = 2,
    PublicKey = 3,
    Proof = 4,
    EncryptedData = 5,
    State = 6,
    Error = 7,
    Signature = 10,
    Separator = 0xFF,
}
