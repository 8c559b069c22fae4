/*
 * Builds the booking admin area: it registers the section, its pages and navigation, and renders
 * the overview dashboard together with the list and edit pages for properties and units. Every
 * handler first creates a BookingStore on ctx.Data and loads what it needs. For a POST, it
 * validates the form, writes, and redirects with a message. For a GET, it renders a Ui tree. Units
 * point to a property through PropertyId and may name other units of the same property in
 * Contains. Deleting a property or a unit therefore first checks or cleans up these links, so the
 * calendar never keeps a reference to a row that no longer exists. The price check quotes a stay
 * the way a guest's request would be quoted.
 */
using System.Globalization;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Vermietungs-Verwaltung im Admin-Panel.
///
/// Ein Objekt = eine Unterkunft, mehrere Objekte = ein Ferienhaus-Portfolio.
/// Objekte leben hier auf <c>/admin/p/booking/properties</c>; Saisons und Gebühren
/// werden je Objekt über eine Tab-Leiste gewählt.
/// </summary>
public static partial class BookingAdmin
{
    /// <summary>
    /// Every link in these pages is built by appending a relative path to this prefix, such as Root
    /// + "units/" + id, so it must keep its trailing slash.
    /// </summary>
    public const string Root = "/admin/p/booking/";

    /// <summary>
    /// NoInlining keeps the `with { Phone = false }` access in a method of its own. If the loaded
    /// UiColumn type has no Phone member, the runtime fails while compiling this method, and that
    /// failure is thrown at the call inside NotOnPhone's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static NorreRo.Plugin.Abstractions.UiColumn OffPhone(NorreRo.Plugin.Abstractions.UiColumn c) =>
        c with { Phone = false };

    /// <summary>
    /// Hides a column on phones where the UiColumn type supports it. Where the Phone member is
    /// missing, the resulting MissingMethodException or TypeLoadException is caught, and the column
    /// is returned unchanged so the table still renders.
    /// </summary>
    internal static NorreRo.Plugin.Abstractions.UiColumn NotOnPhone(NorreRo.Plugin.Abstractions.UiColumn c)
    {
        // This call has to stay a separate method call. If the `with` expression were written here
        // directly, the failure would occur while this method itself is compiled, outside the try.
        try { return OffPhone(c); }
        catch (Exception e) when (e is MissingMethodException or TypeLoadException)
        { return c; }
    }

    /// <summary>
    /// The cell of a column hidden on phones: the host hides the cells of such a column with it, so
    /// the cell itself stays as it is.
    /// </summary>
    internal static UiNode NotOnPhone(UiNode cell) => cell;

    /// <summary>
    /// Route patterns map to handlers in this class, and the Link entries build the sidebar. The
    /// bookings, plan, guests, channels and other entries are pages added by the Register calls
    /// below, which all receive this same section builder. The "booking.admin.navSetup" argument on
    /// properties comes before the setup links: properties, units, seasons, fees and check.
    /// </summary>
    public static void Configure(IPluginBuilder b)
    {
        var admin = b.Admin.Section("booking.admin.nav", "ti-calendar-check", AdminGroup.Commerce, 26)
            .Page("dashboard", null, DashboardAsync)
            .Page("properties", null, PropertiesAsync)
            .Page("properties/{id}", null, PropertyAsync)
            .Page("units", null, UnitsAsync)
            .Page("units/{id}", null, UnitAsync)
            .Page("seasons", null, SeasonsAsync)
            .Page("seasons/{id}", null, SeasonAsync)
            .Page("fees", null, FeesAsync)
            .Page("fees/{id}", null, FeeAsync)
            .Page("check", null, CheckAsync)
            .Link("booking.admin.navOverview", "dashboard", "ti-layout-dashboard")
            .Link("booking.admin.navBookings", "bookings", "ti-calendar-event", null, true, ["bookings/"])
            .Link("booking.admin.navPlan", "plan", "ti-layout-kanban")
            .Link("booking.admin.navGuests", "guests", "ti-address-book", aliases: ["guests/"])
            .Link("booking.admin.navChannels", "channels", "ti-arrows-exchange", aliases: ["rentlio"])
            .Link("booking.admin.navCheckins", "checkins", "ti-id", aliases: ["checkins/"])
            .Link("booking.admin.navCleaning", "cleaning", "ti-wash-machine", aliases: ["cleaning/"])
            .Link("booking.admin.navFederation", "federation", "ti-affiliate", aliases: ["federation/"])
            .Link("booking.admin.navProperties", "properties", "ti-building-cottage", "booking.admin.navSetup", aliases: ["properties/"])
            .Link("booking.admin.navUnits", "units", "ti-bed", aliases: ["units/"])
            .Link("booking.admin.navSeasons", "seasons", "ti-calendar-dollar", aliases: ["seasons/"])
            .Link("booking.admin.navFees", "fees", "ti-receipt", aliases: ["fees/"])
            .Link("booking.admin.navCheck", "check", "ti-calculator")
            .Link("booking.admin.navSettings", "_settings", "ti-settings");

        // Anfragen warten auf eine Antwort des Besitzers — niemand findet sie ohne ein Badge.
        admin.Badge(async (ctx, ct) =>
        {
            // Counts only status "request". Offers are left out here, although the dashboard's
            // open figure includes them.
            var requests = (await BookingFlow.ListAsync(ctx.Data, ["request"], ct)).Count;
            // Returning null instead of "0" means an empty queue shows no badge at all.
            return requests > 0 ? requests.ToString(CultureInfo.InvariantCulture) : null;
        });
        // These Register calls come after Badge and all add to the same admin builder. The Link
        // entries above already point at their paths.
        BookingAdminBookings.Register(admin);
        BookingAdminMore.Register(admin);
        BookingAdminChannels.Register(admin);
        BookingAdminRentlio.Register(admin);
        BookingAdminCheckins.Register(admin);
        BookingCleaning.Register(admin);
        BookingAdminFederation.Register(admin);
    }

