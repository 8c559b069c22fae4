/*
 * Registers three admin pages and serves the guest register and one guest's page. The register
 * loads all guests and all bookings once, then matches bookings to each guest in memory to count
 * stays, find the latest arrival and add up totals. The guest page gathers stays found by guest ID
 * and by email, each booking once. On POST it either saves the edited fields or erases personal
 * data. Erasure first refuses if a local or remote stay is still open, then anonymises each
 * booking, deletes its keys, adds a note, anonymises remote stays and deletes the guest row last.
 * The occupancy plan draws one month: units by house, days as columns, each stay or block as a bar
 * over its nights, and free nights as links to a new booking.
 */
using System.Globalization;
using System.Text;

namespace NorreRo.Plugin.Booking;

// Belegungsplan und Gäste-Register im Verwaltungsbereich.
//
// GAST EINZELN: /guests/{id} zeigt die Aufenthalte eines Gasts (über seine Gast-ID und
// seine E-Mail), lässt seine Angaben bearbeiten und seine persönlichen Daten löschen.

public static partial class BookingAdminMore
{
    /// <summary>
    /// Base path of these admin pages; every link below is this prefix plus a relative path such as
    /// "guests/" followed by an ID.
    /// </summary>
    private const string R = "/admin/p/booking/";

    /// <summary>
    /// Each Page call returns the section, so the three routes are chained; the "{id}" segment is
    /// the value GuestAsync parses as a number.
    /// </summary>
    public static IAdminSection Register(IAdminSection s) =>
        s.Page("plan", null, PlanAsync)
         .Page("guests", null, GuestsAsync)
         .Page("guests/{id}", null, GuestAsync);

    /// <summary>
    /// Style rules for the occupancy plan table and its legend; a cell's status class (request,
    /// offer, confirmed, feed, conflict, part, block) picks its colours from theme variables, and
    /// the unit column stays sticky while the plan scrolls sideways.
    /// </summary>
    private const string Css = """
        .bk-plan-wrap{overflow-x:auto;border:1px solid var(--line);border-radius:10px;background:var(--surface)}
        .bk-plan{border-collapse:collapse;width:100%;table-layout:fixed;font-size:12px;min-width:900px}
        .bk-plan th,.bk-plan td{border-left:1px solid var(--line);border-bottom:1px solid var(--line);padding:0;height:34px;text-align:center}
        .bk-plan thead th{font-weight:600;color:var(--text-2);height:38px;line-height:1.1}.bk-plan thead th small{display:block;font-weight:400;color:var(--text-muted)}
        .bk-plan th.we,.bk-plan td.free.we{background:var(--surface-2)}.bk-plan th.today{color:var(--accent);box-shadow:inset 0 -2px 0 var(--accent)}
        .bk-plan .bk-plan-unit{width:170px;text-align:left;padding:0 10px;position:sticky;left:0;background:var(--surface);z-index:1;border-left:0;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
        .bk-plan .bk-plan-house th{text-align:left;padding:6px 10px;background:var(--surface-2);font-weight:700}
        .bk-plan td.free a{display:block;height:100%;min-height:34px}.bk-plan td.free a:hover{background:var(--hover)}.bk-plan td.past{opacity:.45}
        .bk-plan td.bar{padding:3px 2px}.bk-plan td.bar a,.bk-plan td.bar span{display:block;border-radius:6px;padding:6px 6px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis;text-decoration:none;font-weight:600}
        .bk-plan td.request a{background:var(--warn-bg);color:var(--warn-fg);border:1px solid var(--warn-line)}
        .bk-plan td.offer a{background:var(--info-bg);color:var(--info-fg);border:1px solid var(--info-line)}
        .bk-plan td.confirmed a{background:var(--ok-bg);color:var(--ok-fg);border:1px solid var(--ok-line)}
        .bk-plan td.feed span{background:var(--surface-2);border-style:solid;color:var(--text-2);font-weight:600}
        .bk-plan td.conflict span{background:var(--err-bg);color:var(--err-fg);border:1px solid var(--err-line);font-weight:600}
        .bk-plan td.part span{background:repeating-linear-gradient(135deg,transparent 0 5px,var(--hover) 5px 10px);color:var(--text-muted);border:1px dashed var(--line);font-weight:500}
        .bk-plan td.block span{background:repeating-linear-gradient(135deg,var(--surface-2) 0 6px,var(--hover) 6px 12px);color:var(--text-2);border:1px dashed var(--border-strong);font-weight:500}
        .bk-plan-legend{display:flex;flex-wrap:wrap;gap:14px;font-size:12px;color:var(--text-muted);margin-top:10px}
        .bk-plan-legend span.request,.bk-plan-legend span.offer,.bk-plan-legend span.confirmed,.bk-plan-legend span.block,.bk-plan-legend span.feed,.bk-plan-legend span.conflict,.bk-plan-legend span.part{padding:2px 8px;border-radius:6px}
        .bk-plan-legend .request{background:var(--warn-bg);color:var(--warn-fg)}.bk-plan-legend .offer{background:var(--info-bg);color:var(--info-fg)}
        .bk-plan-legend .confirmed{background:var(--ok-bg);color:var(--ok-fg)}.bk-plan-legend .block{background:var(--surface-2);color:var(--text-2);border:1px dashed var(--border-strong)}
        .bk-plan-legend .feed{background:var(--surface-2);color:var(--text-2);border:1px solid var(--border-strong)}.bk-plan-legend .conflict{background:var(--err-bg);color:var(--err-fg);border:1px solid var(--err-line)}
        .bk-plan-legend .part{background:repeating-linear-gradient(135deg,transparent 0 5px,var(--hover) 5px 10px);color:var(--text-muted);border:1px dashed var(--line)}
        @media (max-width:600px){.bk-plan .bk-plan-unit{width:110px;padding:0 8px}}
        """;

