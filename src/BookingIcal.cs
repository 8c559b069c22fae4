/*
 * Publishes each unit's occupied days as an iCalendar feed behind a random token, and imports
 * external calendar feeds into blocks and their nights. Configure registers the public export
 * route and a five-minute job. The job hands every feed that is due to RunAsync. RunAsync fetches
 * and parses the feed, holds back sudden empty results, skips unchanged content, and otherwise
 * lets ApplyAsync rewrite the feed's blocks in one transaction. Blocks are tied to their feed only
 * through the source string "feed:" plus the feed id, which ClearAsync, BuildAsync and the empty
 * check all match on. Conflicts are kept on the feed row as newline-joined packed strings, so the
 * next run can mail only the new ones.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

using NorreRo.Plugin;
using NorreRo.Plugin.Data;
using NorreRo.Plugin.Http;
using NorreRo.Plugin.Jobs;
using NorreRo.Plugin.Mail;
using NorreRo.Plugin.Settings;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Channel-Sync. Zwei Richtungen.
///
/// EXPORT. Booking.com, Airbnb, FeWo-direkt und Ferienhäuser holen den Kalender als .ics. Die
/// Adresse trägt ein Zufalls-Token.
///
/// IMPORT. Ein Job holt jeden eingetragenen Feed im gewählten Abstand. Jeder Termin wird zu einem
/// Block (source "feed:&lt;id&gt;") mit seinen Nächten; Überschneidungen mit Buchungen oder anderen
/// Blöcken werden als Konflikt vermerkt.
/// </summary>
public static class BookingIcal
{
    /// <summary>
    /// Route prefix of the export; the token follows, optionally with a ".ics" suffix that
    /// ExportAsync strips.
    /// </summary>
    public const string ExportPath = "/buchung/ical/";
    /// <summary>
    /// Byte limit for one fetched feed: 2 × 1024 × 1024 = 2,097,152 bytes, passed to
    /// BookingNet.ReadAsync together with its error key.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Parse stops collecting events once this many have been accepted, so a huge feed yields at
    /// most 3000 events.
    /// </summary>
    public const int MaxEvents = 3000;

    /// <summary>Belegt durch Gast oder Plattform.</summary>
    public const string KindReservation = "reservation";

    /// <summary>Gesperrt (Reinigung, Defekt).</summary>
    public const string KindClosed = "closed";

    /// <summary>
    /// An empty fetch that would drop future blocks is applied by the scheduled job only after
    /// empty_since is at least this old. The first empty fetch only sets empty_since.
    /// </summary>
    public static readonly TimeSpan EmptyHold = TimeSpan.FromHours(1);

    /// <summary>Abstand zwischen zwei Abrufen je Feed, in Minuten. Der Job läuft alle fünf.</summary>
    public const string IntervalKey = "ical.interval";

    /// <summary>
    /// Only plain digits parse, because NumberStyles.None allows no sign or spaces, and only 5, 15,
    /// 30 or 60 are accepted. A missing value, "10" or " 15" all fall back to 15, the same default
    /// the setting declares.
    /// </summary>
    public static int IntervalMinutes(IPluginContext ctx)
    {
        var text = ctx.Settings.Get(IntervalKey);
        return text is not null && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) &&
               n is 5 or 15 or 30 or 60 ? n : 15;
    }

    /// <summary>
    /// Schützt gegen einen Feed, der plötzlich meldet, die Einheit sei für den Rest der Zeit leer.
    /// </summary>
    public const int EmptyGuard = 3;

    // ── Testhilfen ────────────────────────────────────────────────

    /// <summary>Tests tragen hier einen Handler ohne Netz ein.</summary>
    public static Func<HttpMessageHandler>? HandlerFactory { get; set; }
    /// <summary>
    /// 20 bytes from the cryptographic generator, hex-encoded and lowercased, give 40 characters.
    /// That is inside the 20–80 range ExportAsync accepts and above the 20 that UnitTokenAsync
    /// requires.
    /// </summary>
    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    /// <summary>
    /// Maps a feeds row onto Feed in constructor order; the events count is narrowed to int.
    /// </summary>
    private static Feed F(DataRow r) => new(r.Id, r.Int("unit_id"), r.Text("name"), r.Text("url"),
        r.Text("export_token"), r.Timestamp("last_run"), r.Timestamp("last_ok"),
        r.Text("last_error"), (int)r.Int("events"), r.Text("conflicts"), r.Text("hash"),
        r.Timestamp("last_change"), r.Timestamp("empty_since"));

    /// <summary>
    /// Localized pacing note for the three portal names matched here; any other name gives an empty
    /// string.
    /// </summary>
    public static string PortalPace(Tr t, string portal) => portal switch
    {
        "Airbnb" => t("booking.ch.paceAirbnb"),
        "Booking.com" => t("booking.ch.paceBooking"),
        "Vrbo" => t("booking.ch.paceVrbo"),
        _ => ""
    };

    /// <summary>
    /// Declares the interval as a select with exactly the four values IntervalMinutes accepts, each
    /// labelled by the key "booking.ch.set.min" followed by the value.
    /// </summary>
    public static void Declare(ISettingsBuilder s) => s.Add(new SettingSpec(IntervalKey, "booking.ch.set.interval", SettingKind.Select)
    {
        Group = "booking.ch.group",
        Default = "15",
        Help = "booking.ch.set.intervalHelp",
        Options = new[] { "5", "15", "30", "60" }
            .Select(v => new FieldOption(v, "booking.ch.set.min" + v))
            .ToArray()
    });

    public static void Configure(IPluginBuilder b)
    {
        // The export is public and GET-only; the token in the path is the only thing that selects
        // a unit.
        b.Route(ExportPath + "{token}", ExportAsync,
            new PublicRouteOptions { Methods = PluginMethod.Get });

        // The job ticks every five minutes whatever interval is chosen; the interval is applied
        // per feed inside.
        b.Job("ical-feeds", JobSchedule.EveryInterval(TimeSpan.FromMinutes(5)), async (ctx, ct) =>
        {
            // Je Feed: geprüft wird, wenn der letzte Abruf länger her ist als der gewählte Abstand.
            var now = DateTime.UtcNow;
            // One minute of slack keeps feeds from slipping a whole tick. With a 15-minute
            // interval, a feed last run at 10:00:05 has its next check at 10:15:00, only 14:55
            // later. Since due is now minus 14 minutes, it still runs then instead of at 10:20.
            var due = now.AddMinutes(1 - IntervalMinutes(ctx));
            // Feeds without a URL are never fetched by the job; their data only changes when text
            // is passed to RunAsync directly.
            foreach (var f in await FeedsAsync(ctx.Data, ct))
                if (f.Url.Length > 0 && (f.LastRun is null || f.LastRun <= due))
                    await RunAsync(ctx, f, ct);
        });
    }

    /// <summary>Export-Token der Einheit; fehlt es, wird es hier angelegt und gespeichert.</summary>
    public static async Task<string> UnitTokenAsync(IPluginData data, long unitId, CancellationToken ct = default)
    {
        // An unknown unit yields an empty string rather than a new token.
        var u = await data.Table("units").GetAsync(unitId, ct);
        if (u is null) return "";

        var token = u.Text("ical_token");

        // Tokens shorter than 20 characters count as missing and are replaced, because ExportAsync
        // would reject them anyway.
        if (token is { Length: >= 20 }) return token;

        token = NewToken();

        // The new token is stored before it is returned, so a link handed out from this call
        // resolves at once.
        await data.Table("units").UpdateAsync(unitId, new Dictionary<string, object?> { ["ical_token"] = token }, ct);

        return token;
    }

    /// <summary>"Ausgabeschlüssel erneuern": die Einheit und alle ihre Feeds bekommen neue Tokens.</summary>
    public static async Task RenewTokensAsync(IPluginData data, long unitId, CancellationToken ct = default)
    {
        // Old links stop working right away, because ExportAsync looks tokens up by exact match.
        await data.Table("units").UpdateAsync(unitId, new Dictionary<string, object?> { ["ical_token"] = NewToken() }, ct);

        // All feeds are loaded and filtered in memory; each feed of the unit gets its own fresh
        // token.
        foreach (var f in (await FeedsAsync(data, ct)).Where(f => f.UnitId == unitId))
            await data.Table("feeds").UpdateAsync(f.Id, new Dictionary<string, object?> { ["export_token"] = NewToken() }, ct);
    }

    // ── Feeds ─────────────────────────────────────────────────────

    public static async Task<List<Feed>> FeedsAsync(IPluginData data, CancellationToken ct = default)
        => (await data.Table("feeds").QueryAsync(DataQuery.Everything.OrderBy("unit_id").OrderBy("name"), ct))
            .Select(F).ToList();

    public static async Task<Feed?> FeedAsync(IPluginData data, long id, CancellationToken ct = default)
    {
        // Returns null when no row has this id.
        var r = await data.Table("feeds").GetAsync(id, ct);

        return r is null ? null : F(r);
    }

    /// <summary>Entfernt einen Kanal samt seinen Blöcken und deren Nächten.</summary>
    public static async Task RemoveFeedAsync(IPluginData data, long feedId, CancellationToken ct = default)
        => await data.InTransactionAsync(async tx =>
        {
            // Blocks and nights go first, then the feed row, both inside the same transaction.
            await ClearAsync(tx, feedId, ct);
            await tx.Table("feeds").DeleteAsync(feedId, ct);
        }, ct);

    private static async Task ClearAsync(IPluginData tx, long feedId, CancellationToken ct)
    {
        // Collects the ids of every block created from this feed, matched by its source string.
        var ids = (await tx.Table("blocks").QueryAsync(
            DataQuery.Everything.Eq("source", "feed:" + feedId), ct)).Select(r => (object?)r.Id).ToList();

        // Nights are removed in groups of 500 block ids per IN list. For example, 1,200 blocks
        // lead to three deletes, of 500, 500 and 200.
        foreach (var part in ids.Chunk(500))
            await tx.Table("nights").DeleteWhereAsync(
                DataQuery.Everything.Where("block_id", DataOp.In, part), ct);

        // The blocks themselves are deleted only after their nights, so no night is left pointing
        // at a removed block.
        await tx.Table("blocks").DeleteWhereAsync(
            DataQuery.Everything.Eq("source", "feed:" + feedId), ct);
    }

    // ── Export ────────────────────────────────────────────────────

    private static async Task<PluginResult> ExportAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The route value may carry ".ics", since portals often want that ending.
        var token = ctx.Request.R("token");

        if (token.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
            token = token[..^4];

        // Tokens outside 20–80 characters get the same 404 as unknown ones, without any lookup.
        if (token.Length is < 20 or > 80)
            return PluginResult.NotFound();

        var store = new BookingStore(ctx.Data);

        // Das Token der Einheit liefert die volle Belegung; ein Feed-Token liefert sie ohne die
        // Blöcke dieses Feeds.
        long unitId = 0, without = 0;
        // Unit tokens are tried first. A feed token resolves to the feed's unit and records the
        // feed in without, so its own blocks are left out of the export.
        var unit = await ctx.Data.Table("units").FindAsync(
            DataQuery.Everything.Eq("ical_token", token), ct);

        if (unit is not null)
            unitId = unit.Id;
        else
        {
            var feed = await ctx.Data.Table("feeds").FindAsync(
                DataQuery.Everything.Eq("export_token", token), ct);

            if (feed is not null)
            {
                unitId = feed.Int("unit_id");
                without = feed.Id;
            }
        }

        // A token matching nothing, or a unit that no longer exists, ends in 404.
        if (unitId <= 0 || await store.UnitAsync(unitId, ct) is not { } u)
            return PluginResult.NotFound();

        var ics = await BuildAsync(ctx, u, without, ct);

        // The calendar is UTF-8 and marked not to be cached or indexed, so a stale or exposed copy
        // is less likely to linger.
        return PluginResult.File(Encoding.UTF8.GetBytes(ics), "text/calendar; charset=utf-8")
            .WithHeader("Cache-Control", "no-store")
            .WithHeader("X-Robots-Tag", "noindex");
    }

    public static async Task<string> BuildAsync(IPluginContext ctx, Unit unit, long withoutFeed, CancellationToken ct)
    {
        // BuildAsync reads nights from 31 days back to three years ahead, for the unit and every
        // unit listed in unit.Contains.
        var store = new BookingStore(ctx.Data);
        var today = B.Today;
        await store.UnitsAsync(ct);

        // Nights of contained units also count as busy, so a booking of a part blocks the whole.
        var nights = await store.NightsAsync(new[] { unit.Id }.Concat(unit.Contains), today.AddDays(-31), today.AddYears(3), ct);

        if (withoutFeed > 0)
        {
            // Looks up the ids of blocks that the excluded feed created, matched by their source
            // string.
            var own = await ctx.Data.Table("blocks").QueryAsync(
                DataQuery.Everything.Eq("source", "feed:" + withoutFeed), ct);

            var skip = own.Select(r => r.Id).ToHashSet();
            // BlockId 0 marks nights that belong to no block, such as booking nights. They always
            // stay; only nights of the excluded feed's blocks are dropped.
            nights = nights.Where(n => n.BlockId == 0 || !skip.Contains(n.BlockId)).ToList();
        }

        // Only the day matters here; several nights on the same day collapse into one.
        var busy = nights.Select(n => n.Day).ToHashSet();

        // The buffer widens each busy day on both sides. With BufferDays 1, a busy 10 June also
        // marks 9 and 11 June. The loop walks a copy, so added days are not widened again.
        if (unit.BufferDays > 0)
            foreach (var day in busy.ToList())
                for (var i = 1; i <= unit.BufferDays; i++)
                {
                    busy.Add(day.AddDays(i));
                    busy.Add(day.AddDays(-i));
                }

        // The UID domain comes from the site origin's host, or "norrero" when the origin is not
        // an absolute URI.
        var host = Uri.TryCreate(ctx.Site.Origin, UriKind.Absolute, out var ou) ? ou.Host : "norrero";

        var sb = new StringBuilder();
        // Every line is folded and ends with CRLF, as iCalendar requires.
        void V(string line) => sb.Append(Fold(line)).Append("\r\n");

        V("BEGIN:VCALENDAR");
        V("VERSION:2.0");
        V("PRODID:-//NorreRo//Buchungen//DE");
        V("CALSCALE:GREGORIAN");
        V("METHOD:PUBLISH");
        V("X-WR-CALNAME:" + Esc(unit.Name));

        // One DTSTAMP in UTC is shared by all events of this export.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        // Each run of consecutive busy days becomes one all-day event.
        foreach (var (from, to) in Runs(busy))
        {
            V("BEGIN:VEVENT");
            // The UID is built from the unit id and the start day, so a run keeps its UID across
            // exports as long as its first day stays the same.
            V("UID:" + unit.Id + "-" + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "@" + host);
            V("DTSTAMP:" + stamp);
            V("DTSTART;VALUE=DATE:" + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            // DTEND is the day after the last busy day, because Runs returns an exclusive end.
            V("DTEND;VALUE=DATE:" + to.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            V("SUMMARY:Belegt");
            V("TRANSP:OPAQUE");
            V("END:VEVENT");
        }

        V("END:VCALENDAR");

        return sb.ToString();
    }

    // ── Hilfen ────────────────────────────────────────────────────

    /// <summary>Aufeinanderfolgende Tage werden zu einem Termin mit exklusivem Ende.</summary>
    public static IEnumerable<(DateOnly From, DateOnly To)> Runs(IEnumerable<DateOnly> nights)
    {
        // Holds the start and the latest day of the run being built; both are null until the first
        // day arrives.
        DateOnly? start = null, last = null;

        // Days are de-duplicated and sorted first. For example, 3, 4, 5 and 8 June yield (3, 6)
        // and (8, 9).
        foreach (var d in nights.Distinct().OrderBy(d => d))
        {
            // A gap closes the current run with an end one day past its last day and starts a new
            // run at the current day.
            if (start is null) start = last = d;
            else if (d == last!.Value.AddDays(1)) last = d;
            else { yield return (start.Value, last.Value.AddDays(1)); start = last = d; }
        }

        // The last open run is emitted after the loop; empty input yields nothing.
        if (start is not null) yield return (start.Value, last!.Value.AddDays(1));
    }

    /// <summary>
    /// Backslashes are escaped first so that the escapes added after them are not doubled; CR is
    /// dropped and LF becomes the two characters \n.
    /// </summary>
    private static string Esc(string s) => s
        .Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")
        .Replace("\r", "").Replace("\n", "\\n");

    /// <summary>Zeilen sind nach RFC 5545 auf 75 Bytes zu falten.</summary>
    private static string Fold(string line)
    {
        // Lines of up to 75 UTF-8 bytes are returned unchanged.
        if (Encoding.UTF8.GetBytes(line).Length <= 75) return line;

        var sb = new StringBuilder();
        var bytes = 0;

        foreach (var c in line)
        {
            // Counts each character's UTF-8 bytes, so umlauts (two bytes) fill a line faster than
            // ASCII.
            var n = Encoding.UTF8.GetByteCount(c.ToString());

            // A break is inserted before the character that would pass 75 bytes. The next line
            // starts with a space, counted as 1 byte. For example, 100 ASCII characters become 75
            // characters, then a space and 25 more.
            if (bytes + n > 75) { sb.Append("\r\n "); bytes = 1; }

            sb.Append(c);
            bytes += n;
        }

        return sb.ToString();
    }

    // ── Import ────────────────────────────────────────────────────

    /// <summary>
    /// Liest RFC 5545: gefaltete Zeilen werden zusammengesetzt, abgesagte Termine übersprungen.
    /// </summary>
    public static List<IcsEvent> Parse(string text)
    {
        var lines = new List<string>();

        // All line endings are normalized to LF, and null text is read as empty.
        foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // A line starting with a space or tab continues the previous one; its first character
            // is removed before joining. A continuation line at the very start stays a line of its
            // own.
            if ((raw.StartsWith(' ') || raw.StartsWith('\t')) && lines.Count > 0)
                lines[^1] += raw[1..];
            else
                lines.Add(raw);
        }

        var events = new List<IcsEvent>();
        Dictionary<string, string>? cur = null;

        foreach (var line in lines)
        {
            // Each BEGIN:VEVENT starts a fresh property map with case-insensitive names.
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase)) { cur = new(StringComparer.OrdinalIgnoreCase); continue; }

            if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                // Make may reject an event, for example a cancelled one, in which case it is not
                // added.
                if (cur is not null && Make(cur) is { } ev) events.Add(ev);
                cur = null;
                // The cap is checked only after an event closes, so the list never grows past
                // MaxEvents.
                if (events.Count >= MaxEvents) break;
                continue;
            }

            // Lines outside an event, such as calendar headers, are ignored.
            if (cur is null) continue;

            var colon = line.IndexOf(':');
            if (colon <= 0) continue;

            // Parameters after the first semicolon are dropped. "DTSTART;VALUE=DATE:20250610" is
            // stored as DTSTART with the value 20250610.
            var name = line[..colon].Split(';')[0].Trim();
            // TryAdd keeps the first occurrence when a property repeats within an event.
            cur.TryAdd(name, line[(colon + 1)..].Trim());
        }

        return events;
    }

    private static IcsEvent? Make(Dictionary<string, string> v)
    {
        // Escaped line breaks become spaces, and escaped commas, semicolons and backslashes become
        // plain characters again.
        static string Unesc(string x) => x
            .Replace("\\n", " ").Replace("\\N", " ").Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\", "\\");

        if (v.TryGetValue("STATUS", out var status) && status.Equals("CANCELLED", StringComparison.OrdinalIgnoreCase))
            return null;

        // An event without a readable start is dropped.
        if (!v.TryGetValue("DTSTART", out var s) || Date(s) is not { } from) return null;

        DateOnly to;

        // A missing or unreadable end counts as a single night.
        if (v.TryGetValue("DTEND", out var e) && Date(e) is { } d) to = d;
        else to = from.AddDays(1);   // Termin einer Nacht ohne Ende

        // An end on or before the start is likewise turned into one night.
        if (to <= from) to = from.AddDays(1);
        // Events longer than 400 nights are dropped entirely.
        if (to.DayNumber - from.DayNumber > 400) return null;

        var summary = Unesc(v.GetValueOrDefault("SUMMARY") ?? "");
        var desc = Unesc(v.GetValueOrDefault("DESCRIPTION") ?? "");

        // The UID is clipped to 200 characters and the summary to 120. A link from the URL
        // property wins; otherwise the first usable link in the description is taken.
        return new IcsEvent(from, to, B.Clip(v.GetValueOrDefault("UID") ?? "", 200), B.Clip(summary, 120),
            KindOf(summary, desc), LinkOf(v.GetValueOrDefault("URL") ?? "") is { Length: > 0 } link ? link : LinkOf(desc));
    }

    /// <summary>
    /// Ordnet einen Termin anhand von SUMMARY und DESCRIPTION als Reservierung oder Sperre ein.
    /// </summary>
    public static string KindOf(string summary, string description)
    {
        // Only the summary is trimmed; the description is searched as it is.
        var title = summary.Trim();

        // The reservation check runs first, so "Reserved", or a description mentioning
        // "Reservation URL", gives reservation even if other words appear. Titles equal to "Not
        // available" or "Blocked", or containing "(Not available)", give closed. Anything else
        // gives an empty kind.
        return title.Equals("Reserved", StringComparison.OrdinalIgnoreCase) ||
               description.Contains("Reservation URL", StringComparison.OrdinalIgnoreCase)
            ? KindReservation
            : title.Contains("(Not available)", StringComparison.OrdinalIgnoreCase) ||
              title.Equals("Not available", StringComparison.OrdinalIgnoreCase) ||
              title.Equals("Blocked", StringComparison.OrdinalIgnoreCase) ? KindClosed : "";
    }

    public static string LinkOf(string text)
    {
        var i = text.IndexOf("https://", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return "";

        var j = i;
        while (j < text.Length && !char.IsWhiteSpace(text[j]) && text[j] is not ('"' or '<' or '>')) j++;

        var url = text[i..j].TrimEnd('.', ',', ';', ')');
        // Links longer than 300 characters, links that are not absolute https, and links carrying
        // user info in the address all give an empty string.
        return url.Length <= 300 && Uri.TryCreate(url, UriKind.Absolute, out var u) &&
               u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 ? url : "";
    }

    /// <summary>
    /// Other forms fall through to the date branch. A local or TZID time such as 20250610T140000
    /// counts by its first eight characters as 10 June.
    /// </summary>
    private static DateOnly? Date(string value)
    {
        // UTC-Zeitpunkte werden in Ortszeit umgerechnet, bevor der Tag genommen wird.
        if (value.Length >= 16 && value.EndsWith('Z')
            && DateTime.TryParseExact(value[..16], "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
            return DateOnly.FromDateTime(B.Local(utc));

        // DTSTART;VALUE=DATE ist die reguläre Form.
        return value.Length >= 8 && DateOnly.TryParseExact(value[..8], "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }

    // ── Ausführung ────────────────────────────────────────────────

    /// <summary>Holt den Text einer Adresse und folgt höchstens drei Weiterleitungen; jede Zieladresse wird geprüft.</summary>
    public static async Task<string> FetchAsync(string url, CancellationToken ct)
    {
        // The test handler, if set, replaces the network handler; both are disposed with the
        // client.
        using var handler = HandlerFactory?.Invoke() ?? BookingNet.Handler();
        // After 20 seconds the request is cancelled, which RunAsync records as a timeout.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NorreRo-Buchungen/1.0");

        // The start address passes BookingNet.Check before any request is made.
        var uri = Check(url);

        // Up to four requests are made: the original and at most three redirects. A fourth
        // redirect ends the loop with the redirect error.
        for (var hop = 0; hop < 4; hop++)
        {
            using var res = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);

            // A relative Location is resolved against the current address and checked again. A 3xx
            // without Location falls through to the status error.
            if ((int)res.StatusCode is >= 300 and < 400 && res.Headers.Location is { } next)
            {
                uri = Check(new Uri(uri, next).ToString());
                continue;
            }

            if (!res.IsSuccessStatusCode)
                throw new HttpRequestException(BookingStrings.Pack("booking.net.status", ((int)res.StatusCode) + " " + res.ReasonPhrase));

            var enc = Encoding.UTF8;
            // The body is read with the 2 MiB limit and decoded as UTF-8 whatever charset the
            // response names.
            var bytes = await BookingNet.ReadAsync(res, MaxBytes, "booking.ical.tooBig", ct);
            var text = enc.GetString(bytes);

            // A body without BEGIN:VCALENDAR anywhere is refused, so an HTML error page is not
            // taken as an empty calendar.
            if (!text.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
                throw new HttpRequestException(BookingStrings.Pack("booking.ical.noCalendar"));

            return text;
        }

        throw new HttpRequestException(BookingStrings.Pack("booking.net.redirects"));
    }

    /// <summary>
    /// Passes straight through to BookingNet.Check.
    /// </summary>
    public static Uri Check(string url) => BookingNet.Check(url);

    public static bool IsPublic(IPAddress ip) => BookingNet.IsPublic(ip);

    /// <summary>
    /// Schreibt die Termine eines Feeds als Blöcke und Nächte neu und gibt die gefundenen Konflikte zurück.
    /// </summary>
    public static async Task<List<string>> ApplyAsync(IPluginData data, Feed feed, IReadOnlyList<IcsEvent> events,
        CancellationToken ct = default)
    {
        var store = new BookingStore(data);
        // A unit removed in the meantime raises BookingException, which RunAsync stores as the
        // feed's error.
        var unit = await store.UnitAsync(feed.UnitId, ct) ?? throw new BookingException("booking.ical.unitGone");
        // Every imported night is written for each unit id returned by BookingStore.Occupies.
        var units = BookingStore.Occupies(unit, await store.UnitsAsync(ct));
        var today = B.Today;

        // Events that end by today, given the exclusive end, or start three or more years ahead
        // are skipped.
        var keep = events.Where(e => e.To > today && e.From < today.AddYears(3)).ToList();
        var numbers = new Dictionary<long, string>();
        var conflicts = new List<string>();

        await data.InTransactionAsync(async tx =>
        {
            // Zuerst schreiben, damit die Transaktion die Schreibsperre hält.
            await tx.Table("meta").UpdateWhereAsync(
                DataQuery.Everything.Eq("name", "__lock"),
                new Dictionary<string, object?> { ["value"] = "" }, ct);
            // The feed's previous blocks are cleared before rewriting, so its own old nights are
            // never reported as clashes.
            await ClearAsync(tx, feed.Id, ct);

            // Blocks created in this run are kept here so that overlapping events of the same feed
            // do not conflict with each other.
            var mine = new HashSet<long>();

            foreach (var e in keep)
            {
                // Past nights are not written; the block itself still records the event's full
                // range.
                var from = e.From < today ? today : e.From;
                var all = await BookingStore.NightsIn(tx, units, from, e.To, ct);
                var taken = all.Where(n => !mine.Contains(n.BlockId)).ToList();

                // Booking numbers are looked up once per booking and reused; a missing number
                // becomes "#" followed by the id.
                foreach (var bid in taken.Where(n => n.BookingId > 0 && !numbers.ContainsKey(n.BookingId))
                             .Select(n => n.BookingId).Distinct().ToList())
                    numbers[bid] = (await tx.Table("bookings").GetAsync(bid, ct))?.Text("number") is { Length: > 0 } nr
                        ? nr : "#" + bid;

                // Each clashing booking is listed by its number. Any number of other blocks
                // collapse into one block entry through Distinct.
                var clash = taken.Select(n => n.BookingId > 0
                    ? BookingStrings.Item("booking.ical.clashBooking", numbers[n.BookingId])
                    : BookingStrings.Item("booking.ical.clashBlock", "")).Distinct().ToList();

                // The message packs the feed name, the event's unclamped dates and the clash list.
                // It is stored on the block and returned for the feed row.
                var why = clash.Count == 0 ? ""
                    : BookingStrings.Pack("booking.ical.clash", feed.Name, BookingStrings.Item("date", B.Iso(e.From)), BookingStrings.Item("date", B.Iso(e.To)), BookingStrings.List(clash));

                if (why.Length > 0) conflicts.Add(why);

                var blockId = await tx.Table("blocks").InsertAsync(new Dictionary<string, object?>
                {
                    ["unit_id"] = unit.Id,
                    ["from_day"] = B.Iso(e.From),
                    ["to_day"] = B.Iso(e.To),
                    ["reason"] = B.Clip(feed.Name + (e.Summary.Length > 0 ? ": " + e.Summary : ""), 200),
                    ["source"] = "feed:" + feed.Id,
                    ["uid"] = e.Uid,
                    ["conflict"] = why,
                    ["kind"] = e.Kind,
                    ["link"] = e.Link,
                    ["created"] = DateTime.UtcNow
                }, ct);

                mine.Add(blockId);

                // Remembers which unit and day pairs already have a night in this range.
                var have = all.Select(n => (n.UnitId, n.Day)).ToHashSet();

                // A night is inserted only where none exists for that unit and day. An existing
                // booking keeps its night, and the clash is recorded only on the block.
                for (var d = from; d < e.To; d = d.AddDays(1))
                    foreach (var oid in units)
                        if (have.Add((oid, d)))
                            await tx.Table("nights").InsertAsync(new Dictionary<string, object?>
                                { ["unit_id"] = oid, ["night"] = B.Iso(d), ["booking_id"] = 0, ["block_id"] = blockId, ["origin"] = unit.Id }, ct);
            }
        }, ct);

        return conflicts;
    }

    public static async Task RunAsync(IPluginContext ctx, Feed feed, CancellationToken ct, string? text = null,
        bool byHand = false)
    {
        // last_run is written on every path, including errors, so the job's due check always moves
        // on.
        var values = new Dictionary<string, object?> { ["last_run"] = DateTime.UtcNow };

        try
        {
            // Text passed in skips fetching as well as the empty guard and the unchanged shortcut
            // below.
            var pasted = text is not null;
            text ??= await FetchAsync(feed.Url, ct);

            var events = Parse(text);
            var today = B.Today;

            // Ein leerer Abruf löscht nicht sofort: stehen noch künftige Blöcke, wird er erst nach
            // EmptyHold oder von Hand übernommen.
            if (!pasted && !events.Any(e => e.To > today))
            {
                // Counts this feed's blocks that end today or later.
                var alive = (await ctx.Data.Table("blocks").QueryAsync(DataQuery.Everything
                    .Eq("source", "feed:" + feed.Id).Where("to_day", DataOp.GreaterOrEqual, B.Iso(today)), ct)).Count;

                // The guard applies only to feeds with at least 3 such blocks. The first empty
                // fetch is always held, even by hand. After that, a scheduled run waits until
                // empty_since is an hour old, while a run by hand goes ahead. For example, empty
                // at 10:00, still held at 10:30, applied at 11:05.
                if (alive >= EmptyGuard && (feed.EmptySince is not { } since ||
                                            !byHand && since > DateTime.UtcNow - EmptyHold))
                {
                    // The first empty time is kept, so repeated empty fetches do not restart the
                    // hour.
                    values["empty_since"] = feed.EmptySince ?? DateTime.UtcNow;
                    values["last_error"] = "";
                    await ctx.Data.Table("feeds").UpdateAsync(feed.Id, values, ct);
                    return;
                }
            }

            // Unverändert und heute schon übernommen: nur den Abruf vermerken.
            var hash = Fingerprint(events);

            // The shortcut needs the same fingerprint, no stored conflicts, no pending empty
            // state, no error, and a successful run earlier on the same local day. So even an
            // unchanged feed is rewritten at least once a day.
            if (!pasted && !byHand && hash == feed.Hash && feed.Conflicts.Length == 0
                && feed.EmptySince is null && feed.LastError.Length == 0
                && feed.LastOk is { } ok && DateOnly.FromDateTime(B.Local(ok)) == today)
            {
                values["last_ok"] = DateTime.UtcNow;
                values["events"] = events.Count;
                await ctx.Data.Table("feeds").UpdateAsync(feed.Id, values, ct);
                return;
            }

            // Past this point the feed's blocks are rewritten and every status field is refreshed.
            var conflicts = await ApplyAsync(ctx.Data, feed, events, ct);

            values["last_ok"] = DateTime.UtcNow;
            values["last_error"] = "";
            values["events"] = events.Count;
            values["conflicts"] = string.Join("\n", conflicts);
            // A successful apply ends any pending empty state.
            values["empty_since"] = null;
            values["hash"] = hash;

            // last_change moves only when the fingerprint differs, not on daily rewrites.
            if (hash != feed.Hash) values["last_change"] = DateTime.UtcNow;

            // Nur neue Konflikte gehen per Mail an den Vermieter.
            var known = feed.Conflicts.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(c => BookingStrings.Shown(BookingStrings.German, c)).ToHashSet();

            var fresh = conflicts.Select(c => BookingStrings.Shown(BookingStrings.German, c)).Where(c => !known.Contains(c)).Distinct().ToList();

            // No mail is sent when no notification address is set.
            if (fresh.Count > 0 && BookingPlugin.NotifyAddress(ctx) is { Length: > 0 } host)
            {
                var u = await new BookingStore(ctx.Data).UnitAsync(feed.UnitId, ct);

                // The mail names the unit, the feed, only the fresh conflicts, the site name, and
                // a link to the channels page under the site origin.
                await BookingMail.SendAsync(ctx, "booking.conflict.host", host, new()
                {
                    ["einheit"] = u?.Name ?? "", ["kanal"] = feed.Name,
                    ["konflikte"] = string.Join("\n", fresh), ["website"] = ctx.Site.Name,
                    ["admin_link"] = (ctx.Site.Origin ?? "").TrimEnd('/') + "/admin/p/booking/channels"
                }, ct);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or BookingException
                                    or System.Net.Sockets.SocketException or IOException)
        {
            // A timeout is stored as its own packed key, a BookingException as its packed text,
            // and other failures as the plain message, clipped to 300 characters.
            values["last_error"] = B.Clip(e is TaskCanceledException ? BookingStrings.Pack("booking.ical.timeout") : e is BookingException be ? be.Packed : e.Message, 300);
        }

        // On errors, only last_run and last_error change; the hash, conflicts and blocks stay as
        // they were.
        await ctx.Data.Table("feeds").UpdateAsync(feed.Id, values, ct);
    }

    /// <summary>Text der Konfliktliste in der gewählten Sprache.</summary>
    public static string ConflictsText(Tr t, string conflicts)
        => string.Join(" · ", conflicts.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(c => BookingStrings.Shown(t, c)));

    /// <summary>Fingerabdruck der Termine: nur wenn er sich ändert, wird neu geschrieben.</summary>
    public static string Fingerprint(IEnumerable<IcsEvent> events)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
            events.Select(e => B.Iso(e.From) + "|" + B.Iso(e.To) + "|" + e.Uid + "|" + e.Kind)
                  .Order(StringComparer.Ordinal))))).Substring(0, 16).ToLowerInvariant();
}
