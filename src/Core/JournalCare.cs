using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// Care interjections throughout the day: short lines the bot says between other lines.
///
/// Row storage: one settings blob (`journal_care_json`) with lines as an array on the root.
/// </summary>
public sealed record CareState(
    CareLine[] Lines,
    string CareDate,
    int CareSaid,
    bool LastWasCare,
    string LastTag,
    bool Fresh,
    string LastCareDate);

public sealed record CarePick(string? Text, CareState Next);

/// <summary>
/// Pure planner for when a care line is said.
/// </summary>
public static class JournalCarePlanner
{
    public const int DailyCap = 2;
    public const double FreshChance = 0.7;
    public const double BaselineChance = 0.15;
    public const string SettingsKey = "journal_care_json";

    public static CareState Empty() => new([], "", 0, false, "", false, "");

    public static CarePick Choose(
        CareState state,
        CareSlot slot,
        DateTime now,
        double roll,
        bool firstPeriodOfDay,
        bool touchedToday)
    {
        // Tolerates a null state and a null line array, which deserialized blobs can produce, so
        // the rest of the method never checks for null.
        state ??= Empty();
        state = state with { Lines = state.Lines ?? [] };

        // The clock slot never fires a care line and leaves the state untouched.
        if (slot == CareSlot.Clock)
            return new CarePick(null, state);

        string today = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        string yesterday = now.Date.AddDays(-1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // A new calendar day resets the count and the no-twice-in-a-row flag, so yesterday's
        // spoken lines do not block today.
        int used = state.CareDate == today ? state.CareSaid : 0;
        bool lastWas = state.CareDate == today && state.LastWasCare;
        // Lines are single-use: once UsedOn is set they never return to the pool unless the stock
        // is replaced.
        var available = state.Lines.Where(l => string.IsNullOrEmpty(l.UsedOn)).ToList();
        bool capped = used >= DailyCap;
        bool eligible = available.Count > 0 && !capped && !lastWas;

        bool say = false;
        if (eligible)
        {
            // A fresh diary entry guarantees a line at the day's first period change. In other
            // slots it raises the odds to 70%.
            if (state.Fresh && firstPeriodOfDay && slot == CareSlot.Period)
                say = true;
            else if (state.Fresh)
                say = roll < FreshChance;
            else if (state.LastCareDate == yesterday && !touchedToday)
                say = false;
            else
                say = roll < BaselineChance;
        }

        if (!say)
            return new CarePick(null, state with { CareDate = today, CareSaid = used, LastWasCare = false });

        // Prefers a line whose tag differs from the last one spoken. It falls back to the first
        // available line when every line shares that tag.
        var line = available.FirstOrDefault(l => l.Tag != state.LastTag) ?? available[0];
        // Marks by Id, so lines sharing an Id are all consumed together.
        var lines = state.Lines
            .Select(l => l.Id == line.Id ? l with { UsedOn = today } : l)
            .ToArray();

        return new CarePick(line.Text, state with
        {
            Lines = lines,
            CareDate = today,
            CareSaid = used + 1,
            LastWasCare = true,
            LastTag = line.Tag,
            LastCareDate = today,
            // A spoken care line consumes the fresh carry.
            Fresh = false
        });
    }

    /// <summary>Mark that a diary source was recorded.</summary>
    public static CareState MarkFresh(CareState state)
    {
        state ??= Empty();
        return state with { Lines = state.Lines ?? [], Fresh = true };
    }

    /// <summary>Replace the line stock, keeping the rest of the state.</summary>
    public static CareState ReplaceLines(CareState? current, IReadOnlyList<CareLine> lines) =>
        (current ?? Empty()) with { Lines = [.. lines] };

    public static string ToJson(CareState state) =>
        JsonSerializer.Serialize(state);

    public static CareState FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty();
        try
        {
            var s = JsonSerializer.Deserialize<CareState>(json);
            if (s is null)
                return Empty();
            return s with { Lines = s.Lines ?? [] };
        }
        catch
        {
            // Unreadable JSON yields an empty state, which discards the stored line stock.
            return Empty();
        }
    }
}

/// <summary>
/// Settings-backed storage for the care state.
/// </summary>
public static class JournalCareStore
{
    /// <summary>Single-process gate so two concurrent care pulls do not lose updates.</summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);

    public static CareState Read(SettingsDao settings) =>
        JournalCarePlanner.FromJson(settings.Get(JournalCarePlanner.SettingsKey));

    public static void Write(SettingsDao settings, CareState state) =>
        settings.Set(JournalCarePlanner.SettingsKey, JournalCarePlanner.ToJson(state));

    /// <summary>Call after a diary source is recorded so re-launch still honors carry-over.</summary>
    public static void MarkFresh(SettingsDao settings)
    {
        Gate.Wait();
        try { Write(settings, JournalCarePlanner.MarkFresh(Read(settings))); }
        finally { Gate.Release(); }
    }

    /// <summary>Drop the stored state so the next read starts empty.</summary>
    public static void Clear(SettingsDao settings)
    {
        Gate.Wait();
        // An empty value reads back as Empty() through FromJson.
        try { settings.Set(JournalCarePlanner.SettingsKey, ""); }
        finally { Gate.Release(); }
    }

    public static void ReplaceLines(SettingsDao settings, IReadOnlyList<CareLine> lines)
    {
        Gate.Wait();
        try
        {
            var current = Read(settings);
            Write(settings, JournalCarePlanner.ReplaceLines(current, lines));
        }
        finally { Gate.Release(); }
    }
}

/// <summary>Per-slot care pull.</summary>
public static class JournalCareRuntime
{
    public static string? TryTake(Repo repo, CareSlot slot, DateTime now, double roll, bool firstPeriodOfDay)
    {
        // Gate is not reentrant, so code inside it calls Read and Write directly, never the gated
        // store methods.
        JournalCareStore.Gate.Wait();
        try
        {
            bool touched = repo.Journal.TouchedOn(now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            var pick = JournalCarePlanner.Choose(
                JournalCareStore.Read(repo.Settings), slot, now, roll, firstPeriodOfDay, touched);
            // Saved even when nothing is said, because the date rollover and LastWasCare reset
            // must persist.
            JournalCareStore.Write(repo.Settings, pick.Next);
            return pick.Text;
        }
        finally
        {
            JournalCareStore.Gate.Release();
        }
    }
}
