/*
 * Tracks which player ids have used their visit; Used marks a player and Leave makes them
 * available again.
 */
using System.Collections.Generic;

namespace SolraTia;

internal sealed class ShowerVisit
{
    private readonly HashSet<int> _used = new();

    internal bool Available(int player) => !_used.Contains(player);
    internal void Used(int player) => _used.Add(player);
    internal void Leave(int player) => _used.Remove(player);
}
