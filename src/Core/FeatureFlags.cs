/*
 * Holds the current app id, which can be replaced at runtime, and reports AI as enabled for every
 * id except one.
 */
namespace ObviZo.Core;

public static class FeatureFlags
{
    public static uint CurrentAppId { get; private set; } = 4996120u;

    public static void ApplyForApp(uint appId) => CurrentAppId = appId;

    public static bool AiEnabled => AiEnabledFor(CurrentAppId);

    public static bool AiEnabledFor(uint appId) => appId != 5143010u;
}
