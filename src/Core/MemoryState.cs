namespace ObviZo.Core;

/// <summary>记忆点：内容、类别、创建时间，以及最近提及时间与提及次数。</summary>
public sealed record MemoryPoint(
    string Id, string Content, string Kind, string CreatedAt,
    string MentionedAt, int MentionCount);

/// <summary>记忆状态：全部记忆点，以及回忆、日记、中期整理各自最后执行的日期和中期整理次数。</summary>
public sealed record MemoryState(
    MemoryPoint[] Points, string LastRecallDate, string LastDiaryDate, string LastMidDate,
    int MidCount);
