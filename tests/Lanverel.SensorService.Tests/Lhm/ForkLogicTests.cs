/*
 * Tests self-contained logic in the hardware library: the pin budget read from an environment
 * string and its per-pass counters, the EC-RAM decoder fed hand-built sensor and config blocks,
 * sequence expansion rules, chip coverage, the Super I/O inventory, and a full Computer open that
 * reads CPU, GPU and chip data. Sensors and Config build the byte blocks the decoder tests share,
 * so a register changed there moves several assertions at once. CorePinBudget and SuperIoInventory
 * are used through static members, so what one test records can be seen by another in the same
 * process.
 */
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.Hardware.Cpu;
using LibreHardwareMonitor.Hardware.Motherboard.Lpc;
using Xunit;

namespace Lanverel.SensorService.Tests.LhmFork;

/// <summary>The fork's own logic in 001: pin budget, GPU fast lane, EC-RAM decode and sequences,
/// thermal target, Super I/O inventory and pin settings. Apart from the all-core loads of other
/// tests (DataRoot runs alone), as the fast lane's verdict is timed on the clock.</summary>
[Collection("DataRoot")]
public sealed class ForkLogicTests
{
    /// <summary>
    /// Text that is not a number and negatives fall back to 250; other values are clamped to 1
    /// through 10000, so 0.5 gives 1 and 50000 gives 10000.
    /// </summary>
    [Theory]
    [InlineData("abc", 250.0)]
    [InlineData("-5", 250.0)]
    [InlineData("0.5", 1.0)]
    [InlineData("120", 120.0)]
    [InlineData("50000", 10000.0)]
    public void PinBudgetComesFromTheEnvironmentClamped(string? env, double expected) =>
        Assert.Equal(expected, CorePinBudget.ResolveBudget(env));

    [Fact]
    public void PassTripsOncePinWaitsPassTheBudgetAndThenRefuses()
    {
        // With no pass begun, EndPass hands back the shared None report.
        Assert.Same(CorePinReport.None, CorePinBudget.EndPass());

        // With a budget of 100, the first pin waits 60, still under budget, so reads go on; the
        // second adds 50 for 110, past 100, so the next TryBeginPin is refused and RefuseRead
        // counts a refused read.
        CorePinBudget.BeginPass(100);
        Assert.True(CorePinBudget.TryBeginPin());
        CorePinBudget.EndPin(60);
        CorePinBudget.LeavePin();
        Assert.False(CorePinBudget.ReadsRefused);
        Assert.True(CorePinBudget.TryBeginPin());
        CorePinBudget.EndPin(50);
        CorePinBudget.LeavePin();
        Assert.False(CorePinBudget.TryBeginPin());
        Assert.True(CorePinBudget.RefuseRead());
        CorePinBudget.RecordDriverCall(3);

        CorePinReport report = CorePinBudget.EndPass();
        // Of the expected fields, 2 and 110 match the two pins and their 60 + 50 wait, 3 the
        // driver calls and 100 the budget.
        Assert.Equal(new CorePinReport(2, 110, 60, 1, 1, 1, 3, 100, true), report);
        Assert.Contains("tripped", report.Describe());
        // EndPass lifts the refusal, so the next pass starts reading again.
        Assert.False(CorePinBudget.ReadsRefused);
    }

    /// <summary>A sensor block whose bytes are all the same is no reading.</summary>
    [Fact]
    public void UniformSensorBlockIsWithheldWhole()
    {
        // A block of 0x68 equal bytes counts as uniform, so every voltage is withheld as
        // unreadable and no fan layout is chosen.
        EcRamPass pass = EcRamReader.Decode("NCT6687D", 0xA20, new byte[0x68], Config(monitoring: true));
        Assert.All(pass.VoltagesWithheld, w => Assert.Equal(EcRamWithheld.ChipUnreadable, w));
        Assert.Equal(EcRamFanMap.Unknown, pass.FanMap);
    }

    [Fact]
    public void MonitoringOffWithholdsEveryReading()
    {
        EcRamPass pass = EcRamReader.Decode("NCT6687D", 0xA20, Sensors(), Config(monitoring: false));
        Assert.All(pass.FansWithheld, w => Assert.Equal(EcRamWithheld.MonitoringOff, w));
        Assert.All(pass.Voltages, v => Assert.Null(v));
    }

