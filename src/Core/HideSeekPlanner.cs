using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ObviZo.Core;

/// <summary>What the scanner learned about one spot — everything the planner is allowed to decide on.</summary>
public readonly record struct FolderSketch(
	string  Path,
	HideSeekPlace Place,
	string  FolderName,
	int     FileCount,
	int     ImageCount,
	int     DocCount,
	int     Depth = 0,              // 0 = found at the scan root; child clues count from here
	string? RootPath = null,        // the scan root — footprints must never climb above this
	string? FirstChildName = null   // how you got there
);


/// <summary>The chosen place plus how to find it. Pure data so the whole rule table is testable.</summary>
public sealed class HideSeekPlan
{
	public required string             Directory    { get; init; }
	/// <summary>The sweep's scan root.</summary>
	public required string             RootPath     { get; init; }
	public required int                Depth        { get; init; }
	public required HideSeekDifficulty Difficulty   { get; init; }
	public required HideSeekClueKind   Clue         { get; init; }
	/// <summary>The name of the first folder on the way to the place, if any.</summary>
	public string?                     PlaceName    { get; init; }
	public required HideSeekDisguise   Disguise     { get; init; }
}


/// <summary>Picks a hide spot, its depth, clue and disguise from the scanned folders.</summary>
public static class HideSeekPlanner
{
	public const int MinDepth = 2, MaxDepth = 5;

	/// <summary>How the way in describes the place. The folder's own contents come first — a folder full of
	/// images gets an image clue — then the (place, name) shapes.</summary>
	public static HideSeekClueKind ClueFor(FolderSketch spot)
	{
		// The fraction test is done in integers: 5 images in 15 files qualifies (15 >= 15), 5 in
		// 16 does not; the FileCount guard keeps an empty folder out.
		if (spot.FileCount > 0 && spot.ImageCount >= 5 && spot.ImageCount * 3 >= spot.FileCount)
			return HideSeekClueKind.Images; // ≥a third images, at least 5

		// Checked after images, so a crowded folder that is mostly pictures still gets the image
		// clue.
		if (spot.FileCount >= 15)
			return HideSeekClueKind.Crowded;

		// A named clue needs a way in below the root; at depth 0 or 1 the first child name is not
		// used here.
		if (spot.Depth >= 2 && !string.IsNullOrWhiteSpace(spot.FirstChildName))
			return HideSeekClueKind.Named;

		// Only reached when contents and path say nothing distinctive; any unlisted place falls
		// back to the desktop clue.
		return spot.Place switch
		{
			HideSeekPlace.Documents => HideSeekClueKind.Documents,
			HideSeekPlace.Downloads => HideSeekClueKind.Downloads,
			HideSeekPlace.Nested => HideSeekClueKind.Named,
			_ => HideSeekClueKind.Desktop
		};
	}

	public static HideSeekDisguise DisguiseFor(FolderSketch spot)
	{
		// Images win over documents when a folder has at least three of each.
		if (spot.ImageCount >= 3) return HideSeekDisguise.Images;
		if (spot.DocCount  >= 3) return HideSeekDisguise.Documents;
		return HideSeekDisguise.Plain;
	}


	/// <summary>
	/// Next(3) yields 0, 1 or 2, so the enum is assumed to list exactly three difficulties in that
	/// order.
	/// </summary>
	public static HideSeekDifficulty RollDifficulty(Random rng) => (HideSeekDifficulty)rng.Next(3);

	/// <summary>Difficulty fixes how deep the hiding goes.</summary>
	public static int DepthFor(HideSeekDifficulty difficulty) => difficulty switch
	{
		HideSeekDifficulty.Easy   => 2,
		HideSeekDifficulty.Medium => 3,
		_                       => MaxDepth
	};


	public static HideSeekPlan Pick(IReadOnlyList<FolderSketch> spots, Random rng)
		=> Pick(spots, rng, RollDifficulty(rng));

	public static HideSeekPlan Pick(IReadOnlyList<FolderSketch> spots, Random rng, HideSeekDifficulty difficulty)
	{
		// An empty list would make rng.Next(0) return 0 and the index fail, so it is rejected up
		// front.
		if (spots.Count == 0) throw new InvalidOperationException("No hide spots.");

		// PoolFor never returns an empty list for a non-empty input, which keeps the index below
		// valid.
		var pool   = PoolFor(spots, DepthFor(difficulty));
		var chosen = pool[rng.Next(pool.Count)];

		return new HideSeekPlan
		{
			Directory  = chosen.Path,
			RootPath   = chosen.RootPath ?? chosen.Path,
			Depth      = chosen.Depth,
			Difficulty = difficulty,
			Clue       = ClueFor(chosen),
			PlaceName  = chosen.FirstChildName,
			Disguise   = DisguiseFor(chosen)
		};
	}


