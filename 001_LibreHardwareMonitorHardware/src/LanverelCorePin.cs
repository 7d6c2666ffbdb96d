namespace LibreHardwareMonitor.Hardware;

using System;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using LibreHardwareMonitor.Interop;

/// <summary>
/// Thread pinning helpers with per-thread wait accounting: a pass opened by
/// <see cref="BeginPass"/> books every pin's wait against a budget and refuses
/// further pins once that budget is exceeded.
/// </summary>
public static class LanverelCorePin
{
        /// <summary>Environment variable that sets <see cref="DefaultBudgetMs"/> for the instance (milliseconds, accepts e.g. <c>400</c>).</summary>
        public const string BudgetEnvVar = "LANVEREL_CORE_PIN_BUDGET_MS";

        /// <summary>Fallback wait budget (ms) when the environment variable is unset or invalid.</summary>
        public const double DefaultBudgetMsValue = 250.0;

        /// <summary>Upper clamp for any wait budget (ms).</summary>
        public const double MaxBudgetMs = 10000.0;

        /// <summary>
        /// Wait budget (ms) taken from <see cref="BudgetEnvVar"/>, or
        /// <see cref="DefaultBudgetMsValue"/> when that is unset or invalid.
        /// </summary>
        public static readonly double DefaultBudgetMs = ResolveBudget(Environment.GetEnvironmentVariable(BudgetEnvVar));

        /// <summary>
        /// One thread's ledger of pins since <c>BeginPass</c>: how often it
        /// pinned, what it waited, and whether the wait budget tripped.
        /// </summary>
        private sealed class Pass
        {
            /// <summary>Maximum cumulative wait allowed before pinning is refused.</summary>
            public double BudgetMs;

            /// <summary>Completed pins booked in this pass.</summary>
            public int Pins;

            /// <summary>Cumulative ms spent waiting for the booked pins.</summary>
            public double WaitMs;

            /// <summary>Worst single-pin wait seen in the pass, ms.</summary>
            public double MaxWaitMs;

            /// <summary>Pins refused since the budget tripped.</summary>
            public int Skipped;

            /// <summary>Reads refused since the budget tripped.</summary>
            public int RefusedReads;

            /// <summary>Driver calls recorded during the pass.</summary>
            public int DriverCalls;

            /// <summary>Cumulative ms of the recorded driver calls.</summary>
            public double DriverMs;

            /// <summary>Budget exceeded — pins and reads are refused until the pass ends.</summary>
            public bool Tripped;
        }

        /// <summary>Win32 PROCESSOR_NUMBER: a processor Group plus its Number within that group (at most 64 per group).</summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESSOR_NUMBER
        {
            public ushort Group;
            public byte   Number;
            public byte   Reserved;
        }

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern void GetCurrentProcessorNumberEx(out PROCESSOR_NUMBER processorNumber);

        [DllImport("kernel32.dll")]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        private static extern uint GetActiveProcessorCount(ushort groupNumber);

        [ThreadStatic]
        private static Pass _pass;

        [ThreadStatic]
        private static bool _insidePin;

        // Prefix sum of active-processor counts per group, so a group-relative
        // processor can be converted to a single logical CPU index.
        private static int[] _groupOffsets;

        /// <summary>
        /// Resolves <paramref name="envValue"/> (the <see cref="BudgetEnvVar"/>
        /// contents, possibly null/garbage) to a clamped wait budget.
        /// </summary>
        public static double ResolveBudget(string envValue)
        {
            // An unparsable, NaN, zero or negative value falls back to the default; a positive one
            // is clamped, so "0.2" gives 1 and "50000" gives 10000.
            return double.TryParse(envValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double budget) && budget > 0.0
                       ? Math.Clamp(budget, MinBudgetMs, MaxBudgetMs)
                       : DefaultBudgetMsValue;
        }

        /// <summary>Lower clamp for any wait budget (ms).</summary>
        public const double MinBudgetMs = 1.0;

        /// <summary>
        /// Opens a wait-accounting pass for this thread with the given wait
        /// budget (clamped). Every pin until <see cref="EndPass"/> is booked
        /// against it; once the budget trips, pins are refused.
        /// </summary>
        public static void BeginPass(double budgetMs)
        {
            // A new pass replaces any open one on this thread, and its counts are lost without a
            // report.
            _pass          = new Pass { BudgetMs = Math.Clamp(budgetMs, MinBudgetMs, MaxBudgetMs) };
            // Resets the flag so a pin left open by an earlier pass cannot leak into this one.
            _insidePin = false;
        }

        /// <summary>
        /// Closes this thread's pass and returns what it recorded: pins and their
        /// waits, refused pins and reads, driver calls and their time, the budget
        /// and whether it tripped.
        /// </summary>
        public static CorePinReport EndPass()
        {
            Pass pass = _pass;
            // Clearing the slot first means a second EndPass on the same thread returns None
            // instead of repeating the report.
            _pass = null;

            return pass is not null
                       ? new CorePinReport(pass.Pins, pass.WaitMs, pass.MaxWaitMs,
                                           pass.Skipped, pass.RefusedReads,
                                           pass.DriverCalls, pass.DriverMs,
                                           pass.BudgetMs, pass.Tripped)
                       : CorePinReport.None;
        }

        /// <summary>
        /// True once the open pass has exceeded its wait budget. Always false
        /// with no pass open.
        /// </summary>
        public static bool ReadsRefused
        {
            get
            {
                Pass pass = _pass;
                // Null pattern check: with no pass on this thread, reads are never refused.
                return pass is { Tripped: true };
            }
        }

        /// <summary>Whether the calling thread is currently between <see cref="TryBeginPin"/> and <see cref="LeavePin"/>.</summary>
        internal static bool InsidePin => _insidePin;

