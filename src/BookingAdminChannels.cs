// Kanalbelegungen: Buchungsportale (Airbnb, Booking.com, Vrbo, Rentlio), die du anbindest –
// die Übersicht und je Einheit ihre Kalender: verbinden, lesen, entfernen, neue Adressen.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Booking;

public static class BookingAdminChannels
{
    static string R => "/admin/p/booking/";

    public static IAdminSection Register(IAdminSection s) => s
        .Page("channels", null, PageAsync)
        .Page("feeds/{id}", null, FeedsAsync);

    /// <summary>Portale zur Auswahl für einen Feed.</summary>
    public static readonly string[] Portals = ["Airbnb", "Booking.com", "Vrbo", "Rentlio", "Google Kalender", "Andere"];

    /// <summary>
    /// Trailing slashes are trimmed from the origin so the path is not doubled; a null origin
    /// yields a path starting at "/buchung/ical/", and the token becomes the .ics file name.
    /// </summary>
    static string Url(IPluginContext ctx, string token)
        => (ctx.Site.Origin ?? "").TrimEnd('/') + "/buchung/ical/" + token + ".ics";

    // ---------------------------------------------------- Seite: Feeds und Apps

    static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        // Only active units are kept, so a feed of an inactive unit finds no name and shows "–" in
        // the place column.
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active).ToList();
        var feeds = await BookingIcal.FeedsAsync(ctx.Data, ct);
        var mapped = new HashSet<long>((await BookingRentlio.MapAsync(ctx.Data, ct)).Select(m => m.UnitId));
        // The newline joins the intro paragraphs with a blank line and also splits a feed's error
        // text from its last change.
        var nl = Environment.NewLine;
        // The feed table is left out (null) when there are no feeds; a feed's status is "pasted"
        // when it has no URL, otherwise its last error with the time of its last change, otherwise
        // when it was last read; a unit mapped to Rentlio says that Rentlio is its source.
        var page = Ui.Stack(
            Ui.PageHead(null, ctx.T("booking.admin.navChannels")),
            Ui.Intro([ctx.T("booking.admin.channelsNote")], nl + nl),
            feeds.Count == 0 ? null : Ui.Table(
                [Ui.Column(ctx.T("booking.admin.unit")), Ui.Column(ctx.T("booking.admin.portal")), Ui.Column(ctx.T("booking.admin.colPortalUrl")), Ui.Column(ctx.T("booking.admin.colState"))],
                feeds.Select(x => Ui.Row(
                    Ui.Link(units.FirstOrDefault(u => u.Id == x.UnitId)?.Name ?? "–", R + "feeds/" + x.UnitId),
                    Ui.Text(x.Name),
                    Ui.CopyField(Url(ctx, x.ExportToken), null, UiTone.Subtle),
                    Ui.Text((x.Url.Length == 0 ? ctx.T("booking.admin.pasted") : x.LastError.Length > 0
                        ? ctx.T("booking.admin.error", BookingStrings.Shown(ctx.T, x.LastError)) + (x.LastChange is not null ? nl + ctx.T("booking.ch.changedAt", BookingMail.Local(ctx.T, x.LastChange)) : "")
                        : x.LastOk is null ? ctx.T("booking.admin.notReadYet") : ctx.T("booking.admin.readAt", BookingMail.Local(ctx.T, x.LastOk)))
                        + (mapped.Contains(x.UnitId) ? nl + ctx.T("booking.ch.rentlioIsSource") : ""), UiTone.Muted))).ToList(),
                null, 30, ctx.T("booking.admin.noPortal")),
            Ui.Card(ctx.T("booking.admin.connectPortal"), Ui.Inline([.. units.Select(u => Ui.Link(u.Name, R + "feeds/" + u.Id))])),
            Ui.Card(
                Ui.Button(ctx.T("booking.rl.nav"), R + "rentlio"),
                "Airbnb, Booking.com, Vrbo"));
        return PluginResult.Page(page, ctx.T("booking.admin.navChannels"));
    }

    // ---------------------------------------------------- Seite: die Kalender einer Einheit

    /// <summary>
    /// Die Kalender einer Einheit: ihre Adresse für die Portale, die verbundenen Portal-Kalender mit
    /// ihrem Stand, „Jetzt lesen“ und „Entfernen“, ein neues Portal per Adresse oder eingefügtem .ics
    /// und neue Adressen für alle.
    /// </summary>
    static async Task<PluginResult> FeedsAsync(IPluginContext ctx, CancellationToken ct)
    {
        if (!long.TryParse(ctx.Request.R("id"), out var id) || await new BookingStore(ctx.Data).UnitAsync(id, ct) is not { } unit)
            return PluginResult.NotFound();
        var page = R + "feeds/" + id;
        var f = ctx.Request;
        string T(string key, params object[] args) => ctx.T("booking.admin." + key, args);
        var feeds = (await BookingIcal.FeedsAsync(ctx.Data, ct)).Where(x => x.UnitId == id).ToList();
        // Nach dem Lesen: gelesen (mit oder ohne Überschneidungen) oder der Fehler.
        async Task<PluginResult> ReadAsync(Feed feed, string? text, bool added)
        {
            await BookingIcal.RunAsync(ctx, feed, ct, text, true);
            var after = (await BookingIcal.FeedAsync(ctx.Data, feed.Id, ct))!;
            var error = BookingStrings.Shown(ctx.T, after.LastError);
            return after.LastError.Length > 0 ? PluginResult.Redirect(page, added ? T("feedAddedNotRead", feed.Name, error) : feed.Name + ": " + T("error", error), true)
                : PluginResult.Redirect(page, T(after.Conflicts.Length > 0 ? "feedReadConflicts" : "feedRead", feed.Name, after.Events));
        }
        if (f.IsPost)
        {
            var feed = feeds.FirstOrDefault(x => B.Num(x.Id) == f.F("feed"));
            switch (f.Action)
            {
                case "add":
                    var (url, ics) = (f.F("url").Trim(), f.F("ics"));
                    if (url.Length == 0 && ics.Trim().Length == 0) return PluginResult.Redirect(page, T("feedUrlNeeded"), true);
                    try { if (url.Length > 0) BookingIcal.Check(url); }
                    catch (HttpRequestException e) { return PluginResult.Redirect(page, BookingStrings.Shown(ctx.T, e.Message), true); }
                    var name = f.F("portal") is { Length: > 0 } p && p != "Andere" ? p : B.Clip(f.F("name"), 60) is { Length: > 0 } n ? n : T("portalOther");
                    var fid = await ctx.Data.Table("feeds").InsertAsync(new Dictionary<string, object?>
                    {
                        ["unit_id"] = id, ["name"] = name, ["url"] = url, ["export_token"] = BookingIcal.NewToken(), ["created"] = DateTime.UtcNow,
                    }, ct);
                    return await ReadAsync((await BookingIcal.FeedAsync(ctx.Data, fid, ct))!, ics.Trim().Length > 0 ? ics : null, true);
                case "read" when feed is not null:
                    return feed.Url.Length == 0 ? PluginResult.Redirect(page, T("feedNoUrl"), true) : await ReadAsync(feed, null, false);
                case "remove" when feed is not null:
                    await BookingIcal.RemoveFeedAsync(ctx.Data, feed.Id, ct);
                    return PluginResult.Redirect(page, T("feedRemoved"));
                case "renew":
                    await BookingIcal.RenewTokensAsync(ctx.Data, id, ct);
                    return PluginResult.Redirect(page, T("tokensRenewed"));
            }
        }
        string State(Feed x) => x.LastError.Length > 0 ? T("error", BookingStrings.Shown(ctx.T, x.LastError))
            : x.EmptySince is not null ? ctx.T("booking.ch.emptyKept")
            : x.Url.Length == 0 ? T("pasted")
            : x.LastOk is null ? T("notReadYet") : T("readAt", BookingMail.Local(ctx.T, x.LastOk));
        var mapped = (await BookingRentlio.MapAsync(ctx.Data, ct)).Any(m => m.UnitId == id);
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(unit.Name, T("unitCalendar"), Ui.Button(T("navChannels"), R + "channels", UiButtonKind.Subtle, "ti-arrow-left", true)),
            mapped ? Ui.Text(ctx.T("booking.ch.rentlioIsSource"), UiTone.Warning) : null,
            Ui.Card(Ui.CopyField(Url(ctx, await BookingIcal.UnitTokenAsync(ctx.Data, id, ct)), T("colPortalUrl"), UiTone.Subtle),
                Ui.Muted(string.Join(" ", Portals.Select(p => BookingIcal.PortalPace(ctx.T, p)).Where(p => p.Length > 0)))),
            Ui.Table([Ui.Column(T("portal")), Ui.Column(T("colState")), Ui.Column(T("colOccupations"), numeric: true), Ui.Column(T("colPortalUrl")), Ui.Column("", actions: true)],
                feeds.Select(x => Ui.Row(x.Name,
                    Ui.Stack(Ui.Text(State(x)), x.Conflicts.Length > 0 ? Ui.Text(BookingIcal.ConflictsText(ctx.T, x.Conflicts), UiTone.Danger) : null),
                    B.Num(x.Events), Ui.CopyField(Url(ctx, x.ExportToken), null, UiTone.Subtle),
                    Ui.Form(Ui.Hidden("feed", B.Num(x.Id)), Ui.Inline(Ui.Submit(T("readNow"), UiButtonKind.Ghost, "action", "read"),
                        Ui.Submit(T("remove"), UiButtonKind.Danger, "action", "remove", T("confirmRemoveFeed")))))),
                empty: T("noPortal")),
            Ui.Card(T("connectPortal"), Ui.Form(
                Ui.Grid(200, Ui.Select("portal", T("portal"), Portals[0],
                        [.. Portals.Select(p => Ui.Option(p, p switch { "Google Kalender" => T("portalGoogle"), "Andere" => T("portalOther"), _ => p }))]),
                    Ui.Input("name", T("portalName"))),
                Ui.Input("url", T("feedUrl")) with { Help = T("feedUrlHelp") },
                Ui.TextArea("ics", T("pasteIcs"), rows: 4),
                Ui.FormActions(Ui.Submit(T("connectRead"), UiButtonKind.Primary, "action", "add")))),
            Ui.Form(Ui.FormActions(Ui.Submit(T("renewTokens"), UiButtonKind.Subtle, "action", "renew", T("confirmRenewTokens"))))), unit.Name);
    }
}
