/*
 * Builds a lookup from tab-separated rows of pack, seed and entry, grouped first by pack and then
 * by seed. Duplicates are removed by comparing FeihuaRules.UseKey values. Seeds with at least four
 * entries can be picked at random, and PickLine returns a random entry whose use key is not yet in
 * the caller's used set.
 */
using System.IO;

namespace ObviZo.Core;

public sealed class FeihuaBook
{
    /// <summary>
    /// Pack names match regardless of case, but seeds match exactly.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, List<string>>> _packs =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Skips blank lines, lines starting with '#', rows with fewer than three columns or any blank
    /// field, and a header row whose pack is "pack". Columns beyond the third are ignored.
    /// </summary>
    public static FeihuaBook Parse(string text)
    {
        var book = new FeihuaBook();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            var cols = line.Split('\t');
            if (cols.Length < 3)
                continue;
            var pack = cols[0].Trim();
            var seed = cols[1].Trim();
            var idiom = cols[2].Trim();
            if (pack.Length == 0 || seed.Length == 0 || idiom.Length == 0)
                continue;
            if (pack == "pack")
                continue;

            var en = FeihuaRules.English(pack);
            if (!book._packs.TryGetValue(pack, out var bySeed))
            {
                bySeed = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                book._packs[pack] = bySeed;
            }
            if (!bySeed.TryGetValue(seed, out var list))
            {
                list = new List<string>();
                bySeed[seed] = list;
            }
            // Deduplication compares use keys rather than raw text, so two spellings with the same
            // key keep only the first.
            var key = FeihuaRules.UseKey(idiom, en);
            if (!list.Any(v => FeihuaRules.UseKey(v, en) == key))
                list.Add(idiom);
        }
        return book;
    }

    /// <summary>
    /// A missing file gives an empty book instead of an error.
    /// </summary>
    public static FeihuaBook LoadFile(string path)
    {
        if (!File.Exists(path))
            return new FeihuaBook();
        return Parse(File.ReadAllText(path, System.Text.Encoding.UTF8));
    }

    /// <summary>Load games/feihua.tsv from an assets root (e.g. out/Resources/assets).</summary>
    public static FeihuaBook LoadFromAssets(string assetsRoot) =>
        LoadFile(Path.Combine(assetsRoot ?? "", "games", "feihua.tsv"));

    /// <summary>
    /// Seeds with fewer than four entries are left out, so PickSeed never offers them. An unknown
    /// pack gives an empty list.
    /// </summary>
    public IReadOnlyList<string> Seeds(string pack) =>
        _packs.TryGetValue(pack, out var bySeed)
            ? bySeed.Where(kv => kv.Value.Count >= 4).Select(kv => kv.Key).ToList()
            : Array.Empty<string>();

    public string? PickSeed(string pack, Random rng)
    {
        var seeds = Seeds(pack);
        return seeds.Count == 0 ? null : seeds[rng.Next(seeds.Count)];
    }

    /// <summary>
    /// The used set must hold use keys, not raw entries. Returns null for an unknown pack or seed,
    /// or when every entry is already used.
    /// </summary>
    public string? PickLine(string pack, string seed, ISet<string> used, Random rng)
    {
        if (!_packs.TryGetValue(pack, out var bySeed))
            return null;
        if (!bySeed.TryGetValue(seed, out var list))
            return null;
        var en = FeihuaRules.English(pack);
        var pool = list.Where(v => !used.Contains(FeihuaRules.UseKey(v, en))).ToList();
        if (pool.Count == 0)
            return null;
        return FeihuaRules.Typeset(pool[rng.Next(pool.Count)], en);
    }
}
