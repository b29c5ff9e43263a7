using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ObviZo.Core;

// ------------------------------------------------------------------ manifest

/// <summary>What one apply planted — restore acts only on paths this game wrote.</summary>
public sealed class HideSeekPlantedFile
{
	public string Path { get; set; } = "";

	public string Kind { get; set; } = "";

	public string? Target { get; set; }      // .lnk target
	public string? Args   { get; set; }      // .lnk arguments
	public string? Body   { get; set; }      // footprint contents
	public string? Error  { get; set; }
}

/// <summary>A file apply wanted but refused, with the reason.</summary>
public sealed class HideSeekRejection
{
	public string Path   { get; set; } = "";
	public string Reason { get; set; } = "";
}

/// <summary>What the manifest reader decided. Quarantine names where an unparseable manifest was set
/// aside (plus the parse error); Unavailable carries the error when the manifest could not be read.</summary>
public readonly record struct HideSeekManifestLoad(
	List<HideSeekPlantedFile> Files, string? Quarantine, string? Unavailable = null);

public static class HideSeekManifest
{
	/// <summary>When set, the next save fails once between the temp write and the replace.</summary>
	public static bool ThrowBeforeReplace = false;

	private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

	public static string DefaultPath => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviZo",
		"hide-seek-planted.json");

	/// <summary>The rejection log's address, beside the manifest.</summary>
	public static string RejectionPath(string manifestPath) => manifestPath + ".rejected.json";

	/// <summary>Temp → replace: the reader always sees a complete manifest — the old one, or the new one.</summary>
	public static void Save(IReadOnlyList<HideSeekPlantedFile> files, string? path = null)
	{
		string file = path ?? DefaultPath;
		string json = JsonSerializer.Serialize(files, Json);
		string tmp = file + ".tmp";
		WriteTemp(file, tmp, json);
		// Test hook: fails after the temp file exists but before the real manifest is touched,
		// leaving the old one intact.
		if (ThrowBeforeReplace) { ThrowBeforeReplace = false; throw new IOException("manifest replace interrupted"); }
		// Overwriting move replaces the manifest in one step, so a crash leaves either the old or
		// the new file.
		File.Move(tmp, file, overwrite: true);
	}

	public static HideSeekManifestLoad Read(string? path = null)
	{
		string file = path ?? DefaultPath;
		// A literal JSON null is treated as corrupt rather than as an empty manifest.
		try { return new(JsonSerializer.Deserialize<List<HideSeekPlantedFile>>(File.ReadAllText(file), Json)
			?? throw new JsonException("null"), null); }
		catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
		{ return new(new(), null); }
		catch (JsonException e)
		{
			// Millisecond UTC stamp keeps repeated quarantines from colliding on the same name.
			string kept = file + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
			// If this move throws an IO error, the later catch reports the manifest as
			// unavailable.
			File.Move(file, kept); // keep the evidence instead of deleting it
			return new(new(), kept + " " + e.Message);
		}
		// Locked/unreadable: report it rather than treating it as missing.
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{ return new(new(), null, e.Message); }
	}

	public static List<HideSeekPlantedFile> Load(string? path = null) => Read(path).Files;

	public static void Clear(string? path = null)
	{
		string file = path ?? DefaultPath;
		// Best effort: a failed delete is silently ignored.
		try { if (File.Exists(file)) File.Delete(file); } catch { }
	}

	// ---- rejections log

	/// <summary>Appends one rejection to the log beside the manifest, with the same temp→replace
	/// discipline as the manifest.</summary>
	public static void RememberRejection(string manifestPath, string filePath, string reason)
	{
		string file = RejectionPath(manifestPath);
		var all = new List<HideSeekRejection>();
		if (File.Exists(file))
		{
			// A read failure other than bad JSON also lands in the catch and restarts the log
			// empty.
			try { all = JsonSerializer.Deserialize<List<HideSeekRejection>>(File.ReadAllText(file), Json) ?? new(); }
			catch { all = new(); } // corrupt log: rebuild from here rather than stop remembering
		}
		all.Add(new HideSeekRejection { Path = filePath, Reason = reason });
		string tmp = file + ".tmp";
		WriteTemp(file, tmp, JsonSerializer.Serialize(all, Json));
		// Shares the manifest's one-shot test flag, so whichever save runs first consumes it.
		if (ThrowBeforeReplace) { ThrowBeforeReplace = false; throw new IOException("manifest replace interrupted"); }
		File.Move(tmp, file, overwrite: true);
	}

	public static List<HideSeekRejection> LoadRejections(string manifestPath)
	{
		string file = RejectionPath(manifestPath);
		if (!File.Exists(file)) return new();
		// Unlike the manifest, a corrupt rejection log is not quarantined; it just reads as empty.
		try { return JsonSerializer.Deserialize<List<HideSeekRejection>>(File.ReadAllText(file), Json) ?? new(); }
		catch { return new(); }
	}

	/// <summary>Writes the temp file, creating its folder first; shared by both writers.</summary>
	private static void WriteTemp(string file, string tmp, string json)
	{
		string? dir = Path.GetDirectoryName(file);
		// A bare file name has no folder part, so nothing is created for it.
		if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
		File.WriteAllText(tmp, json);
	}
}
