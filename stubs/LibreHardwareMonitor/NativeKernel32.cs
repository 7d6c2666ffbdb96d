// Stand-in for the Windows loader's part in finding kernel32.dll: Windows loads it from System32,
// which a P/Invoke marked DllImportSearchPath.System32 looks in. Here the native kernel32 stand-in
// (stubs/native/kernel32.c, built by the build as libkernel32.dll.so beside the binaries) is not in
// the runtime's own folder, which is where such a P/Invoke looks off Windows, so the default load
// context is told where it is once normal resolution has failed, for every assembly it loads.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace LibreHardwareMonitor.StandIn;

internal static class NativeKernel32
{
    private const string FileName = "libkernel32.dll.so";

#pragma warning disable CA2255 // the library registers its own native stand-in as it loads
    [ModuleInitializer]
    internal static void Register()
    {
        if (!OperatingSystem.IsWindows())
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += Resolve;
    }
#pragma warning restore CA2255

    private static IntPtr Resolve(Assembly assembly, string name)
    {
        if (!string.Equals(name, "kernel32.dll", StringComparison.OrdinalIgnoreCase))
            return IntPtr.Zero;
        string path = Path.Combine(AppContext.BaseDirectory, FileName);
        return File.Exists(path) && NativeLibrary.TryLoad(path, out IntPtr handle) ? handle : IntPtr.Zero;
    }
}
