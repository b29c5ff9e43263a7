/*
 * Builds one instance of every data-access object over a single shared Database and exposes each
 * as a read-only property, so callers reach all tables through one Repo.
 */
using ObviZo.Database.Dao;

namespace ObviZo.Database;

/// <summary>
/// No DAO is created lazily: constructing a Repo constructs all eighteen.
/// </summary>
public class Repo
{
    public Database Db { get; }
    public CharacterDao Characters { get; }
    public RankDao Ranks { get; }
    public MeritDao Merit { get; }
    public DialogueDao Dialogues { get; }
    public MilestoneDao Milestones { get; }
    public QuoteDao Quotes { get; }
    public SettingsDao Settings { get; }
    public ModDao Mods { get; }
    public GlobalStatsDao GlobalStats { get; }
    public StoryDao Stories { get; }
    public ChatDao Chat { get; }
    public StickyNoteDao Notes { get; }
    public DeskTaskDao Tasks { get; }
    public HideSeekDao HideSeek { get; }
    public FortuneDao Fortune { get; }
    public JournalDao Journal { get; }
    public RelationshipDao Relationships { get; }
    public InteractionDao Interactions { get; }

    /// <summary>
    /// Order matters only for MeritDao, which receives the already-built CharacterDao and RankDao.
    /// Moving its line above those two would pass it null references. Every other DAO takes just
    /// the database.
    /// </summary>
    public Repo(Database db)
    {
        Db = db;
        Characters = new CharacterDao(db);
        Ranks = new RankDao(db);
        Merit = new MeritDao(db, Characters, Ranks);
        Dialogues = new DialogueDao(db);
        Milestones = new MilestoneDao(db);
        Quotes = new QuoteDao(db);
        Settings = new SettingsDao(db);
        Mods = new ModDao(db);
        GlobalStats = new GlobalStatsDao(db);
        Stories = new StoryDao(db);
        Chat = new ChatDao(db);
        Notes = new StickyNoteDao(db);
        Tasks = new DeskTaskDao(db);
        HideSeek = new HideSeekDao(db);
        Fortune = new FortuneDao(db);
        Journal = new JournalDao(db);
        Relationships = new RelationshipDao(db);
        Interactions = new InteractionDao(db);
    }
}
