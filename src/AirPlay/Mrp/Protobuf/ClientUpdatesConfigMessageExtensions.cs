/*
 * Declares the key that carries a ClientUpdatesConfigMessage inside a ProtocolMessage as extension
 * field 21. Callers use this key to set or read the payload, and it must be in the extension
 * registry for parsing to recognise the payload.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AppleTvHomeKit.AirPlay.Mrp.Protobuf {

  /// <summary>Holder for extension identifiers generated from ClientUpdatesConfigMessage.proto</summary>
  public static class ClientUpdatesConfigMessageExtensions {
    #region Extensions
    /// <summary>
    /// Tag 170 is (21 &lt;&lt; 3) | 2, meaning field 21 with the length-delimited wire type used
    /// for embedded messages.
    /// </summary>
    public static readonly pb::Extension<global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessage, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessage> ClientUpdatesConfigMessage =
      new pb::Extension<global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessage, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessage>(21, pb::FieldCodec.ForMessage(170, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessage.Parser));
    #endregion

  }
}

#endregion Designer generated code
