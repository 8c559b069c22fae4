namespace NorreRo.Plugin.Booking;
/// <summary>Unterkunft (Haus) mit Adresse, An-/Abreisezeiten und Hinweisen.</summary>
public sealed record Property(
    long Id, string Name, string Slug, string Address, string Country,
    string CheckIn, string CheckOut, string Description, int Sort,
    string Directions = "",    // Anreise
    string HouseRules = "",    // Hausordnung
    string CheckoutInfo = ""); // Abreise
