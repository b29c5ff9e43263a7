/*
 * Tests CSV dialogue import: WriteCsv puts a lines file under a per-test Assets/dialogues folder,
 * CsvDialogueImporter.ImportAll loads that folder into the repo, and the Dialogues queries read
 * the rows back. The tests cover a repeated import adding nothing new, an edited row replacing the
 * stored text, and a festival line and the onboarding story coming from the shipped assets. The
 * class is in the "static" collection because it resets the shared I18n state.
 */
using ObviZo.Core;

namespace ObviZo.Tests;

[Collection("static")]
public class DialogueImportTests
{
    /// <summary>
    /// Rows may stop after the text column; the missing trailing fields are treated like empty
    /// ones.
    /// </summary>
    private const string Header = "source_id,character_id,dialogue_type,text,time_period,min_rank,min_affinity,weight\n";

    private static string WriteCsv(TestDb t, string body)
    {
        var assets = Path.Combine(t.Dir, "Assets");
        Directory.CreateDirectory(Path.Combine(assets, "dialogues"));
        // A second call overwrites this same file, so the returned folder stays valid for a
        // re-import.
        File.WriteAllText(Path.Combine(assets, "dialogues", "lines.csv"), Header + body);
        return assets;
    }

    [Fact]
    public void Importing_the_same_csv_twice_adds_its_lines_once()
    {
        using var t = new TestDb();
        // The first row gives empty trailing fields and the second leaves them out; both must
        // import.
        var assets = WriteCsv(t, "t_1,loli,react_pet,一,,,,\nt_2,loli,react_pet,二\n");
        int before = t.Repo.Dialogues.CountFor("loli");

        CsvDialogueImporter.ImportAll(t.Repo, assets, I18n.Hans);
        CsvDialogueImporter.ImportAll(t.Repo, assets, I18n.Hans);

        // "before" counts the seeded lines, so exactly two are added across both imports.
        Assert.Equal(before + 2, t.Repo.Dialogues.CountFor("loli"));
    }

    [Fact]
    public void An_edited_line_updates_the_stored_row()
    {
        I18n.ResetToHans();
        using var t = new TestDb();
        var assets = WriteCsv(t, "t_1,loli,react_pet,旧\n");
        CsvDialogueImporter.ImportAll(t.Repo, assets, I18n.Hans);

        // The quoted field holds a comma and doubled quotes and must read back as 新, "好" under the
        // same source id.
        WriteCsv(t, "t_1,loli,react_pet,\"新, \"\"好\"\"\"\n");
        CsvDialogueImporter.ImportAll(t.Repo, assets, I18n.Hans);

        var lines = t.Repo.Dialogues.GetReactionCandidates("loli", "react_pet", 0, 0);
        Assert.Equal("新, \"好\"", Assert.Single(lines).Text);
    }

    [Fact]
    public void Job35_shipped_dialogues_import_and_a_festival_line_comes_back_on_its_day()
    {
        I18n.ResetToHans();
        using var t = new TestDb();
        CsvDialogueImporter.ImportAll(t.Repo, TestDb.ShippedAssets(), I18n.Hans);

        var key = FestivalCalendar.GetTodayKey(new DateTime(2025, 9, 15));
        var fox = t.Repo.Characters.Get("loli")!;
        // The festival key takes the period slot, and fallbackWithoutPeriod: false allows only
        // lines tagged with that key.
        var line = t.Repo.Dialogues.GetRandom("loli", "festival", fox.CurrentRank, key,
            fox.AffinityLevel, fallbackWithoutPeriod: false);

        Assert.Contains("中秋", line);
    }

    [Fact]
    public void Job02_onboarding_story_loads_its_beats_and_choice_from_the_shipped_file()
    {
        I18n.ResetToHans();
        var beats = LoginStory.Load(TestDb.ShippedAssets());

        var choice = Assert.Single(beats, b => b.Type == "choice");
        // The choice beat keeps its options in one field, separated by '|'.
        Assert.Equal(new[] { "哥哥", "姐姐" }, choice.ChoiceOptions.Split('|'));
        Assert.Contains(beats, b => b.Type == "confirm");
    }
}
