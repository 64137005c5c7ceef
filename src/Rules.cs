using System;
using System.Linq;

namespace SolraTia;

internal static class Rules
{
    // Weight that gives a new entry the given share of the pool's total.
    internal static int ShareWeight(int[] otherWeights, double share)
    {
        // Share must be strictly between 0 and 1; at 1 the divisor would be zero.
        if (share <= 0 || share >= 1) throw new ArgumentOutOfRangeException(nameof(share));
        // Summed as long and checked, so a very large total throws instead of wrapping; others
        // summing 30 at share 0.25 give 10.
        return checked((int)Math.Round(otherWeights.Sum(x => (long)x) * share / (1 - share)));
    }

    // Planet name without its leading number, if it has one.
    internal static string MoonName(string value)
    {
        value = value.Trim();
        int space = value.IndexOf(' ');
        // "41 Experimentation" becomes "Experimentation"; a name whose first word is not a number
        // is returned trimmed.
        return space > 0 && int.TryParse(value.Substring(0, space), out _) ? value.Substring(space + 1).Trim() : value;
    }

    /// <summary>
    /// True from 16 of the day's hours, by default 16/18 of normalized time.
    /// </summary>
    internal static bool IsTenPm(float normalizedTime, float numberOfHours = 18) => normalizedTime >= 16 / numberOfHours;
    internal static bool EggExplodes(int roll) => roll < 25;

    internal static int OtherPlayer(int[] livingPlayers, int current, Random random)
    {
        var others = livingPlayers.Where(id => id != current).ToArray();
        // Returns -1 when the current player is the only one alive.
        return others.Length == 0 ? -1 : others[random.Next(others.Length)];
    }
}
