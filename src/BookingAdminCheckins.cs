/*
 * Serves the staff check-in pages: an arrivals table, a CSV export for a date range, a CSV for one
 * booking and a registration PDF. The list page and the range export share Range and StaysAsync.
 * Both therefore read the same von/bis query parameters and work on the same confirmed bookings,
 * and the list page builds its CSV link from that same range. The single-booking handlers take the
 * booking id from the route instead, and return NotFound with an empty body when no booking
 * matches.
 */
using System.Linq;
using System.Text;

namespace NorreRo.Plugin.Booking;

/// <summary>Anreiseliste, CSV-Export und Meldeschein — jede Unterseite eigenständig.</summary>
public static class BookingAdminCheckins
{
    /// <summary>Basis unter /admin/p/booking.</summary>
    public static IAdminSection Register(IAdminSection s) => s
        .Page("checkins", null, ListAsync)
        .Page("checkins/csv", null, RangeCsvAsync)
        .Page("bookings/{id}/travellers.csv", null, BookingCsvAsync)
        .Page("bookings/{id}/meldeschein", null, PdfAsync);

    /// <summary>
    /// Base path put in front of every link and form action built here.
    /// </summary>
    private const string R = "/admin/p/booking/";

    /// <summary>
    /// Both returned bounds are inclusive.
    /// </summary>
    private static (DateOnly Von, DateOnly Bis) Range(IPluginContext ctx)
    {
        var from = B.Day(ctx.Request.Q("von")) ?? B.Today;
        // Without bis, the end is thirteen days after the start, so the inclusive range spans
        // fourteen days.
        var to = B.Day(ctx.Request.Q("bis")) ?? from.AddDays(13);
        // Bounds given in the wrong order are swapped, so they never produce an empty list.
        return to < from ? (to, from) : (from, to);
    }

    /// <summary>Bestätigte Buchungen mit Anreise im Zeitraum + Gäste.</summary>
    private static async Task<List<(Booking B, string Unit, IReadOnlyList<Traveller> G)>> StaysAsync(
        IPluginContext ctx, DateOnly von, DateOnly bis, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // Unit ids must be unique, since ToDictionary throws on a duplicate key.
        var units = (await store.UnitsAsync(ct)).ToDictionary(u => u.Id, u => u.Name);
        var rows = new List<(Booking, string, IReadOnlyList<Traveller>)>();
        // Only bookings with status confirmed and an arrival inside the inclusive range are kept.
        // Departure is not checked, so a stay that began before von is left out.
        foreach (var b in (await BookingFlow.ListAsync(ctx.Data, ["confirmed"], ct))
            .Where(b => b.Arrival >= von && b.Arrival <= bis))
        {
            // A booking whose unit is not found gets an empty unit name. Travellers are loaded one
            // booking at a time, in arrival-list order.
            rows.Add((b, units.GetValueOrDefault(b.UnitId, ""), await BookingCheckin.TravellersAsync(ctx.Data, b.Id, ct)));
        }
        return rows;
    }

    // ── Anreiseliste im Admin ──────────────────────────────────────────

    private static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (von, bis) = Range(ctx);
        var stays = await StaysAsync(ctx, von, bis, ct);
        // This query string is put into the export link, so the CSV covers exactly the range shown
        // on screen.
        var range = $"?von={B.Iso(von)}&bis={B.Iso(bis)}";

