using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Lanverel.SensorService.Lhm;

/// <summary>
/// WMI- and registry-based hardware-inventory collector.
///
/// Each field failure is swallowed on its own: a broken motherboard baseboard query should not
/// prevent the CPU or storage facts from being reported, since a partial inventory is still useful
/// to render and the missing fields just stay blank in the UI.
/// </summary>
public static class SystemInfoCollector
{
    private static readonly ILogger s_log = ServiceLog.For(typeof(SystemInfoCollector));

    /// <param name="clientUserSid">
    /// SID of the interactive user the service should read per-user state for. The service runs under
    /// LocalSystem, where "HKEY_CURRENT_USER" is not that user's hive — without this the StartupApproved
    /// overlay would be empty and every launcher would default to the optimistic "Enabled" fallback.
    /// </param>
    public static SystemInfoResult Collect(string? clientUserSid = null)
    {
        var cpu = SafeQuery(CollectCpu);
        var gpus = SafeQuery(CollectGpus) ?? Array.Empty<GpuInfo>();
        // The raw result is kept apart from the empty-array fallback so that MemorySlotsUsed
        // becomes null (unknown) when the memory query fails, rather than a misleading 0.
        var memoryRead = SafeQuery(CollectMemory);
        var memory = memoryRead ?? Array.Empty<MemoryModuleInfo>();
        var os = SafeQuery(CollectOs);
        var environment = SafeQuery(CollectEnvironment) ?? new SystemEnvironment();

        // Validation runs on the fallback arrays, so a failed memory query gives an empty array, a
        // physical total of 0, and the memory-total check is skipped rather than raising a false
        // gap.
        var warnings = ValidateInventory(cpu, gpus, memory, os);

        return new SystemInfoResult
        {
            SchemaVersion = 2,
            Cpu = cpu,
            Gpus = gpus,
            Motherboard = SafeQuery(() => CollectMotherboardDetails(memoryRead?.Length)),
            Bios = SafeQuery(CollectBiosDetails),
            Memory = memory,
            Storage = SafeQuery(CollectStorage) ?? Array.Empty<StorageDeviceInfo>(),
            Network = SafeQuery(CollectNetwork) ?? Array.Empty<NetworkAdapterInfo>(),
            Audio = SafeQuery(CollectAudio) ?? Array.Empty<AudioDeviceInfo>(),
            Os = os,
            Startup = SafeQuery(() => CollectStartup(clientUserSid)) ?? Array.Empty<StartupAppInfo>(),
            Environment = environment,
            Warnings = warnings,
        };
    }

    /// <summary>VM / hypervisor detection plus the token's elevation state.</summary>
    private static SystemEnvironment CollectEnvironment()
    {
        var vm = false;
        string? hypervisor = null;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent, Manufacturer, Model FROM Win32_ComputerSystem");
            foreach (var obj in searcher.Get())
            {
                using (obj)
                {
                    // Lower-cased so all the substring tests are case-insensitive, and null fields
                    // become empty so Contains never sees null.
                    var manufacturer = (StringField(obj, "Manufacturer") ?? "").ToLowerInvariant();
                    var model = (StringField(obj, "Model") ?? "").ToLowerInvariant();

                    // Hyper-V guests report a Microsoft manufacturer together with a virtual-machine model;
                    // both markers are required.
                    if (manufacturer.Contains("microsoft") && (model.Contains("virtual machine") || model.Contains("hyper-v")))
                    {
                        // Flags are only ever set, never cleared, so any matching row marks a VM,
                        // and a later matching row replaces the hypervisor name.
                        vm = true; hypervisor = "hyper-v";
                    }
                    else if (manufacturer.Contains("vmware")) { vm = true; hypervisor = "vmware"; }
                    else if (manufacturer.Contains("innotek") || model.Contains("virtualbox")) { vm = true; hypervisor = "virtualbox"; }
                    else if (manufacturer.Contains("parallels")) { vm = true; hypervisor = "parallels"; }
                    else if (manufacturer.Contains("qemu") || model.Contains("kvm")) { vm = true; hypervisor = "kvm"; }
                    else if (manufacturer.Contains("xen")) { vm = true; hypervisor = "xen"; }
                }
            }
        }
        catch { }

        // Kept in its own try so a WMI failure above doesn't lose the admin result, and vice
        // versa.
        var elevated = false;
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // Reflects the token of this process, not of the interactive client user.
            elevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { }

