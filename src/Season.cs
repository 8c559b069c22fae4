/*
 * Season holds one property's calendar date range with a rank and colour, and Covers tests one
 * night against it.
 */
using System;

namespace NorreRo.Plugin.Booking;

/// <summary>Season = the CALENDAR dimension only (was Periode in v1) — no price/min/arrival,
/// those moved onto Rate (season × unit). Overlaps are allowed and resolved by Rank.</summary>
public sealed record Season(
    long Id,
    long PropertyId,
    string Name,
    DateOnly From,          // both ends inclusive — "Jun 1 – Jun 8" is Jun 1..8, nights from Jun 1
    DateOnly To,
    int Rank,
    string Color
)
{
    /// <summary>
    /// Both bounds compare inclusively, so a season whose From equals To covers exactly one night.
    /// </summary>
    public bool Covers(DateOnly night) => night >= From && night <= To;
}
