namespace ObviZo.Tests;

/// <summary>Tests that touch process-wide state (I18n, PlayNow, the Steam stand-in) run one at a time.</summary>
[CollectionDefinition("static", DisableParallelization = true)]
public class StaticCollection { }
