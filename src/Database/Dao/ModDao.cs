/*
 * Persists installed mods in the mods table through Dapper, using the shared connection held by
 * the Database passed in. Installing upserts by id, and rows are read back, toggled or deleted by
 * that same id.
 */
using System.Collections.Generic;
using ObviZo.Database;
using Dapper;

namespace ObviZo.Database.Dao;

public class ModDao
{
    private readonly Database _db;
    public ModDao(Database db) => _db = db;

    /// <summary>
    /// Upserts by id. On a repeat install the metadata columns are refreshed, but is_enabled and
    /// install_date keep their stored values, so reinstalling never re-enables or re-dates a mod.
    /// IsEnabled is compared with true, so both false and null store 0.
    /// </summary>
    public void Install(Mod m)
    {
        _db.Connection.Execute(@"
INSERT INTO mods
  (id, name, author, version, description, install_path,
   is_enabled, install_date, workshop_id)
VALUES
  (@Id, @Name, @Author, @Version, @Description, @InstallPath,
   @IsEnabledInt, @InstallDate, @WorkshopId)
ON CONFLICT(id) DO UPDATE SET
  name=excluded.name,
  author=excluded.author,
  version=excluded.version,
  description=excluded.description,
  install_path=excluded.install_path,
  workshop_id=excluded.workshop_id",
            new { m.Id, m.Name, m.Author, m.Version, m.Description, m.InstallPath,
                  IsEnabledInt = m.IsEnabled == true ? 1 : 0, m.InstallDate, m.WorkshopId });
    }

    public void Uninstall(string modId)
        => _db.Connection.Execute("DELETE FROM mods WHERE id = @Id", new { Id = modId });

    public void SetEnabled(string modId, bool enabled)
        => _db.Connection.Execute("UPDATE mods SET is_enabled = @E WHERE id = @Id",
            new { E = enabled ? 1 : 0, Id = modId });

    public Mod? Get(string modId)
        => _db.Connection.QueryFirstOrDefault<Mod>(@"
SELECT id AS Id, name AS Name, author AS Author, version AS Version,
       description AS Description, install_path AS InstallPath,
       is_enabled AS IsEnabled, install_date AS InstallDate,
       workshop_id AS WorkshopId
FROM mods WHERE id = @Id", new { Id = modId });

    public List<Mod> GetAll(bool onlyEnabled = false)
    {
        var sql = @"
SELECT id AS Id, name AS Name, author AS Author, version AS Version,
       description AS Description, install_path AS InstallPath,
       is_enabled AS IsEnabled, install_date AS InstallDate,
       workshop_id AS WorkshopId
FROM mods";
        // The filter has to be appended before ORDER BY to form valid SQL. Results are sorted by
        // name either way.
        if (onlyEnabled) sql += " WHERE is_enabled = 1";
        sql += " ORDER BY name";
        return _db.Connection.Query<Mod>(sql).AsList();
    }
}
