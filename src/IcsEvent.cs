using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Booking
{
    /// <summary>One <c>VEVENT</c> from an external iCalendar feed.
    /// <paramref name="Kind"/> and <paramref name="Link"/> are optional.</summary>
    public sealed record IcsEvent(DateOnly From, DateOnly To, string Uid, string Summary,
        string Kind = "", string Link = "");
}
