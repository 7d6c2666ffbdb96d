namespace Lanverel.SensorService.Fans;

/// <summary>The thing a fan channel cools, as the firmware declares it.</summary>
internal enum FanComponent { Unknown, Cpu, Gpu, System }

/// <summary>How much a channel's label tells: checked against the hardware, or only its position.</summary>
internal enum LabelBasis { Validated, Positional }

/// <summary>How a channel's component was derived: not at all, checked, or from its position.</summary>
internal enum ComponentBasis { None, Validated, Positional }
