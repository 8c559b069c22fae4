/*
 * Builds one admin booking list for the lead house of a federation by merging its own bookings
 * with the mirrored rows other houses have stored in remote_stays. EntriesAsync turns both sources
 * into the common Entry shape, and AllAsync filters and sorts those entries for the tab named in
 * the query string before rendering them as a table. Register wires the overview page and this
 * list under the shared route prefix R. PageAsync draws the overview by role (solo, member with
 * its queue, lead with today's traffic and the houses), GuestCardAsync a guest's stays elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorreRo.Plugin;
using NorreRo.Plugin.Abstractions;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Verbund-Buchungsliste: alle Buchungen des Verbunds in einer Liste — die eigenen
/// <b>und</b> jede Zeile, die ein anderes Haus des Verbunds hierher gespiegelt hat.
/// <para>
/// Eigene und geholte Zeilen unterscheiden sich bloß dadurch, dass die geholten als extern
/// markiert sind und auf das andere Haus verlinken.
/// </para>
/// </summary>
public static partial class BookingAdminFederation
{
    /// <summary>
    /// Remote links also append this prefix to the partner's origin, so they only resolve if the
    /// partner serves bookings under the same path.
    /// </summary>
    private static string R => "/admin/p/booking/";

    /// <summary>Federation-Reiter: eigene Buchungen des Verbunds + Live-Übersicht.</summary>
    public static IAdminSection Register(IAdminSection s) => s
        .Page("federation", null, PageAsync)
        .Page("federation/bookings", null, AllAsync);

    /// <summary>
    /// DateTime.MinValue is the "never happened" marker; it is shown as translated text instead of
    /// a date.
    /// </summary>
    private static string When(IPluginContext ctx, DateTime d) =>
        d == DateTime.MinValue ? ctx.T("booking.fed.never") : BookingMail.Local(ctx.T, d);

    /// <summary>
    /// Alle Verbund-Zeilen in einer Form: die <c>bookings</c>-Zeilen <b>und</b> die
    /// <c>remote_stays</c>-Spiegel.
    /// </summary>
    private static async Task<List<Entry>> EntriesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // Bookings whose UnitId has no matching unit show a dash instead of failing.
        var unit = (await store.UnitsAsync(ct)).ToDictionary(u => u.Id);
        var cur = BookingPlugin.Currency(ctx);
        // Own bookings get a local link and External false; persons is adults plus children.
        var list = (await BookingFlow.ListAsync(ctx.Data, null, ct)).Select(b => new Entry(
            ctx.Site.Name,
            b.Number,
            b.Name,
            b.Email,
            unit.TryGetValue(b.UnitId, out var u) ? u.Name : "–",
            b.Arrival,
            b.Departure,
            b.Adults + b.Children,
            b.Total,
            cur,
            b.Status,
            b.Created,
            R + "bookings/" + b.Id,
            false,
            b.Message)).ToList();

        // die Spiegel fremder Häuser — jeder steht hier als externe Zeile
        foreach (var r in await ctx.Data.Table("remote_stays").QueryAsync(DataQuery.Everything, ct))
        {
            // origin is the partner's base address, and an empty origin produces an empty Href, so
            // Open shows plain text for that row.
            var o = r.Text("origin");
            // The timestamp is read as UTC in invariant culture; unparseable text gives null, and
            // both sort orders in AllAsync put such rows last.
            DateTime? arrived = DateTime.TryParse(r.Text("created"), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var x) ? x : null;
            // The house label falls back from site_name to site, and the unit is prefixed with the
            // property and " · " when a property is present.
            list.Add(new Entry(r.Text("site_name").Length > 0 ? r.Text("site_name") : r.Text("site"),
                r.Text("number"),
                r.Text("name"),
                r.Text("email"),
                (r.Text("property").Length > 0 ? r.Text("property") + " · " : "") + r.Text("unit"),
                B.Day(r.Text("arrival")),
                B.Day(r.Text("departure")),
                (int)(r.Int("adults") + r.Int("children")),
                r.Int("total"),
                r.Text("currency") is { Length: 3 } z ? z : cur,
                r.Text("status"),
                arrived,
                o.Length > 0 ? o + R + "bookings/" + r.Text("ref") : "",
                true,
                r.Text("message")));
        }
        // Own rows come first and mirrors after, but every tab sorts again, so this order is never
        // shown.
        return list;
    }

    private static UiNode Open(Entry e) => e.Href.Length > 0
        ? Ui.Link(e.Number, e.Href, e.External)
        : Ui.Text(e.Number);

    /// <summary>
    /// Both dates are required; the number in brackets is the night count, for example 3 to 7 May
    /// gives (4).
    /// </summary>
    private static string Period(IPluginContext ctx, Entry e) =>
        e.Arrival is { } a && e.Departure is { } d
            ? $"{B.Date(ctx.T, a)} – {B.Date(ctx.T, d)} ({d.DayNumber - a.DayNumber})"
            : "–";

    private static UiNode StatusBadge(IPluginContext ctx, string s) =>
        Ui.Badge(BookingStatus.Label(ctx.T, s), BookingStatus.Tone(s));

    /// <summary>
    /// The seven columns must stay in the same order as the cells built per row in AllAsync.
    /// </summary>
    private static UiColumn[] Columns(IPluginContext ctx) =>
        [
            Ui.Column(ctx.T("booking.bookings.colNumber")),
            Ui.Column(ctx.T("booking.bookings.colHouse")),
            Ui.Column(ctx.T("booking.bookings.colGuest")),
            Ui.Column(ctx.T("booking.bookings.colUnit")),
            Ui.Column(ctx.T("booking.bookings.colPeriod")),
            Ui.Column(ctx.T("booking.bookings.colAmount"), true),
            Ui.Column(ctx.T("booking.bookings.colStatus")),
        ];

    /// <summary>
    /// An entry counts as open while it is still a request or an offer.
    /// </summary>
    private static bool IsOpen(Entry e) => e.Status is "request" or "offer";

    /// <summary>
    /// The open tab has no query parameter because AllAsync treats a missing or unknown tab as
    /// "offen".
    /// </summary>
    private static UiNode Tabs(IPluginContext ctx, string active)
    {
        var path = R + "federation/bookings";
        return Ui.Tabs(
            Ui.Tab(ctx.T("booking.fed.tabOverview"), R + "federation", active == "overview"),
            Ui.Tab(ctx.T("booking.bookings.tabOpen"), path, active == "offen"),
            Ui.Tab(ctx.T("booking.bookings.tabComing"), path + "?tab=kommend", active == "kommend"),
            Ui.Tab(ctx.T("booking.bookings.all"), path + "?tab=alle", active == "alle"));
    }

    /// <summary>Alle Verbund-Buchungen in einer Liste: offen, kommend oder alle.</summary>
    private static async Task<PluginResult> AllAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Only the lead house sees the merged list; every other role is sent back to the overview
        // page.
        if (BookingFederation.Role(ctx) != "lead")
        {
            return PluginResult.Redirect(R + "federation");
        }
        var tab = ctx.Request.Q("tab") is "kommend" or "alle" ? ctx.Request.Q("tab") : "offen";
        var today = B.Today;
        var all = await EntriesAsync(ctx, ct);
        // Upcoming means confirmed with departure today or later, so stays in progress are
        // included, earliest arrival first. "All" lists the newest first, and open entries list
        // the oldest first so the longest-waiting requests are at the top.
        var rows = tab switch
        {
            "kommend" => all.Where(e => e.Status == "confirmed" &&
                e.Departure is { } d && d >= today).OrderBy(e => e.Arrival).ToList(),
            "alle" => all.OrderByDescending(e => e.Created ?? DateTime.MinValue).ToList(),
            _ => all.Where(IsOpen).OrderBy(e => e.Created ?? DateTime.MaxValue).ToList(),
        };

        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.fed.title")),
            Tabs(ctx, tab),
            Ui.Table(Columns(ctx), rows.Select(e => Row(ctx, e)),
                ctx.T("booking.fed.search"),
                emptyMessage: tab == "offen" ? ctx.T("booking.bookings.noOpen") : ctx.T("booking.bookings.none"))),
            ctx.T("booking.fed.title"));
    }

    /// <summary>One entry as a table row, in the order of Columns.</summary>
    private static UiRow Row(IPluginContext ctx, Entry e) => Ui.Row(
        Open(e),
        e.House,
        e.Guest,
        e.Unit,
        Period(ctx, e),
        B.Money(ctx.T, e.Total, e.Currency),
        StatusBadge(ctx, e.Status));

    /// <summary>Die Verbund-Seite, je nach Rolle: für sich, Haus im Verbund oder Zentrale.</summary>
    private static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var page = R + "federation";
        string T(string key, params object[] args) => ctx.T("booking.fed." + key, args);
        string Shown(string packed) => BookingStrings.Shown(ctx.T, packed);
        var role = BookingFederation.Role(ctx);
        // A member's two buttons: probe the lead, or sync now; both report back as a flash.
        if (role == "member" && ctx.Request.IsPost)
        {
            if (ctx.Request.Action == "probe")
                return await BookingFederation.ProbeAsync(ctx, ct) is { } failed
                    ? PluginResult.Redirect(page, T("noConnection", Shown(failed)), true)
                    : PluginResult.Redirect(page, T("connected"));
            var (guests, stays, taken, error) = await BookingFederation.SyncAsync(ctx, ct);
            return error.Length > 0 ? PluginResult.Redirect(page, T("syncFailed", Shown(error)), true)
                : PluginResult.Redirect(page, T("synced", guests, stays, taken));
        }
        UiNode body;
        if (role == "member")
        {
            // The member's card: the lead's address, the last good sync, what waits to be sent
            // and, while syncing fails, why.
            var (at, failures, error) = await BookingFederation.StateAsync(ctx.Data, ct);
            var (guests, stays) = await BookingFederation.WaitingAsync(ctx.Data, ct);
            body = Ui.Card(T("memberCard"),
                Ui.Text(T("central") + ": "
                    + (ctx.Settings.Get(BookingFederation.UrlKey) is { Length: > 0 } url ? url : T("notSet"))),
                Ui.Text(T("lastSynced") + ": " + When(ctx, at ?? DateTime.MinValue)),
                Ui.Text(T("waiting") + ": " + (guests.Count == 1 ? T("oneGuest") : T("guests", guests.Count))
                    + ", " + (stays.Count == 1 ? T("oneBooking") : T("bookings", stays.Count))),
                failures > 0 ? Ui.Text(T("lastFailed", Shown(error)), UiTone.Danger) : null,
                Ui.Form(Ui.FormActions(Ui.Submit(T("syncNow"), UiButtonKind.Primary, "action", "sync"),
                    Ui.Submit(T("probe"), UiButtonKind.Secondary, "action", "probe"))),
                Ui.Link(T("settings"), R + "_settings"));
        }
        else if (role == "lead")
        {
            var all = await EntriesAsync(ctx, ct);
            var today = B.Today;
            // One row per reporting house (its key), with its name and its latest report.
            var houses = (await ctx.Data.Table("remote_stays").QueryAsync(DataQuery.Everything, ct))
                .GroupBy(r => r.Text("site"))
                .Select(g => Ui.Row(g.Key, g.First().Text("site_name"),
                    When(ctx, g.Max(r => r.Timestamp("updated")) ?? DateTime.MinValue))).ToList();
            UiNode List(string key, IEnumerable<Entry> list)
                => Ui.Card(T(key), Ui.Table(Columns(ctx), list.Select(e => Row(ctx, e)),
                    emptyMessage: T("nobody")));
            // Today's traffic of all houses: open requests, arrivals and departures.
            var (open, arrivals, departures) = (all.Where(IsOpen).ToList(),
                all.Where(e => e.Status == "confirmed" && e.Arrival == today).ToList(),
                all.Where(e => e.Status == "confirmed" && e.Departure == today).ToList());
            body = Ui.Stack(Tabs(ctx, "overview"),
                Ui.Stats(
                    Ui.Stat(T("openRequests"), B.Num(open.Count),
                        tone: open.Count > 0 ? UiTone.Warning : UiTone.Success, href: page + "/bookings"),
                    Ui.Stat(T("arrivalsToday"), B.Num(arrivals.Count)),
                    Ui.Stat(T("departuresToday"), B.Num(departures.Count)),
                    Ui.Stat(T("houses"), B.Num(houses.Count))),
                List("openAll", open),
                Ui.Grid(320, List("arrivalsToday", arrivals), List("departuresToday", departures)),
                // Without a house yet, the table says how a member connects: this site's address.
                Ui.Card(T("housesIn"), Ui.Table(
                    [Ui.Column(T("colKey")), Ui.Column(ctx.T("booking.bookings.colHouse")), Ui.Column(T("colLastReport"))],
                    houses,
                    emptyMessage: T("noHouse", (ctx.Site.Origin ?? "").TrimEnd('/')))));
        }
        else
            body = Ui.Card(T("solo"), Ui.Text(T("soloText")), Ui.Button(T("setRole"), R + "_settings"));
        return PluginResult.Page(Ui.Stack(Ui.PageHead(title: T("title")), body), T("title"));
    }

    /// <summary>„In anderen Häusern“: die Aufenthalte des Gastes in den anderen Häusern – bei der
    /// Zentrale aus ihren Meldungen, bei einem Haus durch Nachfrage bei der Zentrale. Ohne Verbund
    /// null.</summary>
    internal static async Task<UiNode?> GuestCardAsync(IPluginContext ctx, string email, CancellationToken ct)
    {
        string T(string key, params object[] args) => ctx.T("booking.fed." + key, args);
        var role = BookingFederation.Role(ctx);
        if (role == "solo" || email.Length == 0) return null;
        var stays = new List<(string House, string Number, string Unit, string Arrival, string Departure,
            string Status)>();
        if (role == "lead") stays = await BookingFederation.StaysAsync(ctx, email, null, ct);
        else
        {
            // A member asks the lead; an unreachable lead is said on the card, the page still shows.
            try
            {
                var o = await BookingFederation.AskGuestAsync(ctx, email, ct);
                foreach (var s in (o["stays"] as System.Text.Json.Nodes.JsonArray ?? [])
                             .OfType<System.Text.Json.Nodes.JsonObject>())
                    stays.Add((s["house"]!.ToString(), s["number"]!.ToString(), s["unit"]!.ToString(),
                        s["arrival"]!.ToString(), s["departure"]!.ToString(), s["status"]!.ToString()));
                // A guest the lead has never heard of gets its own short note.
                if (stays.Count == 0 && o["known"]?.GetValue<bool>() != true)
                    return Ui.Card(T("otherHouses"), Ui.Empty(T("unknownThere")));
            }
            catch (HttpRequestException e)
            {
                return Ui.Card(T("otherHouses"),
                    Ui.Text(T("unreachable", BookingStrings.Shown(ctx.T, e.Message)), UiTone.Warning));
            }
        }
        return Ui.Card(T("otherHouses"), Ui.Table(
            [Ui.Column(ctx.T("booking.bookings.colHouse")), Ui.Column(ctx.T("booking.bookings.colNumber")),
             Ui.Column(ctx.T("booking.bookings.colUnit")), Ui.Column(ctx.T("booking.bookings.colPeriod")),
             Ui.Column(ctx.T("booking.bookings.colStatus"))],
            stays.Select(s => Ui.Row(s.House, s.Number, s.Unit,
                B.Date(ctx.T, s.Arrival) + " – " + B.Date(ctx.T, s.Departure),
                StatusBadge(ctx, s.Status))),
            emptyMessage: T("noOtherStays")));
    }

    /// <summary>
    /// Own bookings and mirrors share this record; External marks mirrors, and it is passed to the
    /// link in Open.
    /// </summary>
    private sealed record Entry(
        string House,
        string Number,
        string Guest,
        string Email,
        string Unit,
        DateOnly? Arrival,
        DateOnly? Departure,
        int Persons,
        long Total,
        string Currency,
        string Status,
        DateTime? Created,
        string Href,
        bool External,
        string Message);
}
