using System;

namespace Lanverel.SensorService.Fans.Pairing
{
    /// <summary>
    /// The judgement that a paired output is a coolant pump: it already turned fast at the baseline
    /// and barely rose when driven, or its label names a pump.
    /// </summary>
    internal static class PumpSignature
    {
        public const int MinBaselineRpm = 1500;
        /// <summary>Above a quarter over the baseline the output was responding, and the channel is a fan.</summary>
        public const double MaxRiseFraction = 0.25;

        public static bool Looks(int? baselineRpm, int? raisedRpm)
        {
            // A missing baseline, or one below 1500 RPM, never looks like a pump by its numbers.
            if (baselineRpm is not { } settled || settled < MinBaselineRpm) return false;
            if (raisedRpm is not { } held) return false;
            // With a 2000 RPM baseline the allowed rise is 500, so 2500 counts and 2501 does not.
            // A drop counts as well, because the rise is then negative.
            return held - settled <= MaxRiseFraction * settled;
        }

        /// <summary>Whether the channel's label names a pump.</summary>
        public static bool NamedPump(string? label) =>
            label != null && label.Contains("pump", StringComparison.OrdinalIgnoreCase);

        /// <summary>Why a paired output counts as a pump: its own numbers, or the board's naming.
        /// Null for anything that is not such a decision.</summary>
        public static string? HintFor(FanPairingOutput output, string? label) =>
            output.Outcome != PairingOutcomeToken.Paired ? null
            : Looks(output.BaselineRpm, output.RaisedRpm) ? "signature"
            : NamedPump(label) ? "board_name"
            : null;
    }
}
