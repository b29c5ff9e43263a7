// Stand-in for the Steam client library (Facepunch.Steamworks is not served here, and the Steam
// client is a host program that is not rebuilt). It declares only what src/Steam/SteamIntegration.cs
// calls: Init succeeds, stats and achievements are kept in memory, the overlay opens nothing,
// Workshop queries find no items and an upload reports failure.
namespace Steamworks
{
    using Steamworks.Data;

    public struct SteamId
    {
        public ulong Value;
    }

    public static class SteamClient
    {
        /// <summary>
        /// Gives the operating-system user name, where Facepunch.Steamworks returns the Steam
        /// persona name.
        /// </summary>
        public static string Name => Environment.UserName;
        public static SteamId SteamId => new() { Value = 0 };

        /// <summary>
        /// Does nothing and never fails, where the library's Init throws when the Steam client
        /// cannot be reached.
        /// </summary>
        public static void Init(uint appid, bool asyncCallbacks = true) { }

        public static void RunCallbacks() { }

        public static void Shutdown() { }
    }

    public static class SteamUserStats
    {
        internal static readonly Dictionary<string, int> Stats = new();
        internal static readonly HashSet<string> Unlocked = new();

        public static bool RequestCurrentStats() => true;

        public static bool StoreStats() => true;

        public static bool SetStat(string name, int value)
        {
            Stats[name] = value;
            return true;
        }

        public static bool IndicateAchievementProgress(string achName, int curProg, int maxProg) => curProg < maxProg;
    }

    public static class SteamFriends
    {
        public static void OpenWebOverlay(string url, bool modal = false) { }
    }

    public struct PublishedFileId
    {
        public ulong Value;

        public override string ToString() => Value.ToString();
    }
}

namespace Steamworks.Data
{
    public struct Achievement
    {
        private readonly string _name;

        public Achievement(string name) => _name = name;

        public bool State => SteamUserStats.Unlocked.Contains(_name);

        /// <summary>
        /// Ignores apply, which in the library decides whether stats are stored at once.
        /// </summary>
        public bool Trigger(bool apply = true) => SteamUserStats.Unlocked.Add(_name);
    }
}

namespace Steamworks.Ugc
{
    public struct PublishResult
    {
        public bool Success => Result == Result.OK;
        public PublishedFileId FileId;
        public Result Result;
    }

    public enum Result { OK = 1, Fail = 2 }

    public struct Editor
    {
        public static Editor NewCommunityFile => new();

        public Editor WithTitle(string title) => this;
        public Editor WithDescription(string description) => this;
        public Editor WithContent(string folderName) => this;
        public Editor WithPreviewFile(string previewFile) => this;
        public Editor WithPublicVisibility() => this;

        public Task<PublishResult> SubmitAsync() => Task.FromResult(new PublishResult { Result = Result.Fail });
    }

    public struct Item
    {
        public bool IsInstalled => false;
        public string? Directory => null;

        public static Task<Item?> GetAsync(PublishedFileId id) => Task.FromResult<Item?>(null);

        public Task<bool> Subscribe() => Task.FromResult(false);

        public Task<bool> DownloadAsync() => Task.FromResult(false);
    }

    public struct ResultPage
    {
        public IEnumerable<Item> Entries => Array.Empty<Item>();
    }

    public struct Query
    {
        public static Query All => new();

        public Query WhereUserSubscribed() => this;

        public Task<ResultPage?> GetPageAsync(int page) => Task.FromResult<ResultPage?>(null);
    }
}
