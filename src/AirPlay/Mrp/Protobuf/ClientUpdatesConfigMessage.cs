/*
 * Copies a ClientUpdatesConfigMessage into a new instance. It carries over the five update flags,
 * the presence bits that record which flags were set, and any unknown fields, so the copy reads
 * and serializes the same as the source.
 */
#pragma warning disable 1591, 0612, CS0612
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AppleTvHomeKit.AirPlay.Mrp.Protobuf {
  #region Messages
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ClientUpdatesConfigMessage : pb::IMessage<ClientUpdatesConfigMessage>
      , pb::IBufferMessage
  {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ClientUpdatesConfigMessage(ClientUpdatesConfigMessage other) : this() {
      // Presence bits are copied with the values, so a flag explicitly set to false still reports
      // as set on the copy.
      _hasBits0 = other._hasBits0;
      artworkUpdates_ = other.artworkUpdates_;
      nowPlayingUpdates_ = other.nowPlayingUpdates_;
      volumeUpdates_ = other.volumeUpdates_;
      keyboardUpdates_ = other.keyboardUpdates_;
      outputDeviceUpdates_ = other.outputDeviceUpdates_;
      // Fields this type does not define are cloned into the copy rather than dropped.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public ClientUpdatesConfigMessage Clone() {
      return new ClientUpdatesConfigMessage(this);
    }
  }
  #endregion
}

#endregion Designer generated code