        return new SystemEnvironment { VirtualMachine = vm, Hypervisor = hypervisor, RunningAsAdmin = elevated };
    }

    /// <summary>
    /// Cross-field sanity checks.
    /// The 4-GB-truncation check is the one that justifies the registry fallback in
    /// <see cref="CollectGpus"/> — if it *still* fires, the registry path returned nothing and the
    /// user sees a misleadingly small VRAM figure.
    /// </summary>
    private static ValidationWarning[] ValidateInventory(
        CpuInfo? cpu, GpuInfo[] gpus, MemoryModuleInfo[] memory, OsInfo? _os)
    {
        var warnings = new List<ValidationWarning>();

        // CPU registry-vs-WMI model. Win32_Processor.Name can lag a microcode/BIOS swap; the
        // registry's ProcessorNameString is rewritten on next boot and is usually authoritative.
        if (!string.IsNullOrWhiteSpace(cpu?.Model))
        {
            try
            {
                // Only the first processor's registry entry is compared, matching CollectCpu,
                // which reports only the first Win32_Processor row.
                using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                var registryModel = (key?.GetValue("ProcessorNameString") as string)?.Trim();
                // Both sides go through NormaliseForCompare so cosmetic differences don't raise a
                // mismatch. "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" from the registry and "Intel
                // Core i7-8700" from NormaliseCpuModel both become "intel core i7-8700".
                if (!string.IsNullOrWhiteSpace(registryModel)
                    && !string.Equals(NormaliseForCompare(registryModel), NormaliseForCompare(cpu.Model),
                        StringComparison.OrdinalIgnoreCase))
                {
                    warnings.Add(new ValidationWarning
                    {
                        Code = "cpu_model_mismatch",
                        Field = "cpu.model",
                        Message = $"WMI reports '{cpu.Model}' but the registry reports '{registryModel}'. The registry value is usually authoritative; consider running a BIOS or microcode update.",
                    });
                }
            }
            catch { }
        }

        // Memory-total cross-check: physical modules vs the OS's usable-memory figure. A wide gap
        // here points at a stick that failed to POST, or a BIOS reserved-memory configuration that
        // is wildly out of step with a normal allocation.
        try
        {
            using var osSearcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");
            // Stays 0 if the property is absent or not a ulong, which skips the memory comparison.
            ulong osTotalKb = 0;
            foreach (var obj in osSearcher.Get())
            {
                using (obj)
                {
                    var raw = obj["TotalVisibleMemorySize"];
                    if (raw is ulong ul) osTotalKb = ul;
                }
            }
            // Modules with unknown capacity are left out of the sum, so this total can only
            // under-count.
            var physicalMb = memory.Where(m => m.CapacityMb.HasValue).Sum(m => m.CapacityMb!.Value);
            if (physicalMb > 0 && osTotalKb > 0)
            {
                // TotalVisibleMemorySize is in KB. 16,700,000 KB divides down to 16308 MB, using
                // integer division.
                var osMb = (long)(osTotalKb / 1024);
                var deltaMb = Math.Abs(physicalMb - osMb);
                // >5% AND >1500 MB to avoid noise from the OS's hardware-reserved band.
                if (deltaMb > 1500 && (double)deltaMb / Math.Max(physicalMb, osMb) > 0.05)
                {
                    warnings.Add(new ValidationWarning
                    {
                        Code = "memory_total_mismatch",
                        Field = "memory",
                        Message = $"Physical modules total {physicalMb} MB but the OS reports {osMb} MB usable. A wide gap can indicate a stick failed to POST or a BIOS reservation is high.",
                    });
                }
            }
        }
        catch { }

        // GPU VRAM severe-truncation check. 4095 or 4096 exactly is the canonical uint32 wrap;
        // a card with 4.5 GB legitimately reads fine, but a card with 4 GB exactly *is* possible
        // and would also trip this (false positive on the very small consumer end of the cohort).
        foreach (var gpu in gpus)
        {
            // AdapterRAM's uint ceiling of 0xFFFFFFFF bytes divides down to 4095 MB, while a
            // reading of exactly 4 GiB gives 4096, so both values are flagged.
            if (gpu.VramMb is 4095 or 4096)
            {
                warnings.Add(new ValidationWarning
                {
                    Code = "vram_truncated",
                    Field = $"gpus[{Array.IndexOf(gpus, gpu)}].vramMb",
                    Message = $"VRAM for {gpu.Model ?? "GPU"} reads 4 GB exactly, likely the Windows uint32 wrap on cards with ≥4 GB. The registry fallback didn't catch this one; the real value may be higher.",
                });
            }
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Stable form for cross-source comparisons. Strips marketing trademark glyphs (®, ™, ©) and
    /// their parenthesised variants, the "@ 3.70GHz" clock tail some brand strings carry and others
    /// omit, the redundant "CPU" / "Processor" word, and collapses internal whitespace. Lower-cased on top.
    /// </summary>
    private static string NormaliseForCompare(string value)
    {
        var s = value;
        // Trademark / registered / copyright glyphs and their ASCII-bracketed cousins.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"[®™©]|\(\s*[RrTtCc][MmDd]?\s*\)", string.Empty);
        // Clock suffix variants: "@ 3.70GHz", "@3.7GHz", "@ 4800MHz".
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s*@\s*\d+(?:\.\d+)?\s*[GMK]Hz", string.Empty);
        // Word noise.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\b(CPU|Processor)\b", string.Empty, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Collapse runs of whitespace, trim.
        s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
        // Lower-casing here makes the result comparable even under an ordinal comparison.
        return s.ToLowerInvariant();
    }

    // ---- Individual collectors ----

    /// <summary>
    /// Board and BIOS identity only (Win32_BaseBoard and Win32_BIOS), without the cost of the full
    /// <c>Collect</c> call. Returned in the same types <c>Collect</c> produces so callers can
    /// transplant them directly.
    /// </summary>
    public static (MotherboardInfo? Motherboard, BiosInfo? Bios) CollectBoardIdentity()
    {
        // Uses the plain collectors, so the result carries no chipset, slot counts or Secure Boot
        // state.
        return (SafeQuery(CollectMotherboard), SafeQuery(CollectBios));
    }

    /// <summary>
    /// Any exception becomes null and a log line, so one failing collector leaves only its own
    /// field empty.
    /// </summary>
    private static T? SafeQuery<T>(Func<T> fn) where T : class
    {
        try { return fn(); }
        catch (Exception ex)
        {
            s_log.LogInformation("[system-info] {Method} failed: {Type}: {Message}", fn.Method.Name, ex.GetType().Name, ex.Message);
            return null;
        }
    }

    // SafeQuery's `where T : class` can't carry a nullable struct, so the nullable-value helper
    // has its own name.
    private static T? SafeValue<T>(Func<T?> fn) where T : struct
    {
        try { return fn(); }
        catch (Exception ex)
        {
            s_log.LogInformation("[system-info] {Method} failed: {Type}: {Message}", fn.Method.Name, ex.GetType().Name, ex.Message);
            return null;
        }
    }

    private static CpuInfo? CollectCpu()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, SocketDesignation, L2CacheSize, L3CacheSize FROM Win32_Processor");
        // Only the first Win32_Processor row is used. On a multi-socket machine the other sockets'
        // core and thread counts are not added.
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                var rawModel = StringField(obj, "Name");
                var rawMfr   = StringField(obj, "Manufacturer");
                return new CpuInfo
                {
                    Model = NormaliseCpuModel(rawModel),
                    // Win32_Processor reports the vendor ID string rather than the marketing name.
                    Manufacturer = PrettifyCpuManufacturer(rawMfr),
                    CodeName = ResolveCpuCodeName(rawMfr, rawModel),
                    Cores = IntField(obj, "NumberOfCores"),
                    Threads = IntField(obj, "NumberOfLogicalProcessors"),
                    DefaultClockMhz = IntField(obj, "MaxClockSpeed"),
                    SocketType = PrettifySocket(StringField(obj, "SocketDesignation")),
                    L2CacheKb = IntField(obj, "L2CacheSize"),
                    L3CacheKb = IntField(obj, "L3CacheSize"),
                };
            }
        }
        return null;
    }

    private static string? PrettifyCpuManufacturer(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        var trimmed = raw.Trim();
        return trimmed switch
        {
            "GenuineIntel" => "Intel",
            "AuthenticAMD" => "AMD",
            _ => raw,
        };
    }

    private static string? NormaliseCpuModel(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw;
        var s = raw.Trim();
        // "Intel(R) Core(TM) i7-8700 CPU @ 3.20GHz" becomes "Intel Core i7-8700". Strings without
        // " CPU @ " keep their tail words, e.g. "8-Core Processor".
        s = s.Replace("(R)", "").Replace("(TM)", "").Replace("(C)", "");
        var atIdx = s.IndexOf(" CPU @ ", StringComparison.OrdinalIgnoreCase);
        if (atIdx > 0) s = s.Substring(0, atIdx);
        // Collapse double-spaces left by the above.
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Trim();
    }

    private static string? ResolveCpuCodeName(string? manufacturer, string? model)
    {
        if (string.IsNullOrWhiteSpace(model)) return null;
        var lower = model.ToLowerInvariant();
        var mfr = (manufacturer ?? "").Trim();

        if (mfr.Contains("Intel", StringComparison.OrdinalIgnoreCase) || lower.Contains("intel"))
        {
            // Core Ultra is tested before the i-series pattern. "core ultra 7 155h" gives 155 and
            // Meteor Lake, and "core ultra 7 258v" gives 258 with suffix "v" and Lunar Lake.
            var ultraMatch = System.Text.RegularExpressions.Regex.Match(lower, @"core\s+ultra\s+\d+\s+(\d{3})([a-z]?)");
            if (ultraMatch.Success && int.TryParse(ultraMatch.Groups[1].Value, out var skuThree))
            {
                var ultraSuffix = ultraMatch.Groups[2].Value;
                return CoreUltraGenerationToCodeName(skuThree, ultraSuffix);
            }
            // "i7-8700" gives 8700 and Coffee Lake, and "i9-13900k" gives 13900 and Raptor Lake.
            // Three-digit models such as "i7-920" don't match and fall through to the family-word
            // checks.
            var genMatch = System.Text.RegularExpressions.Regex.Match(lower, @"i[3579]-(\d{4,5})");
            if (genMatch.Success && int.TryParse(genMatch.Groups[1].Value, out var generation))
                return IntelGenerationToCodeName(generation);
            // If no Intel rule returns, control continues into the AMD and other checks instead of
            // returning null here.
            if (lower.Contains("xeon")) return "Xeon";
            if (lower.Contains("celeron")) return "Celeron";
            if (lower.Contains("pentium")) return "Pentium";
            if (lower.Contains("atom")) return "Atom";
        }

        if (mfr.Contains("AMD", StringComparison.OrdinalIgnoreCase) || lower.Contains("amd") || lower.Contains("ryzen"))
        {
            // "ryzen 7 5800x" gives 5800 and Zen 3. "ryzen ai 9 hx 370" gives 370, which is routed
            // to the three-digit table.
            var ryzenMatch = System.Text.RegularExpressions.Regex.Match(lower, @"ryzen(?:\s+ai)?\s+\d+\s+(?:hx\s+)?(\d{3,4})");
            if (ryzenMatch.Success && int.TryParse(ryzenMatch.Groups[1].Value, out var sku))
            {
                // A three-digit number can only come from the Ryzen AI naming scheme, whose bands
                // don't line up with the four-digit series table.
                if (sku < 1000) return RyzenAiThreeDigitToCodeName(sku);
                return AmdRyzenSeriesToCodeName(sku);
            }
            if (lower.Contains("threadripper")) return "Threadripper";
            if (lower.Contains("epyc")) return "EPYC";
            if (lower.Contains("athlon")) return "Athlon";
        }

        if (lower.Contains("snapdragon") && lower.Contains("elite")) return "Snapdragon X Elite";
        if (lower.Contains("snapdragon") && lower.Contains("plus")) return "Snapdragon X Plus";
        if (lower.Contains("snapdragon")) return "Snapdragon";
        if (lower.Contains("apple m1")) return "Apple M1";
        if (lower.Contains("apple m2")) return "Apple M2";
        if (lower.Contains("apple m3")) return "Apple M3";
        if (lower.Contains("apple m4")) return "Apple M4";

        return null;
    }

    /// <summary>
    /// Takes the whole 4–5 digit number, e.g. 8700 or 13900, so each band is a thousand wide.
    /// Anything under 4000 or from 15000 up yields null.
    /// </summary>
    private static string? IntelGenerationToCodeName(int sku)
    {
        // SKU band indicates the microarchitecture generation: 6000-series = Skylake (2015),
        // 7000-series = Kaby Lake, 8000/9000 = Coffee Lake (Refresh), 10000/11000 = Comet/Rocket
        // Lake, 12000/13000 = Alder/Raptor Lake, 14000 = Raptor Lake Refresh. "8665U" tells the
        // user nothing about generation, "Coffee Lake" does.
        if (sku >= 14000 && sku < 15000) return "Raptor Lake Refresh";
        if (sku >= 13000 && sku < 14000) return "Raptor Lake";
        if (sku >= 12000 && sku < 13000) return "Alder Lake";
        if (sku >= 11000 && sku < 12000) return "Rocket Lake";
        if (sku >= 10000 && sku < 11000) return "Comet Lake";
        if (sku >= 9000  && sku < 10000) return "Coffee Lake Refresh";
        if (sku >= 8000  && sku < 9000)  return "Coffee Lake";
        if (sku >= 7000  && sku < 8000)  return "Kaby Lake";
        if (sku >= 6000  && sku < 7000)  return "Skylake";
        if (sku >= 4000  && sku < 6000)  return "Haswell / Broadwell";
        return null;  // unknown future SKU; leave blank rather than guess
    }

    /// <summary>
    /// Numbers outside 100–299 still return the generic "Core Ultra" rather than null.
    /// </summary>
    private static string CoreUltraGenerationToCodeName(int sku, string suffix)
    {
        // 1xx = Meteor Lake, 2xx = Arrow Lake, 2xxV = Lunar Lake.
        if (sku >= 100 && sku < 200) return "Meteor Lake";
        if (sku >= 200 && sku < 300)
        {
            if (string.Equals(suffix, "v", StringComparison.OrdinalIgnoreCase)) return "Lunar Lake";
            return "Arrow Lake";
        }
        return "Core Ultra";
    }

    private static string? AmdRyzenSeriesToCodeName(int sku)
    {
        if (sku >= 9000 && sku < 10000) return "Zen 5";
        if (sku >= 8000 && sku < 9000)  return "Zen 4 (Hawk Point / Phoenix Point)";
        if (sku >= 7000 && sku < 8000)  return "Zen 4";
        if (sku >= 6000 && sku < 7000)  return "Zen 3+ (Rembrandt)";
        if (sku >= 5000 && sku < 6000)  return "Zen 3";
        if (sku >= 3000 && sku < 5000)  return "Zen 2";
        if (sku >= 2000 && sku < 3000)  return "Zen+";
        if (sku >= 1000 && sku < 2000)  return "Zen";
        return null;
    }

    private static string? RyzenAiThreeDigitToCodeName(int sku)
    {
        if (sku >= 300 && sku < 400) return "Zen 5 (Strix Point)";
        return null;
    }

    /// <summary>
    /// Anything not recognised as a slot identifier yields null, so the socket stays blank rather
    /// than showing a vendor placeholder. The length cap of 6 keeps the short AM/TR/SP prefixes to
    /// tokens like "AM5".
    /// </summary>
    private static string? PrettifySocket(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        // Throw away marketing-noise values that vendors put in the slot when they don't actually
        // know — SocketDesignation is *defined* as a slot identifier.
        if (s.Contains("Socket", StringComparison.OrdinalIgnoreCase)) return s;
        if (s.StartsWith("LGA", StringComparison.OrdinalIgnoreCase)) return s;
        if (s.StartsWith("FCLGA", StringComparison.OrdinalIgnoreCase)) return s;
        if (s.StartsWith("AM", StringComparison.OrdinalIgnoreCase) && s.Length <= 6) return s;
        if (s.StartsWith("TR", StringComparison.OrdinalIgnoreCase) && s.Length <= 6) return s;
        if (s.StartsWith("SP", StringComparison.OrdinalIgnoreCase) && s.Length <= 6) return s;
        return null;
    }

    private static GpuInfo[] CollectGpus()
    {
        // Read the registry's per-adapter HardwareInformation.qwMemorySize keyed off DriverDesc,
        // then fall back to the WMI AdapterRAM, a uint32 byte-count that wraps at 4 GB — a known
        // trap on ≥4 GB cards. The registry path preserves the true 64-bit value on cards we can
        // resolve.
        var registryVramByDescription = ReadVideoAdapterVramFromRegistry();

        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion, VideoProcessor FROM Win32_VideoController");
        var list = new List<GpuInfo>();
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                var name = StringField(obj, "Name") ?? "";
                // Windows' fallback display adapter has nothing to do with the actual installed
                // hardware. It's noise.
                if (name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)) continue;

                long? bytes = null;
                // The registry value wins only when it is positive. Otherwise the 32-bit
                // AdapterRAM is used, and any type other than uint leaves VRAM null.
                if (registryVramByDescription.TryGetValue(name, out var regBytes) && regBytes > 0)
                {
                    bytes = regBytes;
                }
                else
                {
                    var raw = obj["AdapterRAM"];
                    if (raw is uint u) bytes = u;
                }
                // Floor-at-1 for sub-MB VRAM, which would otherwise round to 0 at MiB granularity.
                var vramMb = bytes is { } b
                    ? (long?)Math.Max(1L, b / 1048576)
                    : null;
                list.Add(new GpuInfo
                {
                    Model = name,
                    Manufacturer = StringField(obj, "AdapterCompatibility"),
                    VramMb = vramMb,
                    DriverVersion = StringField(obj, "DriverVersion"),
                    VideoProcessor = StringField(obj, "VideoProcessor"),
                });
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Walk the display-class registry keys under
    /// <c>{4d36e968-e325-11ce-bfc1-08002be10318}</c> and return a map of
    /// <c>DriverDesc → MemorySize bytes</c>, keyed on the same
    /// <c>DriverDesc</c> string that <see cref="CollectGpus"/> reads from
    /// <c>Win32_VideoController.Name</c>, so they line up exactly without GPU-index gymnastics.
    /// A failure leaves the dictionary empty and the WMI fallback kicks in.
    /// </summary>
    private static Dictionary<string, long> ReadVideoAdapterVramFromRegistry()
    {
        // Case-insensitive keys so the DriverDesc and Win32_VideoController.Name spellings match
        // regardless of case.
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (root is null) return result;
            foreach (var sub in root.GetSubKeyNames())
            {
                // The display class root has 4-digit zero-padded subkeys (0000–999x) for
                // adapters plus a handful of alphanumeric administrative keys (Properties,
                // Configuration, etc.). Skip non-numeric ones.
                if (!int.TryParse(sub, out _)) continue;
                using var k = root.OpenSubKey(sub);
                if (k is null) continue;
                var desc = k.GetValue("DriverDesc") as string;
                var memNew = k.GetValue("HardwareInformation.qwMemorySize");
                long bytes = 0;
                // The value may be stored as a QWORD or as an 8-byte binary. Binary of any other
                // length leaves bytes at 0 and the entry is not recorded.
                if (memNew is long l) bytes = l;
                else if (memNew is byte[] br && br.Length == 8) bytes = BitConverter.ToInt64(br, 0);
                // Adapters sharing one DriverDesc share one entry, and the last subkey read
                // overwrites earlier ones.
                if (!string.IsNullOrWhiteSpace(desc) && bytes > 0) result[desc] = bytes;
            }
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[system-info] registry VRAM lookup failed: {Type}: {Message}", ex.GetType().Name, ex.Message);
        }
        return result;
    }

    private static MotherboardInfo? CollectMotherboard()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Manufacturer, Product, Version FROM Win32_BaseBoard");
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                return new MotherboardInfo
                {
                    Manufacturer = StringField(obj, "Manufacturer"),
                    Model = StringField(obj, "Product"),
                    Version = BoardFacts.FirmwareString(StringField(obj, "Version")),
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Board identity plus chipset, the board's memory slot count and the number of modules in use.
    /// </summary>
    private static MotherboardInfo? CollectMotherboardDetails(int? modulesInUse)
    {
        // No board identity means no details at all, even if chipset or slot data could be read.
        // Chipset and slot count each fail on their own and blank only that field.
        var baseBoard = CollectMotherboard();
        if (baseBoard is null) return null;
        return new MotherboardInfo
        {
            Manufacturer = baseBoard.Manufacturer,
            Model = baseBoard.Model,
            Version = baseBoard.Version,
            Chipset = SafeQuery(ReadChipset),
            MemorySlots = SafeValue(ReadMemorySlots),
            MemorySlotsUsed = modulesInUse,
        };
    }

    /// <summary>
    /// Chipset name derived from the names of the System-class PnP devices.
    /// </summary>
    private static string? ReadChipset()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name FROM Win32_PnPEntity WHERE PNPClass = 'System'");
        var names = new List<string?>();
        foreach (var obj in searcher.Get())
        {
            using (obj) names.Add(StringField(obj, "Name"));
        }
        return BoardFacts.ChipsetFromDeviceNames(names);
    }

    private static int? ReadMemorySlots()
    {
        using var searcher = new ManagementObjectSearcher("SELECT Use, MemoryDevices FROM Win32_PhysicalMemoryArray");
        var arrays = new List<(int? Use, int? Devices)>();
        foreach (var obj in searcher.Get())
        {
            using (obj) arrays.Add((IntField(obj, "Use"), IntField(obj, "MemoryDevices")));
        }
        return BoardFacts.MemorySlotCount(arrays);
    }

    private static BiosInfo? CollectBios()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                return new BiosInfo
                {
                    Manufacturer = StringField(obj, "Manufacturer"),
                    Version = StringField(obj, "SMBIOSBIOSVersion"),
                    ReleaseDate = BoardFacts.BiosDateIso(StringField(obj, "ReleaseDate")),
                };
            }
        }
        return null;
    }

    /// <summary>
    /// Firmware identity plus Secure Boot state.
    /// </summary>
    private static BiosInfo? CollectBiosDetails()
    {
        var baseBios = CollectBios();
        if (baseBios is null) return null;
        return new BiosInfo
        {
            Manufacturer = baseBios.Manufacturer,
            Version = baseBios.Version,
            ReleaseDate = baseBios.ReleaseDate,
            SecureBoot = SafeQuery(ReadSecureBoot),
        };
    }

    private static string? ReadSecureBoot()
    {
        using var servicing = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        // Only a DWORD counts; any other value type is treated as unknown.
        int? enabled = servicing?.GetValue("UEFISecureBootEnabled") is int value ? value : null;
        int? pe = null;
        // PEFirmwareType is read only when the SecureBoot\State key is absent, and key presence is
        // passed on alongside the values.
        if (servicing is null)
        {
            using var control = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control");
            pe = control?.GetValue("PEFirmwareType") is int value2 ? value2 : null;
        }
        return BoardFacts.SecureBootState(servicing is not null, enabled, pe);
    }

    private static MemoryModuleInfo[] CollectMemory()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, FormFactor, DeviceLocator, BankLabel FROM Win32_PhysicalMemory");
        var list = new List<MemoryModuleInfo>();
        var bankLabels = new List<string?>();
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                // Capacity is a 64-bit byte-count, usually exposed by WMI as ulong, sometimes as a string.
                ulong? capacityBytes = null;
                var raw = obj["Capacity"];
                if (raw is ulong ul) capacityBytes = ul;
                else if (raw is string s && ulong.TryParse(s, out var parsed)) capacityBytes = parsed;
                // ConfiguredClockSpeed is the running rate; Speed is the module's JEDEC base. When
                // they differ the user has an XMP/DOCP profile active and should see both — the
                // configured one is what the machine is actually getting.
                var configured = IntField(obj, "ConfiguredClockSpeed");
                var jedec = IntField(obj, "Speed");
                // Falls back to Speed when ConfiguredClockSpeed is missing.
                var runs = configured ?? jedec;
                int? jedecBase = null;
                // SpeedJedecMhz is set only when both rates are known and differ. Configured 3200
                // with Speed 2133 gives SpeedMhz 3200 and SpeedJedecMhz 2133, while equal rates
                // leave it null.
                if (configured.HasValue && jedec.HasValue && configured.Value != jedec.Value) jedecBase = jedec;
                list.Add(new MemoryModuleInfo
                {
                    Manufacturer = StringField(obj, "Manufacturer"),
                    // Write-time trim: " F4-3200C16D-16GTZR" vs "F4-3200C16D-16GTZR" would otherwise
                    // look like a different kit.
                    PartNumber = StringField(obj, "PartNumber")?.Trim(),
                    CapacityMb = capacityBytes is { } cb ? (long?)(cb / 1048576) : null,
                    SpeedMhz = runs,
                    SpeedJedecMhz = jedecBase,
                    Slot = StringField(obj, "DeviceLocator"),
                    FormFactor = FormFactorLabel(IntField(obj, "FormFactor")),
                });
                // bankLabels must stay index-aligned with list, one entry per module added,
                // because DisambiguateSlots pairs slots and bank labels by position.
                bankLabels.Add(StringField(obj, "BankLabel"));
            }
        }
        var disambiguated = DisambiguateSlots(list.Select(m => m.Slot).ToArray(), bankLabels.ToArray());
        for (var i = 0; i < list.Count; i++)
        {
            // DisambiguateSlots returns a clone, so untouched entries are the very same string
            // instances and only relabelled modules fail ReferenceEquals and get rebuilt. The
            // rebuild copies MemoryModuleInfo field by field, so any property added to that type
            // must also be copied here or it is dropped for relabelled modules.
            if (!ReferenceEquals(disambiguated[i], list[i].Slot))
            {
                var module = list[i];
                list[i] = new MemoryModuleInfo
                {
                    Manufacturer = module.Manufacturer,
                    PartNumber = module.PartNumber,
                    CapacityMb = module.CapacityMb,
                    SpeedMhz = module.SpeedMhz,
                    SpeedJedecMhz = module.SpeedJedecMhz,
                    Slot = disambiguated[i],
                    FormFactor = module.FormFactor,
                };
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Give distinct display labels to slots whose <c>DeviceLocator</c> repeats.
    /// <para>
    /// Some SMBIOS implementations number their locators per-channel rather than per-slot, reporting
    /// every DIMM as e.g. <c>ChannelA-DIMM0</c> and leaving the sticks indistinguishable.
    /// </para>
    /// <para>
    /// Where the <c>BankLabel</c>s of the repeated locator are all present and distinct, they are
    /// appended, matched by position: <c>ChannelA-DIMM0 (BANK 0)</c>. Otherwise the repeats are
    /// suffixed <c>(slot 0)</c>, <c>(slot 1)</c>… in order of occurrence.
    /// </para>
    /// </summary>
    public static string[] DisambiguateSlots(string[] slots, string[] bankLabels)
    {
        // Cloned so the caller's array is never modified. Null or empty locators are never grouped
        // and pass through unchanged.
        var result = (string[])slots.Clone();
        // Grouping ignores case, so "DIMM0" and "dimm0" count as repeats. Each label keeps its own
        // original spelling.
        var byLocator = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < slots.Length; i++)
        {
            if (string.IsNullOrEmpty(slots[i])) continue;
            if (!byLocator.TryGetValue(slots[i], out var all)) byLocator[slots[i]] = all = new List<int>();
            all.Add(i);
        }
        foreach (var all in byLocator.Values.Where(l => l.Count >= 2))
        {
            // A bankLabels array shorter than slots counts as a missing label, which forces the
            // numeric suffix for that group.
            var orders = all.Select(i => i < bankLabels.Length ? bankLabels[i]?.Trim() : null).ToArray();
            var useBankLabels = orders.All(o => !string.IsNullOrEmpty(o))
                       && orders.Distinct(StringComparer.OrdinalIgnoreCase).Count() == orders.Length;
            for (var i = 0; i < all.Count; i++)
            {
                // i is the position within the repeated group, not the module index. Two
                // "ChannelA-DIMM0" entries with banks "BANK 0" and "BANK 2" become "ChannelA-DIMM0
                // (BANK 0)" and "ChannelA-DIMM0 (BANK 2)". With "BANK 0" twice, they become "(slot
                // 0)" and "(slot 1)".
                result[all[i]] = useBankLabels ? $"{slots[all[i]]} ({orders[i]})" : $"{slots[all[i]]} (slot {i})";
            }
        }
        return result;
    }

    private static StorageDeviceInfo[] CollectStorage()
    {
        // MSFT_PhysicalDisk (storage namespace) gives true media-type + bus-type — Win32_DiskDrive's
        // MediaType is a vendor-string free-form field nobody trusts. Falls through to Win32_DiskDrive
        // if the storage namespace is unreachable on an unusual install.
        var list = new List<StorageDeviceInfo>();
        try
        {
            var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
            scope.Connect();
            using var searcher = new ManagementObjectSearcher(scope,
                new ObjectQuery("SELECT FriendlyName, Size, MediaType, BusType FROM MSFT_PhysicalDisk"));
            foreach (var obj in searcher.Get())
            {
                using (obj)
                {
                    long? sizeBytes = null;
                    var raw = obj["Size"];
                    if (raw is ulong u) sizeBytes = (long)u;
                    else if (raw is string s && long.TryParse(s, out var p)) sizeBytes = p;
                    var friendly = StringField(obj, "FriendlyName");
                    var mediaType = MapPhysicalDiskMediaType(IntField(obj, "MediaType"));
                    var busType = MapPhysicalDiskBusType(IntField(obj, "BusType"));
                    // Inference only runs for unspecified or unmapped codes; a mapped HDD, SSD or
                    // SCM reading is never overridden. If inference finds nothing, the
                    // "Unspecified" or "Unknown" label is kept.
                    if (mediaType is null or "Unspecified" or "Unknown")
                    {
                        mediaType = InferMediaTypeFromModel(friendly, busType) ?? mediaType;
                    }
                    list.Add(new StorageDeviceInfo
                    {
                        Model = friendly,
                        SizeGb = sizeBytes is { } b ? Math.Round(b / 1e9, 1) : null,
                        MediaType = mediaType,   // "SSD" / "HDD" / "SCM" / null
                        InterfaceType = busType, // "NVMe" / "SATA" / "USB" / null
                    });
                }
            }
            // An empty result from the storage namespace also falls through to Win32_DiskDrive.
            if (list.Count > 0) return list.ToArray();
        }
        catch (Exception ex)
        {
            s_log.LogInformation("[system-info] MSFT_PhysicalDisk failed, falling back to Win32_DiskDrive: {Type}: {Message}", ex.GetType().Name, ex.Message);
        }

        using var fallback = new ManagementObjectSearcher(
            "SELECT Model, Size, MediaType, InterfaceType FROM Win32_DiskDrive");
        foreach (var obj in fallback.Get())
        {
            using (obj)
            {
                long? sizeBytes = null;
                var raw = obj["Size"];
                if (raw is ulong u) sizeBytes = (long)u;
                else if (raw is string s && long.TryParse(s, out var p)) sizeBytes = p;
                list.Add(new StorageDeviceInfo
                {
                    Model = StringField(obj, "Model"),
                    SizeGb = sizeBytes is { } b ? Math.Round(b / 1e9, 1) : null,
                    MediaType = StringField(obj, "MediaType"),
                    InterfaceType = StringField(obj, "InterfaceType"),
                });
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Best-effort inference when <c>MSFT_PhysicalDisk.MediaType</c> came back unspecified or
    /// unmapped.
    ///
    /// Two halves: <c>InterfaceType="NVMe"</c> is treated as an SSD; otherwise fall back to a small
    /// keyword table of model names. Return null when neither hint lands — "unknown" is better than
    /// a wrong SSD/HDD reading.
    /// </summary>
    private static string? InferMediaTypeFromModel(string? model, string? busType)
    {
        // An NVMe bus decides the answer before the model name is consulted. Among keywords, the
        // SSD terms are tested before the HDD terms, so a name containing both reads as SSD.
        if (string.Equals(busType, "NVMe", StringComparison.OrdinalIgnoreCase)) return "SSD";
        if (string.IsNullOrWhiteSpace(model)) return null;
        var lower = model.ToLowerInvariant();
        if (lower.Contains("ssd") || lower.Contains("solid state") || lower.Contains("nvme")) return "SSD";
        if (lower.Contains("hdd") || lower.Contains("hard drive") || lower.Contains("hard disk")) return "HDD";
        // Well-known consumer-line NVMe and SATA SSD model families. Extend rather than aim for an
        // exhaustive list, since the MSFT_PhysicalDisk signal is usually correct for anything other
        // than the Unspecified sentinel.
        if (lower.Contains("samsung 970") || lower.Contains("samsung 980") || lower.Contains("samsung 990")) return "SSD";
        if (lower.Contains("wd black sn") || lower.Contains("wd blue sn") || lower.Contains("wd_black sn")) return "SSD";
        if (lower.Contains("crucial mx") || lower.Contains("crucial p") || lower.Contains("crucial t")) return "SSD";
        if (lower.Contains("corsair mp") || lower.Contains("corsair force")) return "SSD";
        return null;
    }

    private static string? MapPhysicalDiskMediaType(int? code) => code switch
    {
        0 => "Unspecified",
        3 => "HDD",
        4 => "SSD",
        5 => "SCM",
        _ => null,
    };

    private static string? MapPhysicalDiskBusType(int? code) => code switch
    {
        1 => "SCSI",
        2 => "ATAPI",
        3 => "ATA",
        4 => "1394",
        5 => "SSA",
        6 => "Fibre Channel",
        7 => "USB",
        8 => "RAID",
        9 => "iSCSI",
        10 => "SAS",
        11 => "SATA",
        12 => "SD",
        13 => "MMC",
        14 => "Virtual",
        15 => "File-backed Virtual",
        16 => "Storage Spaces",
        17 => "NVMe",
        18 => "Microsoft Reserved",
        _ => null,
    };

    private static NetworkAdapterInfo[] CollectNetwork()
    {
        // Skip virtual/tunnel adapters at the source — Hyper-V (vEthernet), VMware host-only/NAT,
        // VirtualBox bridged, WireGuard/OpenVPN/Tailscale/ZeroTier/NordVPN TAP-Windows6. These add
        // rows of visual clutter and the user almost never wants them when surveying a
        // workstation's network identity.
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, NetConnectionID, MACAddress, AdapterType, Speed FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE AND NetEnabled=TRUE");
        var list = new List<NetworkAdapterInfo>();
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                long? speedBps = null;
                var raw = obj["Speed"];
                if (raw is ulong u) speedBps = (long)u;
                var description = StringField(obj, "Name");
                var classification = ClassifyNetworkAdapter(description);
                if (classification == "virtual" || classification == "tunnel") continue;
                list.Add(new NetworkAdapterInfo
                {
                    Name = StringField(obj, "NetConnectionID") ?? description,
                    Description = description,
                    MacAddress = StringField(obj, "MACAddress"),
                    SpeedMbps = speedBps is { } b ? (long?)(b / 1_000_000) : null,
                    AdapterType = StringField(obj, "AdapterType"),
                    Classification = classification,
                });
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Classify a network adapter by description. Conservative substring match on the strings
    /// that virtualisers and VPN installers actually use; anything not matched is treated as
    /// physical.
    /// </summary>
    private static string ClassifyNetworkAdapter(string? description)
    {
        if (string.IsNullOrWhiteSpace(description)) return "physical";
        var lower = description.ToLowerInvariant();
        // Hyper-V / WSL virtual switches.
        if (lower.Contains("hyper-v") || lower.Contains("vethernet") || lower.Contains("virtual switch")
            || lower.Contains("vmware") || lower.Contains("virtualbox"))
            return "virtual";
        // VPN / overlay tunnel adapters.
        if (lower.Contains("wireguard") || lower.Contains("openvpn") || lower.Contains("tap-windows")
            || lower.Contains("tailscale") || lower.Contains("zerotier") || lower.Contains("nordvpn")
            || lower.Contains("expressvpn") || lower.Contains("tunnel adapter"))
            return "tunnel";
        // Windows's own loopback (normally filtered upstream by PhysicalAdapter=TRUE but kept here
        // for completeness).
        if (lower.Contains("loopback")) return "loopback";
        return "physical";
    }

    private static AudioDeviceInfo[] CollectAudio()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, Manufacturer FROM Win32_SoundDevice WHERE Status='OK'");
        var list = new List<AudioDeviceInfo>();
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                list.Add(new AudioDeviceInfo
                {
                    Name = StringField(obj, "Name"),
                    Manufacturer = StringField(obj, "Manufacturer"),
                });
            }
        }
        return list.ToArray();
    }

    // ---- Startup launchers (StartupApproved-aware) -----------------------
    // We pull from Win32_StartupCommand and join against the user's and HKLM StartupApproved
    // values to mark each row Enabled or Disabled. The display name comes from the binary's
    // FileDescription (or ProductName, then file name); the publisher from its CompanyName.

    private static StartupAppInfo[] CollectStartup(string? clientUserSid)
    {
        // Built once per collection, before enumerating commands, so every row is judged against
        // the same map.
        var approved = BuildStartupApprovedMap(clientUserSid);

        using var searcher = new ManagementObjectSearcher(
            "SELECT Name, Command, Location, User FROM Win32_StartupCommand");
        var list = new List<StartupAppInfo>();
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                var name = StringField(obj, "Name");
                var cmd = StringField(obj, "Command");
                var exePath = ParseExecutablePath(cmd);
                var (displayName, publisher) = ReadExeVersionInfo(exePath);
                var friendly = displayName ?? (exePath is not null ? System.IO.Path.GetFileNameWithoutExtension(exePath) : null);
                list.Add(new StartupAppInfo
                {
                    Name = name,
                    DisplayName = friendly,
                    Publisher = publisher,
                    Command = cmd,
                    Location = StringField(obj, "Location"),
                    User = StringField(obj, "User"),
                    Enabled = IsStartupEnabled(name, approved),
                });
            }
        }
        // Sorted case-insensitively by display name, then Name, then empty, so rows without any
        // name sort first.
        return list.OrderBy(a => a.DisplayName ?? a.Name ?? "", StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Read every StartupApproved value under the user's hive and HKLM into a flat
    /// <c>{Name: enabled}</c> map. Bit 0 of a value's first byte set means disabled.
    /// </summary>
    private static Dictionary<string, bool> BuildStartupApprovedMap(string? clientUserSid)
    {
        var map = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var subKeys = new[] { "Run", "Run32", "StartupFolder" };
        foreach (var sub in subKeys)
        {
            try
            {
                // When we know the interactive user's SID, read THEIR StartupApproved values out of
                // the HKEY_USERS hive. HKEY_CURRENT_USER under LocalSystem is the service account's
                // own hive, not the user's.
                using var k = clientUserSid is null
                    ? Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + sub)
                    : Registry.Users.OpenSubKey($@"{clientUserSid}\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\{sub}");
                ReadApprovedValues(k, map);
            }
            catch { }
        }
        // The user's hive is read before HKLM, and ReadApprovedValues skips names already present,
        // so this ordering is what makes the user's setting win. Within one hive the first of Run,
        // Run32 and StartupFolder to hold a name wins.
        foreach (var sub in subKeys)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\" + sub);
                ReadApprovedValues(k, map);
            }
            catch { }
        }
        return map;
    }

    private static void ReadApprovedValues(RegistryKey? key, Dictionary<string, bool> map)
    {
        if (key is null) return;
        foreach (var valueName in key.GetValueNames())
        {
            // First writer wins. Reversing the hive loops or switching to overwrite would let HKLM
            // override the user's choice.
            if (map.ContainsKey(valueName)) continue;  // the user's hive takes precedence over HKLM
            var bytes = key.GetValue(valueName) as byte[];
            if (bytes is null || bytes.Length == 0) continue;
            // Bit 0 of the first byte: 1 = disabled, 0 = enabled.
            map[valueName] = (bytes[0] & 0x01) == 0;
        }
    }

    private static bool IsStartupEnabled(string? name, Dictionary<string, bool> approved)
    {
        // The exact name is tried first, then the ".lnk" form used by startup-folder entries.
        if (string.IsNullOrEmpty(name)) return true;  // no name = can't tell; assume enabled
        if (approved.TryGetValue(name, out var enabled)) return enabled;
        // Startup-folder entries are keyed with the ".lnk" suffix.
        if (approved.TryGetValue(name + ".lnk", out var enabledLnk)) return enabledLnk;
        // Absent = enabled by default.
        return true;
    }

    /// <summary>
    /// Pull the executable path out of a Win32_StartupCommand <c>Command</c> string. Strips
    /// quotes, removes arguments, expands <c>%ENV%</c> references. True shell-quoting rules are
    /// fiendish, but startup entries are nearly always flat paths.
    /// </summary>
    private static string? ParseExecutablePath(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        var s = command.Trim();
        // Command may be quoted.
        if (s.StartsWith("\""))
        {
            // Only the text between the first two quotes is used; arguments after the closing
            // quote are dropped.
            var endQuote = s.IndexOf('"', 1);
            if (endQuote > 0) return Environment.ExpandEnvironmentVariables(s.Substring(1, endQuote - 1));
        }
        // Otherwise the exe is the shortest leading run of tokens (split on spaces) that is an existing file.
        var expanded = Environment.ExpandEnvironmentVariables(s);
        // Covers an unquoted path containing spaces with no arguments.
        if (File.Exists(expanded)) return expanded;
        var parts = s.Split(' ');
        var accumulated = "";
        // Spaces are added back one token at a time. For C:\Program Files\App\app.exe --min it
        // tries "C:\Program", then "C:\Program Files\App\app.exe", which exists and is returned.
        foreach (var part in parts)
        {
            accumulated = accumulated.Length == 0 ? part : accumulated + " " + part;
            var cand = Environment.ExpandEnvironmentVariables(accumulated);
            if (File.Exists(cand)) return cand;
        }
        // When nothing exists, the first token is returned anyway. ReadExeVersionInfo then yields
        // nulls and the display name falls back to this token's file name.
        return Environment.ExpandEnvironmentVariables(parts[0]);
    }

    /// <summary>
    /// Return (DisplayName, Publisher) from the binary's version info. Returns nulls if the binary
    /// can't be reached or is a generic host (rundll32, regsvr32) whose FileDescription says
    /// nothing about the actual product.
    /// </summary>
    private static (string? displayName, string? publisher) ReadExeVersionInfo(string? exePath)
    {
        // The existence check is repeated because ParseExecutablePath can return a path that does
        // not exist.
        if (string.IsNullOrWhiteSpace(exePath) || !System.IO.File.Exists(exePath)) return (null, null);
        var fileName = System.IO.Path.GetFileNameWithoutExtension(exePath);
        // For these hosts the display name falls back to the file name, e.g. "rundll32".
        if (fileName.Equals("rundll32", StringComparison.OrdinalIgnoreCase)
            || fileName.Equals("regsvr32", StringComparison.OrdinalIgnoreCase))
            return (null, null);
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            // FileDescription is preferred, with ProductName used only when it is blank.
            var description = CleanField(info.FileDescription) ?? CleanField(info.ProductName);
            return (description, CleanField(info.CompanyName));
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Trims a version-info field; blank becomes null.
    /// </summary>
    private static string? CleanField(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// One Win32_OperatingSystem row. Caption reads like "Microsoft Windows 11 Pro" and is the
    /// human-quotable version; Version + BuildNumber are the precise build markers a troubleshooter
    /// quotes when chasing version-specific behaviour; Architecture is the platform bitness.
    /// </summary>
    private static OsInfo? CollectOs()
    {
        using var searcher = new ManagementObjectSearcher(
            "SELECT Caption, Version, BuildNumber, OSArchitecture FROM Win32_OperatingSystem");
        foreach (var obj in searcher.Get())
        {
            using (obj)
            {
                // Only the first Win32_OperatingSystem row is used.
                return new OsInfo
                {
                    Name = StringField(obj, "Caption"),
                    Version = StringField(obj, "Version"),
                    Build = StringField(obj, "BuildNumber"),
                    Architecture = StringField(obj, "OSArchitecture"),
                };
            }
        }
        return null;
    }

    private static string? StringField(ManagementBaseObject obj, string field)
    {
        var raw = obj[field];
        if (raw is null) return null;
        var s = raw.ToString();
        // Any non-null value is converted to text, trimmed, and whitespace-only becomes null.
        return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }

    private static int? IntField(ManagementBaseObject obj, string field)
    {
        var raw = obj[field];
        // Accepts the integer widths WMI returns for these properties and numeric strings;
        // anything else is null.
        return raw switch
        {
            uint u => (int)u,
            int i => i,
            ushort us => us,
            short s => s,
            ulong ul => (int)ul,
            long l => (int)l,
            string str when int.TryParse(str, out var parsed) => parsed,
            _ => null,
        };
    }

    /// <summary>
    /// Codes other than these three give null rather than a label.
    /// </summary>
    private static string? FormFactorLabel(int? code) => code switch
    {
        8 => "DIMM",
        12 => "SODIMM",
        13 => "Row of Chips",
        _ => null,
    };
}
