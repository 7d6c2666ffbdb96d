using System;

namespace Lanverel.SensorService.Fans.Control;

/// <summary>The channel the floor came from — the floor percent, the channel's id and label, and when the floor
/// was measured. Names the channel for the HUMAN; the reason stays on the channel.</summary>
internal sealed record FanFloorSource(int Percent, string ChannelId, string Label, DateTime MeasuredUtc);
