/*
 * Control and Fan each pair a display name with a numeric index, both fixed at construction.
 */
namespace LibreHardwareMonitor.Hardware.Motherboard;

internal class Control
{
    public readonly int Index;
    public readonly string Name;

    public Control(string name, int index)
    {
        Name = name;
        Index = index;
    }
}

internal class Fan
{
    public readonly int Index;
    public readonly string Name;

    public Fan(string name, int index)
    {
        Name = name;
        Index = index;
    }
}
