/*
 * Describes the wire shape of a gRPC status service: three marshallers convert protobuf messages
 * to bytes and back, and three method descriptors pair a call name and call type with a request
 * marshaller and a response marshaller. GetStatus and UpdateVersionStatus are unary calls.
 * StreamStatus lets the server send a sequence of AgentStatus messages in answer to one empty
 * request. All three descriptors share __ServiceName, and Descriptor reaches the schema data built
 * by StatusReflection.
 */
#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {
  public static partial class StatusService
  {
    /// <summary>
    /// gRPC builds each call path from this service name and a method name, so changing this string
    /// breaks calls to and from peers that still use the old name.
    /// </summary>
    static readonly string __ServiceName = "velveno.host.ipc.v1.StatusService";

    /// <summary>
    /// Serves as the request marshaller for GetStatus and StreamStatus and as the response
    /// marshaller for UpdateVersionStatus; it writes through __Helper_SerializeMessage and reads
    /// with Empty.Parser.ParseFrom.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::Google.Protobuf.WellKnownTypes.Empty> __Marshaller_google_protobuf_Empty = grpc::Marshallers.Create(__Helper_SerializeMessage, global::Google.Protobuf.WellKnownTypes.Empty.Parser.ParseFrom);
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus> __Marshaller_velveno_host_ipc_v1_AgentStatus = grpc::Marshallers.Create(__Helper_SerializeMessage, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus.Parser.ParseFrom);
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate> __Marshaller_velveno_host_ipc_v1_VersionStatusUpdate = grpc::Marshallers.Create(__Helper_SerializeMessage, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate.Parser.ParseFrom);

    /// <summary>
    /// Unary: one empty request yields exactly one AgentStatus snapshot.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Google.Protobuf.WellKnownTypes.Empty, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus> __Method_GetStatus = new grpc::Method<global::Google.Protobuf.WellKnownTypes.Empty, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus>(
        grpc::MethodType.Unary,
        __ServiceName,
        "GetStatus",
        __Marshaller_google_protobuf_Empty,
        __Marshaller_velveno_host_ipc_v1_AgentStatus);

    /// <summary>
    /// ServerStreaming: one empty request opens a stream on which the server may push any number of
    /// AgentStatus messages until the call ends.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::Google.Protobuf.WellKnownTypes.Empty, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus> __Method_StreamStatus = new grpc::Method<global::Google.Protobuf.WellKnownTypes.Empty, global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.AgentStatus>(
        grpc::MethodType.ServerStreaming,
        __ServiceName,
        "StreamStatus",
        __Marshaller_google_protobuf_Empty,
        __Marshaller_velveno_host_ipc_v1_AgentStatus);

    /// <summary>
    /// Unary call in the opposite direction: the caller sends a VersionStatusUpdate and gets only
    /// an Empty acknowledgement back.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate, global::Google.Protobuf.WellKnownTypes.Empty> __Method_UpdateVersionStatus = new grpc::Method<global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.VersionStatusUpdate, global::Google.Protobuf.WellKnownTypes.Empty>(
        grpc::MethodType.Unary,
        __ServiceName,
        "UpdateVersionStatus",
        __Marshaller_velveno_host_ipc_v1_VersionStatusUpdate,
        __Marshaller_google_protobuf_Empty);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      // Index 0 picks the first service declared in the status schema, so this stays correct only
      // while StatusService remains the first service in that schema.
      get { return global::VelveNo.WindowsApp.Core.Host.Ipc.Contracts.StatusReflection.Descriptor.Services[0]; }
    }
  }
}
#endregion