	/// <summary>Which spots a given depth means, degrading gracefully — depth is a hint, availability decides.</summary>
	public static List<FolderSketch> PoolFor(IReadOnlyList<FolderSketch> spots, int targetDepth)
	{
		// Spots may sit at any depth, not just the playable ones; only exact matches are taken
		// first.
		var exact = spots.Where(s => s.Depth == targetDepth).ToList();
		if (exact.Count > 0) return exact;

		// Nearest depth that has anything at all.
		foreach (var d in PlayDepths.OrderBy(d => Math.Abs(d - targetDepth)).ThenByDescending(d => d))
		{
			// Ties in distance go to the deeper depth: a target of 4 tries 5 before 3.
			if (d == targetDepth) continue;
			var near = spots.Where(s => s.Depth == d).ToList();
			if (near.Count > 0) return near;
		}

		// No playable depth had spots, so fall back to any spot deep enough to count as hidden.
		var deepEnough  = spots.Where(s => s.Depth >= MinDepth).ToList();
		if (deepEnough.Count  > 0) return deepEnough;

		var belowRoot = spots.Where(s => s.Depth >= 1).ToList();
		if (belowRoot.Count > 0) return belowRoot;

		// Last resort: even root-level spots, so a non-empty input always yields a pool.
		return spots.ToList();
	}


	/// <summary>The folders above the hide spot, nearest first, up to and including the scan root. Empty
	/// when the hide spot is the scan root itself.</summary>
	public static List<string> FootprintAncestors(string hidePath, string rootPath)
	{
		string hide = NormalizeDir(hidePath), root = NormalizeDir(rootPath);
		var ancestors = new List<string>();
		// Compared without case, matching the ordinal-ignore-case rule IsUnderOrEqual uses.
		if (hide.Equals(root, StringComparison.OrdinalIgnoreCase)) return ancestors;

		for (string? dir = Path.GetDirectoryName(hide); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
		{
			string d = NormalizeDir(dir);
			// Stops at the first folder outside the root, so a hide path not under the root yields
			// an empty list.
			if (!IsUnderOrEqual(d, root)) break; // never climb out of the scanned scope
			ancestors.Add(d);
			// The root is included and is always the last entry when reached.
			if (d.Equals(root, StringComparison.OrdinalIgnoreCase)) break;
		}

		return ancestors;
	}


	public static string NormalizeDir(string path)
		=> Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

	public static bool IsUnderOrEqual(string path, string root)
	{
		string p = NormalizeDir(path), r = NormalizeDir(root);
		if (p.Equals(r, StringComparison.OrdinalIgnoreCase)) return true;
		// The added separator keeps "C:\Ab" from counting as under "C:\A".
		return p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>The playable depths, shallowest first.</summary>
	public static readonly int[] PlayDepths = { 2, 3, 5 };

	public static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".heic" };
	public static readonly string[] DocExt   = { ".doc", ".docx", ".pdf", ".txt", ".md", ".xlsx", ".xls", ".ppt", ".pptx" };

	/// <summary>Builds a sketch from a folder and the names of its immediate files.</summary>
	public static FolderSketch Sketch(string path, HideSeekPlace place, string folderName,
		IEnumerable<string> fileNames, int depth = 0, string? rootPath = null, string? firstChildName = null)
	{
		int files = 0, images = 0, docs = 0;
		foreach (var f in fileNames)
		{
			files++;
			// Lower-cased so ".PNG" matches; files without an extension count only toward the
			// total.
			var ext = Path.GetExtension(f).ToLowerInvariant();
			if (ImageExt.Contains(ext)) images++;
			else if (DocExt.Contains(ext)) docs++;
		}
		return new FolderSketch(path, place, folderName, files, images, docs, depth, rootPath, firstChildName);
	}

	/// <summary>Folders that are noise as hide spots or hint names: dotfolders, plus build-output and
	/// system names.</summary>
	public static bool IsNoisyFolderName(string name) => string.IsNullOrWhiteSpace(name)
		|| name.StartsWith('.')
		|| name is "node_modules" or "$Recycle.Bin" or "bin" or "obj" or ".vs" or "Debug" or "cache" or "Cache"
			or "Release" or "AppData" or ".git" or "System Volume Information";
}
