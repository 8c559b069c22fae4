/*
 * Models a stay as an immutable record whose status is plain text governed by BookingStatus.
 * BookingStatus defines the allowed status words, the moves between them, and their translated
 * labels and badge tones. BookingException carries a tag and arguments alongside its German
 * Message, so the notice can be restated through a plugin context's translator.
 */
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Booking;

/// <summary>A stay: one unit, an exact interval, a person, priced term by term.</summary>
/// <remarks>
/// The interval is half-open - Departure minus Arrival nights, the night of
/// Departure not among them. A 3.5. to 7.5. booking is four nights.
///
/// Lines is the quote, one entry per term; Total is what is owed.
/// Status and Source live as plain text; BookingStatus holds the words.
/// </remarks>
public sealed record Booking(long Id, string Number, long UnitId, long GuestId,
    DateOnly Arrival, DateOnly Departure, int Adults, int Children, IReadOnlyList<long> Extras,
    string Status, string Source,
    IReadOnlyList<QuoteLine> Lines, long Total,
    string Name, string Email, string Phone, string Message, string HostNote,
    string Locale,
    DateTime? HoldUntil, DateTime? OfferUntil, DateTime? Created,
    IReadOnlyList<(DateTime At, string Status)> History,
    DateTime? ConfirmedAt = null)
{
    /// <summary>
    /// Counts nights as the difference of day numbers, so a stay from day 10 to day 12 gives 2.
    /// Equal dates give 0, and a Departure before Arrival gives a negative count.
    /// </summary>
    public int Nights => Departure.DayNumber - Arrival.DayNumber;
    /// <summary>
    /// Held - a request, an offer, or a confirmed stay.
    /// </summary>
    public bool Holds => Status is BookingStatus.Request or BookingStatus.Offer
                              or BookingStatus.Confirmed;
}

public static class BookingStatus
{
    /// <summary>
    /// These exact lowercase words are what Status stores and also the suffix of each label's
    /// translation key, so changing one changes both.
    /// </summary>
    public const string Request = "request";
    public const string Offer = "offer";
    public const string Confirmed = "confirmed";
    public const string Declined = "declined";
    public const string Expired = "expired";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// A request or an offer may become an offer, a confirmed stay, a refusal,
    /// an expiry or a cancellation. A spent request or offer moves nowhere;
    /// a confirmed stay may only be cancelled.
    /// </summary>
    public static bool CanMove(string from, string to) => (from, to) switch
    {
        (Request, Offer or Confirmed or Declined or Expired or Cancelled) => true,
        (Offer, Offer or Confirmed or Declined or Expired or Cancelled) => true,
        (Confirmed, Cancelled) => true,
        _ => false,
    };

    /// <summary>
    /// Matches case-sensitively against the six words; anything else, including other casings,
    /// counts as unknown.
    /// </summary>
    public static bool Known(string s) => s is Request or Offer or Confirmed
                                             or Declined or Expired or Cancelled;

    /// <summary>German; the host's callers use Label(Tr,).</summary>
    public static string Label(string s) => Label(BookingStrings.German, s);

    /// <summary>
    /// Looks up a known word under "booking.status." plus the word, with no arguments, e.g.
    /// "booking.status.offer". Unknown text is returned unchanged rather than translated.
    /// </summary>
    public static string Label(Tr t, string s)
        => Known(s) ? t("booking.status." + s) : s;

    /// <summary>The tone a status badge carries.</summary>
    public static UiTone Tone(string s) => s switch
    {
        Request => UiTone.Warning,
        Offer => UiTone.Info,
        Confirmed => UiTone.Success,
        _ => UiTone.Neutral,
    };
}

/// <summary>A booking's rule broken by the caller, stated in German.</summary>
/// <remarks>
/// Carries the packed tag its German Message was made from (<see cref="BookingStrings.Pack"/>),
/// so a caller of another language can restate it through <see cref="Text"/>.
/// </remarks>
public sealed class BookingException : Exception
{
    /// <summary>
    /// The tag is tested with BookingStrings.Has. Only when that passes are key and args packed or
    /// restated; otherwise Message stands in for both Text and Packed.
    /// </summary>
    private string key;
    private object[] args;

    public BookingException(string key, params object[] args)
        : base(BookingStrings.Shown(BookingStrings.German, BookingStrings.Pack(key, args)))
    {
        this.key = key;
        this.args = args;
    }

    /// <summary>The same notice in the host's language - otherwise the packed German Message.</summary>
    public string Text(IPluginContext ctx)
        => BookingStrings.Has(key) ? BookingStrings.Shown(ctx.T, BookingStrings.Pack(key, args)) : Message;

    /// <summary>The notice in its lossless packed form.</summary>
    public string Packed => BookingStrings.Has(key) ? BookingStrings.Pack(key, args) : Message;
}
