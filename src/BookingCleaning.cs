/*
 * Works out cleaning jobs for each standalone flat and day from night occupancy, and offers them
 * in three ways: an admin list where staff assign cleaners, tick jobs off and keep notes, a
 * printable PDF sheet with per-flat checklists, and a public iCalendar feed. TasksAsync is the
 * shared core. It loads nights, bookings, blocks and fees, derives the jobs, then merges in the
 * stored rows of the tasks table, which are keyed by flat and day. The admin page writes those
 * rows through SetAsync and then redirects back to the same range, so every view recomputes the
 * tasks. The feed URL carries a token kept in the meta table. The admin page creates it on first
 * view, and the feed answers only once a matching stored token exists.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Booking;

/// Reinigung.
///
/// Für jede eigenständige Wohnung und jeden Tag im Zeitraum berechnet das Plugin,
/// was ansteht: eine Reinigung, wenn ein Aufenthalt endet, samt der nächsten
/// Anreise (am selben Tag ist es ein Wechsel). Der Tag gehört zur Nacht, deren
/// Datum er trägt: wer vom 21.07. bis zum 23.07. bleibt, dessen Wohnung wird am
/// 23.07. gereinigt.
///
/// Dazu kommt ein Kalender-Feed (ICS) mit den Terminen der kommenden Wochen.
/// Abgehakt wird nur in der Liste im Backend. Der Feed hängt an einem gemeinsamen
/// geheimen Schlüssel im Pfad, da Kalender-Programme keine Anmeldung kennen.
public static class BookingCleaning
{
    /// <summary>
    /// Settings key of the textarea with one cleaner name per line, read by Cleaners.
    /// </summary>
    public const string CleanersKey = "cleaners";
    /// <summary>
    /// Name of the meta row whose value is the feed token. The admin page and the feed both look it
    /// up by this name.
    /// </summary>
    public const string TokenMeta = "cleaning_token";
    /// <summary>
    /// Shared by the route in Configure and the URL shown on the admin page, so the two always
    /// match.
    /// </summary>
    public const string IcsPath = "/buchung/reinigung/";

    public static void Declare(ISettingsBuilder s)
    {
        s.Add(new SettingSpec(CleanersKey, "booking.clean.set.cleaners", SettingKind.Textarea)
        {
            Group = "booking.clean.set.group", Help = "booking.clean.set.cleanersHelp",
        });
    }

    public static IAdminSection Register(IAdminSection s) => s
        .Page("cleaning", null, PageAsync)
        .Page("cleaning/pdf", null, PdfAsync);

    public static void Configure(IPluginBuilder b) =>
        b.Route(IcsPath + "{token}", IcsAsync, new PublicRouteOptions { Methods = PluginMethod.Get });

    /// <summary>
    /// Splits the textarea on line breaks after dropping carriage returns, trims each name, skips
    /// blank lines and keeps at most the first 30. An unset setting yields an empty list, and the
    /// page then shows assignees as plain text instead of a select.
    /// </summary>
    public static List<string> Cleaners(IPluginContext ctx) =>
        (ctx.Settings.Get(CleanersKey) ?? "").Replace("\r", "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Take(30).ToList();

    /// Aufgaben je eigenständiger Wohnung im Zeitraum, Vortag bis Ende plus 60
    /// Tage Nachlauf, damit der nächste Belegungsbeginn eine Turnover-Zeile kennt.
    public static async Task<List<CleaningTask>> TasksAsync(IPluginData data, DateOnly from, DateOnly to,
        CancellationToken ct = default, Tr? tr = null)
    {
        Tr all = tr ?? BookingStrings.German;
        var store = new BookingStore(data);
        // Only active units whose Contains list is empty are considered. Units that contain other
        // units get no tasks of their own.
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active && u.Contains.Count == 0).ToList();
        // The range starts a day early because a job on the first day depends on who occupied the
        // night before it. It runs 60 days past the end so that a next arrival can still be found
        // after the last job.
        var nights = await store.NightsAsync(units.Select(u => u.Id), from.AddDays(-1), to.AddDays(60), ct);

        // Die Buchungen in Blöcken auflösen.
        var bookings = new Dictionary<long, Booking>();
        // The ids are boxed to object so each chunk is the object[] the In filter takes. Chunks of
        // 500 keep every IN list bounded however many bookings there are.
        foreach (object[] chunk in nights.Where(n => n.BookingId > 0).Select<Night, object>(n => n.BookingId).Distinct().Chunk(500))
        {
            foreach (DataRow r in await data.Table("bookings").QueryAsync(
                DataQuery.Everything.Where("id", DataOp.In, chunk), ct))
            {
                // Keyed by row id, so the lookups below can go straight from a night's BookingId
                // to its booking.
                bookings[r.Id] = BookingFlow.Map(r);
            }
        }

        // Sperren und Gast-Blöcke je Wohnung, eine Abfrage je Wohnung (wenige).
        var blocks = new Dictionary<long, Block>();
        foreach (Unit u in units)
        {
            foreach (Block b in await store.BlocksAsync(u.Id, ct))
            {
                // Blocks of all flats go into one dictionary keyed by block id, since nights refer
                // to blocks only by id.
                blocks[b.Id] = b;
            }
        }

        // Nebenleistungen der Häuser, für die Liste an der Arbeit.
        var fees = new Dictionary<long, string>();
        foreach (long pid in units.Select(u => u.PropertyId).Distinct())
        {
            foreach (Fee f in await store.FeesAsync(pid, ct))
            {
                // Fee ids map to names so that a booking's Extras can be shown as readable text.
                fees[f.Id] = f.Name;
            }
        }

        // Gespeicherte Zuordnung, Erledigt-Vermerk und Notiz je Wohnung und Tag.
        var saved = (await data.Table("tasks").QueryAsync(DataQuery.Everything
                .Where("day", DataOp.Ge, B.Iso(from))
                .Where("day", DataOp.Le, B.Iso(to)), ct))
            .ToDictionary(r => (r.Int("unit_id"), r.Text("day")));

        // One entry per flat and day on which a stay ends. Days with nothing to do produce no
        // entry.
        var result = new List<CleaningTask>();
        foreach (Unit u in units)
        {
            // Maps each night to an owner key: "b" plus the booking id, "f" plus the block id for
            // a feed block that is not closed, or null. Null means the night counts as empty, so
            // closed or manual blocks never cause a cleaning.
            var byDay = nights.Where(n => n.UnitId == u.Id)
                .GroupBy(n => n.Day).ToDictionary(g => g.Key, g =>
                {
                    // If several nights share a day, only the first one decides the owner.
                    Night n = g.First();
                    if (n.BookingId > 0) return "b" + n.BookingId;
                    return blocks.TryGetValue(n.BlockId, out Block? bl) && bl.Source.StartsWith("feed:", StringComparison.Ordinal)
                           && bl.Kind != "closed"
                        ? "f" + n.BlockId
                        : null;
                });

            // A job falls on a day when the previous night had an owner and tonight's owner
            // differs. For a stay from the 21st to the 23rd, nights 21 and 22 are "b5". On day 23
            // cur is "b5" and nxt is null or another owner, so the job is dated the 23rd.
            for (DateOnly day = from; day <= to; day = day.AddDays(1))
            {
                // cur is the owner of the night before the day, and nxt is the owner of the night
                // on that day.
                string? cur = byDay.GetValueOrDefault(day.AddDays(-1));
                string? nxt = byDay.GetValueOrDefault(day);
                if (cur is null || cur == nxt)
                {
                    continue;
                }

                // next stays null when no arrival shows up within the look-ahead. guests and
                // extras stay 0 and empty unless that arrival is a known booking.
                DateOnly? next = null;
                int guests = 0;
                var extras = "";
                // Scans forward for the first night whose owner differs from the night before. On
                // the job day itself o can never equal cur, because that case was skipped above,
                // so any owned night there is already an arrival.
                for (DateOnly d = day; d <= to.AddDays(60); d = d.AddDays(1))
                {
                    string? o = byDay.GetValueOrDefault(d);
                    if (o is null || (d == day ? o == cur : byDay.GetValueOrDefault(d.AddDays(-1)) == o))
                    {
                        continue;
                    }

                    next = d;
                    // Arrivals from feed blocks, or bookings not loaded, set only the date and
                    // leave persons and extras empty.
                    if (o[0] != 'b' || !bookings.TryGetValue(long.Parse(o[1..], CultureInfo.InvariantCulture), out Booking? b))
                    {
                        break;
                    }
                    guests = b.Adults + b.Children;
                    // Fee ids with no known name map to an empty string and are dropped, so the
                    // list never shows blank entries.
                    extras = string.Join(", ", b.Extras.Select(e => fees.GetValueOrDefault(e, "")).Where(e => e.Length > 0));
                    break;
                }

                // Label of the stay that is ending: the booking number for bookings, the block's
                // Reason for feed blocks, otherwise a generic stay label.
                string? name(string owner) => owner[0] == 'b' && bookings.TryGetValue(long.Parse(owner[1..], CultureInfo.InvariantCulture), out Booking? b)
                    ? all("booking.clean.booking", b.Number)
                    : owner[0] == 'f' && blocks.TryGetValue(long.Parse(owner[1..], CultureInfo.InvariantCulture), out Block? bl)
                        ? bl.Reason
                        : all("booking.clean.stay");

                // The stored row is matched on flat id and the day's text form, the same key
                // SetAsync writes. If there is no row, the assignee and note are empty and done is
                // null.
                saved.TryGetValue((u.Id, B.Iso(day)), out DataRow? s);
                result.Add(new CleaningTask(u, day, name(cur), next, guests, extras,
                    s?.Text("assignee") ?? "", s?.Timestamp("done_at"), s?.Text("note") ?? ""));
            }
        }

        // Sorted by day first, so the list and the PDF read as a schedule. Within a day the flat's
        // Sort value orders the rows, then its name.
        return result.OrderBy(t => t.Day).ThenBy(t => t.Unit.Sort).ThenBy(t => t.Unit.Name).ToList();
    }

    /// <summary>
    /// Upserts the row for one flat and day. Only the keys in values are written, so assigning a
    /// cleaner leaves done_at and the note untouched.
    /// </summary>
    static async Task SetAsync(IPluginData data, long unitId, DateOnly day,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        IDataTable tab = data.Table("tasks");
        DataRow? hit = await tab.FindAsync(DataQuery.Everything
            .Eq("unit_id", unitId).Eq("day", B.Iso(day)), ct);
        if (hit is null)
        {
            // Key columns are added to the caller's dictionary only on insert. An update never
            // rewrites them.
            values["unit_id"] = unitId;
            values["day"] = B.Iso(day);
            await tab.InsertAsync(values, ct);
        }
        else
        {
            await tab.UpdateAsync(hit.Id, values, ct);
        }
    }

    /// <summary>
    /// Reads the von and bis query values. From defaults to today, and to defaults to 13 days
    /// later, which makes 14 days inclusive. A reversed range is swapped, and the end is capped at
    /// from plus 92 days (93 days inclusive) to limit how much TasksAsync scans.
    /// </summary>
    static (DateOnly, DateOnly) Range(IPluginContext ctx)
    {
        DateOnly from = B.Day(ctx.Request.Q("von")) ?? B.Today;
        DateOnly to = B.Day(ctx.Request.Q("bis")) ?? from.AddDays(13);
        if (to < from)
        {
            (from, to) = (to, from);
        }

        if (to.DayNumber - from.DayNumber > 92)
        {
            to = from.AddDays(92);
        }

        return (from, to);
    }

    /// Übersicht im Backend: Zeitraum, Kalender-Link und die Aufgaben mit
    /// Zuständigen und Abhaken.
    static async Task<PluginResult> PageAsync(IPluginContext ctx, CancellationToken ct)
    {
        IPluginData data = ctx.Data;
        var (from, to) = Range(ctx);
        // ctx.T is passed so that stay labels come in the viewer's language. The feed omits it and
        // gets German.
        List<CleaningTask> tasks = await TasksAsync(data, from, to, ct, ctx.T);

        // Changes are made only when an action was posted and Verify succeeds. If Verify fails,
        // the code falls through and renders the page without changing anything.
        if (ctx.Request.Post("action") is string act && (await ctx.Verify()).Ok)
        {
            // Posts with an unreadable unit or day, or an unknown action, change nothing but still
            // redirect.
            if (long.TryParse(ctx.Request.Post("unit"), out long unit)
                && B.Day(ctx.Request.Post("day")) is DateOnly day)
            {
                if (act == "done")
                {
                    await SetAsync(data, unit, day, new()
                    {
                        ["done_at"] = DateTime.UtcNow, ["done_by"] = ctx.Identity.User,
                    }, ct);
                }
                else if (act == "undo")
                {
                    // Undo clears both done fields, so the job reads as open again.
                    await SetAsync(data, unit, day, new()
                    {
                        ["done_at"] = null, ["done_by"] = null,
                    }, ct);
                }
                else if (act == "assign")
                {
                    await SetAsync(data, unit, day, new()
                    {
                        ["assignee"] = ctx.Request.Post("assignee"),
                    }, ct);
                }
                else if (act == "save")
                {
                    await SetAsync(data, unit, day, new()
                    {
                        ["note"] = ctx.Request.Post("note"),
                    }, ct);
                }
            }

            // Redirecting after the post keeps the current range and means a reload does not
            // submit the form again.
            return PluginResult.Redirect(ctx.AdminRoute("cleaning", ("von", B.Iso(from)), ("bis", B.Iso(to))));
        }

        // The first view of the page creates the feed token if none is stored yet.
        string token = await TokenAsync(data, ct);
        // With no origin configured the URL stays relative. Otherwise a trailing slash is removed
        // so that it joins cleanly with IcsPath.
        string origin = ctx.Site.Origin == "" ? "" : ctx.Site.Origin.TrimEnd('/');
        // The ".ics" suffix is only for calendar programs. IcsAsync strips it again before
        // comparing.
        string url = origin + IcsPath + token + ".ics";

        List<string> cleaners = Cleaners(ctx);
        List<Property> houses = await new BookingStore(data).PropertiesAsync(ct);
        // Check-in times per house label the day of a changeover: the cleaning is due by then.
        // Today's jobs are marked as such.
        var checkIns = houses.ToDictionary(h => h.Id, h => h.CheckIn);
        var rows = tasks
            .Select(t => new UiNode[]
            {
                Ui.Inline(Ui.Muted(B.Date(t.Day)),
                    t.Turnover && checkIns.GetValueOrDefault(t.Unit.PropertyId) is { Length: > 0 } ck ? Ui.Muted(ctx.T("booking.clean.turnoverUntil", ck))
                    : t.Day == B.Today ? Ui.Muted(ctx.T("booking.clean.today")) : null),
                Ui.Text(t.Unit.Name + (t.Turnover ? " " + ctx.T("booking.clean.turnover") : "")),
                cleaners.Count == 0
                    ? Ui.Muted(t.Assignee.Length > 0 ? t.Assignee : "–")
                    : Ui.Form(Ui.Hidden("action", "assign"), Ui.Hidden("unit", B.Num(t.Unit.Id)),
                        Ui.Hidden("day", B.Iso(t.Day)),
                        Ui.Inline(
                            Ui.Select("assignee", ctx.T("booking.clean.assignee"), t.Assignee,
                                new UiOption[] { Ui.Option("", ctx.T("booking.clean.nobody")) }
                                .Concat(cleaners.Select(c => Ui.Option(c, c))).ToArray()),
                            Ui.Submit("OK", UiButtonKind.Ghost))),
                t.Done is null
                    ? Ui.Action(ctx.T("booking.clean.done"), new Dictionary<string, string>
                        { ["action"] = "done", ["unit"] = B.Num(t.Unit.Id), ["day"] = B.Iso(t.Day) }, UiButtonKind.Ghost, icon: "ti-check")
                    : Ui.Inline(Ui.Badge(ctx.T("booking.clean.doneBadge"), UiTone.Ok),
                        Ui.Action(ctx.T("booking.clean.undo"), new Dictionary<string, string>
                        { ["action"] = "undo", ["unit"] = B.Num(t.Unit.Id), ["day"] = B.Iso(t.Day) }, UiButtonKind.Ghost, icon: "ti-arrow-back-up")),
            }).ToArray();

        return PluginResult.Admin("booking.admin.navCleaning",
            Ui.Page(ctx.T("booking.admin.navCleaning"),
                Ui.Section(ctx.T("booking.admin.colPeriod"), Ui.Form(Ui.Inline(
                    Ui.Input("von", ctx.T("booking.clean.from"), B.Iso(from), UiInputType.Date),
                    Ui.Input("bis", ctx.T("booking.clean.to"), B.Iso(to), UiInputType.Date),
                    Ui.Submit(ctx.T("booking.clean.show"), UiButtonKind.Secondary))) with { Action = ctx.AdminRoute("cleaning") }),
                Ui.Section(ctx.T("booking.clean.calendar"), Ui.Inline(
                    Ui.Text(ctx.T("booking.clean.calendarHelp")),
                    Ui.Copyable(url, ctx.T("booking.clean.address"), token))),
                Ui.Section(ctx.T("booking.clean.title"),
                    rows.Length == 0
                        ? Ui.Empty(ctx.T("booking.clean.empty"), null, null, null)
                        : Ui.Table([ctx.T("booking.clean.col.day"), ctx.T("booking.clean.col.unit"), ctx.T("booking.clean.assignee"), ctx.T("booking.clean.done")], rows),
                    Ui.Link(ctx.T("booking.clean.asPdf"), ctx.AdminRoute("cleaning/pdf", ("von", B.Iso(from)), ("bis", B.Iso(to)))))));
    }

    /// <summary>
    /// Returns the stored token when it has at least 20 characters, the same minimum IcsAsync
    /// requires. Otherwise it generates a new one and saves it, which replaces any shorter stored
    /// value.
    /// </summary>
    static async Task<string> TokenAsync(IPluginData data, CancellationToken ct)
    {
        DataRow? hit = await data.Table("meta").FindAsync(DataQuery.Everything.Eq("name", TokenMeta), ct);
        if (hit is not null && hit.Text("value").Length >= 20)
        {
            return hit.Text("value");
        }

        string token = BookingIcal.NewToken();
        await SetTokenAsync(data, token, ct);
        return token;
    }

    /// Speichert den Schlüssel des Feeds und legt den Eintrag an, wenn er fehlt.
    static Task SetTokenAsync(IPluginData data, string token, CancellationToken ct)
        => new BookingStore(data).SetMetaAsync(TokenMeta, token, ct);

    /// Der Feed. Der Schlüssel steht im Pfad, damit Kalender-Programme ihn ohne
    /// Anmeldung abonnieren können; ein unbekannter Schlüssel ergibt 404.
    static async Task<PluginResult> IcsAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The route value may include the ".ics" suffix added on the admin page, and any letter
        // case of it is accepted.
        string token = ctx.Request.R("token");
        if (token.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
        {
            token = token[..^4];
        }

        // A token shorter than 20 characters is rejected without a lookup. A longer one must match
        // the stored value exactly.
        if (token.Length < 20 || await ctx.Data.Table("meta")
                .FindAsync(DataQuery.Everything.Eq("name", TokenMeta).Eq("value", token), ct) is null)
        {
            return PluginResult.NotFound();
        }

        List<Property> houses = await new BookingStore(ctx.Data).PropertiesAsync(ct);
        // The feed always covers from a week ago to 90 days ahead, independent of any range chosen
        // in the backend.
        var from = B.Today.AddDays(-7); List<CleaningTask> tasks = await TasksAsync(ctx.Data, from, B.Today.AddDays(90), ct);
        // The host only makes UIDs unique. If no absolute origin is set, a fixed literal is used
        // instead.
        string host = Uri.TryCreate(ctx.Site.Origin, UriKind.Absolute, out Uri? site) ? site.Host : "norrero";

        var sb = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//NorreRo//Reinigung//DE\r\nMETHOD:PUBLISH\r\nX-WR-CALNAME:Reinigung\r\n");
        foreach (CleaningTask t in tasks)
        {
            // A house may be missing, and then the check-out and check-in times are simply left
            // out of the description.
            Property? p = houses.FirstOrDefault(h => h.Id == t.Unit.PropertyId);
            var desc = new StringBuilder();
            if ((p?.CheckOut ?? "").Length > 0)
            {
                desc.Append("Abreise bis ").Append(p?.CheckOut).Append(" Uhr\n");
            }

            desc.Append(t.Turnover
                ? "Neue Gäste heute" + ((p?.CheckIn ?? "").Length > 0 ? " ab " + p?.CheckIn + " Uhr" : "")
                : t.NextArrival is DateOnly next ? "Nächste Anreise " + B.Date(next) : "Keine Anreise geplant");
            if (t.NextPersons > 0)
            {
                desc.Append(", ").Append(t.NextPersons).Append(" Personen");
            }

            if (t.NextExtras.Length > 0)
            {
                desc.Append(", ").Append(t.NextExtras);
            }

            if (t.Assignee.Length > 0)
            {
                desc.Append("\nZuständig: ").Append(t.Assignee);
            }

            if (t.Unit.Checklist.Length > 0)
            {
                desc.Append("\n\n").Append(t.Unit.Checklist);
            }

            // Events are all-day. DTEND is the following day because an iCalendar end date is
            // exclusive.
            string date = t.Day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            // The UID is built from the flat id and the day, so each refresh updates the same
            // event in the subscriber's calendar instead of adding a copy.
            sb.Append("BEGIN:VEVENT\r\nUID:clean-").Append(t.Unit.Id).Append('-').Append(date).Append('@').Append(host).Append("\r\n")
              .Append("DTSTAMP:").Append(DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)).Append("\r\n")
              .Append("DTSTART;VALUE=DATE:").Append(date).Append("\r\nDTEND;VALUE=DATE:")
              .Append(t.Day.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("\r\n")
              .Append("SUMMARY:").Append(Escape("Reinigung " + t.Unit.Name + (t.Turnover ? " (Wechsel)" : ""))).Append("\r\n")
              .Append("DESCRIPTION:").Append(Escape(desc.ToString())).Append("\r\n")
              .Append("TRANSP:TRANSPARENT\r\nEND:VEVENT\r\n");
        }

        sb.Append("END:VCALENDAR\r\n");
        // no-store makes clients fetch the current list on every refresh. noindex keeps the secret
        // link out of search results.
        return PluginResult.File(Encoding.UTF8.GetBytes(sb.ToString()), "text/calendar; charset=utf-8")
            .WithHeader("Cache-Control", "no-store").WithHeader("X-Robots-Tag", "noindex");
    }

    /// <summary>
    /// Escapes text for iCalendar TEXT values. Backslashes come first so that escapes added later
    /// are not doubled. Carriage returns are dropped and line feeds become a literal backslash-n,
    /// so "A, B" followed by a new line and "C" becomes A\, B\nC on a single line.
    /// </summary>
    internal static string Escape(string s) =>
        s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace(";", "\\;", StringComparison.Ordinal)
            .Replace(",", "\\,", StringComparison.Ordinal).Replace("\r", "", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal);

    /// Die druckbare Liste für die Reinigung: Tag, Wohnung, Zuständige und
    /// nächste Anreise samt Personen, dazu die Checklisten der Wohnungen zum Abhaken.
    static async Task<PluginResult> PdfAsync(IPluginContext ctx, CancellationToken ct)
    {
        (DateOnly from, DateOnly to) = Range(ctx);
        List<CleaningTask> tasks = await TasksAsync(ctx.Data, from, to, ct, ctx.T);
        // The letterhead supplies the header, the paper size and the margins that are applied when
        // the document is finished below.
        BookingPrint.Letterhead page = await BookingPrint.LetterheadAsync(ctx, ct);

        PdfDocument doc = new PdfDocument()
            .Title(ctx.T("booking.clean.pdfTitle", B.Date(from), B.Date(to)))
            .Text(ctx.T("booking.clean.pdfKicker", B.Date(from), B.Date(to)))
            .Text("");
        var rows = new List<PdfRow>();
        // Only the title row carries the column weights 3:3:3:2 and the true flag. The task rows
        // pass null and false.
        rows.Add(new PdfRow(null, new[] { new PdfCell(ctx.T("booking.clean.col.day")), new PdfCell(ctx.T("booking.clean.col.unit")),
            new PdfCell(ctx.T("booking.clean.assignee")), new PdfCell(ctx.T("booking.clean.col.next")) }, new[] { 3.0, 3.0, 3.0, 2.0 }, true));
        foreach (CleaningTask t in tasks)
        {
            // Once a job is done, the assignee cell shows the done badge instead of the name. The
            // arrival cell joins the date, persons and extras with middle dots and stays empty
            // when no arrival was found.
            rows.Add(new PdfRow(null, new[]
            {
                new PdfCell(B.Date(t.Day)), new PdfCell(t.Unit.Name + (t.Turnover ? " " + ctx.T("booking.clean.turnover") : "")),
                new PdfCell(t.Done is null ? t.Assignee : ctx.T("booking.clean.doneBadge")),
                new PdfCell(t.NextArrival is DateOnly d ? B.Date(d) + " · " + ctx.T("booking.clean.persons", t.NextPersons)
                    + (t.NextExtras.Length > 0 ? " · " + t.NextExtras : "") : "") }, null, false));
        }

        if (tasks.Count == 0)
        {
            // A single row with the empty message, so that the sheet still shows the table
            // heading.
            rows.Add(new PdfRow(ctx.T("booking.clean.empty"), new[] { new PdfCell("") }, null, false));
        }

        PdfDocument pdf = doc.Table(rows.ToArray());
        // Each flat appears once, and only if it has a job in the range and a checklist. Every
        // non-blank line gets an empty tick box in front.
        foreach (Unit u in tasks.Select(t => t.Unit).DistinctBy(u => u.Id).Where(u => u.Checklist.Length > 0))
        {
            pdf = pdf.Text("").Text(u.Name);
            foreach (string line in u.Checklist.Replace("\r", "")
                .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => "[  ] " + l.Trim()))
            {
                pdf = pdf.Text(line);
            }
        }

        // Paper and margins are applied after all the content, just before rendering.
        pdf = pdf.Page(page.Paper, page.Margins);
        return PluginResult.File(new PdfRenderer().SetHeader(page.Head).Render(pdf), "application/pdf");
    }
}
