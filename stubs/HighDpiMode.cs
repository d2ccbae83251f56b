/*
 * Stand-in for Application.SetHighDpiMode and HighDpiMode, which net48 lacks (Program's
 * ApplicationConfiguration calls them). Under Mono there is nothing to set, so it does nothing.
 */
namespace System.Windows.Forms;

public enum HighDpiMode
{
    PerMonitorV2,
}

internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
