/*
 * Holds a requested stay and derives from it the night count, the party size and the dates of each
 * night charged.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// A request to stay — arrival, departure, and the party.
/// <para>
/// A <see cref="DateOnly"/>, not a <c>DateTime</c>: a night is a night, and no
/// amount of care about time zones survives a <c>DateTime</c> that means two
/// different days depending on which one you ask.
/// </para>
/// </summary>
public sealed record Stay(
    DateOnly Arrival,
    DateOnly Departure,
    int Adults,
    int Children,
    IReadOnlyCollection<long>? OptionalFees = null)
{
    /// <summary>
    /// Counts nights as the difference in day numbers: arriving on the 1st and leaving on the 4th
    /// gives 3, and a departure on or before arrival gives zero or less.
    /// </summary>
    public int Nights => Departure.DayNumber - Arrival.DayNumber;
    public int Persons => Adults + Children;

    /// <summary>
    /// Every night of the stay — the nights themselves, not the dates you leave
    /// in between, because that is what there is to charge and to free up.
    /// </summary>
    public IEnumerable<DateOnly> EachNight()
    {
        // Stops before Departure, so nothing is yielded when Departure is not after Arrival.
        for (var d = Arrival; d < Departure; d = d.AddDays(1))
            yield return d;
    }
}
