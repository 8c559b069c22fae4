/*
 * Immutable positional record whose one derived flag compares the next arrival with the cleaning
 * day.
 */
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Booking;

public sealed record CleaningTask(
    Unit Unit, DateOnly Day, string Leaving, DateOnly? NextArrival, int NextPersons,
    string NextExtras, string Assignee, DateTime? Done, string Note)
{
    /// <summary>
    /// Lifted nullable comparison: a null NextArrival yields false, never a turnover.
    /// </summary>
    public bool Turnover => NextArrival == Day;
}
