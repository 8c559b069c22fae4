namespace NorreRo.Plugin.Booking;

/// <summary>
/// A charge that applies to the stay as a whole, or to some of the people in it.
/// </summary>
public sealed record Fee(
    long Id,
    long PropertyId,
    long UnitId,
    string Name,
    long Amount,
    string Per,
    bool Optional,
    bool TouristTax,
    string Children,
    int Sort);
