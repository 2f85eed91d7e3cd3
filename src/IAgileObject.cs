using System.Runtime.InteropServices;

namespace MultiRoomPlayer;

/// <summary>COM marker interface without members: an object that implements it tells Windows it
/// may be called from any thread, so ProcessLoopbackSource's completion handler is called
/// directly instead of through a proxy.</summary>
[ComImport, Guid("94ea2b94-e9cc-49e0-c0ff-ee64ca8f5b90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IAgileObject { }
