/*
 * Classifies a wake-up command line by matching substrings case-insensitively, anywhere in the
 * text.
 */
namespace ObviZo.Core;

public static class HideSeekWake
{
    public const string FoundArg = "--seek found";
    public const string DecoyArg = "--seek decoy";

    public static HideSeekWakeKind Parse(string? commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return HideSeekWakeKind.Show;
        }
        var text = commandLine.Trim();
        // Found is tested before decoy, so text containing "--seek", "found" and "decoy" yields
        // Found. Blank text, or text without "--seek", yields Show.
        if (text.Contains("--seek", StringComparison.OrdinalIgnoreCase)
            && text.Contains("found", StringComparison.OrdinalIgnoreCase))
        {
            return HideSeekWakeKind.Found;
        }
        if (text.Contains("--seek", StringComparison.OrdinalIgnoreCase)
            && text.Contains("decoy", StringComparison.OrdinalIgnoreCase))
        {
            return HideSeekWakeKind.Decoy;
        }
        return HideSeekWakeKind.Show;
    }
}
