namespace NorreRo.Plugin.Booking;

/// <summary>Eine Zahlung zu einer Buchung — oft mehrere je Buchung (Anzahlung, Restbetrag).</summary>
public sealed record Payment(long Id, long BookingId, long Amount, DateOnly Day, string Method, string Note);
