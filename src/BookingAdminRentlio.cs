/*
 * Registers the "rentlio" admin page on a section, with PageAsync handling its requests.
 */
namespace NorreRo.Plugin.Booking;

// Admin "Mapa por Rentlio" (página 'rentlio' dentro de Reservas): vincula cada unidad del CMS con su type de Rentlio.
public static partial class BookingAdminRentlio
{
    private static string R => "/admin/p/booking/"; // prefijo de las rutas de este plugin

    /// <summary>
    /// Returns the result of Page directly, so callers can chain further registrations on it.
    /// </summary>
    public static IAdminSection Register(IAdminSection s) => s.Page("rentlio", null, PageAsync);
}
