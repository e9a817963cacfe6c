using System;

namespace CalriNor.Services;

/// <summary>The player window's rules for where it may go and how long it
/// waits before loading again.</summary>
public static class PlayerRules
{
    /// <summary>True when the address is on the player's own host.</summary>
    public static bool IsAllowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Host, AppConfig.AllowedHost, StringComparison.OrdinalIgnoreCase);

    /// <summary>Delay before the given retry in a row (from 1): RetryBaseMs,
    /// doubling, never above RetryMaxMs.</summary>
    public static int RetryDelayMs(int failures)
    {
        int delay = AppConfig.RetryBaseMs;
        // The loop stops once the cap is reached, so large failure counts cannot overflow. With a
        // 3000 ms base and a 30000 ms cap, failures 1–5 give 3000, 6000, 12000, 24000, then 48000
        // capped to 30000. Counts of 1 or less give the base.
        for (int i = 1; i < failures && delay < AppConfig.RetryMaxMs; i++) delay *= 2;
        return Math.Min(delay, AppConfig.RetryMaxMs);
    }
}