    [Fact]
    public void ClassicPassDecodesVoltsDegreesRpmAndDuty()
    {
        EcRamPass pass = EcRamReader.Decode("NCT6687D", 0xA20, Sensors(), Config(monitoring: true), 0x01, 0x00);

        Assert.Equal(EcRamFanMap.Classic, pass.FanMap);
        Assert.Equal(14.424f, pass.Voltages[0]!.Value, 3);      // 0x4B20 on the 12 V slot
        Assert.Equal(45.5f, pass.Temperatures[0]);               // 0x2D, half degree set
        Assert.Equal(1000f, pass.Fans[0]);                       // 0x03E8
        Assert.Null(pass.Fans[1]);                               // 0xFFFF: no speed
        Assert.Equal(100f, pass.Controls[0]);                    // 0xFF
        // Slot 7 is read from register 0x13A, which Sensors fills with 0x4B00, and is not withheld
        // because Config gives every input its own rail.
        Assert.Equal(EcRamWithheld.None, pass.VoltagesWithheld[7]);
        Assert.Equal((ushort)0x13A, pass.VoltageRegistersRead[7]);
    }

    [Fact]
    public void RailRoutedToNoInputIsWithheldAsSourceDiffers()
    {
        byte[] config = Config(monitoring: true);
        // Index 0x1BB - 0x180 + 2 = 0x3D holds rail 0x61 + 2 = 0x63 in Config; clearing it leaves
        // that rail unrouted, and slot 7 must lose its reading.
        config[0x1BB - 0x180 + 2] = 0x00;                        // rail 0x63 routed nowhere
        EcRamPass pass = EcRamReader.Decode("NCT6687D", 0xA20, Sensors(), config);
        Assert.Equal(EcRamWithheld.VoltageSourceDiffers, pass.VoltagesWithheld[7]);
        Assert.Null(pass.Voltages[7]);
    }

    [Theory]
    [InlineData(0x148, -1, EcRamFanMap.Classic)]
    [InlineData(0x152, -1, EcRamFanMap.Series800)]
    [InlineData(0x148, 0x152, EcRamFanMap.Unknown)]
    [InlineData(-1, -1, EcRamFanMap.Unknown)]
    public void FanMapIsJudgedByTachsOnlyOneLayoutHas(int liveA, int liveB, EcRamFanMap expected)
    {
        // Each live register gets 0x80 in its word's low byte: 0x148 lands at index 0x148 - 0x140
        // + 1 = 9, 0x152 at 0x13, and -1 is skipped. A tach only one layout has picks that layout,
        // while both or neither give Unknown.
        byte[] tachs = new byte[0x20];
        foreach (int register in new[] { liveA, liveB }.Where(r => r > 0))
            tachs[register - 0x140 + 1] = 0x80;
        Assert.Equal(expected, EcRamReader.SelectFanMap(tachs));
    }

    [Fact]
    public void ClassicTakeExpandsDutyRegisterAndChannelBit()
    {
        // Sized by StepMax so any expansion fits; the take on channel 2 expands to seven steps and
        // also sets the enable bit.
        EcRamStep[] steps = new EcRamStep[EcRamSequenceRules.StepMax];
        Assert.True(EcRamSequences.BuiltIn.TryExpand(EcRamFanMap.Classic, EcRamSequenceOp.Take, 2, 0x80, 0x00, 0x00,
            steps, out int count, out string? why, true), why);
        Assert.Equal(7, count);
        Assert.True(EcRamSequences.BuiltIn.TakeSetsEnable(EcRamFanMap.Classic, 2));
    }

    /// <summary>
    /// Index 1 on the classic map and index 0 on the 800-series map have no duty register, SetDuty
    /// is refused when the last argument is false, and an unknown map cannot be expanded at all.
    /// </summary>
    [Theory]
    [InlineData(EcRamFanMap.Classic, EcRamSequenceOp.Take, 1, true, "no duty register")]    // the pump's index
    [InlineData(EcRamFanMap.Series800, EcRamSequenceOp.Take, 0, true, "no duty register")]
    [InlineData(EcRamFanMap.Classic, EcRamSequenceOp.SetDuty, 2, false, "request verb")]
    [InlineData(EcRamFanMap.Unknown, EcRamSequenceOp.Take, 2, true, "not known")]
    public void ExpansionRefusesWhatTheChannelOrDriverCannotTake(EcRamFanMap map, EcRamSequenceOp op, int index, bool request, string reason)
    {
        EcRamStep[] steps = new EcRamStep[EcRamSequenceRules.StepMax];
        Assert.False(EcRamSequences.BuiltIn.TryExpand(map, op, index, 0x80, 0x00, 0x00, steps, out _, out string? why, request));
        Assert.Contains(reason, why);
    }

