// Kanalbelegungen: Buchungsportale (Airbnb, Booking.com, Vrbo, Rentlio), die du anbindest.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Booking;

public static class BookingAdminChannels
{
    static string R => "/admin/p/booking/";

    public static IAdminSection Register(IAdminSection s) => s
        .Page("channels", null, PageAsync);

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
        var feeds = await BookingFeeds.FeedsAsync(ctx.Data, ct);
        var mapped = new HashSet<long>((await BookingFeeds.AppAsync(ctx.Data, ct)).Select(m => m.UnitId));
        // The newline joins the intro paragraphs with a blank line and also splits a feed's error
        // text from its repair note.
        var nl = System.Environment.NewLine;
        // The feed table is left out (null) when there are no feeds; a feed's status is the
        // primary-app text when it has no URL, otherwise a warning with its last error plus a
        // repair note if there were changes, otherwise the last sync with "?" as the time when no
        // changes were recorded.
        var page = Ui.Stack(
            Ui.PageHead(null, ctx.T("booking.nav.channels")),
            Ui.Intro([ctx.T("booking.channels.intro1"), ctx.T("booking.channels.intro2"), ctx.T("booking.channels.intro3")], nl + nl),
            feeds.Count == 0 ? null : Ui.Table(
                [Ui.Column(ctx.T("booking.admin.place")), Ui.Column(ctx.T("booking.admin.source")), Ui.Column(ctx.T("booking.address.url")), Ui.Column(ctx.T("booking.admin.status"))],
                feeds.Select(x => Ui.Row(
                    Ui.Link(units.FirstOrDefault(u => u.Id == x.UnitId)?.Name ?? "–", R + "feeds/" + x.Id),
                    Ui.Text(ctx.T("booking.admin.portal" + x.Source, x.Source)),
                    Ui.CopyField(Url(ctx, x.Token), null, UiTone.Subtle),
                    Ui.Text(x.Url.Length == 0 ? ctx.T("booking.admin.appPrimary") : x.LastError.Length > 0
                        ? "⚠ " + x.LastError + (x.LastChanges > 0 ? nl + ctx.T("booking.channels.repaired", x.LastSync, x.LastChanges) : "")
                        : ctx.T("booking.admin.lastSync", x.LastChanges == 0 ? "?" : P.Text(ctx, x.LastSync), x.LastChanges.ToString()), UiTone.Muted))).ToList(),
                ctx.T("booking.empty.feeds"), 30),
            Ui.Card(
                Ui.Button(ctx.T("booking.admin.helpDoor"), R + "schluesselauslieferung"),
                "Airbnb, Booking.com, Vrbo"));
        return PluginResult.Page(page, ctx.T("booking.nav.channels"));
    }
}
