namespace HamCommandCenter.Core;
using System;

/// <summary>Decides whether an incoming decode may take over the pending reply.</summary>
public static class Ft8DecodePriority
{
    /// <summary>
    /// True means the incoming decode replaces the pending reply; pendingStart matters only when a
    /// full reply is pending.
    /// </summary>
    public static bool Accept(bool hasPending, bool pendingFull, DateTimeOffset pendingStart,
                              bool incomingEarly, DateTimeOffset incomingStart, bool incomingIsOurTx)
    {
        // An early decode from our own TX slot never takes over.
        if (incomingEarly && incomingIsOurTx) return false;
        // A full pending reply is not replaced by an early decode starting at or after it.
        if (hasPending && pendingFull && incomingEarly && incomingStart >= pendingStart) return false;
        // Every other case takes over, including full decodes and early ones that start before a
        // full pending reply.
        return true;
    }
}
