/*
 * Picks a random entry from a '|'-separated list, other than the current one; if every entry
 * equals current, current (or an empty string) is returned.
 */
using System;
using System.Linq;

namespace GrepoBot.Client.Common;

public static class Quips
{
    public static string PickNext(string quips, string? current)
    {
        var options = quips
            .Split('|', StringSplitOptions.None)
            .Where(quip => quip != current)
            .ToArray();

        if (options.Length == 0)
            return current ?? string.Empty;

        return options[Random.Shared.Next(options.Length)];
    }
}
