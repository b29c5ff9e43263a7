using System;
using System.IO;

namespace ObviZo.Core;

/// <summary>The restore-side half of the shortcut trust boundary: decides whether a planted file is still
/// ours to remove.</summary>
public static class HideSeekOwnership
{
	/// <returns>True only for our own launcher (ObviZo.exe + seek/play args).</returns>
	public static bool IsOurShortcut(string target, string? args)
	{
		// Both parts are required; a shortcut with no arguments is never ours.
		if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(args)) return false;
		// Only the file name is checked here; the full recorded target is compared in Owns.
		if (!Path.GetFileName(target).Equals("ObviZo.exe", StringComparison.OrdinalIgnoreCase)) return false;
		var wake = HideSeekWake.Parse(args);
		return wake is HideSeekWakeKind.Found or HideSeekWakeKind.Decoy;
	}

	/// <summary>True when the file at entry.Path is still exactly what we wrote.</summary>
	public static bool Owns(HideSeekPlantedFile entry, string shortcutTarget, string shortcutArgs, string fileText)
	{
		// Kind strings are matched exactly; an unknown kind is never owned and so never removed.
		if (entry.Kind == "shortcut")
			return IsOurShortcut(shortcutTarget, shortcutArgs)
				// A shortcut can exist at a recorded path while pointing somewhere else entirely;
				// only one matching what we recorded counts.
				&& string.Equals(shortcutTarget, entry.Target, StringComparison.OrdinalIgnoreCase)
				&& string.Equals(shortcutArgs?.Trim(), entry.Args?.Trim(), StringComparison.Ordinal);

		// An empty recorded body never proves ownership, even if the file is empty too.
		if (entry.Kind == "footprint") return !string.IsNullOrEmpty(entry.Body)
			&& string.Equals(fileText, entry.Body, StringComparison.Ordinal);

		return false;
	}
}
