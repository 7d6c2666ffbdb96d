using System;
using System.Collections.Generic;

namespace Lanverel.SensorService.Fans.Pairing
{
    /// <summary>
    /// The wire tokens for a pairing outcome. Paired: the output answered with a tach carrying its
    /// level. NoFanAnswered: nothing moved. AlreadyNearFull: the output was already close to full
    /// speed. Unclear: the answer could not be settled. BoardTookBack: the board reverted the change.
    /// </summary>
    internal static class PairingOutcomeToken
    {
        /// <summary>
        /// These tokens are compared ordinally elsewhere, so case and spelling must match exactly.
        /// </summary>
        public const string Paired = "paired";
        public const string NoFanAnswered = "no_fan_answered";
        public const string AlreadyNearFull = "already_near_full";
        public const string Unclear = "unclear";
        public const string BoardTookBack = "board_took_back";

        public static string Of(PairingOutcomeKind kind) => kind switch
        {
            PairingOutcomeKind.Paired => Paired,
            PairingOutcomeKind.NoFanAnswered => NoFanAnswered,
            PairingOutcomeKind.AlreadyNearFull => AlreadyNearFull,
            PairingOutcomeKind.Unclear => Unclear,
            PairingOutcomeKind.BoardTookBack => BoardTookBack,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };

        /// <summary>
        /// This is an ordinal, case-sensitive set. It must list every constant above, or a valid
        /// token would fail membership checks.
        /// </summary>
        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Paired,
            NoFanAnswered,
            AlreadyNearFull,
            Unclear,
            BoardTookBack,
        };
    }
}