        var body = Ui.Stack(
            Ui.PageHead(null, ctx.T("booking.admin.navCheckins"), Ui.Button(ctx.T("booking.admin.allCsv"),
                R + $"checkins/csv{range}", UiButtonKind.Secondary, "ti-table-down", true)),
            Ui.Form(
                Ui.Inline(
                    Ui.Input("von", ctx.T("booking.admin.arrivalFrom"), B.Iso(von), UiInputType.Date),
                    Ui.Input("bis", ctx.T("booking.admin.until"), B.Iso(bis), UiInputType.Date),
                    Ui.Submit(ctx.T("booking.admin.show"), UiButtonKind.Secondary)))
            with { Action = R + "checkins" },
            Ui.Table(
                [Ui.Column(ctx.T("booking.admin.arrival")), Ui.Column(ctx.T("booking.admin.colStay")),
                 Ui.Column(ctx.T("booking.admin.colGuest")), BookingAdmin.NotOnPhone(Ui.Column(ctx.T("booking.admin.colPersons"), align: true)), Ui.Column(ctx.T("booking.admin.colCheckin")),
                 Ui.Column("", actions: true)],
                stays.Select(s =>
                {
                    // Check-in counts as done as soon as at least one traveller is recorded, and
                    // the persons column shows that same traveller count.
                    return Ui.Row(
                        B.Date(s.B.Arrival),
                        $"{s.Unit} · {ctx.T("booking.price.nNights", s.B.Nights)}",
                        s.B.Name,
                        BookingAdmin.NotOnPhone(Ui.Text(B.Num(s.G.Count))),
                        s.G.Count > 0 ? ctx.T("booking.admin.filledN", s.G.Count) : ctx.T("booking.admin.notFilled"),
                        Ui.Inline(Ui.Link(ctx.T("booking.bookings.title", s.B.Number), R + $"bookings/{s.B.Id}"),
                            Ui.Link(ctx.T("booking.admin.regForm"), R + $"bookings/{s.B.Id}/meldeschein"),
                            Ui.Link(ctx.T("booking.admin.allCsv"), R + $"bookings/{s.B.Id}/travellers.csv")));
                }),
                empty: ctx.T("booking.admin.noArrivals")));
        return PluginResult.Page(body, ctx.T("booking.admin.navCheckins"));
    }

    // ── CSV ────────────────────────────────────────────────────────────

    private static PluginResult Csv(string text, string name) =>
        PluginResult.File(Encoding.UTF8.GetBytes(text), "text/csv; charset=utf-8", name)
            .WithHeader("Cache-Control", "private, no-store");

    /// <summary>
    /// Runs the same range and booking selection as the list page.
    /// </summary>
    private static async Task<PluginResult> RangeCsvAsync(IPluginContext ctx, CancellationToken ct)
    {
        var (von, bis) = Range(ctx);
        var stays = await StaysAsync(ctx, von, bis, ct);
        // One line per traveller, so bookings with no travellers add nothing. The header is still
        // written when the range is empty.
        return Csv(BookingCheckin.Csv(stays.Select(s => (s.B, s.Unit, s.G)), ctx.T), $"anreisen-{B.Iso(von)}-{B.Iso(bis)}.csv");
    }

    private static async Task<PluginResult> BookingCsvAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Looks up any booking by id, whatever its status, unlike the range export, which lists
        // only confirmed ones.
        var b = await BookingFlow.GetAsync(ctx.Data, long.Parse(ctx.Route["id"]), ct);
        if (b is null)
            return PluginResult.Text("", "text/plain; charset=utf-8", Code.NotFound);
        return Csv(BookingCheckin.Csv([(b, (await new BookingStore(ctx.Data).UnitAsync(b.UnitId, ct))?.Name ?? "",
                await BookingCheckin.TravellersAsync(ctx.Data, b.Id, ct))], ctx.T),
            $"buchung-{b.Id}.csv");
    }

    // ── Meldeschein als PDF ────────────────────────────────────────────

    private static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // The property pattern binds b only when the lookup returns a non-null booking.
        if (await BookingFlow.GetAsync(ctx.Data, long.Parse(ctx.Route["id"]), ct) is not { } b)
            return PluginResult.Text("", "text/plain; charset=utf-8", Code.NotFound);
        var unit = await store.UnitAsync(b.UnitId, ct);
        var prop = unit is null ? null : await store.PropertyAsync(unit.PropertyId, ct);
        var travellers = await BookingCheckin.TravellersAsync(ctx.Data, b.Id, ct);
        // Sends the same private, no-store header as the CSV exports, because the form also
        // carries traveller data.
        return PluginResult.File(
            BookingCheckin.Pdf(await BookingPrint.LetterheadAsync(ctx, ct), b, unit, prop, BookingCheckin.ProfileFor(ctx, prop), travellers, ctx.T),
            "application/pdf", $"meldeschein-{b.Id}.pdf")
            .WithHeader("Cache-Control", "private, no-store");
    }

    /// <summary>Lesbarer Name zum Schlüssel einer Buchungsmail.</summary>
    private static string MailLabel(Tr t, string key) => key switch
    {
        "booking.checkin" => t("booking.admin.mailCheckin"),
        "booking.arrival" => t("booking.admin.mailArrival"),
        "booking.departure" => t("booking.admin.mailDeparture"),
        "booking.thanks" => t("booking.admin.mailThanks"),
        _ => key.Replace("booking.", ""),
    };
}
