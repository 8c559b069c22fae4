/*
 * Wires the rental plugin into the host: Configure declares data, strings, settings, mail
 * templates and each feature module's setup, then schedules the recurring jobs. It also adds the
 * backend attention check, the GET price route, the lodging event handlers and a load hook. The
 * price route answers the request form's script with the quote of the asked stay. The static
 * helpers read the stored settings back and fall back to fixed defaults when a value is
 * missing or out of range. Jobs, the attention check and the event handler each get a context per
 * call and build their own store objects from ctx.Data, so they share no state in this class.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
///   Ferienwohnung-/Apartment-Vermietung als Plugin: Häuser, Einheiten,
///   Buchungen und Preise liegen im Datenbereich des Mandanten. Dazu kommen
///   Einstellungen, Mailvorlagen, wiederkehrende Jobs, Hinweise im Backend
///   und ein öffentlicher Preis-Endpunkt.
/// </summary>
public sealed partial class BookingPlugin : IPlugin
{
    /// <summary>Öffentlicher Preis-Endpunkt (GET).</summary>
    public const string PricePath = "/buchung/preis";

    /// <summary>
    /// Configure declares these keys and the helpers below read them, so a key must stay the same
    /// in both places.
    /// </summary>
    public const string CurrencyKey = "currency";
    public const string NotifyKey = "notifyEmail";
    public const string HoldKey = "holdHours";
    public const string OfferKey = "offerDays";
    public const string PaymentInfoKey = "paymentInfo";
    public const string PrivacyKey = "privacyUrl";

    /// <summary>
    /// Handled by LodgingUnitsAsync, which is registered for this event in Configure.
    /// </summary>
    public const string LodgingUnitsEvent = "lodging.units";

    public static string Currency(IPluginContext ctx)
    {
        string c = ctx.Settings.Get(CurrencyKey);
        // Only the length is checked, not the option list: null or "CH" fall back to EUR, while
        // any three-character value passes unchanged.
        return c is { Length: 3 } ? c : "EUR";
    }

    public static string NotifyAddress(IPluginContext ctx)
        => (ctx.Settings.Get(NotifyKey) ?? "").Trim();

    public static int HoldHours(IPluginContext ctx)
    {
        // Parsing uses the invariant culture, so "2.9" reads as 2.9 and truncates to 2, "400"
        // clamps to 336, and "0.5", empty or unparsable text all give 48.
        return double.TryParse(ctx.Settings.Get(HoldKey), NumberStyles.Number,
                   CultureInfo.InvariantCulture, out double d) && d >= 1 ? Math.Clamp((int)d, 1, 336) : 48;
    }

    public static int OfferDays(IPluginContext ctx)
    {
        // Works like HoldHours but with a range of 1 to 30 and a default of 3: "45" gives 30,
        // "abc" gives 3.
        return double.TryParse(ctx.Settings.Get(OfferKey), NumberStyles.Number,
                   CultureInfo.InvariantCulture, out double d) && d >= 1 ? Math.Clamp((int)d, 1, 30) : 3;
    }

    public void Configure(IPluginBuilder b)
    {
        BookingStore.Declare(b.Data);
        BookingStrings.Register(b);
        b.Settings.Add(new SettingSpec(CurrencyKey, "booking.set.currency", SettingKind.Select) {
                       Group = "booking.set.groupGeneral", Default = "EUR", Help = "booking.set.currencyHelp",
            Options = new[]
            {
                new FieldOption("EUR", "booking.set.eur"),
                new FieldOption("CHF", "booking.set.chf"),
                new FieldOption("GBP", "booking.set.gbp"),
                new FieldOption("USD", "booking.set.usd")
            }
        });
        b.Settings
               .Text(NotifyKey, "booking.set.notify", "", "booking.set.notifyHelp")
               .Number(HoldKey, "booking.set.hold", 48, min: 1, max: 336,
                       help: "booking.set.holdHelp")
               .Number(OfferKey, "booking.set.offer", 3, min: 1, max: 30)
               .TextArea(PaymentInfoKey, "booking.set.paymentInfo",
                         help: "booking.set.paymentInfoHelp")
               .Text(PrivacyKey, "booking.set.privacy", "/datenschutz", "booking.set.privacyHelp");
        BookingPayments.Declare(b.Settings);
        BookingPrint.Declare(b.Settings);
        BookingCheckin.Declare(b.Settings);
        BookingGuestMails.Declare(b.Settings);
        BookingCleaning.Declare(b.Settings);
        BookingFederation.Declare(b.Settings);
        BookingIcal.Declare(b.Settings);
        BookingRentlio.Declare(b.Settings);
        // Both the booking and the guest mail template sets go to the mail system in a single
        // pass.
        foreach (var t in BookingMail.Specs.Concat(BookingGuestMails.Specs))
            b.MailTemplate(t);   // Vorlagen an den Versand gemeldet
        BookingAdmin.Configure(b);
        BookingPublic.Configure(b);
        BookingBlocks.Configure(b);
        BookingIcal.Configure(b);
        BookingRentlio.Configure(b);
        BookingCleaning.Configure(b);
        BookingFederation.Configure(b);
        BookingOps.Register(b);

        b.Job("guest-mails", JobSchedule.EveryInterval(TimeSpan.FromHours(1)), BookingGuestMails.RunAsync);
        b.Job("checkin-purge", JobSchedule.EveryInterval(TimeSpan.FromHours(24)),
              async (ctx, ct) => await BookingCheckin.PurgeAsync(ctx, ct));

        // abgelaufene Angebote freigeben und den Gast per Mail benachrichtigen
        b.Job("expire", JobSchedule.EveryInterval(TimeSpan.FromMinutes(15)), async (ctx, ct) =>
        {
            // The expiry job releases offers that are past their time and mails each affected
            // guest.
            BookingStore store = new(ctx.Data);
            var freed = await BookingFlow.ExpireAsync(ctx.Data, ct);
            foreach (Booking x in freed)
            {
                Unit u = await store.UnitAsync(x.UnitId, ct);
                // When the unit is not found, the house is not looked up either, so Values gets
                // null for both.
                Property h = u is null ? null
                                       : await store.PropertyAsync(u.PropertyId, ct);
                // The text returned by SendAsync is stored as a note on the booking, so the
                // booking history records how the mail went.
                string note = await BookingMail.SendAsync(ctx, "booking.expired", x.Email,
                    BookingMail.Values(ctx, x, u, h, null), ct);
                await BookingFlow.NoteAsync(ctx.Data, x.Id, "Mail an den Gast: " + note, ct);
            }
        });

        b.Job("payment-reminders", JobSchedule.EveryInterval(TimeSpan.FromHours(6)), (ctx, ct) => BookingPayments.RemindAsync(ctx, ct));

        // Hinweise im Backend: neue Buchungen, fehlerhafte Feeds, Rentlio- und Verbund-Fehler
        b.Admin.Attention(static async (ctx, ct) =>
        {
            // Each check below adds at most one note, so an empty list means there is nothing to
            // flag.
            List<AttentionNote> notes = new();
            List<Booking> fresh = await new BookingStore(ctx.Data).NewAsync(ct);
            if (fresh.Count > 0)
                notes.Add(new AttentionNote("booking-new", fresh.Count,
                    "booking.admin.badge.new",
                    "#plugin/booking/bookings"));
            // A feed counts as faulty when it has an error or has never loaded, e.g. one feed with
            // an error, one never read and one healthy give a count of 2.
            List<Feed> feeds = await BookingIcal.FeedsAsync(ctx.Data, ct);
            if (feeds.Count > 0 &&
                feeds.Any(f => f.LastError.Length > 0 || f.LastOk is null))
                notes.Add(new AttentionNote("booking-feeds",
                    feeds.Count(f => f.LastError.Length > 0 || f.LastOk is null),
                    "booking.admin.badge.feeds",
                    "#plugin/booking/channels"));
            // Only mappings with a non-empty PushError count.
            List<RentlioMap> bad = (await new BookingRentlio(ctx.Data)
                                          .MapsAsync(ct)).Where(m => m.PushError.Length > 0)
                                   .ToList();
            if (bad.Count > 0)
                notes.Add(new AttentionNote("booking-rentlio", bad.Count,
                    "booking.admin.badge.mapError",
                    "#plugin/booking/rentlio"));
            (DateTime? last, string result) = await new BookingRentlio(ctx.Data)
                                                 .TaskRunAsync("pull", ct);
            // A note appears only after a pull has run and left a non-empty result that does not
            // start with "OK", matched case-sensitively, so "ok" also raises it.
            if (last.HasValue && result.Length > 0 &&
                !result.StartsWith("OK", StringComparison.Ordinal))
                notes.Add(new AttentionNote("booking-rentlio-run", 1,
                    "booking.admin.badge.rentlioBad", "#plugin/booking/rentlio"));
            // A connection counts as failed only when its last_result metadata parses to a
            // positive number: "3" counts, while a missing value, "0" or "abc" become 0 and are
            // dropped.
            List<long> flöhe = (await new BookingFederation(ctx.Data).ConnectionsAsync(ct))
                                 .Select(c => c.Metadata.TryGetValue("last_result", out string v) ? v : null)
                                 .Select(v => long.TryParse(v, out long e) ? e : 0L)
                                 .Where(e => e > 0).ToList();
            if (flöhe.Count > 0)
                notes.Add(new AttentionNote("booking-federation", flöhe.Count,
                    "booking.admin.badge.fedError",
                    "#plugin/booking/federation"));
            return notes;
        });

        // The price route answers GET requests only.
        b.Route(PricePath, PriceAsync,
            new PublicRouteOptions { Methods = PluginMethod.Get });

        b.On(LodgingUnitsEvent, LodgingUnitsAsync);

        b.On("lodging.checkin", BookingGuide.CheckinEventAsync);
        b.On("lodging.stay", BookingGuide.StayEventAsync);
        // beim Laden die __lock-Zeile in meta anlegen, falls sie fehlt
        b.Lifecycle.OnLoad(async ctx =>
        {
            // Creates the __lock row in meta with an empty value only when no row with that name
            // exists, so repeated loads add no duplicates.
            if (await ctx.Data.Table("meta").FindAsync(
                    DataQuery.Everything.Eq("name", "__lock")) is null)
                await ctx.Data.Table("meta").InsertAsync(
                    new Dictionary<string, object?> { ["name"] = "__lock", ["value"] = "" });
        });
    }

    /// <summary>Ereignis „lodging.units": die aktiven Einheiten samt
    ///   Angaben ihres Hauses; ohne Einheiten null.</summary>
    private static async Task<JsonNode> LodgingUnitsAsync(
        IPluginContext ctx, JsonNode payload, CancellationToken ct)
    {
        BookingStore store = new(ctx.Data);
        List<Property> homes = await store.PropertiesAsync(ct);
        // ToDictionary throws on duplicate property Ids, so every house Id must be unique.
        Dictionary<long, Property> houses = homes.ToDictionary(h => h.Id);
        JsonArray units = new();
        // Inactive units are skipped, and ordering by Sort and then Id keeps units with equal Sort
        // in a stable order.
        foreach (Unit u in (await store.UnitsAsync(ct)).Where(u => u.Active)
                           .OrderBy(u => u.Sort).ThenBy(u => u.Id))
        {
            // A unit whose house is missing still appears, and its house fields become empty
            // strings.
            Property haus = houses.GetValueOrDefault(u.PropertyId);
            // The summary is the first non-blank line of the description, trimmed: "\r\n  Sea view
            // \nMore" gives "Sea view". It is cut to 300 characters below.
            string summary = (u.Description ?? "").Replace("\r", "")
                .Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault() ?? "";
            units.Add(new JsonObject
            {
                ["key"] = u.Slug, ["name"] = u.Name, ["house"] = haus?.Name ?? "",
                ["summary"] = summary.Length > 300 ? summary[..300] : summary,
                ["image"] = u.Image,
                ["check_in"] = haus?.CheckIn ?? "",
                ["check_out"] = haus?.CheckOut ?? "",
                ["address"] = haus?.Address ?? "",
                ["wifi"] = u.Wifi,
                ["access"] = u.AccessInfo,
            });
        }
        // Without active units the event answers null rather than an empty list.
        return units.Count == 0 ? null
             : new JsonObject { ["source"] = "booking", ["units"] = units };
    }

    /// <summary>Preis-Endpunkt (GET): die Rechnung des Aufenthalts, ob er frei ist und was einer
    /// Anfrage im Weg steht – für das Skript des Anfrageformulars.</summary>
    private static async Task<PluginResult> PriceAsync(IPluginContext ctx, CancellationToken ct)
    {
        Tr t = ctx.T;
        var store = new BookingStore(ctx.Data);
        var unit = await store.UnitBySlugAsync(B.Slug(ctx.Request.Q("einheit")), ct);
        if (unit is not { Active: true })
            return PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = t("booking.err.unknownUnit") }, 404);
        var (from, to, adults, children, extras) = BookingPublic.StayOf(ctx.Request.Q);
        if (from is not { } a || to is not { } d)
            return PluginResult.Json(new JsonObject { ["ok"] = false, ["error"] = t("booking.err.datesNeeded") }, 400);
        var cur = Currency(ctx);
        var q = (await store.QuoteAsync(unit.Id, new Stay(a, d, adults, children, extras), cur, ct, t))!;
        var problems = a < B.Today ? [.. q.Problems, t("booking.public.pastArrival")] : q.Problems.ToList();
        var available = d > a && await store.IsFreeAsync(unit, a, d, ct);
        return PluginResult.Json(new JsonObject
        {
            ["ok"] = problems.Count == 0 && available, ["available"] = available,
            ["problems"] = new JsonArray([.. problems.Select(p => (JsonNode)p)]),
            ["lines"] = new JsonArray([.. q.Lines.Select(l => new JsonObject { ["text"] = l.Text, ["detail"] = l.Detail, ["amountText"] = B.Money(t, l.Amount, cur) })]),
            ["nights"] = Math.Max(0, d.DayNumber - a.DayNumber), ["totalText"] = B.Money(t, q.Total, cur),
        }, 200);
    }
}
