/*
 * Immutable snapshot of one public table action, holding the acting seat, the parsed combo and any
 * shown cards; a null card list is stored as an empty array.
 */
namespace ObviZo.Core;

/// <summary>
/// 公共部分的牌面变化。只含公开信息，一张都不能泄漏别家手牌。
/// </summary>
public readonly struct DoudizhuEvent
{
    public DoudizhuEventType Type { get; }
    public int Seat { get; }
    public DoudizhuCombo Combo { get; }
    public IReadOnlyList<DoudizhuCard> Cards { get; }

    public DoudizhuEvent(DoudizhuEventType type, int seat, DoudizhuCombo combo, IReadOnlyList<DoudizhuCard>? cards)
    {
        Type = type;
        Seat = seat;
        Combo = combo;
        Cards = cards ?? Array.Empty<DoudizhuCard>();
    }
}
