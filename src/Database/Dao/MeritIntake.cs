using Dapper;

namespace ObviZo.Database.Dao;

/// <summary>
/// One merit intake queued in merit_outbox for a later batch flush.
/// </summary>
public readonly record struct MeritIntake(
    string Id,
    string BatchId,
    string CharacterId,
    string EventType,
    string EventDate,
    bool Night,
    string CreatedAt);