    // ------------------------------------------------------------------
    // Zustand und Hilfen — alle Seiten teilen dasselbe Register
    // ------------------------------------------------------------------

    private static long Id(IPluginContext ctx) =>
        long.TryParse(ctx.Request.R("id"), NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id : 0;

    /// <summary>
    /// IsNew is checked before Id wherever both are used: "new" does not parse as a number, so Id
    /// would give 0 for it.
    /// </summary>
    private static bool IsNew(IPluginContext ctx) => ctx.Request.R("id") == "new";

    /// <summary>Eine Ganzzahl aus einem Formularfeld — leer oder vertippt ergibt
    /// immer zulässige Zahlen, nie eine Ausnahme.</summary>
    private static int Int(string s, int def, int min, int max) =>
        int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? Math.Clamp(n, min, max)
            : def;

    /// <summary>
    /// Wraps the plugin's currency setting so the price columns and input labels on these pages all
    /// use the same value.
    /// </summary>
    private static string Cur(IPluginContext ctx) => BookingPlugin.Currency(ctx);

    /// <summary>Das Objekt unter den Tabs: `?objekt=` aus dem Link, sonst das erste.
    /// Ein ungültiger oder veralteter Wert (Objekt gelöscht) landet nie im Leeren.</summary>
    private static Property? Chosen(IPluginContext ctx, List<Property> all) =>
        all.FirstOrDefault(p => B.Num(p.Id) == ctx.Request.Q("objekt"))
        ?? all.FirstOrDefault();

    /// <summary>Eine Leiste über den Objekten. Bei einem Objekt keine Leiste.</summary>
    private static NorreRo.Plugin.Abstractions.UiNode? HouseTabs(List<Property> all, Property? current, string page) =>
        all.Count >= 2
            ? NorreRo.Plugin.Abstractions.Ui.Tabs(all.Select(p => NorreRo.Plugin.Abstractions.Ui.Tab(p.Name,
                "/admin/p/booking/" + page + "?objekt=" + p.Id, p.Id == current?.Id)).ToArray())
            : null;

    /// <summary>Ohne Objekt keine Einheit, keine Saison und keine Gebühr.</summary>
    private static PluginResult NoHouse(IPluginContext ctx, string title) =>
        PluginResult.Page(NorreRo.Plugin.Abstractions.Ui.Stack(
            NorreRo.Plugin.Abstractions.Ui.PageHead(title: title),
            NorreRo.Plugin.Abstractions.Ui.Card(
                NorreRo.Plugin.Abstractions.Ui.Empty(ctx.T("booking.admin.noHouse")),
                NorreRo.Plugin.Abstractions.Ui.Button(ctx.T("booking.admin.addHouse"), Root + "properties/new", icon: "ti-plus"))), title);

    // ------------------------------------------------------------------
    // Seiten
    // ------------------------------------------------------------------

    private static async Task<PluginResult> DashboardAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The dashboard reads everything up front: all properties, all units and every booking
        // regardless of status (null filter). All the figures below are then computed in memory
        // from these lists.
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        var units = await store.UnitsAsync(ct);
        var all = await BookingFlow.ListAsync(ctx.Data, null, ct);

        // Today is read once, so every comparison below uses the same date even if the request
        // spans midnight.
        var today = B.Today;
        // Paid maps a booking id to its booked payment amount. A missing key or a value of 0 or
        // less both count as nothing paid.
        var paid = await BookingPayments.PaidAsync(ctx.Data, ct);
        // Unbezahlt = bestätigt, noch nicht abgereist, aber keine Zahlung verbucht.
        var unpaid = all.Count(x => x.Status == "confirmed" && x.Departure >= today
                                    && (!paid.TryGetValue(x.Id, out var p) || p <= 0));
        // ToDictionary throws on duplicate unit ids. Lookups for a unit id that is not in it fall
        // back to "–" in Section.
        var names = units.ToDictionary(u => u.Id, u => u.Name);
        // Shared by the "coming" figure and the arrivals and departures lists, which only show
        // confirmed stays.
        var confirmed = all.Where(x => x.Status == "confirmed").ToList();

        // A local helper that renders one card table of stays. The guest link falls back to the
        // booking number when no name was entered, so every row still has something to click.
        UiNode Section(string title, IEnumerable<Booking> list) =>
            Ui.Card(title, Ui.Table(
                new[] { Ui.Column(ctx.T("booking.admin.colStay")), Ui.Column(ctx.T("booking.admin.colGuest")), Ui.Column(ctx.T("booking.admin.colPersons"), numeric: true) },
                list.Select(x => Ui.Row(
                    names.GetValueOrDefault(x.UnitId, "–"),
                    Ui.Link(x.Name.Length > 0 ? x.Name : x.Number, Root + "bookings/" + x.Id),
                    B.Num(x.Adults + x.Children))),
                empty: ctx.T("booking.admin.nobody")));

        // Was zum Einrichten noch fehlt: Objekt, Einheiten, Saisons, Gebühren.
        var setup = new (string Label, bool Done, string Href)[]
        {
            (ctx.T("booking.admin.stepHouse"), houses.Count > 0, Root + "properties"),
            (ctx.T("booking.admin.stepUnits"), units.Count > 0, Root + "units"),
        };
        // Seasons and fees are stored per property. The loop asks each property in turn and stops
        // caring once one has any, although it still queries the rest.
        var anySeasons = false;
        var anyFees = false;
        foreach (var house in houses)
        {
            anySeasons |= (await store.SeasonsAsync(house.Id, ct)).Count > 0;
            anyFees |= (await store.FeesAsync(house.Id, ct)).Count > 0;
        }
        // Appends the two steps found by the loop to the first two, so the card lists them in
        // order: house, units, seasons, fees.
        setup = [.. setup,
            (ctx.T("booking.admin.stepSeasons"), anySeasons, Root + "seasons"),
            (ctx.T("booking.admin.stepFees"), anyFees, Root + "fees")];

        // The open figure counts both "request" and "offer". Its tone turns to Warning as soon as
        // one exists. The setup card is left out (null) once all four steps are done.
        return PluginResult.Page(Ui.Stack(
            Ui.Stats(
                Ui.Stat(ctx.T("booking.admin.statOpen"), B.Num(all.Count(x => x.Status is "request" or "offer")),
                    tone: all.Any(x => x.Status is "request" or "offer") ? UiTone.Warning : UiTone.Success,
                    href: Root + "bookings"),
                Ui.Stat(ctx.T("booking.admin.statComing"), B.Num(confirmed.Count(x => x.Departure >= today)),
                    href: Root + "bookings?tab=kommend"),
                Ui.Stat(ctx.T("booking.admin.statUnpaid"), B.Num(unpaid),
                    tone: unpaid > 0 ? UiTone.Warning : UiTone.Neutral,
                    href: Root + "bookings?tab=kommend"),
                Ui.Stat(ctx.T("booking.admin.properties"), B.Num(houses.Count), href: Root + "properties"),
                Ui.Stat(ctx.T("booking.admin.units"), B.Num(units.Count(u => u.Active)),
                    units.Any(u => !u.Active) ? ctx.T("booking.admin.nInactive", units.Count(u => !u.Active)) : null,
                    href: Root + "units")),
            Ui.Grid(320,
                Section(ctx.T("booking.admin.arrivalsToday"), confirmed.Where(x => x.Arrival == today)),
                Section(ctx.T("booking.admin.departuresToday"), confirmed.Where(x => x.Departure == today))),
            setup.All(s => s.Done) ? null : Ui.Card(ctx.T("booking.admin.setUp"),
                Ui.Stack(setup.Select(s => Ui.Inline(
                    Ui.Badge(s.Done ? ctx.T("booking.admin.done") : ctx.T("booking.admin.open"), s.Done ? UiTone.Success : UiTone.Warning),
                    Ui.Link(s.Label, s.Href))).ToArray()))),
            ctx.T("booking.admin.nav"));
    }

