/*
 * The Rentlio channel manager: bookings that came in through Rentlio are changed there, and the
 * plug-in follows.
 */
namespace NorreRo.Plugin.Booking;

/// <summary>
/// Anbindung an den Channel-Manager Rentlio.
/// </summary>
public sealed class BookingRentlio
{
    /// <summary>Kam die Buchung über Rentlio? Dann wird sie dort geändert, nicht hier.</summary>
    public static bool IsExternal(Booking b) => b.Source == "rentlio";
}