    // ---- Belegungsplan ----

    /// <summary>Der Belegungsplan eines Monats (?monat=JJJJ-MM, sonst der laufende).</summary>
    private static async Task<PluginResult> PlanAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        Tr t = ctx.T;
        var today = B.Today;
        var month = B.Day(ctx.Request.Q("monat") + "-01") ?? new DateOnly(today.Year, today.Month, 1);
        var days = Enumerable.Range(0, month.AddMonths(1).DayNumber - month.DayNumber).Select(month.AddDays).ToList();
        var units = (await store.UnitsAsync(ct)).Where(u => u.Active).ToList();
        var nights = (await store.NightsAsync(units.Select(u => u.Id), month, month.AddMonths(1), ct)).ToLookup(n => (n.UnitId, n.Day));
        var bookings = (await BookingFlow.ListAsync(ctx.Data, null, ct)).ToDictionary(b => b.Id);
        var blocks = new Dictionary<long, Block>();
        foreach (var u in units) foreach (var bl in await store.BlocksAsync(u.Id, ct)) blocks[bl.Id] = bl;
        var sb = new StringBuilder("<style>" + Css + "</style><div class=\"inline\">")
            .Append($"<a class=\"btn btn-secondary\" href=\"{R}plan?monat={Iso(month.AddMonths(-1))}\">‹</a><h1>{B.H(t("booking.admin.planTitle", B.Month(t, month)))}</h1>")
            .Append($"<a class=\"btn btn-secondary\" href=\"{R}plan?monat={Iso(month.AddMonths(1))}\">›</a><a href=\"{R}plan\">{t("booking.admin.today")}</a></div>")
            .Append("<div class=\"bk-plan-wrap\"><table class=\"bk-plan\"><thead><tr><th class=\"bk-plan-unit\"></th>");
        string We(DateOnly d) => d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday ? " we" : "";
        foreach (var d in days) sb.Append($"<th class=\"{We(d)}{(d == today ? " today" : "")}\"><small>{B.H(B.Weekday(t, d))}</small>{d.Day}</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var house in await store.PropertiesAsync(ct))
        {
            sb.Append($"<tr class=\"bk-plan-house\"><th colspan=\"{days.Count + 1}\">{B.H(house.Name)}</th></tr>");
            foreach (var u in units.Where(u => u.PropertyId == house.Id))
            {
                sb.Append($"<tr><th class=\"bk-plan-unit\"><a href=\"{R}units/{u.Id}\">{B.H(u.Name)}</a></th>");
                // Wer die Nacht hält: eine Buchung, eine Sperre oder – beim ganzen Haus – ein belegter Teil.
                (string Class, string Text, string Href, string Title)? Owner(DateOnly d)
                {
                    if (nights[(u.Id, d)].FirstOrDefault() is not { } n)
                        return u.Contains.Any(c => nights[(c, d)].Any()) ? ("part", t("booking.admin.partTaken"), "", t("booking.admin.partTakenTitle")) : null;
                    if (n.BookingId > 0 && bookings.TryGetValue(n.BookingId, out var b))
                        return (b.Status, b.Name + (n.Origin != u.Id ? " " + t("booking.admin.via", units.FirstOrDefault(x => x.Id == n.Origin)?.Name ?? t("booking.admin.otherUnit")) : ""),
                            R + "bookings/" + b.Id, b.Number + " · " + BookingStatus.Label(t, b.Status));
                    var bl = blocks.GetValueOrDefault(n.BlockId);
                    return bl?.Conflict.Length > 0 ? ("conflict", bl.Reason, "", BookingStrings.Shown(t, bl.Conflict))
                        : bl?.Source.StartsWith("feed:", StringComparison.Ordinal) == true ? ("feed", bl.Reason, "", t("booking.admin.legendFeed"))
                        : ("block", bl?.Reason is { Length: > 0 } r ? r : t("booking.admin.blockedLower"), "", t("booking.admin.blockedTitle"));
                }
                for (var i = 0; i < days.Count;)
                {
                    var o = Owner(days[i]);
                    var j = i;
                    while (o is not null && j + 1 < days.Count && Owner(days[j + 1]) == o) j++;
                    if (o is { } x)
                        sb.Append($"<td class=\"bar {x.Class}\" colspan=\"{j - i + 1}\">").Append(x.Href.Length > 0 ? $"<a href=\"{x.Href}\"" : "<span")
                          .Append($" title=\"{B.H(x.Title)}\">{B.H(x.Text)}</{(x.Href.Length > 0 ? "a" : "span")}></td>");
                    else
                        sb.Append($"<td class=\"free{We(days[i])}{(days[i] < today ? " past" : "")}\">").Append(days[i] < today ? "" :
                            $"<a href=\"{R}bookings/new?einheit={u.Id}&anreise={B.Iso(days[i])}\" title=\"{B.H(t("booking.admin.newBookingFrom", B.Date(t, days[i])))}\"></a>").Append("</td>");
                    i = j + 1;
                }
                sb.Append("</tr>");
            }
        }
        sb.Append("</tbody></table></div><div class=\"bk-plan-legend\">");
        foreach (var (cls, text) in new[] { ("request", BookingStatus.Label(t, "request")), ("offer", BookingStatus.Label(t, "offer")), ("confirmed", BookingStatus.Label(t, "confirmed")),
                     ("block", t("booking.admin.blockedTitle")), ("feed", t("booking.admin.legendFeed")), ("conflict", t("booking.admin.legendConflict")), ("part", t("booking.admin.partTaken")) })
            sb.Append($"<span class=\"{cls}\">{B.H(text)}</span>");
        return PluginResult.Page(sb.Append("</div>").ToString(), t("booking.admin.planTitle", B.Month(t, month)), null, []);
    }

