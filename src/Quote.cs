/*
 * Defines a priced folio line with its quantity, unit and amount, and a quote that holds the
 * ordered lines with any problems blocking the stay. The quote derives its total and whether the
 * stay can go ahead from those two lists.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// A folio line: its text and its amounts in whole cents.
/// </summary>
public sealed record QuoteLine(
    string Kind,
    string Text,
    int Quantity,
    long Unit,
    long Amount)
{
    /// <summary>
    /// Extra text beneath the line. Empty for most lines.
    /// </summary>
    public string Detail { get; init; } = "";
}

/// <summary>What a stay costs, and what is stopping it from happening.</summary>
/// <param name="Lines">The folio, in order.</param>
/// <param name="Problems">Empty when nothing stops the stay.</param>
/// <param name="MinNights">The minimum number of nights.</param>
/// <param name="ArrivalDays">The weekdays you may arrive on.</param>
public sealed record Quote(
    IReadOnlyList<QuoteLine> Lines,
    IReadOnlyList<string> Problems,
    int MinNights,
    IReadOnlyList<int> ArrivalDays)
{
    /// <summary>
    /// Sums each line's stored Amount, not Quantity times Unit, so an empty folio totals 0.
    /// </summary>
    public long Total => Lines.Sum(l => l.Amount);
    /// <summary>
    /// True only when no problem has been recorded.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}
