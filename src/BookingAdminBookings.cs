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
            BookingPrint.Confirmation(lh, b, unit, house, plan,
                ctx.Settings.Get("paymentInfo") ?? "", BookingPlugin.Currency(ctx)),
            ctx.T("booking.bookings.title", b.Number));
    }

    /// <summary>
    /// Parses the trimmed text as an invariant-culture integer and clamps it into [min, max],
    /// returning def only when parsing fails; with min 1 and max 100, " 250" gives 100 and "abc"
    /// gives def.
    /// </summary>
    static int Int(string s, int def, int min, int max)
        => int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, min, max) : def;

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
                    var rest = b.Status == "confirmed" ? B.Money(b.Total - paid.GetValueOrDefault(b.Id), cur) : null;
                    UiNode state = Ui.Badge(BookingStatus.Label(ctx.T, b.Status), BookingStatus.Tone(b.Status));
                    // The open amount appears as muted text stacked under the status badge, only
                    // for confirmed bookings.
                    if (rest != null) state = Ui.Stack(state, Ui.Text(ctx.T("booking.bookings.rest", rest), UiTone.Muted));
                    // The cells follow the column order above, and the amount cell is wrapped in
                    // NotOnPhone just like its column, so both hide together.
                    IReadOnlyList<UiNode> cells =
                    [
                        Ui.Link("#" + b.Number, R + "bookings/" + B.Num(b.Id)), Ui.Text(b.Name),
                        Ui.Text(u?.Name ?? "-"), Ui.Text(B.Date(ctx.T, b.Arrival) + " – " + B.Date(ctx.T, b.Departure)),
                        BookingAdmin.NotOnPhone(Ui.Text(B.Money(b.Total, cur), right: true)), state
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

    // ---------------------------------------------------------------- Neu und Ansicht

    /// <summary>Neue Buchung von Hand: sie ist gleich bestätigt, die Mail an den Gast auf Wunsch.
    /// Der Belegungsplan verlinkt mit vorgewählter Einheit und Anreise.</summary>
    static async Task<PluginResult> NewAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active).ToList();
        var f = ctx.Request;
        string T(string key, params object[] args) => ctx.T("booking.bookings." + key, args);
        // Without an active unit there is nothing to book; the page points to creating one.
        if (units.Count == 0)
            return PluginResult.Page(Ui.Stack(Ui.PageHead(null, T("new")),
                Ui.Card(Ui.Empty(T("unitFirst")),
                    Ui.Button(ctx.T("booking.admin.addUnit"), R + "units/new", icon: "ti-plus"))), T("new"));
        if (f.IsPost)
        {
            // Unit, both dates and a name are required; anything missing sends the form back.
            var unit = units.FirstOrDefault(u => B.Num(u.Id) == f.F("unit"));
            var (from, to, name) = (B.Day(f.F("arrival")), B.Day(f.F("departure")),
                B.Clip(f.F("name"), 120));
            if (unit is null || from is null || to is null || name.Length == 0)
                return PluginResult.Redirect(R + "bookings/new", T("fillIn"), true);
            try
            {
                // The booking starts as a request from the admin (without the website's rules on
                // nights and arrival days), so its nights are held, and is confirmed at once.
                var (b, key) = await BookingFlow.RequestAsync(ctx.Data,
                    new(unit, new Stay(from.Value, to.Value, Int(f.F("adults"), 2, 1, 50),
                            Int(f.F("children"), 0, 0, 50)),
                        name, f.F("email"), f.F("phone"), "", "", "admin"),
                    BookingPlugin.HoldHours(ctx), BookingPlugin.Currency(ctx), ct, false, ctx.T);
                b = await BookingFlow.MoveAsync(ctx.Data, b.Id, BookingStatus.Confirmed,
                    "Bestätigt im Admin", new() { ["host_note"] = B.Clip(f.F("note"), 4000) }, ct);
                // The confirmation goes out only when asked for; its outcome is noted in the history.
                if (B.Checked(f.F("send")))
                    await BookingFlow.NoteAsync(ctx.Data, b.Id, "Mail an den Gast: "
                        + await SendAsync(ctx, store, b, BookingMail.Confirmed, key, null, ct), ct);
                return PluginResult.Redirect(R + "bookings/" + b.Id, T("created", b.Number));
            }
            catch (BookingException e) { return PluginResult.Redirect(R + "bookings/new", e.Text(ctx), true); }
        }
        // The plan's free cells link here with ?einheit= and ?anreise=, which preselect the form.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(null, T("new"),
                Ui.Button(T("all"), R + "bookings", UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Card(Ui.Form(
                Ui.Grid(180,
                    Ui.Select("unit", ctx.T("booking.admin.unit"), f.Q("einheit"),
                        [.. units.Select(u => Ui.Option(B.Num(u.Id), u.Name))]),
                    Ui.Input("arrival", T("arrival"), f.Q("anreise"), UiInputType.Date),
                    Ui.Input("departure", T("departure"), "", UiInputType.Date),
                    Ui.Input("adults", T("adults"), "2", UiInputType.Number),
                    Ui.Input("children", T("children"), "0", UiInputType.Number)),
                Ui.Grid(220,
                    Ui.Input("name", T("name")), Ui.Input("email", T("email")),
                    Ui.Input("phone", T("phone"), "", UiInputType.Phone)),
                Ui.TextArea("note", T("note"), rows: 3),
                Ui.Checkbox("send", T("sendConfirmation"), false),
                Ui.FormActions(Ui.Submit(T("create")))))), T("new"));
    }

    /// <summary>Eine Buchung: Angebot, Bestätigen, Ablehnen, Stornieren (jeweils mit Mail auf Wunsch),
    /// Zahlungen, interne Notiz und Verlauf. Eine Rentlio-Buchung wird in Rentlio geändert.</summary>
    static async Task<PluginResult> DetailAsync(IPluginContext ctx, CancellationToken ct)
    {
        if (!long.TryParse(ctx.Request.R("id"), out var id)
            || await BookingFlow.GetAsync(ctx.Data, id, ct) is not { } b)
            return PluginResult.NotFound();
        var (store, f, back, cur) = (new BookingStore(ctx.Data), ctx.Request, R + "bookings/" + id,
            BookingPlugin.Currency(ctx));
        string T(string key, params object[] args) => ctx.T("booking.bookings." + key, args);
        var external = BookingRentlio.IsExternal(b);
        if (f.IsPost)
            try
            {
                // Die optimistische Sperre: geschrieben wird nur, solange die Buchung so ist, wie
                // sie das Formular zeigte.
                bool Still(Booking x) => x.Status + "|" + BookingFlow.OfferVersion(x) == f.F("seen");
                // Confirm, decline and cancel: the move, then the guest's mail if "notify" is
                // ticked. Only a confirmation gets a new guest key for its link; a decline or
                // cancellation carries the reason instead.
                async Task<PluginResult> MoveAsync(string to, string history, string template, string done)
                {
                    b = await BookingFlow.MoveAsync(ctx.Data, id, to, history, null, ct, Still);
                    if (B.Checked(f.F("notify")))
                        await BookingFlow.NoteAsync(ctx.Data, id, "Mail an den Gast: "
                            + await SendAsync(ctx, store, b, template,
                                to == BookingStatus.Confirmed ? await BookingFlow.NewKeyAsync(ctx.Data, id, ct) : null,
                                B.Clip(f.F("reason"), 2000), ct), ct);
                    return PluginResult.Redirect(back, T(done));
                }
                switch (f.Action)
                {
                    // A booking from Rentlio changes its state in Rentlio only.
                    case "offer" or "confirm" or "decline" or "cancel" when external:
                        return PluginResult.Redirect(back, ctx.T("booking.rl.changeThere"), true);
                    // An offer always mails the guest, with a new key for the link.
                    case "offer":
                        b = await BookingFlow.OfferAsync(ctx.Data, b, B.ParseMoney(f.F("adjust")) ?? 0,
                            B.Clip(f.F("adjust_text"), 120),
                            Int(f.F("valid_days"), BookingPlugin.OfferDays(ctx), 1, 30), ct, ctx.T);
                        await BookingFlow.NoteAsync(ctx.Data, id, "Mail an den Gast: "
                            + await SendAsync(ctx, store, b, BookingMail.Offer,
                                await BookingFlow.NewKeyAsync(ctx.Data, id, ct), null, ct), ct);
                        return PluginResult.Redirect(back, T("offerSent"));
                    case "confirm":
                        return await MoveAsync(BookingStatus.Confirmed, "Bestätigt im Admin",
                            BookingMail.Confirmed, "confirmed");
                    case "decline":
                        return await MoveAsync(BookingStatus.Declined, "Abgelehnt im Admin",
                            BookingMail.Declined, "declined");
                    case "cancel":
                        return await MoveAsync(BookingStatus.Cancelled, "Storniert im Admin",
                            BookingMail.Cancelled, "cancelled");
                    // A payment without a readable day counts as received today.
                    case "pay":
                        await BookingPayments.AddAsync(ctx.Data, id, B.ParseMoney(f.F("amount")) ?? 0,
                            B.Day(f.F("day")) ?? B.Today, f.F("method"), f.F("note"), cur, ct);
                        return PluginResult.Redirect(back, T("paymentAdded"));
                    case "unpay":
                        await BookingPayments.RemoveAsync(ctx.Data, id,
                            long.TryParse(f.F("payment"), out var pid) ? pid : 0, cur, ct);
                        return PluginResult.Redirect(back, T("paymentRemoved"));
                    case "note":
                        await ctx.Data.Table("bookings").UpdateAsync(id,
                            new Dictionary<string, object?> { ["host_note"] = B.Clip(f.F("host_note"), 4000) }, ct);
                        return PluginResult.Redirect(back, T("noteSaved"));
                }
            }
            catch (BookingException e) { return PluginResult.Redirect(back, e.Text(ctx), true); }

        var unit = await store.UnitAsync(b.UnitId, ct);
        var row = (await ctx.Data.Table("bookings").GetAsync(id, ct))!;
        // Every form that moves the booking carries the state it was drawn from (see Still).
        var seen = Ui.Hidden("seen", b.Status + "|" + BookingFlow.OfferVersion(b));
        UiNode Notify(string label) => Ui.Checkbox("notify", label, b.Email.Contains('@'));
        var open = b.Status is BookingStatus.Request or BookingStatus.Offer;
        // The actions fit the state: an open request or offer can be offered (again), confirmed
        // or declined, a confirmed booking cancelled; a Rentlio booking only says where it changes.
        UiNode? actions = external ? Ui.Card(Ui.Text(ctx.T("booking.rl.changeThere"), UiTone.Info))
            : open ? Ui.Grid(320,
                Ui.Card(T(b.Status == BookingStatus.Offer ? "offerAgain" : "sendOffer"), Ui.Form(
                    Ui.Input("adjust", T("adjust"), "") with { Help = T("adjustHelp") },
                    Ui.Input("adjust_text", T("adjustText")),
                    Ui.Input("valid_days", T("validDays"), B.Num(BookingPlugin.OfferDays(ctx)), UiInputType.Number),
                    Ui.FormActions(Ui.Submit(T(b.Status == BookingStatus.Offer ? "offerAgain" : "sendOffer"),
                        UiButtonKind.Primary, "action", "offer")))),
                Ui.Card(T("confirmDirect"), Ui.Form(seen, Notify(T("sendConfirmation")),
                    Ui.FormActions(Ui.Submit(T("confirm"), UiButtonKind.Secondary, "action", "confirm")))),
                Ui.Card(T("decline"), Ui.Form(seen, Ui.TextArea("reason", T("reason"), rows: 2),
                    Notify(T("sendDecline")),
                    Ui.FormActions(Ui.Submit(T("decline"), UiButtonKind.Danger, "action", "decline",
                        T("confirmDecline"))))))
            : b.Status == BookingStatus.Confirmed
                ? Ui.Card(T("cancel"), Ui.Form(seen, Ui.TextArea("reason", T("reason"), rows: 2),
                    Notify(T("sendCancel")),
                    Ui.FormActions(Ui.Submit(T("cancel"), UiButtonKind.Danger, "action", "cancel",
                        T("confirmCancel")))))
            : null;
        UiNode? payments = null;
        // Payments belong to a confirmed booking: the plan's state, deposit and rest with their
        // due days, the payments so far (each removable) and a form for the next one, filled with
        // what is still open.
        if (b.Status == BookingStatus.Confirmed)
        {
            var plan = await BookingPayments.PlanAsync(ctx, b, ct);
            var list = await BookingPayments.ListAsync(ctx.Data, id, ct);
            payments = Ui.Card(T("payments"),
                Ui.Inline(Ui.Badge(plan.StateLabel(ctx.T), plan.Tone),
                    Ui.Text(T("paidOf", B.Money(plan.Paid, cur), B.Money(plan.Total, cur)))),
                plan.Deposit > 0 && plan.Deposit < plan.Total
                    ? Ui.Text(T("deposit") + ": " + T("dueBy", B.Money(plan.Deposit, cur), B.Date(plan.DepositDue)))
                    : null,
                Ui.Text(plan.Rest > 0
                    ? T("rest", T("dueBy", B.Money(plan.Rest, cur), B.Date(plan.RestDue)))
                    : T("totalAmount") + ": " + T("dueBy", B.Money(plan.Total, cur), B.Date(plan.DepositDue))),
                Ui.Table([Ui.Column(T("colDay")), Ui.Column(T("amount"), numeric: true),
                        Ui.Column(T("colMethod")), Ui.Column(T("note")), Ui.Column("", actions: true)],
                    list.Select(p => Ui.Row(B.Date(p.Day), B.Money(p.Amount, cur),
                        BookingPayments.MethodLabel(ctx.T, p.Method), p.Note,
                        Ui.Form(Ui.Hidden("payment", B.Num(p.Id)),
                            Ui.Submit(T("remove"), UiButtonKind.Ghost, "action", "unpay",
                                T("confirmRemovePayment"))))),
                    empty: "–"),
                Ui.Form(Ui.Grid(160,
                        Ui.Input("amount", T("amount"), B.MoneyField(plan.Open)),
                        Ui.Input("day", T("receivedOn"), B.Iso(B.Today), UiInputType.Date),
                        Ui.Select("method", T("colMethod"), BookingPayments.Methods[0],
                            [.. BookingPayments.Methods.Select(m =>
                                Ui.Option(m, BookingPayments.MethodLabel(ctx.T, m)))]),
                        Ui.Input("note", T("note"))),
                    Ui.FormActions(Ui.Submit(T("addPayment"), UiButtonKind.Secondary, "action", "pay"))));
        }
        // Left: the stay with its bill, the actions, payments and history (newest first); right:
        // the guest card and the host's note.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(unit?.Name, T("title", b.Number),
                Ui.Button(T("pdf"), back + "/pdf", UiButtonKind.Secondary, "ti-file-type-pdf"),
                Ui.Button(T("all"), R + "bookings", UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Inline(Ui.Badge(BookingStatus.Label(ctx.T, b.Status), BookingStatus.Tone(b.Status)),
                Ui.Badge(external ? ctx.T("booking.rl.badge", row.Text("ext_channel"))
                    : T(b.Source == "website" ? "website" : "byAdmin"), UiTone.Neutral)),
            row.Text("conflict") is { Length: > 0 } conflict ? Ui.Text(conflict, UiTone.Danger) : null,
            Ui.Columns([
                Ui.Card(T("stay"),
                    Ui.Text($"{unit?.Name}: {B.Date(b.Arrival)} – {B.Date(b.Departure)} · "
                        + $"{T("nights")}: {b.Nights} · "
                        + $"{T("guests")}: {BookingMail.Persons(ctx.T, b.Adults, b.Children)}"),
                    b.Status == BookingStatus.Request
                        ? Ui.Text(T("heldUntil") + ": " + BookingMail.Local(ctx.T, b.HoldUntil)) : null,
                    b.Status == BookingStatus.Offer
                        ? Ui.Text(T("offerUntil") + ": " + BookingMail.Local(ctx.T, b.OfferUntil)) : null,
                    Ui.Table([Ui.Column(T("colItem")), Ui.Column(T("colCalc")),
                        Ui.Column(T("amount"), numeric: true)],
                        [.. b.Lines.Select(l => Ui.Row(l.Text, l.Detail, B.Money(l.Amount, cur))),
                            Ui.Row(T("total"), "", B.Money(b.Total, cur))])),
                actions, payments,
                Ui.Card(T("history"), Ui.Table([Ui.Column(T("colWhen")), Ui.Column(T("colWhat"))],
                    b.History.Reverse().Select(h => Ui.Row(BookingMail.Local(ctx.T, h.At), h.Status))))],
                [Ui.Card(T("guestCard"),
                    b.GuestId > 0 ? Ui.Link(b.Name, R + "guests/" + b.GuestId) : Ui.Text(b.Name),
                    Ui.Text(b.Email), Ui.Text(b.Phone),
                    b.Message.Length > 0 ? Ui.Text(T("message") + ": " + b.Message, UiTone.Muted) : null),
                Ui.Card(T("hostNote"), Ui.Form(Ui.TextArea("host_note", T("hostNote"), b.HostNote, rows: 4),
                    Ui.FormActions(Ui.Submit(T("saveNote"), UiButtonKind.Secondary, "action", "note"))))])),
            T("title", b.Number));
    }
}
