/*
 * Immutable host and port pair, compared by value like any record.
 */
namespace AppleTvHomeKit.Pairing;

public sealed record AccessoryEndpoint(string Host, int Port);
