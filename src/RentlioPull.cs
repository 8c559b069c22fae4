namespace NorreRo.Plugin.Booking;

/// <summary>
/// How many rows one pull touched: bookings created, existing ones updated,
/// cancelled ones removed and rows skipped, plus an error if it failed.
/// </summary>
public sealed record RentlioPull(
    int Created, int Updated, int Cancelled, int Skipped, string? Error);
