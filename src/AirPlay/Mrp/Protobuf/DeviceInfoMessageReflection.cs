/*
 * Sets up protobuf reflection for the DeviceInfoMessage type and registers it as extension field
 * 20 of ProtocolMessage, so device-info payloads can be read from and written into protocol
 * messages. The static constructor loads the embedded descriptor bytes and links them to the
 * ProtocolMessage and Common descriptors. It also maps the seventeen listed property names onto
 * the message class and its parser. The extension class uses that same parser whenever the field
 * appears.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace AppleTvHomeKit.AirPlay.Mrp.Protobuf {

#region Static variables
public static class DeviceInfoMessageReflection {
  /// <summary>
  /// Assigned only by the static constructor, which the runtime runs before the first read of
  /// Descriptor, so callers never see it unset.
  /// </summary>
  private static pbr::FileDescriptor descriptor;
  
  public static pbr::FileDescriptor Descriptor {
    get { return descriptor; }
  }
  
  static DeviceInfoMessageReflection() {
    // Base64 text of the serialized descriptor, split across literals only for line length.
    byte[] descriptorData = global::System.Convert.FromBase64String(
        string.Concat(
      "ChdEZXZpY2VJbmZvTWVzc2FnZS5wcm90bxILTXJwUHJvdG9idWYaFVByb3Rv",
      "Y29sTWVzc2FnZS5wcm90bxoMQ29tbW9uLnByb3RvIokEChFEZXZpY2VJbmZv",
      "TWVzc2FnZRIYChB1bmlxdWVJZGVudGlmaWVyGAEgASgJEgwKBG5hbWUYAiAB",
      "KAkSGgoSbG9jYWxpemVkTW9kZWxOYW1lGAMgASgJEhoKEnN5c3RlbUJ1aWxk",
      "VmVyc2lvbhgEIAEoCRIjChthcHBsaWNhdGlvbkJ1bmRsZUlkZW50aWZpZXIY",
      "BSABKAkSIAoYYXBwbGljYXRpb25CdW5kbGVWZXJzaW9uGAYgASgJEhcKD3By",
      "b3RvY29sVmVyc2lvbhgHIAEoBRIgChhsYXN0U3VwcG9ydGVkTWVzc2FnZVR5",
      "cGUYCCABKAUSHQoVc3VwcG9ydHNTeXN0ZW1QYWlyaW5nGAkgASgIEhUKDWFs",
      "bG93c1BhaXJpbmcYCiABKAgSHgoWc3lzdGVtTWVkaWFBcHBsaWNhdGlvbhgM",
      "IAEoCRITCgtzdXBwb3J0c0FDTBgNIAEoCBIbChNzdXBwb3J0c1NoYXJlZFF1",
      "ZXVlGA4gASgIEh4KFnN1cHBvcnRzRXh0ZW5kZWRNb3Rpb24YDyABKAgSGgoS",
      "c2hhcmVkUXVldWVWZXJzaW9uGBEgASgFEjIKC2RldmljZUNsYXNzGBUgASgO",
      "Mh0uTXJwUHJvdG9idWYuRGV2aWNlQ2xhc3MuRW51bRIaChJsb2dpY2FsRGV2",
      "aWNlQ291bnQYFiABKAU6VwoRZGV2aWNlSW5mb01lc3NhZ2USHC5NcnBQcm90",
      "b2J1Zi5Qcm90b2NvbE1lc3NhZ2UYFCABKAsyHi5NcnBQcm90b2J1Zi5EZXZp",
      "Y2VJbmZvTWVzc2FnZUImqgIjQXBwbGVUdkhvbWVLaXQuQWlyUGxheS5NcnAu",
      "UHJvdG9idWY="));
    // Reading the two dependency Descriptor properties runs their static setup first. The
    // property-name array must follow the field order in the descriptor, or reflection will pair
    // names with the wrong fields.
    descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
        new pbr::FileDescriptor[] { global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessageReflection.Descriptor, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.CommonReflection.Descriptor, },
        new pbr::GeneratedClrTypeInfo(null, new pb::Extension[] { global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessageExtensions.DeviceInfoMessage }, new pbr::GeneratedClrTypeInfo[] {
          new pbr::GeneratedClrTypeInfo(typeof(global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessage), global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessage.Parser, new[]{ "UniqueIdentifier", "Name", "LocalizedModelName", "SystemBuildVersion", "ApplicationBundleIdentifier", "ApplicationBundleVersion", "ProtocolVersion", "LastSupportedMessageType", "SupportsSystemPairing", "AllowsPairing", "SystemMediaApplication", "SupportsACL", "SupportsSharedQueue", "SupportsExtendedMotion", "SharedQueueVersion", "DeviceClass", "LogicalDeviceCount" }, null, null, null, null)
        }));
  }
}
#endregion
#region Extensions
public static class DeviceInfoMessageExtensions {
  /// <summary>
  /// Tag 162 is field number 20 shifted left three bits (160) plus wire type 2 (length-delimited).
  /// The number and tag must change together or decoding will miss the field.
  /// </summary>
  public static readonly pb::Extension<global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessage, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessage> DeviceInfoMessage =
    new pb::Extension<global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.ProtocolMessage, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessage>(20, pb::FieldCodec.ForMessage(162U, global::AppleTvHomeKit.AirPlay.Mrp.Protobuf.DeviceInfoMessage.Parser));
}
#endregion

}

#endregion Designer generated code
