/*
 * Asks DXCore whether the adapter with a given luid is integrated: creates the adapter factory,
 * looks the adapter up by its luid and reads its IsIntegrated property, releasing each COM
 * interface on every path. A missing dxcore.dll surfaces as DllNotFoundException to the caller.
 */
using System;

namespace LibreHardwareMonitor.Hardware;

internal static partial class D3DDisplayDevice
{
    /// <summary>The adapter's IsIntegrated property, or null when DXCore does not know the luid or the property.</summary>
    private static unsafe bool? AskDxCore(Luid luid)
    {
        Guid factoryIid = DxCoreAdapterFactoryIid;
        void* factory = null;
        if (DXCoreCreateAdapterFactory(&factoryIid, &factory) < 0 || factory == null)
            return null;

        void* adapter = null;
        try
        {
            void** factoryTable = *(void***)factory;
            Guid adapterIid = DxCoreAdapterIid;
            var getAdapterByLuid = (delegate* unmanaged[Stdcall]<void*, Luid*, Guid*, void**, int>)factoryTable[SlotGetAdapterByLuid];
            if (getAdapterByLuid(factory, &luid, &adapterIid, &adapter) < 0 || adapter == null)
                return null;

            void** adapterTable = *(void***)adapter;
            var isPropertySupported = (delegate* unmanaged[Stdcall]<void*, uint, byte>)adapterTable[SlotIsPropertySupported];
            if (isPropertySupported(adapter, DxCorePropertyIsIntegrated) == 0)
                return null;

            byte integrated = 0;
            var getProperty = (delegate* unmanaged[Stdcall]<void*, uint, nuint, void*, int>)adapterTable[SlotGetProperty];
            return getProperty(adapter, DxCorePropertyIsIntegrated, 1, &integrated) < 0 ? null : integrated != 0;
        }
        finally
        {
            if (adapter != null)
                Release(adapter);
            Release(factory);
        }
    }

    private static unsafe void Release(void* unknown) =>
        ((delegate* unmanaged[Stdcall]<void*, uint>)(*(void***)unknown)[SlotRelease])(unknown);
}
