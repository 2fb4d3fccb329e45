/*
 * Exposes the protobuf file descriptor for ipc/contracts/gamestats.proto through a static
 * read-only property backed by one shared static field.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts {

  /// <summary>Holder for reflection information generated from ipc/contracts/gamestats.proto</summary>
  public static partial class GamestatsReflection {
    #region Descriptor
    /// <summary>File descriptor for ipc/contracts/gamestats.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Returns the field directly, with no building or caching on access.
      get { return descriptor; }
    }
    /// <summary>
    /// Private and without a public setter, so only this partial class can assign it.
    /// </summary>
    private static pbr::FileDescriptor descriptor;
    #endregion
  }
}

#endregion Designer generated code