    // ---- Gäste-Register ----

    private sealed record Guest(long Id, string Name, string Email, string Phone, string Country, string Note);

    /// <summary>
    /// Maps a data row to a Guest from the row's Id and five text fields.
    /// </summary>
    private static Guest G(DataRow r) => new(r.Id, r.Text("name"), r.Text("email"),
        r.Text("phone"), r.Text("country"), r.Text("note"));

    /// <summary>
    /// Builds the register table; the bookings list is filtered once per guest inside the row
    /// lambda, so the work grows with guests times bookings.
    /// </summary>
    private static async Task<PluginResult> GuestsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var guests = (await ctx.Data.Table("guests").QueryAsync(DataQuery.Everything.OrderBy("name"), ct))
            .Select(G).ToList();
        // Bookings are matched to guests below only by GuestId, so a stay linked to a guest only
        // by email does not count on this page, unlike on the single guest page.
        var bookings = await BookingFlow.ListAsync(ctx.Data, ct: ct);
        var cur = BookingPlugin.Currency(ctx);

        return PluginResult.Page(Ui.Stack([
            Ui.PageHead(null, ctx.T("booking.admin.navGuests")),
            Ui.Table([
                Ui.Column(ctx.T("booking.admin.colGuest")), Ui.Column(ctx.T("booking.admin.colContact")),
                Ui.Column(ctx.T("booking.admin.stays"), true),
                BookingAdmin.NotOnPhone(Ui.Column(ctx.T("booking.admin.colLast"))),
                BookingAdmin.NotOnPhone(Ui.Column(ctx.T("booking.admin.colTurnover"), true))],
                guests.Select(g =>
                {
                    // Stays, last arrival and turnover count only confirmed bookings; a guest with
                    // one confirmed stay and one later request shows 1 stay, its arrival and its
                    // total.
                    var mine = bookings.Where(b => b.GuestId == g.Id && b.Status == "confirmed")
                        .ToList();
                    // Contact shows the phone when it is non-empty, otherwise the email; a guest
                    // without confirmed bookings shows a dash, because Max would throw on an empty
                    // list.
                    return Ui.TableRow(
                        Ui.Link(g.Name, R + "guests/" + g.Id, icon: "ti-user"),
                        Ui.Text(g.Phone.Length > 0 ? g.Phone : g.Email),
                        Ui.Text(mine.Count.ToString()),
                        BookingAdmin.NotOnPhone(Ui.Text(mine.Count == 0 ? "—" : mine.Max(b => b.Arrival).ToString("dd.MM.yyyy"))),
                        BookingAdmin.NotOnPhone(Ui.Text(ctx.Format(cur, mine.Sum(b => b.Total)))));
                }), ctx.T("booking.admin.guestSearch"), 0, ctx.T("booking.admin.noGuests"))
        ]), ctx.T("booking.admin.navGuests"));
    }

    private static async Task<PluginResult> GuestAsync(IPluginContext ctx, CancellationToken ct)
    {
        // A non-numeric id returns not found before any data is read.
        if (!long.TryParse(ctx.Request.R("id"), out var id)) return PluginResult.NotFound();
        var row = await ctx.Data.Table("guests").GetAsync(id, ct);
        if (row is null) return PluginResult.NotFound();
        var g = G(row);
        // After either POST action except erase, the browser is sent back to this page.
        var back = R + "guests/" + g.Id;
        // Aufenthalte über die Gast-ID und über die E-Mail, jede Buchung nur einmal.
        var byGuest = await ctx.Data.Table("bookings").QueryAsync(
            DataQuery.Everything.Eq("guest_id", g.Id), ct);
        // Skipped for an empty email, because erased bookings have their email set to empty and
        // would otherwise be picked up here.
        IReadOnlyList<DataRow> byEmail = g.Email.Length > 0
            ? await ctx.Data.Table("bookings").QueryAsync(DataQuery.Everything.Eq("email", g.Email), ct)
            : new List<DataRow>();
        // A booking linked by both guest_id and email comes up in both lists; DistinctBy keeps it
        // once, then rows are mapped and sorted with the newest arrival first.
        var mine = byGuest.Concat(byEmail).DistinctBy(r => r.Id)
            .Select(BookingFlow.Map).OrderByDescending(b => b.Arrival).ToList();

        if (ctx.Request.IsPost)
        {
            // The destructive button posts action "erase"; any other POST falls through to saving
            // the form.
            if (ctx.Request.Action == "erase")
            {
                // Ein noch offener Aufenthalt verbietet die Löschung.
                var today = B.Today;
                // A stay that Holds and departs today or later blocks erasure, so a guest leaving
                // today still counts as having an open stay.
                if (mine.Any(b => b.Holds && b.Departure >= today))
                    return PluginResult.Redirect(back, ctx.T("booking.admin.guestHasBooking"), true);

                // Auch die entfernten Server des Buchungsnetzes: ein offener Aufenthalt dort
                // verbietet die Löschung ebenso.
                if (g.Email.Length > 0)
                {
                    // Remote stays are matched only by email, with departure on or after today
                    // (passed through B.Iso for the comparison) and status request, offer or
                    // confirmed.
                    var far = await ctx.Data.Table("remote_stays").QueryAsync(
                        DataQuery.Everything.Eq("email", g.Email)
                            .Where("departure", DataOp.Gte, B.Iso(today))
                            .Where("status", DataOp.In, new List<string> { "request", "offer", "confirmed" }), ct);
                    if (far.Count > 0)
                        return PluginResult.Redirect(back,
                            ctx.T("booking.admin.guestHasBooking"), true);
                }

                // Every stay, including past and cancelled ones, is anonymised; guest_id 0 unlinks
                // the booking, so later lookups by guest ID no longer find it.
                foreach (var b in mine)
                {
                    // Nur die Daten zur Person. Buchung, Betrag und der Eintrag im Verlauf
                    // bleiben für die Buchhaltung.
                    await ctx.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object?>
                    {
                        ["name"] = "(gelöscht)",
                        ["email"] = "",
                        ["phone"] = "",
                        ["message"] = "",
                        ["guest_id"] = 0,
                        ["updated"] = DateTime.UtcNow,
                        ["history"] = BookingFlow.HistoryWithout(b, g.Email)
                    }, ct);
                    // Key rows of the booking are deleted outright rather than blanked.
                    await ctx.Data.Table("keys").DeleteWhereAsync(
                        DataQuery.Everything.Eq("booking_id", b.Id), ct);
                    // Runs inside the loop after the update, so every anonymised booking gets its
                    // own note.
                    await BookingFlow.NoteAsync(ctx.Data, b.Id,
                        "Daten des Gastes gelöscht (Name, Kontakt, Nachricht); die Buchung " +
                        "bleibt für die Buchhaltung.", ct);
                }

                // Remote stays are anonymised by email, so a guest without an email leaves remote
                // stays untouched.
                if (g.Email.Length > 0)
                {
                    await ctx.Data.Table("remote_stays").UpdateWhereAsync(
                        DataQuery.Everything.Eq("email", g.Email),
                        new Dictionary<string, object?> { ["name"] = "(gelöscht)", ["email"] = "", ["phone"] = "", ["message"] = "" }, ct);
                }

                // The guest row is deleted only after all bookings are processed, so if an earlier
                // step throws, the guest row remains.
                await ctx.Data.Table("guests").DeleteAsync(g.Id, ct);
                // The success message receives the number of stays that were anonymised.
                return PluginResult.Redirect(R + "guests", ctx.T("booking.admin.guestErased", mine.Count));
            }

            // Only name, phone, country and note are written, each cut to its length limit; the
            // email cannot be changed here. The new values go through BookingFederation.StampLocal
            // together with the old row before saving.
            await ctx.Data.Table("guests").UpdateAsync(g.Id, BookingFederation.StampLocal(row, new Dictionary<string, object?>
            {
                ["name"] = B.Clip(ctx.Request.F("name"), 120),
                ["phone"] = B.Clip(ctx.Request.F("phone"), 60),
                ["country"] = B.Clip(ctx.Request.F("country"), 60),
                ["note"] = B.Clip(ctx.Request.F("note"), 4000),
                ["updated"] = DateTime.UtcNow
            }, DateTime.UtcNow), ct);
            return PluginResult.Redirect(back, ctx.T("booking.admin.saved"));
        }

        var cur = BookingPlugin.Currency(ctx);
        // Units keyed by Id so each stay's unit can be named in the table.
        var units = (await new BookingStore(ctx.Data).UnitsAsync(ct)).ToDictionary(u => u.Id);
        var paid = await BookingPayments.PaidAsync(ctx.Data, ct);
        var form = Ui.Form(Ui.Grid(200,
                Ui.Input("name", ctx.T("booking.admin.name"), g.Name),
                Ui.Input("phone", ctx.T("booking.admin.phone"), g.Phone, UiInputType.Phone),
                Ui.Input("country", ctx.T("booking.admin.country"), g.Country)),
            Ui.TextArea("note", ctx.T("booking.admin.noteInternal"), g.Note, 3) with { Help = ctx.T("booking.admin.guestNoteHelp") },
            Ui.FormActions([
                Ui.Submit(ctx.T("booking.admin.save")),
                Ui.Submit(ctx.T("booking.admin.eraseData"), UiButtonKind.Destructive, "action", "erase",
                    ctx.T("booking.admin.confirmErase"))]));

        // The page title and heading fall back to the email when the name is empty.
        var head = Ui.PageHead(g.Email, g.Name.Length > 0 ? g.Name : g.Email,
            Ui.Button(ctx.T("booking.admin.allGuests"), R + "guests", UiButtonKind.Secondary, "ti-arrow-left"));

        // Each row links to the booking and lists adults, plus children only when there are any.
        // It also shows the unit, the period with its nights, the amount (marked as success when
        // paid in full) and the status.
        var stays = Ui.Card(ctx.T("booking.admin.stays"), Ui.Table([
            Ui.Column(ctx.T("booking.admin.colNo")), Ui.Column(ctx.T("booking.admin.colStay")),
            Ui.Column(ctx.T("booking.admin.colPeriod")), Ui.Column(ctx.T("booking.admin.amount"), true),
            Ui.Column(ctx.T("booking.admin.colStatus"))],
            mine.Select(b => Ui.TableRow(
                Ui.Link(b.Number, $"{R}bookings/{b.Id}", icon: "ti-arrow-right"),
                Ui.Text(BookingMail.Persons(ctx.T, b.Adults, b.Children)
                    + " · " + (units.GetValueOrDefault(b.UnitId)?.Name ?? "–")),
                Ui.Text(B.Date(ctx.T, b.Arrival) + " – " + B.Date(ctx.T, b.Departure) + " · " + ctx.T("booking.price.nNights", b.Nights)),
                Ui.Text(ctx.Format(cur, b.Total), paid.GetValueOrDefault(b.Id) >= b.Total ? UiTone.Success : null),
                Ui.Text(BookingStatus.Label(ctx.T, b.Status)))),
            null, 0, ctx.T("booking.admin.noStays")));
        var guestCard = Ui.Card(ctx.T("booking.admin.colGuest"), form);
        // The federation card is placed under the guest form in the second column.
        var federation = await BookingAdminFederation.GuestCardAsync(ctx, g.Email, ct);
        return PluginResult.Page(Ui.Stack([head, Ui.Columns([stays], [guestCard, federation])]), g.Name.Length > 0 ? g.Name : g.Email);
    }

    /// <summary>
    /// Formats only year and month, four-digit year and two-digit month, independent of the current
    /// culture; the day is dropped.
    /// </summary>
    internal static string Iso(DateOnly d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
}
