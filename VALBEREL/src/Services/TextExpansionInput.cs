using System;
using System.Collections.Generic;
using System.Text;
using VALBEREL.Models;

namespace VALBEREL.Services;

/// <summary>
/// Represents a completed typed trigger that should be replaced with expansion text.
/// </summary>
/// <param name="Item">The snippet being expanded.</param>
/// <param name="TriggerLength">The number of characters that triggered the expansion.</param>
internal readonly record struct TextExpansionMatch(TextExpansionItem Item, int TriggerLength);

/// <summary>
/// Maintains a rolling typed input buffer so snippet triggers can be matched incrementally while
/// resetting on explicit resets, foreground window changes, and inactivity.
/// </summary>
internal sealed class TextExpansionInputState
{
    internal const int MaxBufferLength = 50;
    internal const long InactivityTimeoutMilliseconds = 30_000;
    private readonly StringBuilder _buffer = new(MaxBufferLength + 50);
    private long _lastInputTimestamp;
    private IntPtr _lastForegroundWindow;

    internal int BufferLength => _buffer.Length;

    internal static bool IsCommandInput(int vkCode, bool controlDown, bool altDown, bool windowsDown)
    {
        // Modifier key presses themselves count as commands even before their own modifier flag is
        // reported as down.
        return controlDown || altDown || windowsDown || vkCode is 0x11 or 0x12 or 0x5B or 0x5C or 0xA2 or 0xA3 or 0xA4 or 0xA5;
    }

    internal TextExpansionMatch? Process(
        TextExpansionInputAction action,
        char? inputChar,
        long inputTimestamp,
        nint foregroundWindow,
        IReadOnlyList<TextExpansionItem> items)
    {
        switch (action)
        {
            case TextExpansionInputAction.Reset:
                Clear();
                return null;
            case TextExpansionInputAction.Ignore:
                return null;
        }

        // This runs before backspace handling, so a backspace after a timeout or window switch
        // edits an already emptied buffer.
        ResetAtInputBoundary(inputTimestamp, foregroundWindow);

        if (action == TextExpansionInputAction.Backspace)
        {
            if (_buffer.Length > 0)
            {
                _buffer.Remove(_buffer.Length - 1, 1);
            }

            return null;
        }

        // Timestamp and window are still recorded for input that carries no character.
        if (inputChar is null)
        {
            return null;
        }

        _buffer.Append(inputChar.Value);
        if (_buffer.Length > MaxBufferLength)
        {
            // This keeps only the newest characters, so a 51-character buffer loses its first one.
            // Triggers longer than MaxBufferLength can never match.
            _buffer.Remove(0, _buffer.Length - MaxBufferLength);
        }

        string buffer = _buffer.ToString();
        // The first enabled item in list order wins, so item order decides overlapping triggers.
        foreach (TextExpansionItem item in items)
        {
            if (!item.IsEnabled)
            {
                continue;
            }

            if (buffer.EndsWith(item.Trigger, StringComparison.Ordinal))
            {
                return MatchAndClear(item, item.Trigger.Length);
            }

            if (item.MatchBothLayouts &&
                !string.IsNullOrEmpty(item.AlternateTrigger) &&
                buffer.EndsWith(item.AlternateTrigger, StringComparison.Ordinal))
            {
                return MatchAndClear(item, item.AlternateTrigger.Length);
            }
        }

        return null;
    }

    internal void Clear()
    {
        _buffer.Clear();
        _lastInputTimestamp = 0;
        _lastForegroundWindow = IntPtr.Zero;
    }

    private void ResetAtInputBoundary(long inputTimestamp, nint foregroundWindow)
    {
        // A zero handle is treated as unknown. It neither clears the buffer nor replaces the
        // remembered window.
        bool foregroundChanged = _lastForegroundWindow != IntPtr.Zero &&
                                 foregroundWindow != IntPtr.Zero &&
                                 foregroundWindow != _lastForegroundWindow;
        // A zero timestamp means no prior input. A gap of exactly 30000 ms keeps the buffer, and
        // 30001 ms clears it.
        bool inputTimedOut = _lastInputTimestamp != 0 &&
                             inputTimestamp - _lastInputTimestamp > InactivityTimeoutMilliseconds;

        if (foregroundChanged || inputTimedOut)
        {
            _buffer.Clear();
        }

        _lastInputTimestamp = inputTimestamp;
        if (foregroundWindow != IntPtr.Zero)
        {
            _lastForegroundWindow = foregroundWindow;
        }
    }

    private TextExpansionMatch MatchAndClear(TextExpansionItem item, int triggerLength)
    {
        TextExpansionMatch match = new(item, triggerLength);
        Clear();
        return match;
    }
}
