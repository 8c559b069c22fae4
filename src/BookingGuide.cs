/*
 * Connects bookings to a guest guide that other modules provide over events. Bookings are
 * identified to the guide by the reference "booking:<id>". LinkAsync sends a lodging.guide_link
 * request through the event bus and takes the first usable answer, either as a yes/no probe or as
 * a link. OpenAsync serves the guest's personal page by fetching a link and redirecting to it.
 * StayEventAsync works in the other direction: it answers lodging.stay by turning the reference
 * back into a booking id, and CheckinEventAsync answers lodging.checkin with the booking's
 * check-in state and a link to the online check-in under a guide key.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Die Verbindung zur Gästemappe über die Ereignisse <c>lodging.guide_link</c> (der Zugang des
/// Gastes in die Mappe), <c>lodging.checkin</c> und <c>lodging.stay</c> (der Stand einer Buchung).
/// </summary>
public static class BookingGuide
{
    public const string LinkEvent = "lodging.guide_link";
    public const string CheckinEvent = "lodging.checkin";
    public const string StayEvent = "lodging.stay";

    public const string Via = "guide";

    /// <summary>Der Herkunftsname (<c>ref</c>) einer Buchung: <c>booking:12</c>.</summary>
    private static string Ref(Booking b) => "booking:" + b.Id.ToString(CultureInfo.InvariantCulture);

    /// <summary>Die Zahl hinter <c>booking:</c> – 0 für einen anderen Herkunftsnamen.</summary>
    private static long RefId(string? reference)
        => reference is not null && reference.StartsWith("booking:", StringComparison.Ordinal) &&
           long.TryParse(reference[8..], NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

    /// <summary>Gehört die Buchung in eine Gästemappe (bestätigt, noch nicht vorbei, nicht aus Rentlio)?</summary>
    public static bool Fits(Booking b) => b.Status == "confirmed" &&
        b.Departure >= B.Today && !BookingRentlio.IsExternal(b);

    /// <summary>
    /// Der Zugang der Buchung in die Gästemappe. <c>mint: false</c> fragt nur, ob die Buchung in
    /// eine Mappe gehört – die Antwort ist dann ein leeres Paar; sonst kommt die Adresse
    /// (<c>url</c>) oder der Pfad (<c>path</c>) zurück.
    /// </summary>
    public static async Task<(string Url, string Path)?> LinkAsync(IPluginContext ctx, Booking b, Unit? unit, bool mint, CancellationToken ct)
    {
        // Fits demands a confirmed status, a departure not before B.Today and a booking not
        // flagged as external. Callers therefore get null both for an unsuitable booking and when
        // no module answers.
        if (unit == null || !Fits(b)) return null;
        // Dates go out as yyyy-MM-dd in the invariant culture. checkin is always true, and mint
        // tells the responder whether to hand out a link or only say whether one is possible.
        var request = new JsonObject
        {
            ["source"] = "booking", ["unit"] = unit.Slug, ["ref"] = Ref(b), ["name"] = b.Name,
            ["arrival"] = b.Arrival.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["departure"] = b.Departure.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["locale"] = b.Locale, ["checkin"] = true, ["mint"] = mint,
        };
        // The answers are tried in the order CollectAsync returns them. The first usable one wins.
        foreach (var node in await ctx.Events.CollectAsync(LinkEvent, request, ct))
        {
            // Answers that are not JSON objects are ignored.
            if (node is not JsonObject o) continue;
            if (!mint)
            {
                // In probe mode only a boolean true under "available" counts. The empty pair is
                // just a yes signal; a false, missing or non-boolean value moves on to the next
                // answer.
                if (o["available"] is JsonValue a && a.TryGetValue<bool>(out var yes) && yes)
                    return ("", "");
                continue;
            }
            var url = o["url"] is JsonValue j && j.TryGetValue<string>(out var u) &&
                (u.StartsWith("https://", StringComparison.Ordinal) || u.StartsWith("http://", StringComparison.Ordinal)) ? u : "";
            // A path must start with a single slash. A leading "//" is rejected because browsers
            // read it as a link to another host.
            var path = o["path"] is JsonValue p && p.TryGetValue<string>(out var x) &&
                x.StartsWith('/') && !x.StartsWith("//", StringComparison.Ordinal) ? x : "";
            // An answer with neither a valid url nor a valid path is skipped.
            if (url.Length > 0 || path.Length > 0) return (url, path);
        }
        return null;
    }

    /// <summary>
    /// Die persönliche Gästemappen-Seite des Gastes (<c>/buchung/gast/{key}</c>): leitet zur
    /// Mappe weiter – eine fremde https-Adresse als Sprung nach draußen, sonst auf den Pfad der
    /// Mappe oder zurück auf die Buchung.
    /// </summary>
    public static async Task<PluginResult> OpenAsync(IPluginContext ctx, CancellationToken ct)
    {
        var key = ctx.Request.R("key");
        var booking = await BookingFlow.ByKeyAsync(ctx.Data, key, ct);
        // Answers 404 both for an unknown key and for a key that IsGuideKeyAsync reports as a
        // guide key.
        if (booking == null || await BookingFlow.IsGuideKeyAsync(ctx.Data, key, ct))
            return PluginResult.NotFound();
        var back = "/buchung/gast/" + key;
        // The unit may be missing, and LinkAsync then returns null, which leads to the fallback
        // redirect.
        var unit = await new BookingStore(ctx.Data).UnitAsync(booking.UnitId, ct);
        if (await LinkAsync(ctx, booking, unit, true, ct) is not { } link)
            return PluginResult.Redirect(back);
        var (url, path) = link;

        // The page jumps straight to the url only when it is https and SameSite finds a different
        // host; SameSite compares hosts only, case-insensitively, and treats an unparsable address
        // as foreign. Otherwise it redirects to the path, or to the fallback. no-referrer keeps
        // the key-bearing address out of the Referer header, and no-store stops the redirect from
        // being cached.
        return (url.StartsWith("https://", StringComparison.Ordinal) && !SameSite(ctx, url)
                ? PluginResult.RedirectExternal(url)
                : PluginResult.Redirect(path.Length > 0 ? path : back))
            .WithHeader("Referrer-Policy", "no-referrer")
            .WithHeader("Cache-Control", "no-store");
    }

    /// <summary>Die Adresse der Mappe gehört zur eigenen Website.</summary>
    private static bool SameSite(IPluginContext ctx, string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var target) &&
           Uri.TryCreate(ctx.Site.Origin, UriKind.Absolute, out var origin) &&
           string.Equals(target.Host, origin.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary><c>lodging.stay</c>: der Stand einer Buchung (Status, Unterkunft, Anreise, Abreise).</summary>
    public static async Task<JsonNode?> StayEventAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        if (payload is not JsonObject o) return null;
        // RefId accepts only "booking:" followed by plain digits, because NumberStyles.None allows
        // no sign or spaces. "booking:12" gives 12; "booking:-3", another prefix or an overflowing
        // number gives 0.
        var id = RefId(o["ref"] is JsonValue rv && rv.TryGetValue<string>(out var r) ? r : null);
        // Unknown bookings and bookings flagged as external get no answer, so other responders can
        // reply instead.
        if (id <= 0 || await BookingFlow.GetAsync(ctx.Data, id, ct) is not { } booking || BookingRentlio.IsExternal(booking))
            return null;
        var unit = await new BookingStore(ctx.Data).UnitAsync(booking.UnitId, ct);
        // Unlike LinkAsync, this applies no Fits check, so cancelled or past bookings are still
        // reported with their status. A missing unit yields an empty slug.
        return new JsonObject
        {
            ["status"] = booking.Status == "confirmed" ? "confirmed" : booking.Status,
            ["source"] = "booking", ["unit"] = unit?.Slug ?? "",
            ["arrival"] = booking.Arrival.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["departure"] = booking.Departure.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        };
    }

    /// <summary><c>lodging.checkin</c>: ob der Online-Check-in einer Buchung erledigt ist, mit wie vielen
    /// Personen, und der Pfad dorthin unter einem Schlüssel der Gästemappe.</summary>
    public static async Task<JsonNode?> CheckinEventAsync(IPluginContext ctx, JsonNode? payload, CancellationToken ct)
    {
        if (payload is not JsonObject o) return null;
        var id = RefId(o["ref"] is JsonValue rv && rv.TryGetValue<string>(out var r) ? r : null);
        // Wie bei LinkAsync nur Buchungen, die in eine Mappe gehören.
        if (id <= 0 || await BookingFlow.GetAsync(ctx.Data, id, ct) is not { } booking || !Fits(booking))
            return null;
        var row = await ctx.Data.Table("bookings").GetAsync(id, ct);
        return new JsonObject
        {
            ["source"] = "booking", ["done"] = row?.Timestamp("checkin_at") is not null,
            ["persons"] = (await BookingCheckin.TravellersAsync(ctx.Data, id, ct)).Count,
            ["path"] = BookingFlow.GuestPath + await BookingFlow.NewKeyAsync(ctx.Data, id, ct, Via) + "/checkin",
        };
    }
}
