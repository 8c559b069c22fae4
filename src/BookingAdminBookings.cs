// Belegungen im Admin: Liste mit Suche, Ansicht ("Deckblatt"), Bearbeiten.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Booking;

public static partial class BookingAdminBookings
{
    /// <summary>
    /// Base path of the plugin's admin routes; every link on the list page is built as R plus a
    /// relative route such as "bookings?tab=kommend".
    /// </summary>
    static string R => "/admin/p/booking/";

    /// <summary>
    /// The {id} segment of these routes is read back with ctx.Request.R("id") by the handlers, for
    /// example by PdfAsync.
    /// </summary>
    public static IAdminSection Register(IAdminSection s) => s
        .Page("bookings", null, ListAsync)
        // Neu + Bearbeiten spiegeln Änderungen direkt per Live-Feed-Push (BookingFederation.Pushing).
        .Page("bookings/new", null, BookingFederation.Pushing(NewAsync))
        .Page("bookings/{id}", null, BookingFederation.Pushing(DetailAsync))
        .Page("bookings/{id}/pdf", null, PdfAsync);

    /// <summary>Buchungsbestätigung als PDF, der aktuelle Stand direkt aus der Datenbank.</summary>
    static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A non-numeric id and an unknown booking both end in NotFound; the database lookup runs
        // only once the id has parsed.
        if (!long.TryParse(ctx.Request.R("id"), out var id) ||
            await BookingFlow.GetAsync(ctx.Data, id, ct) is not { } b)
            return PluginResult.NotFound();
        // The PDF work lives in ConfirmationPdfAsync, which is internal so that other code holding
        // an already loaded booking can produce the same PDF.
        return await ConfirmationPdfAsync(ctx, b, ct);
    }

    internal static async Task<PluginResult> ConfirmationPdfAsync(IPluginContext ctx, Booking b, CancellationToken ct)
    {
        // House lookup is skipped when the unit is missing, so the confirmation then receives a
        // null house.
        var store = new BookingStore(ctx.Data);
        var unit = await store.UnitAsync(b.UnitId, ct);
        var house = unit == null ? null : await store.PropertyAsync(unit.PropertyId, ct);
        var lh = await BookingPrint.LetterheadAsync(ctx, ct);
        var plan = await BookingPayments.PlanAsync(ctx, b, ct);
        // An unset "paymentInfo" setting becomes an empty string; the document title is the
        // localized booking title filled with the booking number.
        return BookingPrint.Result(
            BookingPrint.Confirmation(lh, b, unit!, house, plan,
                ctx.Settings.Get("paymentInfo") ?? "", BookingPlugin.Currency(ctx)),
            ctx.T("booking.bookings.title", b.Number));
    }

    /// <summary>
    /// Parses the trimmed text as an invariant-culture integer and clamps it into [min, max],
    /// returning def only when parsing fails; with min 1 and max 100, " 250" gives 100 and "abc"
    /// gives def.
    /// </summary>
    static int Int(string s, int def, int min, int max)
        => int.TryParse(s.Trim(), NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? System.Math.Clamp(n, min, max) : def;

    // ---------------------------------------------------------------- Liste

    static async Task<PluginResult> ListAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // Units are keyed by Id so each row finds its unit directly; ToDictionary throws if two
        // units share an Id.
        var units = (await store.UnitsAsync(ct)).ToDictionary(u => u.Id);
        // Any missing or unknown tab value falls back to "offen", so the first tab is also the
        // default page.
        var tab = ctx.Request.Q("tab") is "kommend" or "vergangen" or "alle" ? ctx.Request.Q("tab") : "offen";
        var today = B.Today;
        // All bookings are loaded once and filtered in memory; all keeps the unfiltered list so
        // the tab counts stay independent of the active tab.
        List<Booking> list = (await BookingFlow.ListAsync(ctx.Data, null, ct))!;
        var all = list;
        // "kommend" keeps confirmed stays whose departure is today or later, so stays already
        // under way still count; "vergangen" ignores status; "offen" shows requests and offers
        // with the oldest first.
        list = tab switch
        {
            "kommend" => all.Where(b => b.Status == "confirmed" && b.Departure >= today).ToList(),
            "vergangen" => all.Where(b => b.Departure < today).OrderByDescending(b => b.Arrival).ToList(),
            // Alle: nach Anlegedatum, die neueste zuerst.
            "alle" => all.OrderByDescending(b => b.Created).ToList(),
            _ => all.Where(b => b.Status is "request" or "offer").OrderBy(b => b.Created).ToList(),
        };
        var cur = BookingPlugin.Currency(ctx);
        var paid = await BookingPayments.PaidAsync(ctx.Data, ct);

        // Die Zahl kommt von genau der Liste, die der Tab zeigt.
        string Tab(string key, string label)
        {
            // Only "offen" and "kommend" carry a count, using the same predicates as the tab
            // filters; the other tabs get 0 and show the bare label, and 3 open bookings give
            // label + " (3)".
            var n = key switch
            {
                "offen" => all.Count(b => b.Status is "request" or "offer"),
                "kommend" => all.Count(b => b.Status == "confirmed" && b.Departure >= today),
                _ => 0,
            };
            return n > 0 ? label + " (" + n + ")" : label;
        }

        // Zahlungsstatus der Liste, nur für bestätigte Buchungen.
        UiNode? PaymentStatus(Booking b)
        {
            // Unconfirmed bookings get no payment badge, and the row shows a muted "-" in its
            // place.
            if (b.Status != "confirmed") return null;
            // A booking with no payment entry leaves p at 0 and is unpaid; with Total 500, a
            // payment of 200 is part paid and 500 or more is paid.
            if (!paid.TryGetValue(b.Id, out var p) || p < b.Total)
                return p <= 0 ? Ui.Badge(ctx.T("booking.bookings.unpaid"), UiTone.Danger)
                    : Ui.Badge(ctx.T("booking.bookings.partPaid"), UiTone.Warning);
            return Ui.Badge(ctx.T("booking.bookings.paid"), UiTone.Success);
        }

        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, ctx.T("booking.bookings.listTitle")),
            // Offen und bald kommend an erster Stelle, jeweils mit Anzahl im Kopf.
            Ui.Tabs(
                Ui.Tab(Tab("offen", ctx.T("booking.bookings.tabOpen")), R + "bookings", tab == "offen"),
                Ui.Tab(Tab("kommend", ctx.T("booking.bookings.tabComing")), R + "bookings?tab=kommend", tab == "kommend"),
                Ui.Tab(ctx.T("booking.bookings.tabPast"), R + "bookings?tab=vergangen", tab == "vergangen"),
                Ui.Tab(ctx.T("booking.bookings.tabAll"), R + "bookings?tab=alle", tab == "alle")),
            Ui.Table(
                [Ui.Column(ctx.T("booking.bookings.colNumber")), Ui.Column(ctx.T("booking.bookings.colGuest")),
                 Ui.Column(ctx.T("booking.bookings.colUnit")), Ui.Column(ctx.T("booking.bookings.colPeriod")),
                 BookingAdmin.NotOnPhone(Ui.Column(ctx.T("booking.bookings.colAmount"), right: true)),
                 Ui.Column(ctx.T("booking.bookings.colStatus")), Ui.Column(ctx.T("booking.bookings.colPayment"))],
                list.Select(b =>
                {
                    // A booking whose unit is not found shows "-" in the unit column.
                    var u = units.GetValueOrDefault(b.UnitId);
                    // The open amount is Total minus payments, where a missing entry counts as 0;
                    // Total 500 and paid 200 give a rest of 300, and an overpayment gives a
                    // negative rest.
                    var rest = b.Status == "confirmed" ? BookingMoney.Fmt(b.Total - paid.GetValueOrDefault(b.Id)) : null;
                    UiNode state = Ui.Badge(BookingPlugin.StatusLabel(ctx, b.Status), BookingPlugin.StatusTone(b.Status));
                    // The open amount appears as muted text stacked under the status badge, only
                    // for confirmed bookings.
                    if (rest != null) state = Ui.Stack(state, Ui.Text(ctx.T("booking.bookings.rest", rest), UiTone.Muted));
                    // The cells follow the column order above, and the amount cell is wrapped in
                    // NotOnPhone just like its column, so both hide together.
                    IReadOnlyList<UiNode> cells =
                    [
                        Ui.Link("#" + B.Num(b.Number), R + "bookings/" + Esc.Attr(b.Id)), Ui.Text(b.GuestName!),
                        Ui.Text(u?.Name ?? "-"), Ui.Text(BookingMail.Date(ctx, b.Arrival) + " – " + BookingMail.Date(ctx, b.Departure)),
                        BookingAdmin.NotOnPhone(Ui.Text(BookingMoney.Fmt(b.Total) + " " + cur, right: true)), state
                    ];
                    // Der Zahlungsstatus steht immer in einer eigenen Spalte, keine Zelle bleibt frei.
                    var pay = PaymentStatus(b);
                    // The seventh cell fills the payment column, keeping each row as long as the
                    // header.
                    cells = cells.Append(pay ?? (UiNode)Ui.Text("-", UiTone.Muted)).ToList();
                    return Ui.Row(cells);
                }).ToList(), ctx.T("booking.bookings.search"), 0,
                tab == "offen" ? ctx.T("booking.bookings.noOpen") : ctx.T("booking.bookings.none")) with
            {
                Below = [Ui.Button(ctx.T("booking.bookings.new"), R + "bookings/new", icon: "ti-plus")]
            }), ctx.T("booking.bookings.listTitle"));
    }

    /// <summary>Mail an den Gast mit den Werten der Buchung, optional mit Grund.</summary>
    internal static async Task<string> SendAsync(IPluginContext ctx, BookingStore store, Booking b,
        string template, string key, string? reason, CancellationToken ct)
    {
        // House lookup is skipped when the unit is missing; the mail values are then built with a
        // null house.
        var unit = await store.UnitAsync(b.UnitId, ct);
        var house = unit == null ? null : await store.PropertyAsync(unit.PropertyId, ct);
        var values = BookingMail.Values(ctx, b, unit, house, key);
        // A given reason is stored under "grund", replacing any value BookingMail.Values already
        // put there.
        if (reason != null) values["grund"] = reason;
        return await BookingMail.SendAsync(ctx, template, b.Email, values, ct);
    }
}