    /// <summary>
    /// ITE chips and the listed Nuvoton derivatives are covered, while NCT6687D, the chip the
    /// EC-RAM tests decode, and W83627DHG are not.
    /// </summary>
    [Theory]
    [InlineData("IT8688E", true)]
    [InlineData("NCT6796DR", true)]
    [InlineData("NCT6687D", false)]
    [InlineData("W83627DHG", false)]
    public void PinSettingsCoverIteAndKnownNuvotonDerivatives(string chip, bool covered) =>
        Assert.Equal(covered, FanPinSettings.Covers(chip));

    [Fact]
    public void InventoryKeepsOneEntryPerChipAndTruncatesUnknownIds()
    {
        // Recording the same chip at the same base twice must leave one entry; the unrecognised id
        // 0x1_0723 is kept as its low 16 bits, 0x0723.
        SuperIoInventory.Record(Chip.NCT6799D, 0x290, 0x4E);
        SuperIoInventory.Record(Chip.NCT6799D, 0x290, 0x4E);
        SuperIoInventory.RecordUnrecognised("Fintek", 0x1_0723, 0x4E);

        Assert.Single(SuperIoInventory.Chips, c => c.Chip == "NCT6799D" && c.Base == 0x290);
        Assert.Contains(SuperIoInventory.NotRecognised, u => u.Vendor == "Fintek" && u.ChipId == 0x0723);
    }

    /// <summary>The stand-in machine file's PC: an Intel CPU, a GPU whose power call is slow, an ITE chip.</summary>
    [Fact]
    public void MachineFileCpuGpuAndChipGiveTargetSlowCallsAndPinBytes()
    {
        var computer = new Computer { IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true, IsStorageEnabled = true };
        // Close runs in finally, so a failed assertion still closes the Computer.
        computer.Open();
        try
        {
            IHardware cpu = computer.Hardware.First(h => h.HardwareType == HardwareType.Cpu);
            // The CPU's target comes from the MSR source with 100; storage hardware has no thermal
            // target at all.
            Assert.Equal(new CpuThermalTarget(ThermalTargetSource.Msr, 100, 0), CpuThermalTarget.Of(cpu));
            Assert.Null(CpuThermalTarget.Of(computer.Hardware.First(h => h.HardwareType == HardwareType.Storage)));

            IHardware gpu = computer.Hardware.First(h => h.HardwareType == HardwareType.GpuNvidia);
            var slowed = GpuFastLane.SlowedCalls(gpu).ToArray();
            Assert.Equal(FastLaneCall.Power, Assert.Single(slowed).Call);
            // Only the GPU's power call is slowed, and its time must exceed SlowCallMs; no CPU
            // call is slowed.
            Assert.True(slowed[0].Ms > GpuFastLane.SlowCallMs);
            Assert.Empty(GpuFastLane.SlowedCalls(cpu));

            // ReadOnce(500) must report Read, after which the IT8688E entry carries 0x70 in
            // Monitor13.
            Assert.Equal(FanPinReadOutcome.Read, FanPinSettings.ReadOnce(500));
            IteFanPinRead ite = Assert.Single(FanPinSettings.Ite, r => r.Chip == "IT8688E");
            Assert.Equal(0x70, ite.Monitor13);
        }
        finally
        {
            computer.Close();
        }
    }

    /// <summary>A sensor block at 0x100 with readings on the classic layout.</summary>
    private static byte[] Sensors()
    {
        // Starts from 0x68 zero bytes; Word writes the high byte then the low byte at register -
        // 0x100, so 0x120 fills indices 0x20 and 0x21, 0x142 gets 0xFFFF for a fan with no speed,
        // and 0x160 gets one 0xFF duty byte.
        byte[] s = Enumerable.Range(0, 0x68).Select(i => (byte)0x00).ToArray();
        void Word(int register, byte high, byte low) { s[register - 0x100] = high; s[register - 0x100 + 1] = low; }
        Word(0x120, 0x4B, 0x20);
        Word(0x13A, 0x4B, 0x00);
        Word(0x100, 0x2D, 0x80);
        Word(0x140, 0x03, 0xE8);
        Word(0x142, 0xFF, 0xFF);
        Word(0x148, 0x02, 0x00);
        s[0x160 - 0x100] = 0xFF;
        return s;
    }

    /// <summary>A config block at 0x180: monitoring bit and every SIO input carrying its own rail.</summary>
    private static byte[] Config(bool monitoring)
    {
        // The block spans 0x50 bytes from 0x180: byte 0 carries the 0x80 monitoring flag, and
        // indices 0x3B to 0x3F, registers 0x1BB to 0x1BF, hold rails 0x61 to 0x65.
        byte[] c = new byte[0x50];
        c[0] = monitoring ? (byte)0x80 : (byte)0x00;
        for (int i = 0; i < 5; i++)
            c[0x1BB - 0x180 + i] = (byte)(0x61 + i);
        return c;
    }
}
