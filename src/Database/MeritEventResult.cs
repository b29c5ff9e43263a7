namespace ObviZo.Database;

/// <summary>
/// 单次入账结果
/// </summary>
public record MeritEventResult(
    string CharacterId,
    double Gain,
    double NewTotal,
    int OldRank,
    int NewRank,
    bool LeveledUp);
