/*
 * Builds the protobuf file descriptor for ClientUpdatesConfigMessage.proto once, on first access.
 * It decodes a serialized descriptor, links it to the ProtocolMessage descriptor it depends on,
 * and registers the one extension and the message type with its five property names.
 * Reflection-based features of the library, such as descriptor lookup and JSON formatting, read
 * their schema information from here.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AppleTvHomeKit.AirPlay.Mrp.Protobuf {

  /// <summary>Holder for reflection information generated from ClientUpdatesConfigMessage.proto</summary>
  public static class ClientUpdatesConfigMessageReflection {

    #region Descriptor
    /// <summary>File descriptor for ClientUpdatesConfigMessage.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property triggers the static constructor, so the descriptor is always built
      // before it is returned.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor and not changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this exactly once, before the first use of any member of this class.
    /// </summary>
    static ClientUpdatesConfigMessageReflection() {
      // The Base64 text is a serialized file descriptor, and it is turned back into raw bytes for
      // the library to parse.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CiBDbGllbnRVcGRhdGVzQ29uZmlnTWVzc2FnZS5wcm90bxILTXJwUHJvdG9i",
            "dWYaFVByb3RvY29sTWVzc2FnZS5wcm90byKcAQoaQ2xpZW50VXBkYXRlc0Nv",
            "bmZpZ01lc3NhZ2USFgoOYXJ0d29ya1VwZGF0ZXMYASABKAgSGQoRbm93UGxh",
            "eWluZ1VwZGF0ZXMYAiABKAgSFQoNdm9sdW1lVXBkYXRlcxgDIAEoCBIXCg9r",
            "ZXlib2FyZFVwZGF0ZXMYBCABKAgSGwoTb3V0cHV0RGV2aWNlVXBkYXRlcxgF",
            "IAEoCDppChpjbGllbnRVcGRhdGVzQ29uZmlnTWVzc2FnZRIcLk1ycFByb3Rv",
            "YnVmLlByb3RvY29sTWVzc2FnZRgVIAEoCzInLk1ycFByb3RvYnVmLkNsaWVu",
            "dFVwZGF0ZXNDb25maWdNZXNzYWdlQiaqAiNBcHBsZVR2SG9tZUtpdC5BaXJQ",
            "bGF5Lk1ycC5Qcm90b2J1Zg=="));
      // The dependency array must include ProtocolMessage's descriptor because the extension
      // extends that type. The property names are matched to the message's fields in declaration
      // order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessageReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, new pb::Extension[] { global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessageExtensions.ClientUpdatesConfigMessage, }, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessage), global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ClientUpdatesConfigMessage.Parser, new[]{ "ArtworkUpdates", "NowPlayingUpdates", "VolumeUpdates", "KeyboardUpdates", "OutputDeviceUpdates" }, null, null, null, null)
          }));
    }
    #endregion

  }

}

#endregion Designer generated code
