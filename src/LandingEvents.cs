/*
 * Records completed event names; a name is pending until Done adds it, and Reset clears them all.
 */
using System.Collections.Generic;

namespace SolraTia;

internal sealed class LandingEvents
{
    private readonly HashSet<string> _completed = new();

    internal bool Pending(string name) => !_completed.Contains(name);
    internal void Done(string name) => _completed.Add(name);
    internal void Reset() => _completed.Clear();
}
