using System.Collections.Generic;
using Dapper;

namespace ObviZo.Database.Dao;

/// <summary>Cumulative outcome of one merit_outbox flush batch,
/// returned after that batch's transaction committed.</summary>
public sealed class MeritBatchOutcome
{
    /// <summary>
    /// False only for Empty, meaning the batch had no pending rows and nothing was written.
    /// </summary>
    public bool Handled { get; init; }
    public double Gain { get; init; }
    public int OldRank { get; init; }
    public int NewRank { get; init; }
    /// <summary>
    /// The last character that gained in the batch, or null if none gained.
    /// </summary>
    public string? CharacterId { get; init; }
    /// <summary>At least one run hit the daily cap and the batch gained
    /// nothing.</summary>
    public bool CapReached { get; init; }
    /// <summary>Rows dead-lettered in this batch (character not found).</summary>
    public List<MeritDeadLetter> Dead { get; init; } = new();

    public static MeritBatchOutcome Empty { get; } = new();
}

public sealed class MeritDeadLetter
{
    public string Id { get; set; } = "";
    public string CharacterId { get; set; } = "";
    public string? Error { get; set; }
}
