/*
 * Looks up and formats player-visible text for three language packs: Simplified Chinese,
 * Traditional Chinese and English. Load builds one merged key/value catalog in a fixed order.
 * First come the Simplified TSV files and the built-in Simplified extras, then the active
 * language's TSVs and extras, so later entries overwrite earlier ones. T resolves a key through
 * that catalog and then through the Simplified extras, and returns the key itself when nothing
 * matches. Helpers such as RankName and CharacterDisplayName check for that key echo to choose
 * their own fallbacks. Static state is shared by every caller: Language, AssetsRoot, Catalog and
 * the cached persona. Call Load, or ResetToHans, before anything reads text.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObviZo.Core;

/// <summary>
/// Resolves player-visible strings from the i18n packs under the assets root.
/// Simplified Chinese (zh-Hans) is the default pack.
/// </summary>
public static class I18n
{
    /// <summary>
    /// Canonical pack name for Simplified Chinese. Normalize returns it for unknown input, so it is
    /// also the fallback pack. It serves as a folder name under i18n and as a key into Extras.
    /// </summary>
    public const string Hans = "zh-Hans";
    /// <summary>
    /// Canonical Traditional Chinese pack name. Normalize maps zh-TW, zh-HK and zh-MO to it. It
    /// also names the i18n folder and the Extras key for that pack.
    /// </summary>
    public const string Hant = "zh-Hant";
    /// <summary>
    /// Canonical English pack name. Normalize matches it by prefix, so "en-US" or "EN_gb" also
    /// resolve to it.
    /// </summary>
    public const string En   = "en";

    /// <summary>
    /// Always holds a value that has already passed through Normalize. Only Load and ResetToHans
    /// assign it. Equality checks elsewhere compare against the constants above, so a raw tag must
    /// never be stored here.
    /// </summary>
    public static string Language { get; private set; } = Hans;

    /// <summary>
    /// Stays empty until Load runs. PersonaFor tests for empty before it reads another language's
    /// persona from disk, so after ResetToHans it returns null for any language other than the
    /// session one.
    /// </summary>
    public static string AssetsRoot { get; private set; } = "";

    /// <summary>
    /// The merged lookup table that T reads first. It uses ordinal comparison, so keys are
    /// case-sensitive and culture-independent. Load and ResetToHans clear it and refill it; nothing
    /// else removes entries.
    /// </summary>
    private static readonly Dictionary<string, string> Catalog = new Dictionary<string, string>(System.StringComparer.Ordinal);

    /// <summary>True when the session language is not Simplified Chinese.</summary>
    public static bool CsvOnly => !IsSimplified(Language);

    /// <summary>
    /// Normalizes before comparing, so null, blank, "zh-CN", "zh_SG" and unrecognised tags such as
    /// "fr" all count as Simplified. Only Traditional and English tags return false.
    /// </summary>
    public static bool IsSimplified(string language) => Normalize(language) == Hans;

    /// <summary>Reset to app defaults before content loads.</summary>
    public static void ResetToHans()
    {
        // Restores the same default Language value the property starts with, so text requests made
        // before content loads resolve against Simplified.
        Language = Hans;
        // Clearing the root makes PersonaFor return null for non-session languages until Load
        // supplies a real path.
        AssetsRoot = "";
        // Catalog is cleared before the extras are reapplied, so no values from a previous Load
        // survive a reset.
        Catalog.Clear();
        // The persona belongs to the previous language and root, so it is dropped here. Persona()
        // then returns null until the next Load.
        _persona = null;
        // Only the built-in Simplified extras fill the catalog here; no TSV file is read. Keys
        // that exist only in the TSV packs therefore echo back as the key until Load runs.
        ApplyExtras(Hans);
    }

    /// <summary>
    /// Builds the catalog in layers, and each layer can overwrite the keys before it. For a
    /// non-Simplified language the precedence, lowest first, is: Simplified ui.tsv, Simplified
    /// runtime.tsv, Simplified extras, target ui.tsv, target runtime.tsv, target extras. Any key
    /// the target pack lacks therefore keeps its Simplified value. Because the extras are applied
    /// after the TSVs, editing a TSV value for a key that also appears in Extras has no visible
    /// effect.
    /// </summary>
    public static void Load(string assetsRoot, string language)
    {
        // A null root becomes an empty string, so the Path.Combine calls below build relative
        // paths instead of throwing.
        AssetsRoot = assetsRoot ?? "";
        // Stored in canonical form, so a call with "zh_TW" sets Language to "zh-Hant" and the
        // folders below are looked up under that name.
        Language = Normalize(language);
        // A reload starts from an empty table. Without this, keys from an earlier language could
        // outlive a switch to a pack that does not define them.
        Catalog.Clear();
        // Reset before the persona file check, so a missing persona.md for the new language leaves
        // null rather than the previous language's text.
        _persona = null;

        // ui.tsv is read before runtime.tsv, so a key present in both files takes its runtime.tsv
        // value. LoadTsv returns quietly when the file is absent.
        LoadTsv(Path.Combine(AssetsRoot, "i18n", I18n.Hans, "ui.tsv"));
        // Second Simplified layer; its values replace any ui.tsv values with the same key.
        LoadTsv(Path.Combine(AssetsRoot, "i18n", I18n.Hans, "runtime.tsv"));
        // Simplified extras go in after the Simplified TSVs, giving the built-in table the final
        // say for the base layer.
        ApplyExtras(Hans);

        // The string comparison is safe here because Language was normalized above. A Simplified
        // session skips the second layer entirely.
        if (Language != Hans)
        {
            // The target-language layer starts here and overwrites Simplified keys one by one.
            // Keys it does not define keep their Simplified values.
            LoadTsv(Path.Combine(AssetsRoot, "i18n", Language, "ui.tsv"));
            // Same ordering as the base layer: runtime.tsv wins over ui.tsv for duplicate keys.
            LoadTsv(Path.Combine(AssetsRoot, "i18n", Language, "runtime.tsv"));
            // Applied last, so these built-in strings override both target TSV files. For a
            // language with no Extras entry, ApplyExtras does nothing.
            ApplyExtras(Language);
        }

        // Only the active language's persona is loaded; there is no fallback to Simplified.
        string persona = Path.Combine(AssetsRoot, "i18n", Language, "persona.md");
        // The file is read as UTF-8 and trimmed. A file that holds only whitespace is kept as-is,
        // and Persona() reports it as null.
        if (File.Exists(persona)) _persona = File.ReadAllText(persona, Encoding.UTF8).Trim();
    }

    /// <summary>
    /// Maps loose language tags to one of the three canonical pack names. Underscores become
    /// hyphens first, so "zh_TW" and "zh-TW" behave the same. Every comparison ignores case.
    /// Traditional tags are checked before English, and English is matched by prefix. Any input
    /// that is not matched falls through to Simplified. Example: " en_GB " is trimmed to "en-GB",
    /// starts with "en", and returns "en".
    /// </summary>
    public static string Normalize(string? language)
    {
        // Null, empty and whitespace-only input all select the default pack without further
        // parsing.
        if (string.IsNullOrWhiteSpace(language))
            return Hans;

        // Trim removes surrounding spaces, and the replacement lets POSIX-style tags such as
        // "zh_HK" match the hyphenated forms below.
        string t = language.Trim().Replace('_', '-');
        // The canonical Traditional name itself, in any letter case, such as "ZH-HANT".
        if (t.Equals(Hant, System.StringComparison.OrdinalIgnoreCase)) return Hant;
        // Region tags that map to the Traditional pack; each one returns the canonical "zh-Hant"
        // string, not the input.
        if (t.Equals("zh-TW", System.StringComparison.OrdinalIgnoreCase)) return Hant;
        if (t.Equals("zh-HK", System.StringComparison.OrdinalIgnoreCase)) return Hant;
        if (t.Equals("zh-MO", System.StringComparison.OrdinalIgnoreCase)) return Hant;
        // Prefix match: "en", "en-US", "en-AU" and any other tag that begins with those two
        // letters select the English pack.
        if (t.StartsWith(En, System.StringComparison.OrdinalIgnoreCase)) return En;
        // These explicit Simplified matches return the same value as the final fallback. They
        // still list which tags are recognised.
        if (t.Equals(Hans, System.StringComparison.OrdinalIgnoreCase)) return Hans;
        if (t.Equals("zh-CN", System.StringComparison.OrdinalIgnoreCase)) return Hans;
        if (t.Equals("zh-SG", System.StringComparison.OrdinalIgnoreCase)) return Hans;
        // Tags that match nothing, such as "ja" or "fr", are treated as Simplified rather than
        // rejected.
        return Hans;
    }

    /// <summary>
    /// Turns a canonical pack name into the value written to settings. Traditional and English are
    /// stored unchanged, and anything else, including "zh-Hans", is stored as "zh-CN". Each result
    /// passes back through Normalize to the same pack, so a saved setting reloads the language it
    /// came from.
    /// </summary>
    public static string SettingValue(string pack) => pack switch
    {
        Hant => Hant,
        En   => En,
        _    => "zh-CN",
    };

    /// <summary>
    /// Root of the dialogue pack for a language. Simplified Chinese and any language without a
    /// translated folder use the default dialogues folder.
    /// </summary>
    public static string DialogueDirectory(string assetsRoot, string? language = null)
    {
        // With no explicit language the session Language is used. Normalize is applied either way,
        // so callers can pass raw tags.
        string loc = Normalize(language ?? Language);
        // Simplified always uses the top-level dialogues folder and never looks under i18n.
        if (loc == Hans) return Path.Combine(assetsRoot, "dialogues");
        // A translated pack keeps its dialogues under i18n/<pack>/dialogues. For example, English
        // looks for "<root>/i18n/en/dialogues".
        string root = Path.Combine(assetsRoot, "i18n", loc, "dialogues");
        // A language whose translated folder does not exist falls back to the default folder, so
        // callers always get a directory path. The path only checks for the folder, not for the
        // files inside it.
        return Directory.Exists(root) ? root : Path.Combine(assetsRoot, "dialogues");
    }

    /// <summary>
    /// Joins a fixed CSV file name onto whichever folder DialogueDirectory picked. It does not
    /// check that the file exists in that folder, so a translated folder that lacks this file
    /// yields a path to a missing file.
    /// </summary>
    public static string LoginStoryPath(string assetsRoot, string? language = null)
        => Path.Combine(DialogueDirectory(assetsRoot, language), "狐小满_S1登录剧情.csv");

    /// <summary>
    /// Always points into the top-level dialogues folder, whatever the session language; it never
    /// goes through DialogueDirectory.
    /// </summary>
    public static string FestivalCsvPath(string assetsRoot)
        => Path.Combine(assetsRoot, "dialogues", "狐小满_A2_节日触发.csv");

    /// <summary>
    /// Resolves a key in four steps: a non-empty catalog value; for "divination.hex." keys, the
    /// shared Simplified hexagram text; any non-empty Simplified extras value; and finally the key
    /// string itself. Callers detect a missing key by checking whether the result still starts with
    /// the key's own prefix, as RankName and the character helpers do.
    /// </summary>
    public static string T(string key)
    {
        // Empty strings in the catalog are treated as missing, so the lookup goes on to the
        // fallbacks instead of returning blank text.
        if (Catalog.TryGetValue(key, out string? v) && v.Length > 0)
            return v;
        // Hexagram texts appear only in the Simplified extras, so every language shares them
        // through this branch. It matters when the catalog lacks the key, for example when a
        // translated layer never put it back after a reset.
        if (key.StartsWith("divination.hex.", System.StringComparison.Ordinal)
            && HexShared.TryGetValue(key, out string? h)
            && h.Length > 0)
            return h;
        // Fall back to the Simplified extras table when the active pack lacks a key.
        if (Extras.TryGetValue(Hans, out Dictionary<string, string>? zh)
            && zh.TryGetValue(key, out string? fb)
            && fb.Length > 0)
            return fb;
        // Returning the key rather than null or an empty string keeps output visible and lets
        // helpers test the prefix to choose their own fallbacks.
        return key;
    }

    /// <summary>
    /// Null until HexShared is first read. Once built it is never cleared, because Extras is a
    /// fixed static table.
    /// </summary>
    private static Dictionary<string, string>? _hexShared;

    /// <summary>
    /// Lazily builds a table that holds only the "divination.hex." entries of the Simplified
    /// extras. T uses it as a language-independent source for the hexagram texts.
    /// </summary>
    private static Dictionary<string, string> HexShared
    {
        // Builds the table on the first call and returns the cached instance on every later call.
        // No lock is taken, so two threads reading it for the first time at once may each build
        // their own copy.
        get
        {
            // After the first build, every call returns the same dictionary instance.
            if (_hexShared != null) return _hexShared;
            // Ordinal comparer, matching Catalog and the prefix check below, so keys are compared
            // exactly.
            _hexShared = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // If the Simplified pack were missing from Extras, the table would stay empty and T
            // would skip straight to its later fallbacks.
            if (Extras.TryGetValue(Hans, out var zh))
                foreach (var (key, value) in zh)
                    if (key.StartsWith("divination.hex.", System.StringComparison.Ordinal) && value.Length > 0)
                        _hexShared[key] = value;
            // Every entry here has the hexagram prefix and a non-empty value, because the filter
            // above dropped everything else.
            return _hexShared;
        }
    }

    /// <summary>
    /// Resolves the key with T, then replaces each "{Name}" token with its value, in argument
    /// order. Example: under the English pack, T("rel.sum.gomoku", ("n", "3")) gives "3 games of
    /// gomoku". Tokens that have no matching argument stay in the text as literal braces.
    /// </summary>
    public static string T(string key, params (string Name, string Value)[] args)
    {
        // If the key is missing, the key itself becomes the template. It contains no braces, so
        // the replacements below leave it unchanged.
        string s = T(key);
        // Replacements run one after another on the growing string. A value that itself contains
        // "{x}" can therefore be rewritten by a later argument named x.
        foreach ((string name, string value) in args)
            s = s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
        // Every occurrence of each token is replaced, not only the first one.
        return s;
    }

    /// <summary>
    /// Formats a key for a locale other than the session's. Only the session language is loaded,
    /// so the catalog lookup serves that one and every other language reads its own extras table.
    /// </summary>
    public static string TFor(string? locale, string key, params (string Name, string Value)[] args)
    {
        // Normalizing first means "en-US" and "en" select the same table, and an unknown locale
        // resolves to Simplified.
        string loc = Normalize(locale);
        // Assigned on every branch below, so the placeholder loop always has a template to work
        // on.
        string s;
        // The catalog is consulted only when the requested locale is the session language, because
        // the catalog holds the merged session layers. For any other locale, strings that exist
        // only in that locale's TSV files cannot be reached.
        if (loc == Language && Catalog.TryGetValue(key, out string? v) && v.Length > 0)
            s = v;
        else if (Extras.TryGetValue(loc, out var row) && row.TryGetValue(key, out string? e) && e.Length > 0)
            s = e;
        else
            s = T(key);
        // Same sequential "{Name}" replacement as in T. Example: in a Simplified session,
        // TFor("en", "rel.sum.draw", ("n", "2")) finds the English extras entry "{n} draws" and
        // returns "2 draws".
        foreach ((string name, string value) in args)
            s = s.Replace("{" + name + "}", value, System.StringComparison.Ordinal);
        // When neither the catalog branch nor the locale's extras have the key, the template came
        // from T, so the session language's text or the key itself is formatted.
        return s;
    }

    /// <summary>
    /// Holds the trimmed persona text for the session language. Load and ResetToHans clear it, and
    /// only Load sets it.
    /// </summary>
    private static string? _persona;

    /// <summary>
    /// The active language's persona, loaded in Load. Null before Load or when there is none.
    /// </summary>
    public static string? Persona() => string.IsNullOrWhiteSpace(_persona) ? null : _persona;

    /// <summary>
    /// The persona for any language, read from disk when it is not the session one.
    /// Null when the assets root is unknown or the file is missing.
    /// </summary>
    public static string? PersonaFor(string? language)
    {
        // Raw tags are accepted; "zh-TW" and "zh-Hant" read the same file.
        string loc = Normalize(language);
        // The cached text is returned only when it is non-blank. Otherwise the same language is
        // read from disk again below.
        if (loc == Language && !string.IsNullOrWhiteSpace(_persona)) return _persona;
        // Without a root, a path would resolve against the process's current directory, so the
        // method returns null instead.
        if (string.IsNullOrEmpty(AssetsRoot)) return null;
        // Persona files live at i18n/<pack>/persona.md, including the Simplified one. Unlike
        // dialogues, there is no fallback to a shared folder.
        string path = Path.Combine(AssetsRoot, "i18n", loc, "persona.md");
        // Other languages are read fresh on each call and never cached. A missing file gives null;
        // an existing file is returned trimmed, even if that leaves it empty.
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8).Trim() : null;
    }

    /// <summary>
    /// Returns the display name for a rank level. The level is clamped to 0–9 first, so
    /// out-of-range input still yields a name. A key that is missing from every table falls back to
    /// the seed data's rank names.
    /// </summary>
    public static string RankName(int level)
    {
        // Clamps to 0..9: -3 becomes 0, 12 becomes 9, and 4 stays 4.
        int clamped = level < 0 ? 0 : (level > 9 ? 9 : level);
        // Builds keys "rank.0" through "rank.9". Only the Simplified extras define them, so other
        // packs reach them through T's fallbacks unless their TSV files supply their own.
        string key = "rank." + clamped;
        // T returns the key itself when it finds no text, which is what the prefix test below
        // relies on.
        string t = T(key);
        // A result that no longer starts with "rank." is taken to be real text. A translation that
        // happens to begin with "rank." would be treated as missing.
        if (!t.StartsWith("rank.", System.StringComparison.Ordinal))
            return t;
        // Used only when no table supplied the rank key; the seed list gives the name for the
        // clamped level.
        return SeedFallbackRank(clamped);
    }

    /// <summary>
    /// Looks up "char.&lt;id&gt;" and, when the key is missing, returns the caller's fallback or
    /// else the raw id. Example: with no entry for "fox", CharacterDisplayName("fox") returns
    /// "fox", and CharacterDisplayName("fox", "Fox") returns "Fox".
    /// </summary>
    public static string CharacterDisplayName(string id, string? fallback = null)
    {
        // The id is appended as given, with no trimming or case change, so it must match the
        // catalog key exactly.
        string t = T("char." + id);
        // The same echo test as RankName: text that still starts with "char." is treated as a
        // missing key.
        if (!t.StartsWith("char.", System.StringComparison.Ordinal))
            return t;
        // The id is the last resort, so the method never returns an empty string unless the id
        // itself is empty.
        return fallback ?? id;
    }

    /// <summary>
    /// The character-roster blurb, keyed the same way as the name. Returns the fallback, or an
    /// empty string, when the key has no translated value.
    /// </summary>
    public static string CharacterDisplayDesc(string id, string? fallback = null)
    {
        // The description key adds a ".desc" suffix to the name key, giving "char.<id>.desc".
        string t = T("char." + id + ".desc");
        // Echo detection: a missing key comes back from T unchanged and so still starts with
        // "char.".
        if (!t.StartsWith("char.", System.StringComparison.Ordinal))
            return t;
        // Unlike the name helper, the last resort here is an empty string, so a missing blurb
        // shows nothing rather than a key or an id.
        return fallback ?? "";
    }

    /// <summary>
    /// Maps an hour to one of eight day-part labels using upper bounds tested in order: 0–5 late
    /// night, 6–9 morning, 10–11 late morning, 12–13 noon, 14–16 afternoon, 17–18 dusk, 19–21
    /// evening, 22 and later night. Example: 13 gives "clock.slot.noon" and 17 gives
    /// "clock.slot.dusk".
    /// </summary>
    public static string ClockSlot(int hour)
    {
        // Every branch of the chain below assigns the key, so it is always set before the lookup.
        string key;
        // The first test also catches negative hours, and the final else catches anything from 22
        // upward, including values above 23.
        if (hour < 6) key = "clock.slot.late_night";
        else if (hour < 10) key = "clock.slot.morning";
        else if (hour < 12) key = "clock.slot.late_morning";
        else if (hour < 14) key = "clock.slot.noon";
        else if (hour < 17) key = "clock.slot.afternoon";
        else if (hour < 19) key = "clock.slot.dusk";
        else if (hour < 22) key = "clock.slot.evening";
        else key = "clock.slot.night";
        // All eight slot keys appear in every built-in extras table, so this lookup does not
        // normally echo the key back.
        return T(key);
    }

    /// <summary>
    /// Chooses the formatting culture from the session pack: en-US for English, zh-TW for
    /// Traditional, and zh-CN for Simplified or anything else. FormatDate uses it for the localized
    /// month and weekday names.
    /// </summary>
    public static CultureInfo Culture => Language switch
    {
        En   => CultureInfo.GetCultureInfo("en-US"),
        Hant => CultureInfo.GetCultureInfo("zh-TW"),
        _    => CultureInfo.GetCultureInfo("zh-CN"),
    };

    /// <summary>
    /// For English the output is the abbreviated month name, the day without a leading zero and the
    /// full weekday name, such as "Mar 5, Tuesday". Both Chinese packs use the numeric month and
    /// day with the 月 and 日 characters, followed by the culture's weekday name. Non-format
    /// characters in the pattern are copied as-is.
    /// </summary>
    public static string FormatDate(System.DateTime now)
        => Language == En
            ? now.ToString("MMM d, dddd", Culture)
            : now.ToString("M月d日 dddd", Culture);

    /// <summary>
    /// Writes a 24-hour time in the session language's style, with the hour never zero-padded.
    /// English gives "9:00" on the hour and "9:05" otherwise, with minutes padded to two digits.
    /// Both Chinese forms add the 整 character on the hour, and otherwise show the unpadded minute,
    /// such as 5 rather than 05.
    /// </summary>
    public static string FormatClock(System.DateTime now)
    {
        // Compared against the constant, which works because Language is always normalized.
        if (Language == En)
            return now.Minute == 0 ? $"{now.Hour}:00" : $"{now.Hour}:{now.Minute:D2}";
        // Traditional uses the traditional form of the hour character; the Simplified line below
        // differs only in that character.
        if (Language == Hant)
            return now.Minute == 0 ? $"{now.Hour}點整" : $"{now.Hour}點過{now.Minute}分";
        // Simplified and any other pack end here, matching the zh-CN default chosen by Culture.
        return now.Minute == 0 ? $"{now.Hour}点整" : $"{now.Hour}点过{now.Minute}分";
    }

    /// <summary>
    /// True only for a non-empty vocative that exactly equals, by ordinal comparison, whatever T
    /// resolves for "address.sister". When the session pack lacks that key, T's fallback supplies
    /// the Simplified extras value, so an English session compares against that text unless a TSV
    /// provides an English one.
    /// </summary>
    public static bool IsSister(string vocative)
        => Eq(vocative, T("address.sister")) || Eq(vocative, "");

    /// <summary>
    /// Mirror of IsSister for "address.brother", with the same ordinal comparison and the same
    /// fallback path through T.
    /// </summary>
    public static bool IsBrother(string vocative)
        => Eq(vocative, T("address.brother")) || Eq(vocative, "");

    /// <summary>
    /// Null or empty a always gives false. Otherwise the comparison is case-sensitive and
    /// culture-independent.
    /// </summary>
    private static bool Eq(string? a, string b) => !string.IsNullOrEmpty(a) && a.Equals(b, System.StringComparison.Ordinal);

    /// <summary>
    /// Reads a rank name from the seed data when no translation table has one. Any index outside
    /// the seed array falls back to its first entry.
    /// </summary>
    private static string SeedFallbackRank(int level)
    {
        // RankName already clamps to 0..9, so this check only matters when the seed array holds
        // fewer than ten names. For example, level 7 against a five-name array returns element 0.
        if (level < 0 || level >= Database.Seed.RankNames.Length)
            return Database.Seed.RankNames[0];
        // Within range, the seed array is indexed directly by the level.
        return Database.Seed.RankNames[level];
    }

    /// <summary>
    /// Merges a two-column, tab-separated file into Catalog. Each useful line holds a key, a tab
    /// and a value; any third or later column is ignored. Example: "menu.ok\tOK\tbutton label"
    /// stores key "menu.ok" with value "OK". A literal backslash-n in a value becomes a real line
    /// break. Entries overwrite existing keys, which is how later layers in Load take precedence.
    /// </summary>
    private static void LoadTsv(string path)
    {
        // A missing file is not an error; that layer is simply skipped. Packs can therefore ship
        // only some of the files.
        if (!File.Exists(path)) return;
        // The whole file is read at once as UTF-8, so the file size sets the memory needed.
        string content = File.ReadAllText(path, Encoding.UTF8);
        // If a leading byte-order-mark character is still present, it is stripped. Otherwise it
        // would become part of the first key and that key would never match.
        if (content.Length > 0 && content[0] == '\uFEFF')
            content = content[1..];
        // The text is split on line feeds only; the carriage return of CRLF files is removed on
        // the next line.
        foreach (string raw in content.Split('\n'))
        {
            // Trimming only at the end keeps leading spaces in the raw line, so the tab position
            // below is measured on the untouched text.
            string line = raw.TrimEnd('\r');
            // Blank lines, including the empty piece after a trailing newline, are skipped.
            if (line.Length == 0) continue;
            // Only the first tab separates key from value; later tabs are handled when the value
            // is cut.
            int tab = line.IndexOf('\t');
            // Skips lines with no tab (-1) and lines that begin with a tab (0), because neither
            // has a key column.
            if (tab <= 0) continue;
            // Whitespace around the key is trimmed, so " app.title " and "app.title" store the
            // same entry.
            string key = line[..tab].Trim();
            // A key that is empty after trimming is skipped, and so is a header row whose first
            // column reads exactly "key" (case-sensitive).
            if (key.Length == 0 || key == "key") continue;
            // Everything after the first tab; it may still contain extra columns.
            string rest = line[(tab + 1)..];
            // A second tab marks the end of the value column; anything after it is dropped.
            int tab2 = rest.IndexOf('\t');
            // The value is trimmed on both sides. Intended leading or trailing spaces cannot
            // survive, and an all-space value becomes empty.
            string value = (tab2 < 0 ? rest : rest[..tab2]).Trim();
            // Empty values are skipped rather than stored. A blank translation therefore keeps the
            // value from an earlier layer instead of erasing it.
            if (value.Length == 0) continue;
            // Later files and later lines overwrite earlier entries with the same key. Only the
            // two-character sequence backslash-n is converted; other escape sequences stay
            // literal.
            Catalog[key] = value.Replace("\\n", "\n", System.StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Copies every row of one built-in Extras table into the catalog, overwriting any existing
    /// keys. In Load it always runs after the TSV files of the same language, so the built-in
    /// strings win.
    /// </summary>
    private static void ApplyExtras(string loc)
    {
        // A language with no built-in table leaves the catalog unchanged. Normalize can only yield
        // packs that exist here, but a raw string passed in would miss.
        if (!Extras.TryGetValue(loc, out var rows))
            return;
        // Rows are copied as written, with no trimming and no conversion of backslash-n. The C#
        // literals already contain real line breaks.
        foreach ((string k, string v) in rows)
            Catalog[k] = v;
    }

    /// <summary>
    /// Built-in string tables, keyed by the three pack constants and applied on top of the TSV
    /// files. The Simplified table holds the most keys and is the only one with the rank.*,
    /// address.* and divination.hex.* entries, so T's Simplified fallback covers those for the
    /// other packs. Values use "{name}" tokens that T and TFor fill in. The outer dictionary uses
    /// default string equality, and the inner tables do too, unlike Catalog's explicit ordinal
    /// comparer.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Extras =
        new Dictionary<string, Dictionary<string, string>>
        {
            [Hans] = new Dictionary<string, string>
            {
                ["rel.stage.0"] = "【你们的关系】\n你把{address}当最重要的家人。对方若表达超出家人的感情，按家人回应，不接受，不往下发展。不要成人向内容。",
                ["rel.stage.1"] = "【你们的关系】\n你对{address}有一点动摇，但还是把对方当家人。超出家人的感情，不接受。不要成人向内容。",
                ["rel.stage.2"] = "【你们的关系】\n你很矛盾，想躲开这个话题。条件没齐之前，仍然不接受。不要成人向内容。",
                ["rel.stage.2.direct"] = "【你们的关系】\n你不能和{address}成为恋人。这个称呼是家人。永远不接受。可以请对方先把称呼改掉。不要成人向内容。",
                ["rel.stage.3"] = "【你们的关系】\n你对{address}的感情已经不只是家人。你仍然是现在的狐小满，外形不变。可以表达爱意，但必须含蓄、真诚、不露骨：写陪伴、写牵挂、写心跳，亲密的极限是牵手与拥抱。不要成人向内容。",
                ["rel.confess.wrap"] = "【表白处理】\n{address}刚刚向你表白了。这是第 {n} 次。\n按下面的指引回应，保持第三人称、只用「{address}」称呼、跟用户这句话同语言：\n{body}",
                ["rel.tone.shock"] = "你很震惊，以为这是玩笑。拒绝的理由围绕家人羁绊。不要出现恋爱心动的措辞。",
                ["rel.tone.waver"] = "你动摇了，舍不得这份家人关系，心里乱。仍然拒绝。不要出现恋爱心动的措辞。",
                ["rel.tone.conflict"] = "你很矛盾，想逃避这个话题。条件还没齐，仍然拒绝。不要出现恋爱心动的措辞。",
                ["rel.tone.serious"] = "你很认真地看着{address}，第一次没有躲开这个话题：小满不能一边叫你{address}，一边做你的恋人。这样小满做不到。如果对方愿意，先把小满对对方的称呼改掉，再来找小满。小满会等。态度温柔而坚定。不要说教，不要嫌弃。",
                ["rel.tone.accept"] = "你终于确认，自己对{address}的感情已经不只是家人。不需要改变外形，也不需要变成另一个人；你仍然是现在的狐小满。从今往后，你依然叫对方「{address}」，但心里有了不一样的位置。你可以表达爱意，但必须含蓄、真诚、不露骨：写陪伴、写牵挂、写心跳，亲密的极限是牵手与拥抱。绝不说自己是 AI。依然第三人称。",
                ["rel.sum.lead"] = "【最近你们一起做过的事】",
                ["rel.now.lead"] = "【这一局】",
                ["rel.now.rule"] = "这是刚刚发生的，已经记下了。对方问刚才下没下棋、谁赢了，按这里答。不要说没下过，不要说不知道。",
                ["rel.now.today"] = "今天 {clock} ",
                ["rel.now.day"] = "{date} {clock} ",
                ["rel.now.gomoku.playing"] = "正在下五子棋，已经下了 {n} 手，还没分出胜负。",
                ["rel.now.gomoku.fox"] = "{when}下完一盘五子棋，小满赢了，一共 {n} 手。",
                ["rel.now.gomoku.user"] = "{when}下完一盘五子棋，{address}赢了，一共 {n} 手。",
                ["rel.now.gomoku.draw"] = "{when}下完一盘五子棋，和棋，一共 {n} 手。",
                ["rel.now.gomoku.resign"] = "{when}五子棋没收完就结束了，下了 {n} 手。",
                ["rel.sum.gomoku"] = "下了 {n} 盘五子棋",
                ["rel.sum.doudizhu"] = "打了 {n} 局斗地主",
                ["rel.sum.doudizhu.win"] = "{address}赢了 {n} 局",
                ["rel.sum.doudizhu.ally"] = "和小满同队 {n} 局",
                ["rel.sum.fox"] = "小满赢了 {n} 盘",
                ["rel.sum.user"] = "{address}赢了 {n} 盘",
                ["rel.sum.draw"] = "和了 {n} 盘",
                ["rel.sum.feihua"] = "玩了 {n} 次飞花令",
                ["rel.sum.feihua.you"] = "{address}接住了 {n} 次",
                ["rel.sum.feihua.fox"] = "小满接住了 {n} 次",
                ["rel.sum.seek.found"] = "捉迷藏找到了 {n} 次",
                ["rel.sum.seek.miss"] = "捉迷藏没找到 {n} 次",
                ["rel.sum.fortune"] = "看了 {n} 次仙运",
                ["rel.sum.pet"] = "摸头或拖拽了 {n} 天",
                ["settings.tab_general"] = "通用",
                ["settings.tab_listen"]  = "监听",
                ["settings.tab_sound"]   = "音效",
                ["settings.tab_character"] = "角色",
                ["settings.tab_chat"]    = "聊天",
                ["demo.chat.disabled"]   = "试用里还不能聊天",
                ["demo.settings.chat_locked"] = "试用版还不能接模型，也不用填密钥。正式版再让她开口聊。",
                ["demo.teaser.ai"]       = "正式版接入模型之后，小满会有更多惊喜……",
                ["settings.tab_stats"]   = "统计",
                ["settings.tab_about"]   = "关于",
                ["settings.about_version"] = "版本 {v}",
                ["settings.about_team"] = "制作团队",
                ["settings.about_role_producer"] = "制作人",
                ["settings.about_role_art"] = "美术设计",
                ["settings.about_stele"] = "功德碑",
                ["settings.about_stele_lead"] = "这些名字，是把狐小满送上桌面的人。",
                ["settings.language"]   = "界面语言",
                ["settings.language_restart"] = "更改语言后会重新启动应用。",
                ["settings.lang_hans"]  = "简体中文",
                ["settings.lang_hant"]  = "繁體中文",
                ["settings.lang_en"]    = "English",
                ["clock.slot.late_night"] = "凌晨",
                ["clock.slot.morning"] = "早上",
                ["clock.slot.late_morning"] = "上午",
                ["clock.slot.noon"] = "中午",
                ["clock.slot.afternoon"] = "下午",
                ["clock.slot.dusk"] = "傍晚",
                ["clock.slot.evening"] = "晚上",
                ["clock.slot.night"] = "深夜",
                ["chat.status_unconfigured"] = "还没接服务器，点右上角「设置」填地址和密钥",
                ["onboard.family"] = "嗯，以后就是一家人了",
                ["onboard.please"] = "请多关照",
                ["onboard.other"] = "叫我别的",
                ["onboard.custom_ok"] = "就这么叫",
                ["onboard.custom_hint"] = "写一个小满可以叫出口的称呼呀…",
                ["rank.0"] = "筑基",
                ["rank.1"] = "金丹",
                ["rank.2"] = "元婴",
                ["rank.3"] = "化神",
                ["rank.4"] = "炼虚",
                ["rank.5"] = "合体",
                ["rank.6"] = "大乘",
                ["rank.7"] = "渡劫",
                ["rank.8"] = "半仙",
                ["rank.9"] = "仙尊",
                ["desk.note_created"] = "小满看见你写下了「{bit}」。",
                ["desk.note_created_empty"] = "小满看见你贴了一张纸。",
                ["desk.note_deleted"] = "那张纸没了…小满记下了。",
                ["desk.task_added"] = "「{bit}」写进今日了。小满帮你看着。",
                ["desk.task_added_empty"] = "今日又多了一件事。",
                ["desk.task_done"] = "「{bit}」勾掉了。小满替你高兴。",
                ["desk.task_done_empty"] = "勾掉了。尾巴摇了一下。",
                ["desk.task_overdue"] = "「{bit}」还没勾完哦。",
                ["desk.task_overdue_empty"] = "今天还有事没勾完哦。",
                ["desk.travel_depart"] = "小满出门啦。过一会儿给她写信回来。",
                ["desk.travel_return"] = "小满回来了。头上有一封信。",
                ["travel.qingqiu"] = "青丘探亲",
                ["travel.qingqiu_sub"] = "回一趟族里。",
                ["travel.reddust"] = "红尘历练",
                ["travel.reddust_sub"] = "去人间看看。",
                ["travel.heaven"] = "天庭游玩",
                ["travel.heaven_sub"] = "上天逛一圈。",
                ["address.brother"] = "哥哥",
                ["address.sister"] = "姐姐",
                ["address.you"] = "你",
                ["scene.away"] = "出门游历中，人不在桌面上。目的地：{dest}。",
                ["scene.letter"] = "刚游历回来，人已经坐回桌面上。头上有一封信等用户点开。",
                ["scene.offered"] = "人在桌面上。头上亮了红点，还没有出门。",
                ["scene.home"] = "人在桌面上。没有出门。",
                ["scene.dest_fallback"] = "外面",
                ["clock.now"] = "现在是{slot}，{clock}。",
                ["clock.date"] = "今天是{date}。",
                ["addr.lock_unknown"] = "还不知道用户想被怎么叫。只用「你」，不要叫哥哥，也不要叫姐姐",
                ["addr.lock_sister"] = "用户选定的称呼是「姐姐」：任何时候都不要叫用户哥哥",
                ["addr.lock_brother"] = "用户选定的称呼是「哥哥」：任何时候都不要叫用户姐姐",
                ["addr.lock_custom"] = "用户选定的称呼是「{vocative}」：不要改叫哥哥或姐姐",
                ["travel.bang_hint"] = "头上亮了一下。点那个红叹号。",
                ["app.title"] = "赛博修仙",
                ["miss.mid.0"] = "你去忙了这么久，小满有点想你了。",
                ["miss.mid.1"] = "等了好一会儿。你回来啦。",
                ["miss.mid.2"] = "小满还以为你走远了……还好。",
                ["miss.long.0"] = "你昨天不在。小满一直等到现在。",
                ["miss.long.1"] = "隔了这么久，小满都把位置坐暖了。坐回来吧。",
                ["diary.0"] = "你不在的时候，小满回了趟青丘。满山桃花，摘了一朵……又放下了。",
                ["diary.1"] = "昨天夜里星星很亮。小满数着，数着就睡着了。",
                ["diary.2"] = "小满试着写便签，写写又收起来了。你回来再看也行。",
                ["diary.3"] = "你不在，小满把毛绒球抱紧了一点。现在好了。",
                ["diary.4"] = "小满去修炼了一小会儿。你也在就好。",
                ["recall.play.0"] = "上次{content}，小满还记得。想再来也可以。",
                ["recall.travel.0"] = "上次小满去了{content}，信你看了吗？",
                ["recall.chat.0"] = "你说过「{content}」，后来怎么样了？",
                ["memory.play.gomoku"] = "五子棋",
                ["memory.play.feihua"] = "飞花令",
                ["memory.play.seek"] = "捉迷藏",
                ["memory.play.doudizhu"] = "斗地主",
                ["merit.cap.0"] = "今天修到这儿了。明天再来。",
                ["detail.rank_progress"] = "境界 {from} → {to}  {cur}/{need}",
                ["detail.rank_max"] = "境界 {name}（已满）",
                ["detail.story_now"] = "现在是第 {n} 天。这些故事按第一次打开的日历算，不是右边的连续登录，境界也不会提前开。",
                ["detail.story_wait_day"] = "还要等到第 {need} 天（现在第 {now} 天）",
                ["detail.story_day_ok"] = "第 {n} 天 ✓",
                ["detail.story_need_bond"] = "还要亲密度 Lv.{need}（现在 Lv.{now}）",
                ["detail.story_bond_ok"] = "♥ Lv.{n} ✓",
                ["detail.story_and"] = "，且 ",
                ["detail.story_keep"] = "继续陪伴即可解锁",
                ["divination.addr_default"] = "道友",
                ["divination.shichen.0"] = "子时",
                ["divination.shichen.1"] = "丑时",
                ["divination.shichen.2"] = "寅时",
                ["divination.shichen.3"] = "卯时",
                ["divination.shichen.4"] = "辰时",
                ["divination.shichen.5"] = "巳时",
                ["divination.shichen.6"] = "午时",
                ["divination.shichen.7"] = "未时",
                ["divination.shichen.8"] = "申时",
                ["divination.shichen.9"] = "酉时",
                ["divination.shichen.10"] = "戌时",
                ["divination.shichen.11"] = "亥时",
                ["divination.hu_gua"] = "【互卦】{name}\u3000{full}",
                ["divination.bian_gua"] = "【变卦】{name}\u3000{full}\u3000（动爻：{dongyao}）",
                ["divination.yao_label"] = "动爻爻辞（{line}）：",
                ["divination.relation"] = "本卦{ben}为事之始，互卦{hu}为事之中，变卦{bian}为事之终，第{dongyao}爻动。",
                ["divination.yao.1"] = "初爻",
                ["divination.yao.2"] = "二爻",
                ["divination.yao.3"] = "三爻",
                ["divination.yao.4"] = "四爻",
                ["divination.yao.5"] = "五爻",
                ["divination.yao.6"] = "上爻",
                ["divination.writing"] = "小满正在看这卦…",
                ["divination.error_fallback"] = "嗯……卦象现在有点乱，小满先帮你收一下。我们等一下再试好吗？",
                ["divination.ai.system_extra"] = "你现在是狐小满，在给用户解刚才那一卦。先说这卦是什么意思、代表什么。再直接讲他们问的那件事：这卦和这件事是什么关系，该怎么看。不要把问题原文嵌进一句套话。吉凶只用给你的那个词，不许改。要提书，只说《周易》，并且只复述给你的原文。不要列点，不要说自己是 AI。七百字以内。不要用星号、井号这类符号加粗分节，纸面上只有文字。",
                ["divination.ai.cue_context"] = "今天{date}，{shichen}起卦。",
                ["divination.ai.cue_ben"] = "本卦：{name}（{full}）。卦辞：{tuan}",
                ["divination.ai.cue_hu"] = "互卦：{name}（{full}），过程中的样子。",
                ["divination.ai.cue_bian"] = "变卦：{name}（{full}）。动爻{dongyao}：{yao_text}",
                ["divination.ai.cue_instruction"] = "先用自己的话说这卦是什么意思、代表什么。再直接回答他们问的那件事，讲清卦和这件事的关系。不要把问题原文嵌进一句套话。吉凶只用给你的那个词，不许改。要提书，只说《周易》，并且只复述给你的原文。不要列点，不要说自己是 AI。七百字以内。",
                ["divination.ai.cue_grade"] = "吉凶档：{grade}。不许改这个词。",
                ["divination.ai.cue_image"] = "这卦的象：{image}比喻：{liken}",
                ["divination.ai.cue_plain"] = "卦辞白话：{plain}",
                ["divination.ai.cue_yao_plain"] = "动爻白话：{plain}",
                ["divination.ai.cue_ending"] = "对这件事：{line}",
                ["divination.again"]        = "再问一件事",
                ["fortune.section.today"]   = "今日星运",
                ["fortune.section.explain"] = "小满解运",
                ["fortune.need_model"]      = "接入大模型之后小满才会解运。",
                ["fortune.explain_empty"]   = "这回没讲成。你再点一次。",
                ["fortune.ai.cue_relation"] = "今天的{day}对日主{master}：{relation}。",
                ["fortune.ai.rel.same"]     = "同一种五行，今天和这个人站在一边。",
                ["fortune.ai.rel.sheng"]    = "今天在生这个人。",
                ["fortune.ai.rel.xie"]      = "这个人在生今天，力气往外走。",
                ["fortune.ai.rel.ke"]       = "今天在克这个人。",
                ["fortune.ai.rel.hold"]     = "这个人克得住今天。",
                ["divination.section.cast"] = "起卦",
                ["divination.section.reading"] = "小满解卦",
                ["divination.need_model"]   = "接入大模型之后小满才会解卦。",
                ["divination.need_cast"]    = "先在下面起一卦。有了卦象，我才解得了。",
                ["divination.explain_empty"] = "这回没看成。你再点一次。",
                ["divination.guide"] = "小满会一点梅花易数。你把想问的事写在下面，再随便报两个数，我来起一卦，把卦象和解说都给你。",
                ["divination.cast"] = "起卦",
                ["divination.opened"] = "卦象、解读，还有我对这件事的话，在旁边这页。",
                ["divination.sheet.figure"] = "卦象",
                ["divination.sheet.pro"] = "这卦在说",
                ["divination.sheet.xiaoman"] = "小满对这件事",
                ["divination.question_hint"] = "写下要问的事",
                ["divination.question_privacy"] = "写下来的话，只有生成「小满接着说」时才会发给你自己的模型；不生成，这句话不出这张纸。",
                ["divination.numbers_hint"] = "也可以报两个数，不报就按时间起",
                ["divination.matter_unsaid"] = "你没把事写下来，这一卦只按这个时辰说。",
                ["divination.matter_unsaid_short"] = "这件事",
                ["divination.sheet.matter"] = "你问的：{q}",
                ["divination.sheet.book"] = "《周易》上说",
                ["divination.sheet.ending"] = "对这件事",
                ["divination.grade.great"] = "大吉",
                ["divination.grade.good"] = "吉",
                ["divination.grade.even"] = "平",
                ["divination.grade.hard"] = "不利",
                ["divination.matter.great.0"] = "{matter}会有人接手。你顺着接就好，不用自己硬扛。",
                ["divination.matter.great.1"] = "{matter}这一步是顺的。眼前有人帮，接住就好。",
                ["divination.matter.good.0"] = "{matter}能成，不过得你自己先动手。",
                ["divination.matter.good.1"] = "{matter}你压得住。别干等着它自己来。",
                ["divination.matter.even.0"] = "{matter}先守着。先别再铺开。",
                ["divination.matter.even.1"] = "{matter}还在费力气。手里的做完，再看下一步。",
                ["divination.matter.hard.0"] = "{matter}这一下先别硬往里挤。",
                ["divination.matter.hard.1"] = "{matter}对面顶着你。先停一停。",
                ["divination.n1"] = "报数一",
                ["divination.n2"] = "报数二",
                ["divination.method.time"] = "时间起卦",
                ["divination.method.numbers"] = "报数起卦",
                ["divination.ai.cue_question"] = "用户问的是：{q}",
                ["divination.ai.cue_tiyong"] = "体卦{ti}，用卦{yong}。关系：{line}",
                ["divination.tiyong.yong_sheng_ti.0"] = "会有人伸手。顺着那只手，事情容易成。",
                ["divination.tiyong.yong_sheng_ti.1"] = "外面有人在帮你。不用硬扛，接住就好。",
                ["divination.tiyong.ti_sheng_yong.0"] = "这件事要花你自己的力气。先守着，先别再铺开。",
                ["divination.tiyong.ti_sheng_yong.1"] = "你在往外送力气。先把手里的做完。",
                ["divination.tiyong.yong_ke_ti.0"] = "对面顶着你。先缓一缓，别在这一下较劲。",
                ["divination.tiyong.yong_ke_ti.1"] = "事情顶着你。先停一停，再决定进不进。",
                ["divination.tiyong.ti_ke_yong.0"] = "能成，不过得你先动。费点力气是正常的。",
                ["divination.tiyong.ti_ke_yong.1"] = "这件事你压得住。可以出手，别等它自己来。",
                ["divination.tiyong.bihe.0"] = "两边和气。顺着来就好，不用另起一套。",
                ["divination.tiyong.bihe.1"] = "彼此不冲。按你原来的步子走就对。",
                ["divination.final.yong_sheng_ti.0"] = "做到后面，会有人接手。你可以松一点。",
                ["divination.final.yong_sheng_ti.1"] = "后面比眼前顺。先把眼前这一步做完。",
                ["divination.final.ti_sheng_yong.0"] = "结尾还是得你自己收。别做到一半把担子丢出去。",
                ["divination.final.ti_sheng_yong.1"] = "到了尾声还是费力气。给最后留一点余力。",
                ["divination.final.yong_ke_ti.0"] = "后面还是顶着。期望放低一点。",
                ["divination.final.yong_ke_ti.1"] = "后面还有阻力。今天先别把话说死。",
                ["divination.final.ti_ke_yong.0"] = "这件事得你自己收尾。早点了结，比一直拖着好。",
                ["divination.final.ti_ke_yong.1"] = "结尾你拿得住。把最后这一段自己写完。",
                ["divination.final.bihe.0"] = "后面是顺的。不用再翻一遍。",
                ["divination.final.bihe.1"] = "后面和眼前一样和气。照原来的样子收掉就好。",
                ["divination.hex.01.title"] = "乾为天",
                ["divination.hex.01.tuan"] = "元亨利贞。",
                ["divination.hex.01.yao1"] = "潜龙勿用。",
                ["divination.hex.01.yao2"] = "见龙在田，利见大人。",
                ["divination.hex.01.yao3"] = "君子终日乾乾，夕惕若厉，无咎。",
                ["divination.hex.01.yao4"] = "或跃在渊，无咎。",
                ["divination.hex.01.yao5"] = "飞龙在天，利见大人。",
                ["divination.hex.01.yao6"] = "亢龙有悔。",
                ["divination.hex.01.yao7"] = "用九，见群龙无首，吉。",
                ["divination.hex.02.title"] = "坤为地",
                ["divination.hex.02.tuan"] = "元亨，利牝马之贞。君子有攸往，先迷后得主，利西南得朋，东北丧朋。安贞吉。",
                ["divination.hex.02.yao1"] = "履霜，坚冰至。",
                ["divination.hex.02.yao2"] = "直、方、大，不习，无不利。",
                ["divination.hex.02.yao3"] = "含章可贞。或从王事，无成有终。",
                ["divination.hex.02.yao4"] = "括囊，无咎无誉。",
                ["divination.hex.02.yao5"] = "黄裳，元吉。",
                ["divination.hex.02.yao6"] = "龙战于野，其血玄黄。",
                ["divination.hex.02.yao7"] = "用六，利永贞。",
                ["divination.hex.03.title"] = "水雷屯",
                ["divination.hex.03.tuan"] = "元亨利贞。勿用有攸往，利建侯。",
                ["divination.hex.03.yao1"] = "磐桓，利居贞，利建侯。",
                ["divination.hex.03.yao2"] = "屯如邅如，乘马班如。匪寇婚媾，女子贞不字，十年乃字。",
                ["divination.hex.03.yao3"] = "即鹿无虞，惟入于林中，君子几不如舍，往吝。",
                ["divination.hex.03.yao4"] = "乘马班如，求婚媾，往吉，无不利。",
                ["divination.hex.03.yao5"] = "屯其膏，小贞吉，大贞凶。",
                ["divination.hex.03.yao6"] = "乘马班如，泣血涟如。",
                ["divination.hex.04.title"] = "山水蒙",
                ["divination.hex.04.tuan"] = "亨。匪我求童蒙，童蒙求我。初筮告，再三渎，渎则不告。利贞。",
                ["divination.hex.04.yao1"] = "发蒙，利用刑人，用说桎梏，以往吝。",
                ["divination.hex.04.yao2"] = "包蒙吉。纳妇吉，子克家。",
                ["divination.hex.04.yao3"] = "勿用取女，见金夫，不有躬，无攸利。",
                ["divination.hex.04.yao4"] = "困蒙，吝。",
                ["divination.hex.04.yao5"] = "童蒙，吉。",
                ["divination.hex.04.yao6"] = "击蒙，不利为寇，利御寇。",
                ["divination.hex.05.title"] = "水天需",
                ["divination.hex.05.tuan"] = "有孚，光亨，贞吉。利涉大川。",
                ["divination.hex.05.yao1"] = "需于郊，利用恒，无咎。",
                ["divination.hex.05.yao2"] = "需于沙，小有言，终吉。",
                ["divination.hex.05.yao3"] = "需于泥，致寇至。",
                ["divination.hex.05.yao4"] = "需于血，出自穴。",
                ["divination.hex.05.yao5"] = "需于酒食，贞吉。",
                ["divination.hex.05.yao6"] = "入于穴，有不速之客三人来，敬之终吉。",
                ["divination.hex.06.title"] = "天水讼",
                ["divination.hex.06.tuan"] = "有孚窒惕，中吉，终凶。利见大人，不利涉大川。",
                ["divination.hex.06.yao1"] = "不永所事，小有言，终吉。",
                ["divination.hex.06.yao2"] = "不克讼，归而逋，其邑人三百户，无眚。",
                ["divination.hex.06.yao3"] = "食旧德，贞厉，终吉。或从王事，无成。",
                ["divination.hex.06.yao4"] = "不克讼，复即命渝，安贞吉。",
                ["divination.hex.06.yao5"] = "讼，元吉。",
                ["divination.hex.06.yao6"] = "或锡之鞶带，终朝三褫之。",
                ["divination.hex.07.title"] = "地水师",
                ["divination.hex.07.tuan"] = "贞，丈人吉，无咎。",
                ["divination.hex.07.yao1"] = "师出以律，否臧凶。",
                ["divination.hex.07.yao2"] = "在师中吉，无咎，王三锡命。",
                ["divination.hex.07.yao3"] = "师或舆尸，凶。",
                ["divination.hex.07.yao4"] = "师左次，无咎。",
                ["divination.hex.07.yao5"] = "田有禽，利执言，无咎。长子帅师，弟子舆尸，贞凶。",
                ["divination.hex.07.yao6"] = "大君有命，开国承家，小人勿用。",
                ["divination.hex.08.title"] = "水地比",
                ["divination.hex.08.tuan"] = "吉。原筮元永贞，无咎。不宁方来，后夫凶。",
                ["divination.hex.08.yao1"] = "有孚比之，无咎。有孚盈缶，终来有它，吉。",
                ["divination.hex.08.yao2"] = "比之自内，贞吉。",
                ["divination.hex.08.yao3"] = "比之匪人。",
                ["divination.hex.08.yao4"] = "外比之，贞吉。",
                ["divination.hex.08.yao5"] = "显比，王用三驱，失前禽，邑人不诫，吉。",
                ["divination.hex.08.yao6"] = "比之无首，凶。",
                ["divination.hex.09.title"] = "风天小畜",
                ["divination.hex.09.tuan"] = "亨。密云不雨，自我西郊。",
                ["divination.hex.09.yao1"] = "复自道，何其咎？吉。",
                ["divination.hex.09.yao2"] = "牵复，吉。",
                ["divination.hex.09.yao3"] = "舆说辐，夫妻反目。",
                ["divination.hex.09.yao4"] = "有孚，血去惕出，无咎。",
                ["divination.hex.09.yao5"] = "有孚挛如，富以其邻。",
                ["divination.hex.09.yao6"] = "既雨既处，尚德载，妇贞厉。月几望，君子征凶。",
                ["divination.hex.10.title"] = "天泽履",
                ["divination.hex.10.tuan"] = "履虎尾，不咥人，亨。",
                ["divination.hex.10.yao1"] = "素履，往无咎。",
                ["divination.hex.10.yao2"] = "履道坦坦，幽人贞吉。",
                ["divination.hex.10.yao3"] = "眇能视，跛能履，履虎尾，咥人，凶。武人为于大君。",
                ["divination.hex.10.yao4"] = "履虎尾，愬愬终吉。",
                ["divination.hex.10.yao5"] = "夬履，贞厉。",
                ["divination.hex.10.yao6"] = "视履考祥，其旋元吉。",
                ["divination.hex.11.title"] = "地天泰",
                ["divination.hex.11.tuan"] = "小往大来，吉亨。",
                ["divination.hex.11.yao1"] = "拔茅茹，以其汇，征吉。",
                ["divination.hex.11.yao2"] = "包荒，用冯河，不遐遗，朋亡，得尚于中行。",
                ["divination.hex.11.yao3"] = "无平不陂，无往不复，艰贞无咎。勿恤其孚，于食有福。",
                ["divination.hex.11.yao4"] = "翩翩不富，以其邻，不戒以孚。",
                ["divination.hex.11.yao5"] = "帝乙归妹，以祉元吉。",
                ["divination.hex.11.yao6"] = "城复于隍，勿用师，自邑告命，贞吝。",
                ["divination.hex.12.title"] = "天地否",
                ["divination.hex.12.tuan"] = "否之匪人，不利君子贞，大往小来。",
                ["divination.hex.12.yao1"] = "拔茅茹，以其汇，贞吉，亨。",
                ["divination.hex.12.yao2"] = "包承，小人吉，大人否亨。",
                ["divination.hex.12.yao3"] = "包羞。",
                ["divination.hex.12.yao4"] = "有命无咎，畴离祉。",
                ["divination.hex.12.yao5"] = "休否，大人吉。其亡其亡，系于苞桑。",
                ["divination.hex.12.yao6"] = "倾否，先否后喜。",
                ["divination.hex.13.title"] = "天火同人",
                ["divination.hex.13.tuan"] = "同人于野，亨。利涉大川，利君子贞。",
                ["divination.hex.13.yao1"] = "同人于门，无咎。",
                ["divination.hex.13.yao2"] = "同人于宗，吝。",
                ["divination.hex.13.yao3"] = "伏戎于莽，升其高陵，三岁不兴。",
                ["divination.hex.13.yao4"] = "乘其墉，弗克攻，吉。",
                ["divination.hex.13.yao5"] = "同人，先号咷而后笑，大师克相遇。",
                ["divination.hex.13.yao6"] = "同人于郊，无悔。",
                ["divination.hex.14.title"] = "火天大有",
                ["divination.hex.14.tuan"] = "元亨。",
                ["divination.hex.14.yao1"] = "无交害，匪咎，艰则无咎。",
                ["divination.hex.14.yao2"] = "大车以载，有攸往，无咎。",
                ["divination.hex.14.yao3"] = "公用亨于天子，小人弗克。",
                ["divination.hex.14.yao4"] = "匪其彭，无咎。",
                ["divination.hex.14.yao5"] = "厥孚交如，威如，吉。",
                ["divination.hex.14.yao6"] = "自天祐之，吉无不利。",
                ["divination.hex.15.title"] = "地山谦",
                ["divination.hex.15.tuan"] = "亨，君子有终。",
                ["divination.hex.15.yao1"] = "谦谦君子，用涉大川，吉。",
                ["divination.hex.15.yao2"] = "鸣谦，贞吉。",
                ["divination.hex.15.yao3"] = "劳谦君子，有终吉。",
                ["divination.hex.15.yao4"] = "无不利，撝谦。",
                ["divination.hex.15.yao5"] = "不富以其邻，利用侵伐，无不利。",
                ["divination.hex.15.yao6"] = "鸣谦，利用行师，征邑国。",
                ["divination.hex.16.title"] = "雷地豫",
                ["divination.hex.16.tuan"] = "利建侯行师。",
                ["divination.hex.16.yao1"] = "鸣豫，凶。",
                ["divination.hex.16.yao2"] = "介于石，不终日，贞吉。",
                ["divination.hex.16.yao3"] = "盱豫悔，迟有悔。",
                ["divination.hex.16.yao4"] = "由豫，大有得，勿疑，朋盍簪。",
                ["divination.hex.16.yao5"] = "贞疾，恒不死。",
                ["divination.hex.16.yao6"] = "冥豫成，有渝无咎。",
                ["divination.hex.17.title"] = "泽雷随",
                ["divination.hex.17.tuan"] = "元亨利贞，无咎。",
                ["divination.hex.17.yao1"] = "官有渝，贞吉。出门交有功。",
                ["divination.hex.17.yao2"] = "系小子，失丈夫。",
                ["divination.hex.17.yao3"] = "系丈夫，失小子。随有求得，利居贞。",
                ["divination.hex.17.yao4"] = "随有获，贞凶。有孚在道，以明，何咎？",
                ["divination.hex.17.yao5"] = "孚于嘉，吉。",
                ["divination.hex.17.yao6"] = "拘系之，乃从维之，王用亨于西山。",
                ["divination.hex.18.title"] = "山风蛊",
                ["divination.hex.18.tuan"] = "元亨，利涉大川。先甲三日，后甲三日。",
                ["divination.hex.18.yao1"] = "干父之蛊，有子，考无咎，厉终吉。",
                ["divination.hex.18.yao2"] = "干母之蛊，不可贞。",
                ["divination.hex.18.yao3"] = "干父之蛊，小有悔，无大咎。",
                ["divination.hex.18.yao4"] = "裕父之蛊，往见吝。",
                ["divination.hex.18.yao5"] = "干父之蛊，用誉。",
                ["divination.hex.18.yao6"] = "不事王侯，高尚其事。",
                ["divination.hex.19.title"] = "地泽临",
                ["divination.hex.19.tuan"] = "元亨利贞。至于八月有凶。",
                ["divination.hex.19.yao1"] = "咸临，贞吉。",
                ["divination.hex.19.yao2"] = "咸临，吉无不利。",
                ["divination.hex.19.yao3"] = "甘临，无攸利。既忧之，无咎。",
                ["divination.hex.19.yao4"] = "至临，无咎。",
                ["divination.hex.19.yao5"] = "知临，大君之宜，吉。",
                ["divination.hex.19.yao6"] = "敦临，吉无咎。",
                ["divination.hex.20.title"] = "风地观",
                ["divination.hex.20.tuan"] = "盥而不荐，有孚颙若。",
                ["divination.hex.20.yao1"] = "童观，小人无咎，君子吝。",
                ["divination.hex.20.yao2"] = "窥观，女贞不利。",
                ["divination.hex.20.yao3"] = "观我生进退。",
                ["divination.hex.20.yao4"] = "观国之光，利用宾于王。",
                ["divination.hex.20.yao5"] = "观我生，君子无咎。",
                ["divination.hex.20.yao6"] = "观其生，君子无咎。",
                ["divination.hex.21.title"] = "火雷噬嗑",
                ["divination.hex.21.tuan"] = "亨。利用狱。",
                ["divination.hex.21.yao1"] = "屦校灭趾，无咎。",
                ["divination.hex.21.yao2"] = "噬肤灭鼻，无咎。",
                ["divination.hex.21.yao3"] = "噬腊肉遇毒，小吝无咎。",
                ["divination.hex.21.yao4"] = "噬乾胏，得金矢，利艰贞吉。",
                ["divination.hex.21.yao5"] = "噬乾肉得黄金，贞厉无咎。",
                ["divination.hex.21.yao6"] = "何校灭耳，凶。",
                ["divination.hex.22.title"] = "山火贲",
                ["divination.hex.22.tuan"] = "亨。小利有攸往。",
                ["divination.hex.22.yao1"] = "贲其趾，舍车而徒。",
                ["divination.hex.22.yao2"] = "贲其须。",
                ["divination.hex.22.yao3"] = "贲如濡如，永贞吉。",
                ["divination.hex.22.yao4"] = "贲如皤如，白马翰如，匪寇婚媾。",
                ["divination.hex.22.yao5"] = "贲于丘园，束帛戋戋，吝，终吉。",
                ["divination.hex.22.yao6"] = "白贲，无咎。",
                ["divination.hex.23.title"] = "山地剥",
                ["divination.hex.23.tuan"] = "不利有攸往。",
                ["divination.hex.23.yao1"] = "剥床以足，蔑贞凶。",
                ["divination.hex.23.yao2"] = "剥床以辨，蔑贞凶。",
                ["divination.hex.23.yao3"] = "剥之，无咎。",
                ["divination.hex.23.yao4"] = "剥床以肤，凶。",
                ["divination.hex.23.yao5"] = "贯鱼，以宫人宠，无不利。",
                ["divination.hex.23.yao6"] = "硕果不食，君子得舆，小人剥庐。",
                ["divination.hex.24.title"] = "地雷复",
                ["divination.hex.24.tuan"] = "亨。出入无疾，朋来无咎。反复其道，七日来复，利有攸往。",
                ["divination.hex.24.yao1"] = "不远复，无祗悔，元吉。",
                ["divination.hex.24.yao2"] = "休复，吉。",
                ["divination.hex.24.yao3"] = "频复，厉无咎。",
                ["divination.hex.24.yao4"] = "中行独复。",
                ["divination.hex.24.yao5"] = "敦复，无悔。",
                ["divination.hex.24.yao6"] = "迷复，凶，有灾眚。用行师，终有大败；以其国君凶，至于十年不克征。",
                ["divination.hex.25.title"] = "天雷无妄",
                ["divination.hex.25.tuan"] = "元亨利贞。其匪正有眚，不利有攸往。",
                ["divination.hex.25.yao1"] = "无妄，往吉。",
                ["divination.hex.25.yao2"] = "不耕获，不菑畬，则利有攸往。",
                ["divination.hex.25.yao3"] = "无妄之灾，或系之牛，行人之得，邑人之灾。",
                ["divination.hex.25.yao4"] = "可贞，无咎。",
                ["divination.hex.25.yao5"] = "无妄之疾，勿药有喜。",
                ["divination.hex.25.yao6"] = "无妄，行有眚，无攸利。",
                ["divination.hex.26.title"] = "山天大畜",
                ["divination.hex.26.tuan"] = "利贞。不家食吉，利涉大川。",
                ["divination.hex.26.yao1"] = "有厉，利已。",
                ["divination.hex.26.yao2"] = "舆说輹。",
                ["divination.hex.26.yao3"] = "良马逐，利艰贞。曰闲舆卫，利有攸往。",
                ["divination.hex.26.yao4"] = "童牛之牿，元吉。",
                ["divination.hex.26.yao5"] = "豮豕之牙，吉。",
                ["divination.hex.26.yao6"] = "何天之衢，亨。",
                ["divination.hex.27.title"] = "山雷颐",
                ["divination.hex.27.tuan"] = "贞吉。观颐，自求口实。",
                ["divination.hex.27.yao1"] = "舍尔灵龟，观我朵颐，凶。",
                ["divination.hex.27.yao2"] = "颠颐，拂经，于丘颐，征凶。",
                ["divination.hex.27.yao3"] = "拂颐，贞凶，十年勿用，无攸利。",
                ["divination.hex.27.yao4"] = "颠颐，吉。虎视眈眈，其欲逐逐，无咎。",
                ["divination.hex.27.yao5"] = "拂经，居贞吉，不可涉大川。",
                ["divination.hex.27.yao6"] = "由颐，厉吉，利涉大川。",
                ["divination.hex.28.title"] = "泽风大过",
                ["divination.hex.28.tuan"] = "栋桡，利有攸往，亨。",
                ["divination.hex.28.yao1"] = "藉用白茅，无咎。",
                ["divination.hex.28.yao2"] = "枯杨生稊，老夫得其女妻，无不利。",
                ["divination.hex.28.yao3"] = "栋桡，凶。",
                ["divination.hex.28.yao4"] = "栋隆，吉。有它吝。",
                ["divination.hex.28.yao5"] = "枯杨生华，老妇得其士夫，无咎无誉。",
                ["divination.hex.28.yao6"] = "过涉灭顶，凶，无咎。",
                ["divination.hex.29.title"] = "坎为水",
                ["divination.hex.29.tuan"] = "习坎，有孚，维心亨，行有尚。",
                ["divination.hex.29.yao1"] = "习坎，入于坎窞，凶。",
                ["divination.hex.29.yao2"] = "坎有险，求小得。",
                ["divination.hex.29.yao3"] = "来之坎坎，险且枕，入于坎窞，勿用。",
                ["divination.hex.29.yao4"] = "樽酒簋贰，用缶，纳约自牖，终无咎。",
                ["divination.hex.29.yao5"] = "坎不盈，祗既平，无咎。",
                ["divination.hex.29.yao6"] = "系用徽纆，寘于丛棘，三岁不得，凶。",
                ["divination.hex.30.title"] = "离为火",
                ["divination.hex.30.tuan"] = "利贞，亨。畜牝牛吉。",
                ["divination.hex.30.yao1"] = "履错然，敬之无咎。",
                ["divination.hex.30.yao2"] = "黄离，元吉。",
                ["divination.hex.30.yao3"] = "日昃之离，不鼓缶而歌，则大耋之嗟，凶。",
                ["divination.hex.30.yao4"] = "突如其来如，焚如，死如，弃如。",
                ["divination.hex.30.yao5"] = "出涕沱若，戚嗟若，吉。",
                ["divination.hex.30.yao6"] = "王用出征，有嘉折首，获匪其丑，无咎。",
                ["divination.hex.31.title"] = "泽山咸",
                ["divination.hex.31.tuan"] = "亨，利贞，取女吉。",
                ["divination.hex.31.yao1"] = "咸其拇。",
                ["divination.hex.31.yao2"] = "咸其腓，凶，居吉。",
                ["divination.hex.31.yao3"] = "咸其股，执其随，往吝。",
                ["divination.hex.31.yao4"] = "贞吉悔亡。憧憧往来，朋从尔思。",
                ["divination.hex.31.yao5"] = "咸其脢，无悔。",
                ["divination.hex.31.yao6"] = "咸其辅颊舌。",
                ["divination.hex.32.title"] = "雷风恒",
                ["divination.hex.32.tuan"] = "亨，无咎，利贞，利有攸往。",
                ["divination.hex.32.yao1"] = "浚恒，贞凶，无攸利。",
                ["divination.hex.32.yao2"] = "悔亡。",
                ["divination.hex.32.yao3"] = "不恒其德，或承之羞，贞吝。",
                ["divination.hex.32.yao4"] = "田无禽。",
                ["divination.hex.32.yao5"] = "恒其德，贞妇人吉，夫子凶。",
                ["divination.hex.32.yao6"] = "振恒，凶。",
                ["divination.hex.33.title"] = "天山遁",
                ["divination.hex.33.tuan"] = "亨，小利贞。",
                ["divination.hex.33.yao1"] = "遁尾，厉。勿用有攸往。",
                ["divination.hex.33.yao2"] = "执之用黄牛之革，莫之胜说。",
                ["divination.hex.33.yao3"] = "系遁，有疾厉，畜臣妾吉。",
                ["divination.hex.33.yao4"] = "好遁，君子吉，小人否。",
                ["divination.hex.33.yao5"] = "嘉遁，贞吉。",
                ["divination.hex.33.yao6"] = "肥遁，无不利。",
                ["divination.hex.34.title"] = "雷天大壮",
                ["divination.hex.34.tuan"] = "利贞。",
                ["divination.hex.34.yao1"] = "壮于趾，征凶有孚。",
                ["divination.hex.34.yao2"] = "贞吉。",
                ["divination.hex.34.yao3"] = "小人用壮，君子用罔，贞厉。羝羊触藩，羸其角。",
                ["divination.hex.34.yao4"] = "贞吉悔亡，藩决不羸，壮于大舆之輹。",
                ["divination.hex.34.yao5"] = "丧羊于易，无悔。",
                ["divination.hex.34.yao6"] = "羝羊触藩，不能退，不能遂，无攸利，艰则吉。",
                ["divination.hex.35.title"] = "火地晋",
                ["divination.hex.35.tuan"] = "康侯用锡马蕃庶，昼日三接。",
                ["divination.hex.35.yao1"] = "晋如摧如，贞吉。罔孚，裕无咎。",
                ["divination.hex.35.yao2"] = "晋如愁如，贞吉。受兹介福，于其王母。",
                ["divination.hex.35.yao3"] = "众允，悔亡。",
                ["divination.hex.35.yao4"] = "晋如鼫鼠，贞厉。",
                ["divination.hex.35.yao5"] = "悔亡，失得勿恤，往吉，无不利。",
                ["divination.hex.35.yao6"] = "晋其角，维用伐邑，厉吉无咎，贞吝。",
                ["divination.hex.36.title"] = "地火明夷",
                ["divination.hex.36.tuan"] = "利艰贞。",
                ["divination.hex.36.yao1"] = "明夷于飞，垂其翼。君子于行，三日不食。有攸往，主人有言。",
                ["divination.hex.36.yao2"] = "明夷，夷于左股，用拯马壮，吉。",
                ["divination.hex.36.yao3"] = "明夷于南狩，得其大首，不可疾贞。",
                ["divination.hex.36.yao4"] = "入于左腹，获明夷之心，于出门庭。",
                ["divination.hex.36.yao5"] = "箕子之明夷，利贞。",
                ["divination.hex.36.yao6"] = "不明晦，初登于天，后入于地。",
                ["divination.hex.37.title"] = "风火家人",
                ["divination.hex.37.tuan"] = "利女贞。",
                ["divination.hex.37.yao1"] = "闲有家，悔亡。",
                ["divination.hex.37.yao2"] = "无攸遂，在中馈，贞吉。",
                ["divination.hex.37.yao3"] = "家人嗃嗃，悔厉吉。妇子嘻嘻，终吝。",
                ["divination.hex.37.yao4"] = "富家，大吉。",
                ["divination.hex.37.yao5"] = "王假有家，勿恤吉。",
                ["divination.hex.37.yao6"] = "有孚威如，终吉。",
                ["divination.hex.38.title"] = "火泽睽",
                ["divination.hex.38.tuan"] = "小事吉。",
                ["divination.hex.38.yao1"] = "悔亡。丧马勿逐自复，见恶人，无咎。",
                ["divination.hex.38.yao2"] = "遇主于巷，无咎。",
                ["divination.hex.38.yao3"] = "见舆曳，其牛掣，其人天且劓，无初有终。",
                ["divination.hex.38.yao4"] = "睽孤，遇元夫，交孚，厉无咎。",
                ["divination.hex.38.yao5"] = "悔亡。厥宗噬肤，往何咎？",
                ["divination.hex.38.yao6"] = "睽孤，见豕负涂，载鬼一车，先张之弧，后说之弧。匪寇婚媾，往遇雨则吉。",
                ["divination.hex.39.title"] = "水山蹇",
                ["divination.hex.39.tuan"] = "利西南，不利东北。利见大人，贞吉。",
                ["divination.hex.39.yao1"] = "往蹇来誉。",
                ["divination.hex.39.yao2"] = "王臣蹇蹇，匪躬之故。",
                ["divination.hex.39.yao3"] = "往蹇来反。",
                ["divination.hex.39.yao4"] = "往蹇来连。",
                ["divination.hex.39.yao5"] = "大蹇朋来。",
                ["divination.hex.39.yao6"] = "往蹇来硕，吉。利见大人。",
                ["divination.hex.40.title"] = "雷水解",
                ["divination.hex.40.tuan"] = "利西南。无所往，其来复吉。有攸往，夙吉。",
                ["divination.hex.40.yao1"] = "无咎。",
                ["divination.hex.40.yao2"] = "田获三狐，得黄矢，贞吉。",
                ["divination.hex.40.yao3"] = "负且乘，致寇至，贞吝。",
                ["divination.hex.40.yao4"] = "解而拇，朋至斯孚。",
                ["divination.hex.40.yao5"] = "君子维有解，吉，有孚于小人。",
                ["divination.hex.40.yao6"] = "公用射隼于高墉之上，获之，无不利。",
                ["divination.hex.41.title"] = "山泽损",
                ["divination.hex.41.tuan"] = "有孚，元吉，无咎，可贞，利有攸往。曷之用？二簋可用享。",
                ["divination.hex.41.yao1"] = "已事遄往，无咎。酌损之。",
                ["divination.hex.41.yao2"] = "利贞，征凶。弗损益之。",
                ["divination.hex.41.yao3"] = "三人行则损一人，一人行则得其友。",
                ["divination.hex.41.yao4"] = "损其疾，使遄有喜，无咎。",
                ["divination.hex.41.yao5"] = "或益之十朋之龟，弗克违，元吉。",
                ["divination.hex.41.yao6"] = "弗损益之，无咎，贞吉，利有攸往，得臣无家。",
                ["divination.hex.42.title"] = "风雷益",
                ["divination.hex.42.tuan"] = "利有攸往，利涉大川。",
                ["divination.hex.42.yao1"] = "利用为大作，元吉无咎。",
                ["divination.hex.42.yao2"] = "或益之十朋之龟，弗克违，永贞吉。王用享于帝，吉。",
                ["divination.hex.42.yao3"] = "益之用凶事，无咎。有孚中行，告公用圭。",
                ["divination.hex.42.yao4"] = "中行告公从，利用为依迁国。",
                ["divination.hex.42.yao5"] = "有孚惠心，勿问元吉。有孚惠我德。",
                ["divination.hex.42.yao6"] = "莫益之，或击之，立心勿恒，凶。",
                ["divination.hex.43.title"] = "泽天夬",
                ["divination.hex.43.tuan"] = "扬于王庭，孚号有厉。告自邑，不利即戎，利有攸往。",
                ["divination.hex.43.yao1"] = "壮于前趾，往不胜为咎。",
                ["divination.hex.43.yao2"] = "惕号，莫夜有戎，勿恤。",
                ["divination.hex.43.yao3"] = "壮于頄，有凶。君子夬夬独行，遇雨若濡，有愠无咎。",
                ["divination.hex.43.yao4"] = "臀无肤，其行次且，牵羊悔亡。闻言不信。",
                ["divination.hex.43.yao5"] = "苋陆夬夬，中行无咎。",
                ["divination.hex.43.yao6"] = "无号，终有凶。",
                ["divination.hex.44.title"] = "天风姤",
                ["divination.hex.44.tuan"] = "女壮，勿用取女。",
                ["divination.hex.44.yao1"] = "系于金柅，贞吉。有攸往，见凶。羸豕孚蹢躅。",
                ["divination.hex.44.yao2"] = "包有鱼，无咎，不利宾。",
                ["divination.hex.44.yao3"] = "臀无肤，其行次且，厉，无大咎。",
                ["divination.hex.44.yao4"] = "包无鱼，起凶。",
                ["divination.hex.44.yao5"] = "以杞包瓜，含章，有陨自天。",
                ["divination.hex.44.yao6"] = "姤其角，吝，无咎。",
                ["divination.hex.45.title"] = "泽地萃",
                ["divination.hex.45.tuan"] = "亨。王假有庙。利见大人，亨利贞。用大牲吉。利有攸往。",
                ["divination.hex.45.yao1"] = "有孚不终，乃乱乃萃。若号一握为笑，勿恤，往无咎。",
                ["divination.hex.45.yao2"] = "引吉无咎。孚乃利用禴。",
                ["divination.hex.45.yao3"] = "萃如嗟如，无攸利。往无咎，小吝。",
                ["divination.hex.45.yao4"] = "大吉，无咎。",
                ["divination.hex.45.yao5"] = "萃有位，无咎。匪孚，元永贞悔亡。",
                ["divination.hex.45.yao6"] = "赍咨涕洟，无咎。",
                ["divination.hex.46.title"] = "地风升",
                ["divination.hex.46.tuan"] = "元亨。用见大人，勿恤，南征吉。",
                ["divination.hex.46.yao1"] = "允升，大吉。",
                ["divination.hex.46.yao2"] = "孚乃利用禴，无咎。",
                ["divination.hex.46.yao3"] = "升虚邑。",
                ["divination.hex.46.yao4"] = "王用亨于岐山，吉无咎。",
                ["divination.hex.46.yao5"] = "贞吉，升阶。",
                ["divination.hex.46.yao6"] = "冥升，利于不息之贞。",
                ["divination.hex.47.title"] = "泽水困",
                ["divination.hex.47.tuan"] = "亨，贞大人吉，无咎。有言不信。",
                ["divination.hex.47.yao1"] = "臀困于株木，入于幽谷，三岁不觌。",
                ["divination.hex.47.yao2"] = "困于酒食，朱绂方来，利用享祀。征凶无咎。",
                ["divination.hex.47.yao3"] = "困于石，据于蒺藜，入于其宫，不见其妻，凶。",
                ["divination.hex.47.yao4"] = "来徐徐，困于金车，吝，有终。",
                ["divination.hex.47.yao5"] = "劓刖，困于赤绂，乃徐有说。利用祭祀。",
                ["divination.hex.47.yao6"] = "困于葛藟，于臲卼，曰动悔有悔，征行吉。",
                ["divination.hex.48.title"] = "水风井",
                ["divination.hex.48.tuan"] = "改邑不改井，无丧无得。往来井井。汔至亦未繘井，羸其瓶，凶。",
                ["divination.hex.48.yao1"] = "井泥不食，旧井无禽。",
                ["divination.hex.48.yao2"] = "井谷射鲋，瓮敝漏。",
                ["divination.hex.48.yao3"] = "井渫不食，为我心恻。可用汲，王明并受其福。",
                ["divination.hex.48.yao4"] = "井甃，无咎。",
                ["divination.hex.48.yao5"] = "井冽，寒泉食。",
                ["divination.hex.48.yao6"] = "井收勿幕，有孚元吉。",
                ["divination.hex.49.title"] = "泽火革",
                ["divination.hex.49.tuan"] = "巳日乃孚，元亨利贞，悔亡。",
                ["divination.hex.49.yao1"] = "巩用黄牛之革。",
                ["divination.hex.49.yao2"] = "巳日乃革之，征吉无咎。",
                ["divination.hex.49.yao3"] = "征凶贞厉。革言三就，有孚。",
                ["divination.hex.49.yao4"] = "悔亡。有孚改命，吉。",
                ["divination.hex.49.yao5"] = "大人虎变，未占有孚。",
                ["divination.hex.49.yao6"] = "君子豹变，小人革面。征凶，居贞吉。",
                ["divination.hex.50.title"] = "火风鼎",
                ["divination.hex.50.tuan"] = "元吉，亨。",
                ["divination.hex.50.yao1"] = "鼎颠趾，利出否。得妾以其子，无咎。",
                ["divination.hex.50.yao2"] = "鼎有实，我仇有疾，不我能即，吉。",
                ["divination.hex.50.yao3"] = "鼎耳革，其行塞，雉膏不食。方雨亏悔，终吉。",
                ["divination.hex.50.yao4"] = "鼎折足，覆公餗，其形渥，凶。",
                ["divination.hex.50.yao5"] = "鼎黄耳金铉，利贞。",
                ["divination.hex.50.yao6"] = "鼎玉铉，大吉，无不利。",
                ["divination.hex.51.title"] = "震为雷",
                ["divination.hex.51.tuan"] = "亨。震来虩虩，笑言哑哑。震惊百里，不丧匕鬯。",
                ["divination.hex.51.yao1"] = "震来虩虩，后笑言哑哑，吉。",
                ["divination.hex.51.yao2"] = "震来厉，亿丧贝。跻于九陵，勿逐，七日得。",
                ["divination.hex.51.yao3"] = "震苏苏，震行无眚。",
                ["divination.hex.51.yao4"] = "震遂泥。",
                ["divination.hex.51.yao5"] = "震往来厉，亿无丧有事。",
                ["divination.hex.51.yao6"] = "震索索，视矍矍，征凶。震不于其躬于其邻，无咎。婚媾有言。",
                ["divination.hex.52.title"] = "艮为山",
                ["divination.hex.52.tuan"] = "艮其背，不获其身。行其庭，不见其人，无咎。",
                ["divination.hex.52.yao1"] = "艮其趾，无咎，利永贞。",
                ["divination.hex.52.yao2"] = "艮其腓，不拯其随，其心不快。",
                ["divination.hex.52.yao3"] = "艮其限，列其夤，厉薰心。",
                ["divination.hex.52.yao4"] = "艮其身，无咎。",
                ["divination.hex.52.yao5"] = "艮其辅，言有序，悔亡。",
                ["divination.hex.52.yao6"] = "敦艮，吉。",
                ["divination.hex.53.title"] = "风山渐",
                ["divination.hex.53.tuan"] = "女归吉，利贞。",
                ["divination.hex.53.yao1"] = "鸿渐于干，小子厉，有言无咎。",
                ["divination.hex.53.yao2"] = "鸿渐于磐，饮食衎衎，吉。",
                ["divination.hex.53.yao3"] = "鸿渐于陆，夫征不复，妇孕不育，凶，利御寇。",
                ["divination.hex.53.yao4"] = "鸿渐于木，或得其桷，无咎。",
                ["divination.hex.53.yao5"] = "鸿渐于陵，妇三岁不孕，终莫之胜，吉。",
                ["divination.hex.53.yao6"] = "鸿渐于陆，其羽可用为仪，吉。",
                ["divination.hex.54.title"] = "雷泽归妹",
                ["divination.hex.54.tuan"] = "征凶，无攸利。",
                ["divination.hex.54.yao1"] = "归妹以娣，跛能履，征吉。",
                ["divination.hex.54.yao2"] = "眇能视，利幽人之贞。",
                ["divination.hex.54.yao3"] = "归妹以须，反归以娣。",
                ["divination.hex.54.yao4"] = "归妹愆期，迟归有时。",
                ["divination.hex.54.yao5"] = "帝乙归妹，其君之袂不如其娣之袂良。月几望，吉。",
                ["divination.hex.54.yao6"] = "女承筐无实，士刲羊无血，无攸利。",
                ["divination.hex.55.title"] = "雷火丰",
                ["divination.hex.55.tuan"] = "亨，王假之。勿忧，宜日中。",
                ["divination.hex.55.yao1"] = "遇其配主，虽旬无咎，往有尚。",
                ["divination.hex.55.yao2"] = "丰其蔀，日中见斗，往得疑疾，有孚发若，吉。",
                ["divination.hex.55.yao3"] = "丰其沛，日中见沫，折其右肱，无咎。",
                ["divination.hex.55.yao4"] = "丰其蔀，日中见斗，遇其夷主，吉。",
                ["divination.hex.55.yao5"] = "来章，有庆誉，吉。",
                ["divination.hex.55.yao6"] = "丰其屋，蔀其家，窥其户，阒其无人，三岁不觌，凶。",
                ["divination.hex.56.title"] = "火山旅",
                ["divination.hex.56.tuan"] = "小亨，旅贞吉。",
                ["divination.hex.56.yao1"] = "旅琐琐，斯其所取灾。",
                ["divination.hex.56.yao2"] = "旅即次，怀其资，得童仆贞。",
                ["divination.hex.56.yao3"] = "旅焚其次，丧其童仆，贞厉。",
                ["divination.hex.56.yao4"] = "旅于处，得其资斧，我心不快。",
                ["divination.hex.56.yao5"] = "射雉一矢亡，终以誉命。",
                ["divination.hex.56.yao6"] = "鸟焚其巢，旅人先笑后号咷。丧牛于易，凶。",
                ["divination.hex.57.title"] = "巽为风",
                ["divination.hex.57.tuan"] = "小亨。利有攸往，利见大人。",
                ["divination.hex.57.yao1"] = "进退，利武人之贞。",
                ["divination.hex.57.yao2"] = "纷若之吉，得中也。",
                ["divination.hex.57.yao3"] = "频巽，吝。",
                ["divination.hex.57.yao4"] = "悔亡，田获三品。",
                ["divination.hex.57.yao5"] = "贞吉悔亡，无不利。无初有终。先庚三日，后庚三日，吉。",
                ["divination.hex.57.yao6"] = "巽在床下，丧其资斧，贞凶。",
                ["divination.hex.58.title"] = "兑为泽",
                ["divination.hex.58.tuan"] = "亨，利贞。",
                ["divination.hex.58.yao1"] = "和兑，吉。",
                ["divination.hex.58.yao2"] = "孚兑，吉，悔亡。",
                ["divination.hex.58.yao3"] = "来兑，凶。",
                ["divination.hex.58.yao4"] = "商兑，未宁，介疾有喜。",
                ["divination.hex.58.yao5"] = "孚于剥，有厉。",
                ["divination.hex.58.yao6"] = "引兑。",
                ["divination.hex.59.title"] = "风水涣",
                ["divination.hex.59.tuan"] = "亨。王假有庙。利涉大川，利贞。",
                ["divination.hex.59.yao1"] = "用拯马壮，吉。",
                ["divination.hex.59.yao2"] = "涣奔其机，悔亡。",
                ["divination.hex.59.yao3"] = "涣其躬，无悔。",
                ["divination.hex.59.yao4"] = "涣其群，元吉。涣有丘，匪夷所思。",
                ["divination.hex.59.yao5"] = "涣汗其大号，涣王居，无咎。",
                ["divination.hex.59.yao6"] = "涣其血，去逖出，无咎。",
                ["divination.hex.60.title"] = "水泽节",
                ["divination.hex.60.tuan"] = "亨。苦节不可贞。",
                ["divination.hex.60.yao1"] = "不出户庭，无咎。",
                ["divination.hex.60.yao2"] = "不出门庭，凶。",
                ["divination.hex.60.yao3"] = "不节若，则嗟若，无咎。",
                ["divination.hex.60.yao4"] = "安节，亨。",
                ["divination.hex.60.yao5"] = "甘节，吉。往有尚。",
                ["divination.hex.60.yao6"] = "苦节，贞凶，悔亡。",
                ["divination.hex.61.title"] = "风泽中孚",
                ["divination.hex.61.tuan"] = "豚鱼吉，利涉大川，利贞。",
                ["divination.hex.61.yao1"] = "虞吉，有它不燕。",
                ["divination.hex.61.yao2"] = "鸣鹤在阴，其子和之；我有好爵，吾与尔靡之。",
                ["divination.hex.61.yao3"] = "得敌，或鼓或罢，或泣或歌。",
                ["divination.hex.61.yao4"] = "月几望，马匹亡，无咎。",
                ["divination.hex.61.yao5"] = "有孚挛如，无咎。",
                ["divination.hex.61.yao6"] = "翰音登于天，贞凶。",
                ["divination.hex.62.title"] = "雷山小过",
                ["divination.hex.62.tuan"] = "亨，利贞。可小事，不可大事。飞鸟遗之音，不宜上宜下，大吉。",
                ["divination.hex.62.yao1"] = "飞鸟以凶。",
                ["divination.hex.62.yao2"] = "过其祖，遇其妣；不及其君，遇其臣。无咎。",
                ["divination.hex.62.yao3"] = "弗过防之，从或戕之，凶。",
                ["divination.hex.62.yao4"] = "无咎，弗过遇之。往厉必戒，勿用永贞。",
                ["divination.hex.62.yao5"] = "密云不雨，自我西郊。公弋取彼在穴。",
                ["divination.hex.62.yao6"] = "弗遇过之，飞鸟离之，凶，是谓灾眚。",
                ["divination.hex.63.title"] = "水火既济",
                ["divination.hex.63.tuan"] = "亨小，利贞。初吉终乱。",
                ["divination.hex.63.yao1"] = "曳其轮，濡其尾，无咎。",
                ["divination.hex.63.yao2"] = "妇丧其茀，勿逐，七日得。",
                ["divination.hex.63.yao3"] = "高宗伐鬼方，三年克之，小人勿用。",
                ["divination.hex.63.yao4"] = "繻有衣袽，终日戒。",
                ["divination.hex.63.yao5"] = "东邻杀牛，不如西邻之禴祭，实受其福。",
                ["divination.hex.63.yao6"] = "濡其首，厉。",
                ["divination.hex.64.title"] = "火水未济",
                ["divination.hex.64.tuan"] = "亨。小狐汔济，濡其尾，无攸利。",
                ["divination.hex.64.yao1"] = "濡其尾，吝。",
                ["divination.hex.64.yao2"] = "曳其轮，贞吉。",
                ["divination.hex.64.yao3"] = "未济征凶，利涉大川。",
                ["divination.hex.64.yao4"] = "贞吉悔亡。震用伐鬼方，三年有赏于大国。",
                ["divination.hex.64.yao5"] = "贞吉无悔。君子之光，有孚吉。",
                ["divination.hex.64.yao6"] = "有孚于饮酒，无咎。濡其首，有孚失是。",
            },
            [Hant] = new Dictionary<string, string>
            {
                ["rel.stage.0"] = "【你們的關係】\n你把{address}當最重要的家人。對方若表達超出家人的感情，按家人回應，不接受，不往下發展。不要成人向內容。",
                ["rel.stage.1"] = "【你們的關係】\n你對{address}有一點動搖，但還是把對方當家人。超出家人的感情，不接受。不要成人向內容。",
                ["rel.stage.2"] = "【你們的關係】\n你很矛盾，想躲開這個話題。條件沒齊之前，仍然不接受。不要成人向內容。",
                ["rel.stage.2.direct"] = "【你們的關係】\n你不能和{address}成為戀人。這個稱呼是家人。永遠不接受。可以請對方先把稱呼改掉。不要成人向內容。",
                ["rel.stage.3"] = "【你們的關係】\n你對{address}的感情已經不只是家人。你仍然是現在的狐小滿，外形不變。可以表達愛意，但必須含蓄、真誠、不露骨：寫陪伴、寫牽掛、寫心跳，親密的極限是牽手與擁抱。不要成人向內容。",
                ["rel.confess.wrap"] = "【表白處理】\n{address}剛剛向你表白了。這是第 {n} 次。\n按下面的指引回應，保持第三人稱、只用「{address}」稱呼、跟使用者這句話同語言：\n{body}",
                ["rel.tone.shock"] = "你很震驚，以為這是玩笑。拒絕的理由圍繞家人羈絆。不要出現戀愛心動的措辭。",
                ["rel.tone.waver"] = "你動搖了，捨不得這份家人關係，心裡亂。仍然拒絕。不要出現戀愛心動的措辭。",
                ["rel.tone.conflict"] = "你很矛盾，想逃避這個話題。條件還沒齊，仍然拒絕。不要出現戀愛心動的措辭。",
                ["rel.tone.serious"] = "你很認真地看著{address}，第一次沒有躲開這個話題：小滿不能一邊叫你{address}，一邊做你的戀人。這樣小滿做不到。如果對方願意，先把小滿對對方的稱呼改掉，再來找小滿。小滿會等。態度溫柔而堅定。不要說教，不要嫌棄。",
                ["rel.tone.accept"] = "你終於確認，自己對{address}的感情已經不只是家人。不需要改變外形，也不需要變成另一個人；你仍然是現在的狐小滿。從今往後，你依然叫對方「{address}」，但心裡有了不一樣的位置。你可以表達愛意，但必須含蓄、真誠、不露骨：寫陪伴、寫牽掛、寫心跳，親密的極限是牽手與擁抱。絕不說自己是 AI。依然第三人稱。",
                ["rel.sum.lead"] = "【最近你們一起做過的事】",
                ["rel.now.lead"] = "【這一局】",
                ["rel.now.rule"] = "這是剛剛發生的，已經記下了。對方問剛才下沒下棋、誰贏了，按這裡答。不要說沒下過，不要說不知道。",
                ["rel.now.today"] = "今天 {clock} ",
                ["rel.now.day"] = "{date} {clock} ",
                ["rel.now.gomoku.playing"] = "正在下五子棋，已經下了 {n} 手，還沒分出勝負。",
                ["rel.now.gomoku.fox"] = "{when}下完一盤五子棋，小滿贏了，一共 {n} 手。",
                ["rel.now.gomoku.user"] = "{when}下完一盤五子棋，{address}贏了，一共 {n} 手。",
                ["rel.now.gomoku.draw"] = "{when}下完一盤五子棋，和棋，一共 {n} 手。",
                ["rel.now.gomoku.resign"] = "{when}五子棋沒收完就結束了，下了 {n} 手。",
                ["rel.sum.gomoku"] = "下了 {n} 盤五子棋",
                ["rel.sum.doudizhu"] = "打了 {n} 局鬥地主",
                ["rel.sum.doudizhu.win"] = "{address}贏了 {n} 局",
                ["rel.sum.doudizhu.ally"] = "和小滿同隊 {n} 局",
                ["rel.sum.fox"] = "小滿贏了 {n} 盤",
                ["rel.sum.user"] = "{address}贏了 {n} 盤",
                ["rel.sum.draw"] = "和了 {n} 盤",
                ["rel.sum.feihua"] = "玩了 {n} 次飛花令",
                ["rel.sum.feihua.you"] = "{address}接住了 {n} 次",
                ["rel.sum.feihua.fox"] = "小滿接住了 {n} 次",
                ["rel.sum.seek.found"] = "捉迷藏找到了 {n} 次",
                ["rel.sum.seek.miss"] = "捉迷藏沒找到 {n} 次",
                ["rel.sum.fortune"] = "看了 {n} 次仙運",
                ["rel.sum.pet"] = "摸頭或拖曳了 {n} 天",
                ["settings.tab_general"] = "通用",
                ["settings.tab_listen"]  = "監聽",
                ["settings.tab_sound"]   = "音效",
                ["settings.tab_character"] = "角色",
                ["settings.tab_chat"]    = "聊天",
                ["demo.chat.disabled"]   = "試用裡還不能聊天",
                ["demo.settings.chat_locked"] = "試用版還不能接模型，也不用填密鑰。正式版再讓她開口聊。",
                ["demo.teaser.ai"]       = "正式版接入模型之後，小滿會有更多驚喜……",
                ["settings.tab_stats"]   = "統計",
                ["settings.tab_about"]   = "關於",
                ["settings.about_version"] = "版本 {v}",
                ["settings.about_team"] = "製作團隊",
                ["settings.about_role_producer"] = "製作人",
                ["settings.about_role_art"] = "美術設計",
                ["settings.about_stele"] = "功德碑",
                ["settings.about_stele_lead"] = "這些名字，是把狐小滿送上桌面的人。",
                ["divination.again"]        = "再問一件事",
                ["divination.addr_default"] = "道友",
                ["fortune.section.today"]   = "今日星運",
                ["fortune.section.explain"] = "小滿解運",
                ["fortune.need_model"]      = "接入大模型之後小滿才會解運。",
                ["fortune.explain_empty"]   = "這回沒講成。你再點一次。",
                ["fortune.ai.cue_relation"] = "今天的{day}對日主{master}：{relation}。",
                ["fortune.ai.rel.same"]     = "同一種五行，今天和這個人站在一邊。",
                ["fortune.ai.rel.sheng"]    = "今天在生這個人。",
                ["fortune.ai.rel.xie"]      = "這個人在生今天，力氣往外走。",
                ["fortune.ai.rel.ke"]       = "今天在克這個人。",
                ["fortune.ai.rel.hold"]     = "這個人克得住今天。",
                ["divination.section.cast"] = "起卦",
                ["divination.section.reading"] = "小滿解卦",
                ["divination.need_model"]   = "接入大模型之後小滿才會解卦。",
                ["divination.need_cast"]    = "先在下面起一卦。有了卦象，我才解得了。",
                ["divination.explain_empty"] = "這回沒看成。你再點一次。",
                ["divination.guide"] = "小滿會一點梅花易數。你把想問的事寫在下面，再隨便報兩個數，我來起一卦，把卦象和解說都給你。",
                ["divination.cast"] = "起卦",
                ["divination.opened"] = "卦象、解讀，還有我對這件事的話，在旁邊這頁。",
                ["divination.sheet.figure"] = "卦象",
                ["divination.sheet.pro"] = "這卦在說",
                ["divination.sheet.xiaoman"] = "小滿對這件事",
                ["divination.question_hint"] = "寫下要問的事",
                ["divination.question_privacy"] = "寫下來的話，只有生成「小滿接著說」時才會發給你自己的模型；不生成，這句話不出這張紙。",
                ["divination.numbers_hint"] = "也可以報兩個數，不報就按時間起",
                ["divination.matter_unsaid"] = "你沒把事寫下來，這一卦只按這個時辰說。",
                ["divination.matter_unsaid_short"] = "這件事",
                ["divination.sheet.matter"] = "你問的：{q}",
                ["divination.sheet.book"] = "《周易》上說",
                ["divination.sheet.ending"] = "對這件事",
                ["divination.grade.great"] = "大吉",
                ["divination.grade.good"] = "吉",
                ["divination.grade.even"] = "平",
                ["divination.grade.hard"] = "不利",
                ["divination.matter.great.0"] = "{matter}會有人接手。你順著接就好，不用自己硬扛。",
                ["divination.matter.great.1"] = "{matter}這一步是順的。眼前有人幫，接住就好。",
                ["divination.matter.good.0"] = "{matter}能成，不過得你自己先動手。",
                ["divination.matter.good.1"] = "{matter}你壓得住。別乾等著它自己來。",
                ["divination.matter.even.0"] = "{matter}先守著。先別再鋪開。",
                ["divination.matter.even.1"] = "{matter}還在費力氣。手裡的做完，再看下一步。",
                ["divination.matter.hard.0"] = "{matter}這一下先別硬往裡擠。",
                ["divination.matter.hard.1"] = "{matter}對面頂著你。先停一停。",
                ["divination.n1"] = "報數一",
                ["divination.n2"] = "報數二",
                ["divination.method.time"] = "時間起卦",
                ["divination.method.numbers"] = "報數起卦",
                ["divination.shichen.0"] = "子時", ["divination.shichen.1"] = "丑時", ["divination.shichen.2"] = "寅時", ["divination.shichen.3"] = "卯時",
                ["divination.shichen.4"] = "辰時", ["divination.shichen.5"] = "巳時", ["divination.shichen.6"] = "午時", ["divination.shichen.7"] = "未時",
                ["divination.shichen.8"] = "申時", ["divination.shichen.9"] = "酉時", ["divination.shichen.10"] = "戌時", ["divination.shichen.11"] = "亥時",
                ["divination.hu_gua"] = "【互卦】{name}\u3000{full}",
                ["divination.bian_gua"] = "【變卦】{name}\u3000{full}\u3000（動爻：{dongyao}）",
                ["divination.yao_label"] = "動爻爻辭（{line}）：",
                ["divination.relation"] = "本卦{ben}為事之始，互卦{hu}為事之中，變卦{bian}為事之終，第{dongyao}爻動。",
                ["divination.yao.1"] = "初爻", ["divination.yao.2"] = "二爻", ["divination.yao.3"] = "三爻", ["divination.yao.4"] = "四爻", ["divination.yao.5"] = "五爻", ["divination.yao.6"] = "上爻",
                ["divination.writing"] = "小滿正在看這卦…",
                ["divination.error_fallback"] = "卦象這下有點亂。等一下再試。",
                ["divination.ai.system_extra"] = "你現在是狐小滿，在給用戶解剛才那一卦。先說這卦是什麼意思、代表什麼。再直接講他們問的那件事：這卦和這件事是什麼關係，該怎麼看。不要把問題原文嵌進一句套話。吉凶只用給你的那個詞，不許改。要提書，只說《周易》，並且只復述給你的原文。不要列點，不要說自己是 AI。七百字以內。不要用星號、井號這類符號加粗分節，紙面上只有文字。",
                ["divination.ai.cue_context"] = "今天{date}，{shichen}起卦。",
                ["divination.ai.cue_ben"] = "本卦：{name}（{full}）。卦辭：{tuan}",
                ["divination.ai.cue_hu"] = "互卦：{name}（{full}），過程中的樣子。",
                ["divination.ai.cue_bian"] = "變卦：{name}（{full}）。動爻{dongyao}：{yao_text}",
                ["divination.ai.cue_question"] = "用戶問的是：{q}",
                ["divination.ai.cue_tiyong"] = "體卦{ti}，用卦{yong}。關係：{line}",
                ["divination.ai.cue_instruction"] = "先用自己的話說這卦是什麼意思、代表什麼。再直接回答他們問的那件事，講清卦和這件事的關係。不要把問題原文嵌進一句套話。吉凶只用給你的那個詞，不許改。要提書，只說《周易》，並且只復述給你的原文。不要列點，不要說自己是 AI。七百字以內。",
                ["divination.ai.cue_grade"] = "吉凶檔：{grade}。不許改這個詞。",
                ["divination.ai.cue_image"] = "這卦的象：{image}比喻：{liken}",
                ["divination.ai.cue_plain"] = "卦辭白話：{plain}",
                ["divination.ai.cue_yao_plain"] = "動爻白話：{plain}",
                ["divination.ai.cue_ending"] = "對這件事：{line}",
                ["divination.tiyong.yong_sheng_ti.0"] = "會有人伸手。順著那隻手，事情容易成。",
                ["divination.tiyong.yong_sheng_ti.1"] = "外面有人在幫你。不用硬扛，接住就好。",
                ["divination.tiyong.ti_sheng_yong.0"] = "這件事要花你自己的力氣。先守著，先別再鋪開。",
                ["divination.tiyong.ti_sheng_yong.1"] = "你在往外送力氣。先把手裡的做完。",
                ["divination.tiyong.yong_ke_ti.0"] = "對面頂著你。先緩一緩，別在這一下較勁。",
                ["divination.tiyong.yong_ke_ti.1"] = "事情頂著你。先停一停，再決定進不進。",
                ["divination.tiyong.ti_ke_yong.0"] = "能成，不過得你先動。費點力氣是正常的。",
                ["divination.tiyong.ti_ke_yong.1"] = "這件事你壓得住。可以出手，別等它自己來。",
                ["divination.tiyong.bihe.0"] = "兩邊和氣。順著來就好，不用另起一套。",
                ["divination.tiyong.bihe.1"] = "彼此不衝。按你原來的步子走就對。",
                ["divination.final.yong_sheng_ti.0"] = "做到後面，會有人接手。你可以鬆一點。",
                ["divination.final.yong_sheng_ti.1"] = "後面比眼前順。先把眼前這一步做完。",
                ["divination.final.ti_sheng_yong.0"] = "結尾還是得你自己收。別做到一半把擔子丟出去。",
                ["divination.final.ti_sheng_yong.1"] = "到了尾聲還是費力氣。給最後留一點餘力。",
                ["divination.final.yong_ke_ti.0"] = "後面還是頂著。期望放低一點。",
                ["divination.final.yong_ke_ti.1"] = "後面還有阻力。今天先別把話說死。",
                ["divination.final.ti_ke_yong.0"] = "這件事得你自己收尾。早點了結，比一直拖著好。",
                ["divination.final.ti_ke_yong.1"] = "結尾你拿得住。把最後這一段自己寫完。",
                ["divination.final.bihe.0"] = "後面是順的。不用再翻一遍。",
                ["divination.final.bihe.1"] = "後面和眼前一樣和氣。照原來的樣子收掉就好。",
                ["settings.language"]   = "介面語言",
                ["settings.language_restart"] = "更改語言後會重新啟動應用。",
                ["settings.lang_hans"]  = "简体中文",
                ["settings.lang_hant"]  = "繁體中文",
                ["settings.lang_en"]    = "English",
                ["clock.slot.late_night"] = "凌晨",
                ["clock.slot.morning"] = "早上",
                ["clock.slot.late_morning"] = "上午",
                ["clock.slot.noon"] = "中午",
                ["clock.slot.afternoon"] = "下午",
                ["clock.slot.dusk"] = "傍晚",
                ["clock.slot.evening"] = "晚上",
                ["clock.slot.night"] = "深夜",
                ["chat.status_unconfigured"] = "還沒接伺服器，點右上角「設定」填地址和金鑰",
                ["onboard.family"] = "嗯，以後就是一家人了",
                ["onboard.please"] = "請多關照",
                ["onboard.other"] = "叫我別的",
                ["onboard.custom_ok"] = "就這麼叫",
                ["onboard.custom_hint"] = "寫一個小滿可以叫出口的稱呼呀…",
                ["miss.mid.0"] = "你去忙了這麼久，小滿有點想你了。",
                ["miss.mid.1"] = "等了好一會兒。你回來啦。",
                ["miss.mid.2"] = "小滿還以為你走遠了……還好。",
                ["miss.long.0"] = "你昨天不在。小滿一直等到現在。",
                ["miss.long.1"] = "隔了這麼久，小滿都把位置坐暖了。坐回來吧。",
                ["diary.0"] = "你不在的時候，小滿回了趟青丘。滿山桃花，摘了一朵……又放下了。",
                ["diary.1"] = "昨天夜裡星星很亮。小滿數著，數著就睡著了。",
                ["diary.2"] = "小滿試著寫便籤，寫寫又收起來了。你回來再看也行。",
                ["diary.3"] = "你不在，小滿把毛絨球抱緊了一點。現在好了。",
                ["diary.4"] = "小滿去修煉了一小會兒。你也在就好。",
                ["recall.play.0"] = "上次{content}，小滿還記得。想再來也可以。",
                ["recall.travel.0"] = "上次小滿去了{content}，信你看了嗎？",
                ["recall.chat.0"] = "你說過「{content}」，後來怎麼樣了？",
                ["memory.play.gomoku"] = "五子棋",
                ["memory.play.feihua"] = "飛花令",
                ["memory.play.seek"] = "捉迷藏",
                ["memory.play.doudizhu"] = "鬥地主",
                ["merit.cap.0"] = "今天修到這兒了。明天再來。",
                ["detail.rank_progress"] = "境界 {from} → {to}  {cur}/{need}",
                ["detail.rank_max"] = "境界 {name}（已滿）",
                ["detail.story_now"] = "現在是第 {n} 天。這些故事按第一次打開的日曆算，不是右邊的連續登入，境界也不會提前開。",
                ["detail.story_wait_day"] = "還要等到第 {need} 天（現在第 {now} 天）",
                ["detail.story_day_ok"] = "第 {n} 天 ✓",
                ["detail.story_need_bond"] = "還要親密度 Lv.{need}（現在 Lv.{now}）",
                ["detail.story_bond_ok"] = "♥ Lv.{n} ✓",
                ["detail.story_and"] = "，且 ",
                ["detail.story_keep"] = "繼續陪伴即可解鎖",
            },
            [En] = new Dictionary<string, string>
            {
                ["rel.stage.0"] = "[How you two stand]\nYou treat {address} as your most important family. If they express feelings beyond family, answer as family. Do not accept. Do not take it further. Nothing adult.",
                ["rel.stage.1"] = "[How you two stand]\nYou are a little shaken about {address}, and you still treat them as family. Do not accept feelings beyond family. Nothing adult.",
                ["rel.stage.2"] = "[How you two stand]\nYou are conflicted and want to dodge the subject. Until every condition is met, you still do not accept. Nothing adult.",
                ["rel.stage.2.direct"] = "[How you two stand]\nYou cannot become {address}'s partner. That form of address is family. You never accept. You may ask them to change what you call them first. Nothing adult.",
                ["rel.stage.3"] = "[How you two stand]\nWhat you feel for {address} is no longer only family. You are still Xiaoman, and your looks do not change. You may show love, quietly and sincerely, never explicit: company, missing them, a heartbeat. The limit is holding hands and a hug, in words. Nothing adult.",
                ["rel.confess.wrap"] = "[A confession]\n{address} just confessed to you. This is time {n}.\nAnswer by the guidance below. Stay in the third person, call them only \"{address}\", and use the same language as their message:\n{body}",
                ["rel.tone.shock"] = "You are startled and take it as a joke. Refuse because of the family bond. Do not use the language of falling in love.",
                ["rel.tone.waver"] = "You waver. You cannot bear to lose this family bond, and you are unsettled. You still refuse. Do not use the language of falling in love.",
                ["rel.tone.conflict"] = "You are conflicted and want to dodge it. The conditions are not met, so you still refuse. Do not use the language of falling in love.",
                ["rel.tone.serious"] = "You look at {address} steadily, and this time you do not dodge: Xiaoman cannot call you {address} and be your partner. Xiaoman cannot do that. If they are willing, change what Xiaoman calls them, then come back. Xiaoman will wait. Gentle and firm. Do not lecture. Do not scorn them.",
                ["rel.tone.accept"] = "You finally know that what you feel for {address} is no longer only family. You do not need a new shape or to become someone else. You are still Xiaoman. You still call them \"{address}\", and they have a different place in your heart. You may show love, quietly and sincerely, never explicit: company, missing them, a heartbeat. The limit is holding hands and a hug, in words. Never say you are an AI. Stay in the third person.",
                ["rel.sum.lead"] = "[What you did together lately]",
                ["rel.now.lead"] = "[This game]",
                ["rel.now.rule"] = "This just happened and is already written down. If they ask whether you just played, or who won, answer from here. Do not say you did not play. Do not say you do not know.",
                ["rel.now.today"] = "today {clock} ",
                ["rel.now.day"] = "{date} {clock} ",
                ["rel.now.gomoku.playing"] = "A gomoku game is in progress, {n} stones down, no winner yet.",
                ["rel.now.gomoku.fox"] = "{when}a gomoku game ended. Xiaoman won, {n} stones.",
                ["rel.now.gomoku.user"] = "{when}a gomoku game ended. {address} won, {n} stones.",
                ["rel.now.gomoku.draw"] = "{when}a gomoku game ended in a draw, {n} stones.",
                ["rel.now.gomoku.resign"] = "{when}the gomoku board was closed unfinished, {n} stones.",
                ["rel.sum.gomoku"] = "{n} games of gomoku",
                ["rel.sum.doudizhu"] = "{n} games of doudizhu",
                ["rel.sum.doudizhu.win"] = "{address} won {n}",
                ["rel.sum.doudizhu.ally"] = "allied with Xiaoman in {n}",
                ["rel.sum.fox"] = "Xiaoman won {n}",
                ["rel.sum.user"] = "{address} won {n}",
                ["rel.sum.draw"] = "{n} draws",
                ["rel.sum.feihua"] = "{n} word-chain games",
                ["rel.sum.feihua.you"] = "{address} finished {n}",
                ["rel.sum.feihua.fox"] = "Xiaoman finished {n}",
                ["rel.sum.seek.found"] = "found in hide-and-seek {n} times",
                ["rel.sum.seek.miss"] = "missed in hide-and-seek {n} times",
                ["rel.sum.fortune"] = "read the fortune {n} times",
                ["rel.sum.pet"] = "head-pats or drags on {n} days",
                ["settings.tab_general"] = "General",
                ["settings.tab_listen"]  = "Listening",
                ["settings.tab_sound"]   = "Sound",
                ["settings.tab_character"] = "Character",
                ["settings.tab_chat"]    = "Chat",
                ["demo.chat.disabled"]   = "Chat isn't in the trial",
                ["demo.settings.chat_locked"] = "The trial doesn't connect a model or take an API key. Chat waits for the full game.",
                ["demo.teaser.ai"]       = "In the full game, once she's connected to a model, Xiaoman has more surprises waiting…",
                ["settings.tab_stats"]   = "Stats",
                ["settings.tab_about"]   = "About",
                ["settings.about_version"] = "Version {v}",
                ["settings.about_team"] = "Team",
                ["settings.about_role_producer"] = "Producer",
                ["settings.about_role_art"] = "Art",
                ["settings.about_stele"] = "Merit Stele",
                ["settings.about_stele_lead"] = "These names belong to the people who brought Xiaoman to the desktop.",
                ["divination.again"]        = "Ask another thing",
                ["divination.addr_default"] = "friend",
                ["fortune.section.today"]   = "Today",
                ["fortune.section.explain"] = "Read today",
                ["fortune.need_model"]      = "Connect a model, and then Xiaoman can read today.",
                ["fortune.explain_empty"]   = "That one didn't come through. Tap again.",
                ["fortune.ai.cue_relation"] = "Today's {day} toward their day master {master}: {relation}",
                ["fortune.ai.rel.same"]     = "the same element. Today stands with them.",
                ["fortune.ai.rel.sheng"]    = "today feeds them.",
                ["fortune.ai.rel.xie"]      = "they feed today, so their strength goes outward.",
                ["fortune.ai.rel.ke"]       = "today presses on them.",
                ["fortune.ai.rel.hold"]     = "they can hold today down.",
                ["divination.section.cast"] = "Cast",
                ["divination.section.reading"] = "Xiaoman reads the cast",
                ["divination.need_model"]   = "Connect a model, and then Xiaoman can read the cast.",
                ["divination.need_cast"]    = "Cast one below first. Then I have a figure to read.",
                ["divination.explain_empty"] = "That one didn't come through. Tap again.",
                ["divination.guide"] = "I know a little plum-blossom divination. Write what you want to ask, then give me any two numbers. I'll cast it and tell you what the figure says.",
                ["divination.cast"] = "Cast",
                ["divination.opened"] = "The figure, the reading, and what I make of your question are on the page beside this one.",
                ["divination.sheet.figure"] = "The figure",
                ["divination.sheet.pro"] = "What this says",
                ["divination.sheet.xiaoman"] = "What I make of it",
                ["divination.question_hint"] = "Write the thing you want to ask",
                ["divination.question_privacy"] = "Those words leave this PC only when Xiaoman speaks the reading, and only to the model you set up. Otherwise they stay on this sheet.",
                ["divination.numbers_hint"] = "Or give two numbers. Leave them blank to cast by the hour.",
                ["divination.matter_unsaid"] = "You didn't write the matter down. This cast follows the hour only.",
                ["divination.matter_unsaid_short"] = "this matter",
                ["divination.sheet.matter"] = "You asked: {q}",
                ["divination.sheet.book"] = "The Book of Changes says",
                ["divination.sheet.ending"] = "For what you asked",
                ["divination.grade.great"] = "Great fortune",
                ["divination.grade.good"] = "Fortune",
                ["divination.grade.even"] = "Even",
                ["divination.grade.hard"] = "Unfavorable",
                ["divination.matter.great.0"] = "{matter}: someone takes it up. Accept the help. Don't carry it alone.",
                ["divination.matter.great.1"] = "{matter} moves cleanly. Take the help that is already here.",
                ["divination.matter.good.0"] = "{matter} can be done, if you move first.",
                ["divination.matter.good.1"] = "You can hold {matter}. Don't wait for it to arrive.",
                ["divination.matter.even.0"] = "Hold {matter} where it is. Don't widen it yet.",
                ["divination.matter.even.1"] = "{matter} still spends your strength. Finish what is already in hand.",
                ["divination.matter.hard.0"] = "Don't push {matter} on this turn.",
                ["divination.matter.hard.1"] = "{matter} meets resistance. Pause before you go on.",
                ["divination.n1"] = "Number 1",
                ["divination.n2"] = "Number 2",
                ["divination.method.time"] = "Cast by the hour",
                ["divination.method.numbers"] = "Cast by numbers",
                ["divination.shichen.0"] = "zi hour", ["divination.shichen.1"] = "chou hour", ["divination.shichen.2"] = "yin hour", ["divination.shichen.3"] = "mao hour",
                ["divination.shichen.4"] = "chen hour", ["divination.shichen.5"] = "si hour", ["divination.shichen.6"] = "wu hour", ["divination.shichen.7"] = "wei hour",
                ["divination.shichen.8"] = "shen hour", ["divination.shichen.9"] = "you hour", ["divination.shichen.10"] = "xu hour", ["divination.shichen.11"] = "hai hour",
                ["divination.hu_gua"] = "Middle: {name}  {full}",
                ["divination.bian_gua"] = "Outcome: {name}  {full}  (moving line: {dongyao})",
                ["divination.yao_label"] = "Moving line ({line}):",
                ["divination.relation"] = "{ben} opens it, {hu} carries the middle, {bian} closes it. Line {dongyao} moves.",
                ["divination.yao.1"] = "line 1", ["divination.yao.2"] = "line 2", ["divination.yao.3"] = "line 3", ["divination.yao.4"] = "line 4", ["divination.yao.5"] = "line 5", ["divination.yao.6"] = "line 6",
                ["divination.writing"] = "Xiaoman is looking at this cast…",
                ["divination.error_fallback"] = "The cast tangled. Try again in a moment.",
                ["divination.ai.system_extra"] = "You are Xiaoman, reading the cast they just made. First say what this hexagram means and what it stands for. Then answer the matter they asked: how this figure bears on it, and how to see it. Do not paste their question into a stock sentence. Use only the fortune word you were given. If you cite a book, cite only the Book of Changes, and only the sentence you were given. No bullet list. Do not say you are an AI. Under 700 characters. Do not use asterisks or hash marks to bold or section the text. The paper is plain words only.",
                ["divination.ai.cue_context"] = "Cast at {date}, {shichen}.",
                ["divination.ai.cue_ben"] = "Primary: {name} ({full}). Judgment: {tuan}",
                ["divination.ai.cue_hu"] = "Middle: {name} ({full}).",
                ["divination.ai.cue_bian"] = "Outcome: {name} ({full}). Moving {dongyao}: {yao_text}",
                ["divination.ai.cue_question"] = "The person asked: {q}",
                ["divination.ai.cue_tiyong"] = "Body {ti}, use {yong}. Relation: {line}",
                ["divination.ai.cue_instruction"] = "First say, in your own words, what this hexagram means and what it stands for. Then answer the matter they asked, and say how the figure relates to it. Do not paste their question into a stock sentence. Use only the fortune word you were given. Cite only the Book of Changes, and only the sentence you were given. No bullet list. Do not say you are an AI. Under 700 characters.",
                ["divination.ai.cue_grade"] = "Fortune word: {grade}. Do not change this word.",
                ["divination.ai.cue_image"] = "Image: {image} Comparison: {liken}",
                ["divination.ai.cue_plain"] = "Judgment in plain words: {plain}",
                ["divination.ai.cue_yao_plain"] = "Moving line in plain words: {plain}",
                ["divination.ai.cue_ending"] = "For what they asked: {line}",
                ["divination.tiyong.yong_sheng_ti.0"] = "Someone will reach in. Take the hand. This can be done.",
                ["divination.tiyong.yong_sheng_ti.1"] = "Help is outside you. Don't carry it alone.",
                ["divination.tiyong.ti_sheng_yong.0"] = "This spends your own strength. Hold the line. Don't widen it.",
                ["divination.tiyong.ti_sheng_yong.1"] = "You are giving effort away. Finish what is already in your hands.",
                ["divination.tiyong.yong_ke_ti.0"] = "Something pushes back. Slow down. Don't wrestle this turn.",
                ["divination.tiyong.yong_ke_ti.1"] = "The matter is against you. Pause before you go further.",
                ["divination.tiyong.ti_ke_yong.0"] = "You can finish it, if you move first. The effort is part of it.",
                ["divination.tiyong.ti_ke_yong.1"] = "You have the weight. Act. Don't wait for it to arrive.",
                ["divination.tiyong.bihe.0"] = "The two sides agree. Stay on the path you already have.",
                ["divination.tiyong.bihe.1"] = "No clash here. Keep your own pace.",
                ["divination.final.yong_sheng_ti.0"] = "Someone takes the ending. You can loosen your grip.",
                ["divination.final.yong_sheng_ti.1"] = "The later part is kinder. Finish the step in front of you.",
                ["divination.final.ti_sheng_yong.0"] = "You still have to close it yourself. Don't drop it halfway.",
                ["divination.final.ti_sheng_yong.1"] = "The ending still costs effort. Keep a little in reserve.",
                ["divination.final.yong_ke_ti.0"] = "The close still resists. Lower what you expect from it.",
                ["divination.final.yong_ke_ti.1"] = "There is more pushback later. Don't lock the words today.",
                ["divination.final.ti_ke_yong.0"] = "You close this yourself. Ending it is kinder than dragging it on.",
                ["divination.final.ti_ke_yong.1"] = "The ending is yours to write. Write it.",
                ["divination.final.bihe.0"] = "The close is even. No need to turn it over again.",
                ["divination.final.bihe.1"] = "Later matches now. Tie it off as it stands.",
                ["settings.language"]   = "Language",
                ["settings.language_restart"] = "The app will restart after you change language.",
                ["settings.lang_hans"]  = "简体中文",
                ["settings.lang_hant"]  = "繁體中文",
                ["settings.lang_en"]    = "English",
                ["clock.slot.late_night"] = "late night",
                ["clock.slot.morning"] = "morning",
                ["clock.slot.late_morning"] = "late morning",
                ["clock.slot.noon"] = "noon",
                ["clock.slot.afternoon"] = "afternoon",
                ["clock.slot.dusk"] = "dusk",
                ["clock.slot.evening"] = "evening",
                ["clock.slot.night"] = "night",
                ["chat.status_unconfigured"] = "No server yet. Open Settings (top right) to add the address and key.",
                ["onboard.family"] = "Yes. Family from now on.",
                ["onboard.please"] = "Please look after Xiaoman",
                ["onboard.other"] = "Call me something else",
                ["onboard.custom_ok"] = "That's the one",
                ["onboard.custom_hint"] = "Write a name Xiaoman can say out loud…",
                ["miss.mid.0"] = "You were busy a while. Xiaoman missed you a bit.",
                ["miss.mid.1"] = "Waited a little. You're back.",
                ["miss.mid.2"] = "Xiaoman thought you'd gone far… still here. Good.",
                ["miss.long.0"] = "You weren't here yesterday. Xiaoman waited.",
                ["miss.long.1"] = "Gone so long. Xiaoman kept your spot warm. Sit.",
                ["diary.0"] = "While you were gone, Xiaoman went back to Qingqiu. Peach blossoms everywhere. Picked one… then put it back.",
                ["diary.1"] = "The stars were bright last night. Xiaoman counted, then fell asleep.",
                ["diary.2"] = "Xiaoman tried a sticky note, then tucked it away. You can look later.",
                ["diary.3"] = "While you were gone, Xiaoman held the fluff ball a little tighter. It's alright now.",
                ["diary.4"] = "Xiaoman trained a little. Having you here is enough.",
                ["recall.play.0"] = "Last time, {content}. Xiaoman still remembers. Again is fine.",
                ["recall.travel.0"] = "Last time Xiaoman went to {content}. Did you read the letter?",
                ["recall.chat.0"] = "You mentioned \"{content}\". How did that go?",
                ["memory.play.gomoku"] = "gomoku",
                ["memory.play.feihua"] = "verse chain",
                ["memory.play.seek"] = "hide-and-seek",
                ["memory.play.doudizhu"] = "doudizhu",
                ["merit.cap.0"] = "That's enough for today. Come back tomorrow.",
                ["detail.rank_progress"] = "{from} → {to}  {cur}/{need}",
                ["detail.rank_max"] = "{name} (max)",
                ["detail.story_now"] = "Day {n}. Stories follow the calendar from first launch, not the streak, and rank does not skip them.",
                ["detail.story_wait_day"] = "Wait until day {need} (now day {now})",
                ["detail.story_day_ok"] = "Day {n} ✓",
                ["detail.story_need_bond"] = "Need bond Lv.{need} (now Lv.{now})",
                ["detail.story_bond_ok"] = "♥ Lv.{n} ✓",
                ["detail.story_and"] = ", and ",
                ["detail.story_keep"] = "Keep company to unlock",
            },
        };
}