        /// <summary>Returns false and counts a skipped pin once the open pass has tripped; otherwise marks the thread as inside a pin and returns true.</summary>
        internal static bool TryBeginPin()
        {
            // The pass already spent more than its wait budget: refuse instead
            // of pinning, without setting the inside-pin flag.
            Pass pass = _pass;
            // Only a tripped pass refuses; with no pass open every pin is allowed and nothing is
            // counted.
            if (pass is { Tripped: true })
            {
                pass.Skipped++;
                return false;
            }

            _insidePin = true;
            return true;
        }

        /// <summary>Books one completed pin's wait and trips the open pass once its cumulative wait exceeds the budget.</summary>
        internal static void EndPin(double waitMs)
        {
            Pass pass = _pass;
            // Waits outside a pass are dropped, not accumulated.
            if (pass is null)
            {
                return;
            }

            pass.Pins++;
            // The wait is booked before the trip check, so the pin that crosses the budget still
            // counts; e.g. budget 250 with waits 200 and 60 gives 260 and trips on the second pin.
            pass.WaitMs += waitMs;

            if (waitMs > pass.MaxWaitMs)
            {
                pass.MaxWaitMs = waitMs;
            }

            // Strictly greater: a cumulative wait exactly equal to the budget does not trip.
            if (pass.WaitMs > pass.BudgetMs)
            {
                pass.Tripped = true;
            }
        }

        /// <summary>Clears the <see cref="InsidePin"/> flag.</summary>
        internal static void LeavePin()
        {
            _insidePin = false;
        }

        /// <summary>True (and counts a refused read) once the open pass's budget tripped; false otherwise.</summary>
        internal static bool RefuseRead()
        {
            Pass pass = _pass;
            // Without an open pass, reads are never refused and nothing is counted.
            if (pass is not { Tripped: true })
            {
                return false;
            }

            pass.RefusedReads++;
            return true;
        }

        /// <summary>Books the wall time of one driver call in the open pass.</summary>
        internal static void RecordDriverCall(double ms)
        {
            Pass pass = _pass;
            // Driver timings outside a pass are discarded.
            if (pass is null)
            {
                return;
            }

            pass.DriverCalls++;
            pass.DriverMs += ms;
        }

        // Cumulative processor counts per group, computed once. Group count is
        // stable for the process lifetime and the offsets never need a refresh.
        private static int[] GroupOffsets()
        {
            // Unsynchronised lazy init: two threads may both compute the table, which is harmless
            // since they build the same array and the reference write is atomic.
            int[] offsets = _groupOffsets;
            if (offsets is not null)
            {
                return offsets;
            }

            // At least one group, so offsets[0] always exists even if the group count comes back
            // as zero.
            int groupCount = Math.Max(1, (int)Kernel32.GetActiveProcessorGroupCount());
            offsets = new int[groupCount];
            int total = 0;
            for (int g = 0; g < groupCount; g++)
            {
                // Offset of group g is the sum of the counts before it; e.g. counts 64 and 32 give
                // offsets 0 and 64.
                offsets[g] = total;
                total += (int)GetActiveProcessorCount((ushort)g);
            }

            _groupOffsets = offsets;
            return offsets;
        }

        /// <summary>
        /// Reduces a <see cref="GroupAffinity"/> to the first logical CPU index it
        /// names. Undefined, zero-mask or unknown-group affinities return null.
        /// </summary>
        public static int? ProcessorIndexOf(GroupAffinity affinity)
        {
            // A zero mask names no CPU, and TrailingZeroCount would return the bit width for it,
            // so it is rejected here.
            if (affinity == GroupAffinity.Undefined || affinity.Mask == 0)
            {
                return null;
            }

            int[] offsets = GroupOffsets();
            // A group beyond the table is unknown, so null is returned instead of an out-of-range
            // index.
            if (affinity.Group >= offsets.Length)
            {
                return null;
            }

            // Lowest set bit is the first CPU; e.g. group 1 with mask 0b1000 and offset 64 gives
            // 67.
            return offsets[affinity.Group] + BitOperations.TrailingZeroCount(affinity.Mask);
        }

        /// <summary>
        /// Logical CPU index the calling thread is running on right now (group-resolved,
        /// matching <see cref="ProcessorIndexOf"/>).
        /// </summary>
        public static int CurrentProcessorIndex()
        {
            GetCurrentProcessorNumberEx(out PROCESSOR_NUMBER processorNumber);

            int[] offsets = GroupOffsets();
            // An unknown group falls back to offset 0, so the result is then only the
            // group-relative number.
            int offset = processorNumber.Group < offsets.Length ? offsets[processorNumber.Group] : 0;

            return offset + processorNumber.Number;
        }

        /// <summary>
        /// Sets the calling thread's affinity to <paramref name="affinity"/> and returns
        /// the previous affinity so it can be passed back to <see cref="Unpin"/>.
        /// </summary>
        public static GroupAffinity Pin(GroupAffinity affinity)
        {
            return ThreadAffinity.Set(affinity);
        }

        /// <summary>
        /// Restores the calling thread's affinity to <paramref name="previous"/>, as returned by <see cref="Pin"/>.
        /// </summary>
        public static GroupAffinity Unpin(GroupAffinity previous)
        {
            return ThreadAffinity.Set(previous);
        }

        /// <summary>Milliseconds elapsed since <paramref name="fromTimestamp"/> (a <see cref="Stopwatch.GetTimestamp"/> value).</summary>
        internal static double ElapsedMs(long fromTimestamp)
        {
            return Stopwatch.GetElapsedTime(fromTimestamp).TotalMilliseconds;
        }
}
