namespace ObviZo.Core;

/// <summary>
/// One single-use care line taken from a journal fold; UsedOn is the day it was spoken, null while
/// it waits.
/// </summary>
public sealed record CareLine(string Id, string Tag, string Text)
{
    public string? UsedOn { get; init; }
}
