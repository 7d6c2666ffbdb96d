namespace LibreHardwareMonitor.Hardware.Cpu;

/// <summary>
/// An Intel CPU's thermal target, read from IA32_TEMPERATURE_TARGET (MSR 0x1A2): TjMax in bits
/// 23:16 and the TCC activation offset below it in bits 29:24.
/// </summary>
public sealed record CpuThermalTarget(ThermalTargetSource Source, float TjMax, float TccOffset)
{
    private const uint Ia32TemperatureTarget = 0x1A2;

    /// <summary>
    /// The target of an Intel CPU node: from the register where it reads, ReadFailed where it does
    /// not. Null for any other hardware, which has no such register.
    /// </summary>
    public static CpuThermalTarget? Of(IHardware hardware)
    {
        if (hardware is not GenericCpu { CpuId: [{ Length: > 0 } cluster, ..] } cpu || cluster[0].Vendor != Vendor.Intel)
            return null;

        if (!cpu.ReadMsr(Ia32TemperatureTarget, out ulong value))
            return new CpuThermalTarget(ThermalTargetSource.ReadFailed, float.NaN, float.NaN);

        uint eax = (uint)value;
        return new CpuThermalTarget(ThermalTargetSource.Msr, (eax >> 16) & 0xFF, (eax >> 24) & 0x3F);
    }
}
