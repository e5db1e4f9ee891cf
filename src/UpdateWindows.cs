/*
 * Checks an optional update window: null passes; otherwise both ends must parse exactly as HH:mm
 * and differ, and the time-zone id must resolve on this system.
 */
using System.Globalization;

namespace DALROTIX.Portal.Update;

public static class UpdateWindows
{
    public static void Validate(UpdateWindow? window)
    {
        if (window == null) return;
        // End may come before Start; only equal ends are refused.
        if (!IsTimeOfDay(window.Start) || !IsTimeOfDay(window.End) || window.Start == window.End ||
            string.IsNullOrEmpty(window.TimeZoneId) || !TimeZoneInfo.TryFindSystemTimeZoneById(window.TimeZoneId, out _))
            throw new UpdateException("invalid_update_window");
    }

    private static bool IsTimeOfDay(string? value) =>
        TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
}
