/*
 * Loads the login branch graph from a CSV file whose path I18n.LoginStoryPath picks by language,
 * returning an empty list when the file is missing. ReadLines decodes the bytes with
 * CsvDialogueImporter.DecodeCsvBytes, splits them on '\n', strips any trailing '\r' and drops
 * blank lines. Load then splits each row with CsvSplit, which handles quoted fields, and turns the
 * row into a LoginBeat.
 */
using System.IO;
using System.Text;

namespace ObviZo.Core;

/// <summary>One node in the login branch graph.</summary>
public sealed class LoginBeat
{
    public string Id { get; init; } = "";
    public int Step { get; init; }
    public string Type { get; init; } = "dialogue";
    public string Dialogue { get; init; } = "";
    public string ChoiceOptions { get; init; } = "";
    public int NextStep { get; init; }
}

/// <summary>
/// Loads the login branch graph from the localized story CSV.
/// Label placeholders stay in the CSV (<c>{称呼}</c>) and resolve at display
/// time.
/// </summary>
public static class LoginStory
{
    public static List<LoginBeat> Load(string assetsRoot, string? language = null)
    {
        var path = I18n.LoginStoryPath(assetsRoot, language);
        if (!File.Exists(path)) return new List<LoginBeat>();

        var lines = ReadLines(path);
        var beats = new List<LoginBeat>();
        // Row 0 is skipped as the header, and rows with fewer than four fields are dropped, so Id,
        // Step, Type and Dialogue always come from real columns.
        for (int i = 1; i < lines.Count; i++)
        {
            var cols = CsvSplit(lines[i]);
            if (cols.Length < 4) continue;
            // A failed parse leaves the value at 0, and a row with no sixth field gets a NextStep
            // of 0.
            int.TryParse(cols[1].Trim(), out int step);
            int.TryParse(cols.Length > 5 ? cols[5].Trim() : "", out int next);
            beats.Add(new LoginBeat
            {
                Id = cols[0].Trim(),
                Step = step,
                Type = cols[2].Trim(),
                Dialogue = cols[3].Trim(),
                ChoiceOptions = cols.Length > 4 ? cols[4].Trim() : "",
                NextStep = next
            });
        }
        return beats;
    }

    internal static List<string> ReadLines(string path) =>
        CsvDialogueImporter.DecodeCsvBytes(File.ReadAllBytes(path))
            .Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Trim().Length > 0)
            .ToList();

    internal static string[] CsvSplit(string line)
    {
        var fields = new List<string>();
        int i = 0;
        // The loop stops once i reaches the end, so a trailing comma adds no empty last field:
        // "a,b," gives two fields.
        while (i < line.Length)
        {
            if (line[i] == '"')
            {
                i++;
                var sb = new StringBuilder();
                while (i < line.Length)
                {
                    if (line[i] == '"')
                    {
                        // Inside quotes, a doubled quote is one literal quote: "a""b" gives a"b.
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i += 2; continue; }
                        i++;
                        break;
                    }
                    sb.Append(line[i]); i++;
                }
                fields.Add(sb.ToString());
                if (i < line.Length && line[i] == ',') i++;
            }
            else
            {
                int comma = line.IndexOf(',', i);
                if (comma < 0) { fields.Add(line[i..].TrimEnd('\r')); break; }
                fields.Add(line[i..comma]);
                i = comma + 1;
            }
        }
        return fields.ToArray();
    }
}
