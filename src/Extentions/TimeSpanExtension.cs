/*
 * Turns duration text such as "250ms", "10s", "10", "5m", "2h" or "1d" into a TimeSpan. It tries
 * each unit's anchored pattern in turn and returns null when none matches.
 */
using System.Text.RegularExpressions;

namespace Agent.Plugins.WinInfo.Extentions;

public static class TimeSpanExtension
{
    public static TimeSpan? ToTimeSpan(this string timeoutString)
    {
        var matchMilliseconds = Regex.Match(timeoutString, @"^(?<milliseconds>\d+)ms$");

        if (matchMilliseconds.Success)
        {
            return TimeSpan.FromMilliseconds(
                double.Parse(matchMilliseconds.Groups["milliseconds"].Value));
        }

        // A bare number with no suffix counts as seconds, so "30" and "30s" both give 30 seconds.
        var matchSeconds = Regex.Match(timeoutString, @"^(?<seconds>\d+)s$|^(?<seconds>\d+)$");

        if (matchSeconds.Success)
        {
            return TimeSpan.FromSeconds(
                double.Parse(matchSeconds.Groups["seconds"].Value));
        }

        var matchMinutes = Regex.Match(timeoutString, @"^(?<minutes>\d+)m$");

        if (matchMinutes.Success)
        {
            return TimeSpan.FromMinutes(
                double.Parse(matchMinutes.Groups["minutes"].Value));
        }

        var matchHours = Regex.Match(timeoutString, @"^(?<hours>\d+)h$");

        if (matchHours.Success)
        {
            return TimeSpan.FromHours(
                double.Parse(matchHours.Groups["hours"].Value));
        }

        var matchDays = Regex.Match(timeoutString, @"^(?<days>\d+)d$");

        if (matchDays.Success)
        {
            return TimeSpan.FromDays(
                double.Parse(matchDays.Groups["days"].Value));
        }

        // Signs, decimals, spaces, upper-case suffixes and mixed units such as "1h30m" match no
        // pattern and so fall through to null.
        return null;
    }
}
