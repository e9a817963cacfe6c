using System.Collections.Generic;

namespace CalriNor.Services;

/// <summary>Counts clicks for the hidden settings gesture: SettingsClickCount
/// clicks within SettingsClickWindowMs.</summary>
public class ClickGesture
{
    readonly Queue<long> _clicks = new();

    /// <summary>Records a click at the given time in ms; true when it
    /// completes the gesture, after which counting starts again.</summary>
    public bool Click(long nowMs)
    {
        _clicks.Enqueue(nowMs);
        while (nowMs - _clicks.Peek() > AppConfig.SettingsClickWindowMs) _clicks.Dequeue();
        if (_clicks.Count < AppConfig.SettingsClickCount) return false;
        // Clearing means a sixth rapid click starts a new count instead of reopening settings.
        _clicks.Clear();
        return true;
    }
}