    // ------------------------------------------------------------------
    // Objekte und Einheiten
    // ------------------------------------------------------------------

    private static async Task<PluginResult> PropertiesAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Units are loaded once and counted per property in memory, rather than queried for each
        // row.
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        var units = await store.UnitsAsync(ct);

        // Each row shows the property's name link, its address and how many units point to it
        // through PropertyId.
        var list = Ui.Table(
            new[] { Ui.Column(ctx.T("booking.admin.property")), Ui.Column(ctx.T("booking.admin.colPlace")), Ui.Column(ctx.T("booking.admin.units"), numeric: true) },
            houses.Select(h => Ui.RowFor(h.Name,
                Ui.Link(h.Name, Root + "properties/" + h.Id), h.Address,
                B.Num(units.Count(u => u.PropertyId == h.Id)))),
            empty: ctx.T("booking.admin.noHouse"));

        // The "new" button is attached below the table rather than in the page head.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.admin.properties")), list with
            {
                Below =
                [
                    Ui.Button(ctx.T("booking.admin.newHouse"), Root + "properties/new", icon: "ti-plus"),
                ],
            }), ctx.T("booking.admin.properties"));
    }

    /// <summary>
    /// Serves both "properties/new" and "properties/{id}". An id that does not parse or has no row
    /// returns NotFound.
    /// </summary>
    private static async Task<PluginResult> PropertyAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var isNew = IsNew(ctx);
        var p = isNew ? null : await store.PropertyAsync(Id(ctx), ct);
        // From here on, p is null only for a new property. Both the POST and the render branches
        // rely on this.
        if (!isNew && p is null) return PluginResult.NotFound();

        if (ctx.Request.IsPost)
        {
            // The delete action is only honoured for an existing property. A delete posted on
            // "new" falls through to a normal save.
            if (p is not null && ctx.Request.Action == "delete")
            {
                // Ein Objekt mit Einheiten bleibt stehen; sonst gehen seine Saisons
                // und Gebühren mit.
                var units = await store.UnitsAsync(ct);
                // Refuses while any unit still points to this property, so no unit is left with a
                // PropertyId that has no row.
                if (units.Any(u => u.PropertyId == p.Id))
                    return PluginResult.Redirect($"{Root}properties/{p.Id}", ctx.T("booking.admin.houseHasUnits"), error: true);
                // Seasons go through DeleteSeasonAsync, the same call the season page uses, while
                // fees are removed directly on the table. The property row itself is deleted last.
                var seasons = await store.SeasonsAsync(p.Id, ct);
                foreach (var s in seasons)
                    await store.DeleteSeasonAsync(s.Id, ct);
                foreach (var f in await store.FeesAsync(p.Id, ct))
                    await store.Fees.DeleteAsync(f.Id, ct);
                await store.Properties.DeleteAsync(p.Id, ct);
                return PluginResult.Redirect($"{Root}properties", ctx.T("booking.admin.houseDeleted"));
            }

            // The name is clipped before the empty check, so the length tested is the one that
            // gets stored.
            var name = B.Clip(ctx.Request.F("name"), 120);
            if (name.Length == 0)
                return PluginResult.Redirect($"{Root}properties/{(isNew ? "new" : p!.Id.ToString())}", ctx.T("booking.admin.nameNeeded"), error: true);

            // The slug is derived from the stored slug when there is one, otherwise from the name,
            // so renaming a property keeps its slug. The property's own id is passed to
            // FreeSlugAsync. The country keeps at most two characters, upper-cased.
            var data = new Dictionary<string, object?>
            {
                ["name"] = name,
                ["slug"] = await store.FreeSlugAsync("properties", p?.Slug ?? name, p?.Id ?? 0, ct),
                ["address"] = B.Clip(ctx.Request.F("address"), 300),
                ["country"] = B.Clip(ctx.Request.F("country"), 2).ToUpperInvariant(),
                ["check_in"] = B.Clip(ctx.Request.F("check_in"), 5),
                ["check_out"] = B.Clip(ctx.Request.F("check_out"), 5),
                ["description"] = B.Clip(ctx.Request.F("description"), 4000),
                ["sort"] = Int(ctx.Request.F("sort"), 0, -999, 999),
                ["directions"] = B.Clip(ctx.Request.F("directions"), 4000),
                ["house_rules"] = B.Clip(ctx.Request.F("house_rules"), 4000),
                ["checkout_info"] = B.Clip(ctx.Request.F("checkout_info"), 2000),
            };
            long id;
            // A new property gets its id from the insert. An existing one is updated in place, and
            // both cases redirect to the property's own page.
            if (p is null)
            {
                id = await store.Properties.InsertAsync(data, ct);
            }
            else
            {
                id = p.Id;
                await store.Properties.UpdateAsync(id, data, ct);
            }
            return PluginResult.Redirect($"{Root}properties/{id}", ctx.T("booking.admin.saved"));
        }

        // Field defaults for a new property: country HR, check-in 15:00, check-out 10:00, sort 0.
        // The delete button only exists once p is not null.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: p?.Name ?? ctx.T("booking.admin.newHouse"),
                actions: Ui.Button(ctx.T("booking.admin.allHouses"), Root + "properties", UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Card(Ui.Form(
                Ui.Input("name", ctx.T("booking.admin.name"), p?.Name ?? "") with
                { Help = ctx.T("booking.admin.houseNameHelp") },
                Ui.TextArea("address", ctx.T("booking.admin.address"), p?.Address ?? "", rows: 2),
                Ui.Grid(160,
                    Ui.Select("country", ctx.T("booking.admin.country"), p?.Country ?? "HR",
                        Countries.Select(c => Ui.Option(c.Code, ctx.T(c.Label))).ToArray()),
                    Ui.Input("check_in", ctx.T("booking.admin.checkIn"), p?.CheckIn ?? "15:00"),
                    Ui.Input("check_out", ctx.T("booking.admin.checkOut"), p?.CheckOut ?? "10:00"),
                    Ui.Input("sort", ctx.T("booking.admin.sort"), B.Num(p?.Sort ?? 0), type: UiInputType.Number)),
                Ui.TextArea("description", ctx.T("booking.admin.descriptionInternal"), p?.Description ?? "", rows: 3),
                Ui.Heading(ctx.T("booking.admin.forGuests"), 3),
                Ui.TextArea("directions", ctx.T("booking.admin.directions"), p?.Directions ?? "", rows: 4) with
                    { Help = ctx.T("booking.admin.directionsHelp") },
                Ui.TextArea("house_rules", ctx.T("booking.admin.houseRules"), p?.HouseRules ?? "", rows: 4),
                Ui.TextArea("checkout_info", ctx.T("booking.admin.checkoutInfo"), p?.CheckoutInfo ?? "", rows: 3) with
                    { Help = ctx.T("booking.admin.checkoutInfoHelp") },
                Ui.FormActions(
                    Ui.Submit(ctx.T("booking.admin.save")),
                    p is null ? null : Ui.Submit(ctx.T("booking.admin.delete"), UiButtonKind.Danger, "action", "delete", ctx.T("booking.admin.confirmDeleteHouse")))))),
            p?.Name ?? ctx.T("booking.admin.newHouse"));
    }

    /// <summary>
    /// Needs at least one property, because a unit cannot exist without one. With none, the page
    /// offers to create a property instead.
    /// </summary>
    private static async Task<PluginResult> UnitsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        if (houses.Count == 0) return NoHouse(ctx, ctx.T("booking.admin.units"));

        // The property name is looked up per row among the loaded houses. A unit whose property is
        // missing shows "–".
        var units = (await store.UnitsAsync(ct)).ToList();
        // Der Grundpreis fehlt auf dem Telefon.
        var list = Ui.Table(
            new[]
            {
                Ui.Column(ctx.T("booking.admin.unit")),
                Ui.Column(ctx.T("booking.admin.property")),
                Ui.Column(ctx.T("booking.admin.colPersons")),
                NotOnPhone(Ui.Column(ctx.T("booking.admin.colBasePrice"), numeric: true)),
                Ui.Column(ctx.T("booking.admin.colStatus")),
            },
            units.Select(u => Ui.RowFor(u.Name,
                Ui.Link(u.Name, Root + "units/" + u.Id),
                houses.FirstOrDefault(h => h.Id == u.PropertyId)?.Name ?? "–",
                B.Num(u.GuestsStd),
                B.Money(u.BasePrice, Cur(ctx)),
                u.Active ? ctx.T("booking.admin.active") : ctx.T("booking.admin.inactive"))),
            empty: ctx.T("booking.admin.noUnit"));

        // Same layout as the property list: a table with the "new" button below it.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.admin.units")),
            list with
            {
                Below = [Ui.Button(ctx.T("booking.admin.newUnit"), Root + "units/new", icon: "ti-plus")],
            }
        ), ctx.T("booking.admin.units"));
    }

    /// <summary>
    /// Serves "units/new" and "units/{id}". It handles the save, delete, block and unblock actions,
    /// and renders the form together with the block list.
    /// </summary>
    private static async Task<PluginResult> UnitAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Every branch below needs the property list: the NoHouse guard, choosing the house on
        // save, and the property select in the form.
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        if (houses.Count == 0) return NoHouse(ctx, ctx.T("booking.admin.unit"));

        var isNew = IsNew(ctx);
        // „Aus diesen Einheiten besteht sie" — die Kandidaten sind die Einheiten
        // desselben Objekts, die selbst noch aus nichts bestehen: Ketten und
        // Kreise wären ein Kalender, der sich nicht mehr korrekt aufbauen lässt.
        var all = await store.UnitsAsync(ct);
        // The unit is found in the already loaded list rather than read again, because the same
        // list also supplies the composite candidates and the units to clean up on delete.
        var u = isNew ? null : all.FirstOrDefault(x => x.Id == Id(ctx));
        if (!isNew && u is null) return PluginResult.NotFound();

        // A unit qualifies as a part only if it has no parts itself, and a unit that is already a
        // part of another takes no parts. This keeps composites one level deep, so A containing B
        // containing C, or A containing itself through B, can never be saved.
        bool WithoutSubUnits(Unit o) => o.Contains.Count == 0;
        var isPart = u is not null && all.Any(o => o.Contains.Contains(u.Id));

        if (ctx.Request.IsPost)
        {
            var action = ctx.Request.Action;
            // Delete is only handled for an existing unit. A "delete" posted on "new" falls
            // through to a normal save.
            if (action == "delete" && u is not null)
            {
                // Eine Einheit mit Buchungen lässt sich nicht löschen.
                if ((await store.NightsAsync([u.Id], DateOnly.MinValue, DateOnly.MaxValue, ct)).Count > 0)
                    return PluginResult.Redirect(Root + "units/" + u.Id, ctx.T("booking.admin.unitHasNights"), error: true);
                // The row is deleted first. The loop then rewrites the Contains list of every
                // composite that named this unit, joining the remaining ids with commas.
                await store.Units.DeleteAsync(u.Id, ct);
                // Aus allen Verbundeinheiten austragen: ein verwaister Verweis auf eine
                // gelöschte Einheit würde den Kalender der Verbundeinheit blockieren.
                foreach (var other in all.Where(o => o.Contains.Contains(u.Id)))
                    await store.Units.UpdateAsync(other.Id,
                        new Dictionary<string, object?> { ["contains"] = string.Join(",", other.Contains.Where(c => c != u.Id)) }, ct);
                return PluginResult.Redirect(Root + "units", ctx.T("booking.admin.unitDeleted"));
            }
            // Block actions need an existing unit. On "new" they fall through to the save path.
            if ((action == "block" || action == "unblock") && u is not null)
            {
                // Unblock reports success even when the posted id is not one of this unit's
                // blocks. In that case nothing is removed.
                if (action == "unblock")
                {
                    // Nur Sperren dieser Einheit.
                    var mine = long.TryParse(ctx.Request.F("id"), out var blockId)
                               && (await store.BlocksAsync(u.Id, ct)).Any(x => x.Id == blockId);
                    if (mine) await store.RemoveBlockAsync(blockId, ct);
                    return PluginResult.Redirect(Root + "units/" + u.Id, ctx.T("booking.admin.blockRemoved"));
                }

                // Both dates must parse, and "to" must lie after "from". An equal pair, which
                // would be zero nights, is rejected as well.
                if (B.Day(ctx.Request.F("from")) is not { } from || B.Day(ctx.Request.F("to")) is not { } to || to <= from)
                    return PluginResult.Redirect(Root + "units/" + u.Id, ctx.T("booking.admin.blockDatesNeeded"), error: true);
                // AddBlockAsync signals a conflict with UnavailableException. Its text is shown as
                // the error instead of failing the request.
                try
                {
                    await store.AddBlockAsync(u, from, to, ctx.Request.F("reason"), "manual", ct);
                    return PluginResult.Redirect(Root + "units/" + u.Id, ctx.T("booking.admin.blocked"));
                }
                catch (UnavailableException e)
                {
                    return PluginResult.Redirect(Root + "units/" + u.Id, e.Text(ctx), error: true);
                }
            }

            // The name is clipped to 120 characters and then checked. An empty name sends a new
            // unit back to "units/new" and an existing one back to its own page.
            var name = B.Clip(ctx.Request.F("name"), 120);
            if (name.Length == 0)
                return PluginResult.Redirect(Root + "units/" + (isNew ? "new" : u!.Id.ToString()), ctx.T("booking.admin.nameNeeded"), error: true);

            // A property_id that matches no property falls back to the first property, so the save
            // always has a valid PropertyId.
            var house = houses.FirstOrDefault(h => B.Num(h.Id) == ctx.Request.F("property_id")) ?? houses[0];

            // guests_std defaults to 2 and is clamped to 1 through 50. guests_max is raised to at
            // least guests_std: std "4" with max "2" saves max 4, and an unreadable max also
            // becomes 4.
            var guestsStd = Int(ctx.Request.F("guests_std"), 2, 1, 50);
            // Applies the guests_max rule from the comment above; the lower bound comes from
            // Math.Max against guestsStd.
            var guestsMax = Math.Max(guestsStd, Int(ctx.Request.F("guests_max"), guestsStd, 1, 50));

            // „Besteht aus": nur Einheiten desselben Objekts ohne eigene Teile,
            // keine Verweise auf sich. Gewählt wird per Checkbox.
            var sub = all.Where(o => !isPart && o.Id != u?.Id && o.PropertyId == house.Id && WithoutSubUnits(o)
                                     && B.Checked(ctx.Request.F("contains_" + o.Id)))
                .Select(o => B.Num(o.Id)).ToList();
            // Neue Teile nur, solange die Einheit selbst keine kommenden Nächte hat —
            // sonst wäre derselbe Zeitraum doppelt vergeben.
            if (u is not null && sub.Any(c => !u.Contains.Any(x => B.Num(x) == c))
                && (await store.NightsAsync([u.Id], B.Today, B.Today.AddYears(3), ct)).Any(n => n.Origin == u.Id))
                return PluginResult.Redirect(Root + "units/" + u.Id,
                    ctx.T("booking.admin.containsBusy"), error: true);

            // Money fields that do not parse become 0, and negative amounts are raised to 0.
            // buffer_days is kept within 0 to 14, and base_min_nights within 1 to 60.
            var data = new Dictionary<string, object?>
            {
                ["property_id"] = house.Id,
                ["name"] = name,
                ["slug"] = await store.FreeSlugAsync("units", ctx.Request.F("slug") is { Length: > 0 } s ? s : name, u?.Id ?? 0, ct),
                ["description"] = B.Clip(ctx.Request.F("description"), 4000),
                ["image"] = B.Clip(ctx.Request.F("image"), 500),
                ["bedrooms"] = Int(ctx.Request.F("bedrooms"), 0, 0, 50),
                ["guests_std"] = guestsStd,
                ["guests_max"] = guestsMax,
                ["contains"] = string.Join(",", sub),
                ["buffer_days"] = Int(ctx.Request.F("buffer_days"), 0, 0, 14),
                ["base_price"] = Math.Max(0, B.ParseMoney(ctx.Request.F("base_price")) ?? 0),
                ["base_min_nights"] = Int(ctx.Request.F("base_min_nights"), 1, 1, 60),
                ["extra_person"] = Math.Max(0, B.ParseMoney(ctx.Request.F("extra_person")) ?? 0),
                ["sort"] = Int(ctx.Request.F("sort"), 0, -999, 999),
                ["active"] = B.Checked(ctx.Request.F("active")),
                ["access_info"] = B.Clip(ctx.Request.F("access_info"), 2000),
                ["wifi"] = B.Clip(ctx.Request.F("wifi"), 300),
                ["checklist"] = B.Clip(ctx.Request.F("checklist"), 4000),
            };
            // The ?? runs the insert only when u is null. An existing unit keeps its id and is
            // updated on the next line instead.
            var id = u?.Id ?? await store.Units.InsertAsync(data, ct);
            if (u is not null) await store.Units.UpdateAsync(id, data, ct);
            return PluginResult.Redirect(Root + "units/" + id, ctx.T("booking.admin.saved"));
        }

        // The checkbox candidates use the same filter as the save path, but they are based on the
        // stored property. If the property is changed in the form, parts ticked from the old
        // property no longer match the save filter and are dropped.
        var cur = Cur(ctx);
        var houseId = u?.PropertyId ?? houses[0].Id;
        var choices = all.Where(o => !isPart && o.Id != u?.Id && o.PropertyId == houseId && WithoutSubUnits(o)).ToList();
        // The block list and the block form appear only for a saved unit, because both post back
        // to units/{id}.
        var below = u is null ? null : Ui.Card(ctx.T("booking.admin.blocks"),
            Ui.Stack(
            Ui.Table(
                [
                    Ui.Column(ctx.T("booking.admin.from")),
                    Ui.Column(ctx.T("booking.admin.toFree")),
                    Ui.Column(ctx.T("booking.admin.colNights"), numeric: true),
                    Ui.Column(ctx.T("booking.admin.reason")),
                    Ui.Column("", false, true),
                ],
                (await store.BlocksAsync(u.Id, ct)).Select(x => Ui.Row(
                    B.Iso(x.From),
                    B.Iso(x.To),
                    B.Num(x.To.DayNumber - x.From.DayNumber),
                    x.Source == "manual" || x.Reason.Length > 0 ? x.Reason
                        : ctx.T("booking.admin.src" + x.Source),
                    x.Source == "manual"
                        ? Ui.Form(Ui.Hidden("id", B.Num(x.Id)),
                                  Ui.Submit(ctx.T("booking.admin.remove"), UiButtonKind.Ghost, "action", "unblock", ctx.T("booking.admin.confirmRemoveBlock")))
                        : ""
                )),
                empty: ctx.T("booking.admin.noBlocks")),
            Ui.Form(Ui.Grid(160,
                Ui.Input("from", ctx.T("booking.admin.from"), type: UiInputType.Date),
                Ui.Input("to", ctx.T("booking.admin.toFree"), type: UiInputType.Date),
                Ui.Input("reason", ctx.T("booking.admin.reason"))),
                Ui.FormActions(Ui.Submit(ctx.T("booking.admin.block"), UiButtonKind.Subtle, "action", "block", icon: "ti-lock")))));

        // The property select only appears when there is more than one property. Otherwise a
        // hidden field carries the single id, so the save path always receives a property_id.
        var form = Ui.Form(
            Ui.Grid(220,
                Ui.Input("name", ctx.T("booking.admin.name"), u?.Name ?? "") with
                { Help = ctx.T("booking.admin.unitNameHelp") },
                houses.Count > 1
                    ? (UiNode)Ui.Select("property_id", ctx.T("booking.admin.property"), B.Num(houseId),
                        houses.Select(h => Ui.Option(B.Num(h.Id), h.Name)).ToArray())
                    : Ui.Hidden("property_id", B.Num(houseId)),
                Ui.Input("slug", ctx.T("booking.admin.slug"), u?.Slug ?? "") with { Help = ctx.T("booking.admin.slugHelp") }),
            Ui.Image("image", ctx.T("booking.admin.image"), u?.Image ?? ""),
            Ui.TextArea("description", ctx.T("booking.admin.description"), u?.Description ?? "", rows: 5),
            Ui.Grid(160,
                Ui.Input("bedrooms", ctx.T("booking.admin.bedrooms"), B.Num(u?.Bedrooms ?? 1), type: UiInputType.Number),
                Ui.Input("guests_std", ctx.T("booking.admin.guestsStd"), B.Num(u?.GuestsStd ?? 2), type: UiInputType.Number),
                Ui.Input("guests_max", ctx.T("booking.admin.guestsMax"), B.Num(u?.GuestsMax ?? 4), type: UiInputType.Number),
                Ui.Input("buffer_days", ctx.T("booking.admin.bufferDays"), B.Num(u?.BufferDays ?? 0), type: UiInputType.Number) with
                    { Help = ctx.T("booking.admin.bufferDaysHelp") },
                Ui.Input("sort", ctx.T("booking.admin.sort"), B.Num(u?.Sort ?? 0), type: UiInputType.Number)),
            // Grundpreis je Nacht — Saisonpreise unter „Preise“, Endreinigung unter „Gebühren“.
            Ui.Heading(ctx.T("booking.admin.basePriceHeading"), 3),
            Ui.Grid(160,
                Ui.Input("base_price", ctx.T("booking.admin.pricePerNight", B.Symbol(cur)), u is null ? "" : B.MoneyField(u.BasePrice)),
                Ui.Input("base_min_nights", ctx.T("booking.admin.minNights"), B.Num(u?.BaseMinNights ?? 1), type: UiInputType.Number),
                Ui.Input("extra_person", ctx.T("booking.admin.extraPersonNight", B.Symbol(cur)), u is null ? "" : B.MoneyField(u.ExtraPerson))),
            // Aus vorhandenen Einheiten vermietbar. Einheiten, die ihrerseits schon
            // welche nennen, fallen weg — sonst entstünden Ketten und Kreise für den Kalender.
            choices.Count == 0
                ? null
                : Ui.Stack(Ui.Heading(ctx.T("booking.admin.consistsOf"), 3),
                    Ui.Grid(220, choices.Select(o => Ui.Checkbox("contains_" + o.Id, o.Name,
                        u?.Contains.Contains(o.Id) ?? false)).ToArray())),
            Ui.Heading(ctx.T("booking.admin.arrivalCleaning"), 3),
            Ui.TextArea("access_info", ctx.T("booking.admin.access"), u?.AccessInfo ?? "", rows: 3) with
                { Help = ctx.T("booking.admin.accessHelp") },
            Ui.Input("wifi", ctx.T("booking.admin.wifi"), u?.Wifi ?? ""),
            Ui.TextArea("checklist", ctx.T("booking.admin.checklist"), u?.Checklist ?? "", rows: 4),
            Ui.Checkbox("active", ctx.T("booking.admin.active"), u?.Active ?? true),
            Ui.FormActions(
                Ui.Submit(ctx.T("booking.admin.save")),
                u is null ? null : Ui.Submit(ctx.T("booking.admin.delete"), UiButtonKind.Danger, "action", "delete", ctx.T("booking.admin.confirmDeleteUnit"))));

        // The block card, which is null for a new unit, sits below the main form card.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: u?.Name ?? ctx.T("booking.admin.newUnit"),
                actions: Ui.Button(ctx.T("booking.admin.allUnits"), Root + "units", UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Card(form),
            below), u?.Name ?? ctx.T("booking.admin.newUnit"));
    }

    /// <summary>
    /// Preis prüfen: Einheit, Zeitraum und Personen ergeben, ob der Zeitraum frei ist, was nicht passt
    /// und die Rechnung, die der Gast bekäme.
    /// </summary>
    private static async Task<PluginResult> CheckAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        if ((await store.PropertiesAsync(ct)).Count == 0) return NoHouse(ctx, ctx.T("booking.admin.navCheck"));
        var units = await store.UnitsAsync(ct);
        var f = ctx.Request;
        var (unit, from, to, cur) = (units.FirstOrDefault(u => B.Num(u.Id) == f.F("unit")), B.Day(f.F("from")), B.Day(f.F("to")), Cur(ctx));
        UiNode? result = null;
        if (f.IsPost)
        {
            var quote = unit is null || from is null || to is null ? null
                : await store.QuoteAsync(unit.Id, new Stay(from.Value, to.Value, Int(f.F("adults"), 2, 1, 50), Int(f.F("children"), 0, 0, 50)), cur, ct, ctx.T);
            var free = quote is not null && await store.IsFreeAsync(unit!, from!.Value, to!.Value, ct);
            result = unit is null ? Ui.Empty(ctx.T("booking.admin.chooseUnit"))
                : from is null || to is null ? Ui.Empty(ctx.T("booking.err.datesNeeded"))
                : quote is null ? Ui.Empty(ctx.T("booking.admin.unitNotBookable"))
                : Ui.Card(unit.Name,
                    Ui.Inline(Ui.Badge(ctx.T(free ? "booking.admin.free" : "booking.admin.taken"), free ? UiTone.Success : UiTone.Danger),
                        quote.Ok ? null : Ui.Badge(ctx.T("booking.admin.doesNotFit"), UiTone.Warning)),
                    Ui.Stack([.. quote.Problems.Select(p => Ui.Text(p, UiTone.Warning))]),
                    Ui.Table([Ui.Column(ctx.T("booking.admin.colItem")), Ui.Column(ctx.T("booking.admin.calculation")), Ui.Column(ctx.T("booking.admin.amount"), numeric: true)],
                        [.. quote.Lines.Select(l => Ui.Row(l.Text, l.Detail, B.Money(l.Amount, cur))), Ui.Row(ctx.T("booking.admin.total"), "", B.Money(quote.Total, cur))]));
        }
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.admin.navCheck")),
            Ui.Card(Ui.Form(
                Ui.Grid(160,
                    Ui.Select("unit", ctx.T("booking.admin.unit"), f.F("unit"),
                        [Ui.Option("", ctx.T("booking.admin.chooseUnit")), .. units.Where(u => u.Active).Select(u => Ui.Option(B.Num(u.Id), u.Name))]),
                    Ui.Input("from", ctx.T("booking.admin.arrival"), f.F("from"), UiInputType.Date),
                    Ui.Input("to", ctx.T("booking.admin.departure"), f.F("to"), UiInputType.Date),
                    Ui.Input("adults", ctx.T("booking.admin.adults"), f.F("adults") is { Length: > 0 } a ? a : "2", UiInputType.Number),
                    Ui.Input("children", ctx.T("booking.admin.children"), f.F("children") is { Length: > 0 } c ? c : "0", UiInputType.Number)),
                Ui.FormActions(Ui.Submit(ctx.T("booking.admin.calculate"), icon: "ti-calculator")))),
            result), ctx.T("booking.admin.navCheck"));
    }
}
