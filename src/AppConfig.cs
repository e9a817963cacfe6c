/*
 * Holds the player's fixed settings as compile-time constants, plus a per-user data folder path
 * that is rebuilt on every read.
 */
using System;
using System.IO;

namespace CalriNor;

/// <summary>Central place for the player's fixed settings: address, timings
/// and data folder.</summary>
public static class AppConfig
{
    public const string PlayerUrl = "https://app.player.example/pair";
    public const string AllowedHost = "app.player.example";
    public const string SupportText = "player.example/contact";
    public const int SettingsClickCount = 5;
    public const int SettingsClickWindowMs = 3000;
    public const int RetryBaseMs = 3000;
    public const int RetryMaxMs = 30000;

    /// <summary>
    /// Only builds the path, ending in Talvivia\Player under local application data; it does not
    /// create the folder.
    /// </summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talvivia", "Player");
}
