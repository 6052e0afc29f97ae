// Part of the stand-in for Windows' fwpuclnt.dll: Wfp.cs looks for fwpuclnt.dll in System32 only,
// which off Windows never reaches the service's own folder, so this points its imports at
// fwpuclnt.dll.so beside the service. Compiled into the service only when built off Windows.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MiriLio.Service;

internal static class FwpuclntStandIn
{
    [ModuleInitializer]
    internal static void Register() => NativeLibrary.SetDllImportResolver(typeof(FwpuclntStandIn).Assembly,
        (name, _, _) => name == "fwpuclnt.dll"
            && NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, "fwpuclnt.dll.so"), out var handle) ? handle : 0);
}
