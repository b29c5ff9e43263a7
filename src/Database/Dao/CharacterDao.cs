/*
 * Reads and writes rows of the characters table through the shared Database connection, mapping
 * snake_case columns onto Character properties with explicit aliases. Upsert inserts or overwrites
 * a whole record. The narrower updates change only one of these: unlock state, merit and rank,
 * activity time, affinity, or login streak. UpdateConsecutiveLogin reads the row first and may
 * call AddAffinityPoints, which rereads the row itself, so the affinity write lands before the
 * streak write.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class CharacterDao
{
    private readonly Database _db;

    /// <summary>
    /// Shared aliased column list that lets Dapper bind each snake_case column onto its Character
    /// property. Get, GetAll and GetUnlocked all select through it, so a new column must be added
    /// here before it can be read back.
    /// </summary>
    private const string SELECT_COLS = @"
id AS Id, name AS Name, type AS Type, description AS Description,
is_unlocked AS IsUnlocked, current_rank AS CurrentRank,
total_merit AS TotalMerit, created_at AS CreatedAt,
unlock_date AS UnlockDate, last_active AS LastActive,
affinity_level AS AffinityLevel, affinity_points AS AffinityPoints,
consecutive_days AS ConsecutiveDays, last_login_date AS LastLoginDate";

    public CharacterDao(Database db) => _db = db;

    public void Upsert(Character c)
    {
        // When the id already exists, only the columns listed after DO UPDATE are overwritten.
        // created_at, affinity_level, affinity_points, consecutive_days and last_login_date keep
        // their stored values, so affinity and the login streak change only through their own
        // methods.
        _db.Connection.Execute(@"
INSERT INTO characters
  (id, name, type, description, is_unlocked, current_rank,
   total_merit, created_at, unlock_date, last_active,
   affinity_level, affinity_points, consecutive_days, last_login_date)
VALUES
  (@Id, @Name, @Type, @Description, @IsUnlocked, @CurrentRank,
   @TotalMerit, @CreatedAt, @UnlockDate, @LastActive,
   @AffinityLevel, @AffinityPoints, @ConsecutiveDays, @LastLoginDate)
ON CONFLICT(id) DO UPDATE SET
  name=excluded.name,
  type=excluded.type,
  description=excluded.description,
  is_unlocked=excluded.is_unlocked,
  current_rank=excluded.current_rank,
  total_merit=excluded.total_merit,
  unlock_date=excluded.unlock_date,
  last_active=excluded.last_active",
            new
            {
                c.Id,
                c.Name,
                c.Type,
                c.Description,
                IsUnlocked = c.IsUnlocked ? 1 : 0,
                c.CurrentRank,
                c.TotalMerit,
                c.CreatedAt,
                c.UnlockDate,
                c.LastActive,
                c.AffinityLevel,
                c.AffinityPoints,
                c.ConsecutiveDays,
                c.LastLoginDate
            });
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public Character? Get(string id)
    {
        return _db.Connection.QueryFirstOrDefault<Character>($@"
SELECT {SELECT_COLS} FROM characters WHERE id = @Id", new { Id = id });
    }

    public List<Character> GetAll()
    {
        return _db.Connection.Query<Character>($@"
SELECT {SELECT_COLS} FROM characters ORDER BY id").AsList();
    }

    /// <summary>
    /// No ORDER BY is given, so rows come back in whatever order the database yields, unlike
    /// GetAll.
    /// </summary>
    public List<Character> GetUnlocked()
    {
        return _db.Connection.Query<Character>($@"
SELECT {SELECT_COLS} FROM characters WHERE is_unlocked = 1").AsList();
    }

    /// <summary>
    /// Restamps unlock_date with the current time on every call, including for a character that is
    /// already unlocked.
    /// </summary>
    public void Unlock(string characterId)
    {
        _db.Connection.Execute(@"UPDATE characters SET is_unlocked = 1, unlock_date = @Date WHERE id = @Id",
            new { Date = TimeUtils.NowIso(), Id = characterId });
    }

    /// <summary>
    /// Overwrites merit and rank with the caller's values rather than adding to them, and marks the
    /// character active now.
    /// </summary>
    public void UpdateMerit(string characterId, double totalMerit, int currentRank)
    {
        _db.Connection.Execute(@"
UPDATE characters
SET total_merit = @Total, current_rank = @Rank, last_active = @Now
WHERE id = @Id",
            new { Total = totalMerit, Rank = currentRank, Now = TimeUtils.NowIso(), Id = characterId });
    }

    public void Touch(string characterId)
    {
        _db.Connection.Execute(
            @"UPDATE characters SET last_active = @Now WHERE id = @Id",
            new { Now = TimeUtils.NowIso(), Id = characterId });
    }

    /// <summary>
    /// Reads the stored points, adds the signed delta, floors the sum at zero and recomputes the
    /// level from that sum. For example, 5 points plus -12 gives 0. An unknown id does nothing.
    /// </summary>
    public void AddAffinityPoints(string characterId, double points)
    {
        var c = Get(characterId);
        if (c == null) return;

        var newPoints = Math.Max(0, c.AffinityPoints + points);
        var newLevel = TimeUtils.AffinityLevelFromPoints(newPoints);
        _db.Connection.Execute(@"
UPDATE characters SET affinity_points = @P, affinity_level = @L WHERE id = @Id",
            new { P = newPoints, L = newLevel, Id = characterId });
    }

    /// <summary>記錄連續登入天數。回傳當前連續天數。</summary>
    public int UpdateConsecutiveLogin(string characterId)
    {
        // An unknown id returns 0 and writes nothing.
        var c = Get(characterId);
        if (c == null) return 0;

        var today = TimeUtils.Today();
        // The stored text is compared with TimeUtils.Today() and parsed below with the yyyy-MM-dd
        // pattern, so both must use that format.
        if (c.LastLoginDate == today) return c.ConsecutiveDays; // 今天已登入,無變化

        int newDays;
        if (c.LastLoginDate != null)
        {
            var lastDate = DateTime.ParseExact(c.LastLoginDate, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            // Measured against DateTime.Today. A gap of 1 extends the streak, a gap above 1 breaks
            // it, and a gap of zero or less keeps the stored count.
            var diff = (DateTime.Today - lastDate).Days;
            if (diff == 1)
            {
                newDays = c.ConsecutiveDays + 1;
            }
            else if (diff > 1)
            {
                // 斷綫:好感度回退,連續天數重置
                var decay = Math.Min(diff * 3, 20);
                // Decay is three points per missed day, capped at 20: a 4-day gap removes 12 and a
                // 10-day gap removes 20. This write happens before the streak update below.
                AddAffinityPoints(characterId, -decay);
                newDays = 1;
            }
            else
            {
                newDays = c.ConsecutiveDays;
            }
        }
        else
        {
            // A first recorded login starts the streak at 1 with no decay.
            newDays = 1;
        }

        // last_login_date is set to today even when the count is unchanged, so a second call on
        // the same day returns early at the check above.
        _db.Connection.Execute(@"
UPDATE characters SET consecutive_days = @D, last_login_date = @T WHERE id = @Id",
            new { D = newDays, T = today, Id = characterId });
        return newDays;
    }
}
