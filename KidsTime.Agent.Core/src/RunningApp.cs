namespace KidsTime.Agent.Core;

/// <summary>
/// Запущенный процесс в том виде, в каком его видит движок надзора: только
/// идентификатор, имя exe, отображаемое имя, путь и признак активного окна.
/// </summary>
public sealed record RunningApp(int Pid, string ExeName, string DisplayName, string? ExePath, bool Active = true);
