/*
 * Turns launch-at-logon on or off by adding or removing the ObviZo value under the current user's
 * Run registry key. Every method swallows registry errors, so a failure reads as disabled or
 * silently does nothing.
 */
using Microsoft.Win32;

namespace ObviZo.Core;

public static class AutoStart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "ObviZo";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(AppName) != null;
        }
        catch
        {
            return false;
        }
    }

    public static void Enable(string exePath)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is wrapped in quotes so a path containing spaces is read as one executable.
            key.SetValue(AppName, $"\"{exePath}\"");
        }
        catch { }
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            // Passing false means a missing value is not an error.
            key?.DeleteValue(AppName, false);
        }
        catch { }
    }
}
