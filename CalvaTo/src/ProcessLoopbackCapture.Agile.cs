using System.Runtime.InteropServices;

namespace CalvaTo;

sealed partial class ProcessLoopbackCapture
{
    /// <summary>
    /// IAgileObject: marks the completion object as callable from any thread, so the activation
    /// callback is not marshalled.
    /// </summary>
    [ComImport, Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAgile { }
}
