/*
 * FeePer maps the four fee-charging keys to labels by looking up "booking.per." plus the key in
 * the given translator.
 */
namespace NorreRo.Plugin.Booking;

// How one service-catalog position prices against a stay: once per stay, per night, per person
// or per person and night. Unknown keys are labelled with the key itself.
public static class FeePer
{
    public const string Stay = "stay";
    public const string Night = "night";
    public const string Person = "person";
    public const string PersonNight = "person_night";

    public static readonly string[] Keys = { Stay, Night, Person, PersonNight };

    // German fallback for callers without a translator.
    public static string Label(string k) => Label(BookingStrings.German, k);
    /// <summary>
    /// Array.Exists matches the whole key case-sensitively, so "Night" comes back unchanged, while
    /// "person_night" is looked up as booking.per.person_night.
    /// </summary>
    public static string Label(Tr t, string k) => Array.Exists(Keys, x => x == k) ? t("booking.per." + k) : k;
}
