namespace KidsTime.Agent.Core;

/// <summary>Time one app has accumulated today.</summary>
public sealed class AppCounter
{
    public string ExePath { get; set; }
    public double Seconds { get; set; }
    public string DisplayName { get; set; } = "";
}
