/*
 * Season and fee admin pages for one chosen property, plus the option lists the property and
 * season forms use. The list pages choose the property through Chosen and the `objekt` query
 * value, and show tabs when there are several. The edit pages take the property from the stored
 * season or fee, and fall back to Chosen only for new ones. Saving a season writes the season row
 * first and then one rate per unit of that property, using fields named with the unit id as
 * suffix. Fees store a unit id where 0 means every unit of the property.
 */
using System.Globalization;

namespace NorreRo.Plugin.Booking;

public static partial class BookingAdmin
{
    /// <summary>
    /// Lists the seasons of the chosen property with their lowest nightly price. It also handles
    /// the "copy" action, which carries a year's seasons into the next year.
    /// </summary>
    private static async Task<PluginResult> SeasonsAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        // Chosen returns null only when there are no properties at all, which leads to the NoHouse
        // page.
        var house = Chosen(ctx, houses);
        if (house is null) return NoHouse(ctx, ctx.T("booking.admin.seasons"));

        // „Vorjahr übernehmen“: die Saisons eines Jahres ins Folgejahr kopieren.
        if (ctx.Request.IsPost && ctx.Request.Action == "copy" && int.TryParse(ctx.Request.F("year"), out var year))
        {
            // The returned count drives the message. For example, with year 2024 and 3 seasons
            // copied, the text gets 3 and 2025, while a count of 0 selects the "nothing to copy"
            // text instead.
            var n = await store.CopySeasonsAsync(house.Id, year, ct);
            return PluginResult.Redirect($"{Root}seasons?objekt={house.Id}",
                n == 0 ? ctx.T("booking.admin.noSeasonToCopy", year)
                       : ctx.T("booking.admin.seasonsCopied", n, year + 1));
        }

        var seasons = await store.SeasonsAsync(house.Id, ct);
        // Rates are loaded only for this property's units, so the price column cannot pick up
        // prices of another property.
        var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == house.Id).ToList();
        var rates = await store.RatesAsync(units.Select(u => u.Id), ct);
        var cur = Cur(ctx);
        // The distinct, sorted start years fill the copy select, and the latest year is
        // preselected.
        var years = seasons.Select(x => x.From.Year).Distinct().OrderBy(y => y).ToList();

        // Zwei Spalten, die es in jeder Preisliste gibt: WAS eine Saison kostet
        // und WANN sie gilt.
        var list = Ui.Table(
            new[]
            {
                Ui.Column(ctx.T("booking.admin.season")),
                Ui.Column(ctx.T("booking.admin.colPeriod")),
                Ui.Column(ctx.T("booking.admin.rank"), numeric: true),
                Ui.Column(ctx.T("booking.admin.colPricePerNight"), numeric: true),
            },
            seasons.Select(s =>
            {
                // The price column shows the lowest positive rate, so units left at 0 are ignored.
                // When there are no rates at all, All on the empty list is true and "–" is shown,
                // so Min is never called on an empty sequence.
                var prices = rates.Where(r => r.SeasonId == s.Id).Select(r => r.Price).ToList();
                return Ui.RowFor(s.Name,
                    Ui.Link(s.Name, Root + "seasons/" + s.Id + "?objekt=" + house.Id),
                    B.Iso(s.From) + " → " + B.Iso(s.To),
                    B.Num(s.Rank),
                    prices.All(x => x == 0) ? "–" : B.Money(prices.Where(x => x > 0).Min(), cur));
            }), empty: ctx.T("booking.admin.noSeason"));

        // The copy card is left out when there are no seasons, because there would be no year to
        // offer.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.admin.seasons")),
            HouseTabs(houses, house, "seasons"),
            list with
            {
                Below = [Ui.Button(ctx.T("booking.admin.newSeason"), Root + "seasons/new?objekt=" + house.Id, icon: "ti-plus")],
            },
            years.Count == 0 ? null : Ui.Card(ctx.T("booking.admin.copySeasons"), Ui.Form(Ui.Inline(
                Ui.Select("year", ctx.T("booking.admin.year"), B.Num(years[^1]),
                    years.Select(y => Ui.Option(B.Num(y), y + " → " + (y + 1))).ToArray()),
                Ui.Submit(ctx.T("booking.admin.copy"), UiButtonKind.Subtle, "action", "copy", icon: "ti-copy"))))
        ), ctx.T("booking.admin.seasons"));
    }

    /// <summary>
    /// Saison mit Deep-Link:
    /// <c>/admin/p/booking/seasons/&lt;id&gt;</c> bzw.
    /// <c>/admin/p/booking/seasons/new?objekt=&lt;hausId&gt;</c>.
    /// </summary>
    private static async Task<PluginResult> SeasonAsync(IPluginContext ctx, CancellationToken ct)
    {
        // For an existing season, the property comes from the season's own PropertyId. If that
        // property no longer exists, NoHouse is shown.
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        var isNew = IsNew(ctx);
        var s = isNew ? null : await store.SeasonAsync(Id(ctx), ct);
        if (!isNew && s is null) return PluginResult.NotFound();

        var house = s is not null ? houses.FirstOrDefault(p => p.Id == s.PropertyId) : Chosen(ctx, houses);
        if (house is null) return NoHouse(ctx, ctx.T("booking.admin.season"));

        var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == house.Id).ToList();
        // Error redirects return to the season's own page, or for a new one to "new" with the same
        // objekt, so the property stays selected.
        var back = Root + "seasons/" + (s?.Id.ToString(CultureInfo.InvariantCulture) ?? "new?objekt=" + house.Id);

        if (ctx.Request.IsPost)
        {
            // Only an existing season can be deleted. A "delete" posted on "new" is treated as a
            // save.
            if (s is not null && ctx.Request.Action == "delete")
            {
                await store.DeleteSeasonAsync(s.Id, ct);
                return PluginResult.Redirect(Root + "seasons?objekt=" + house.Id, ctx.T("booking.admin.seasonDeleted"));
            }

            // The name, clipped to 80 characters, and both dates are required. If any of them is
            // missing, the form comes back with an error.
            var seasonName = B.Clip(ctx.Request.F("name"), 80);
            if (seasonName.Length == 0 || B.Day(ctx.Request.F("from")) is not { } from || B.Day(ctx.Request.F("to")) is not { } to)
                return PluginResult.Redirect(back, ctx.T("booking.admin.seasonFieldsNeeded"), error: true);
            // Vertauschte Daten werden gedreht statt abgelehnt.
            if (to < from) (from, to) = (to, from);

            // rank defaults to 1 and is clamped to 0 through 99. The color keeps at most 7
            // characters, the length of a "#rrggbb" value.
            var data = new Dictionary<string, object?>
            {
                ["property_id"] = house.Id,
                ["name"] = seasonName,
                ["from_day"] = B.Iso(from),
                ["to_day"] = B.Iso(to),
                ["rank"] = Int(ctx.Request.F("rank"), 1, 0, 99),
                ["color"] = B.Clip(ctx.Request.F("color"), 7),
            };
            // The season must exist before its rates can be written, because SetRateAsync needs
            // the season id that the insert returns.
            var id = s?.Id ?? await store.Seasons.InsertAsync(data, ct);
            if (s is not null)
                await store.Seasons.UpdateAsync(s.Id, data, ct);

            // One rate per unit of this property. The price is passed as parsed, so it is null
            // when empty. Minimum nights are kept within 1 to 60. Arrival days are split on commas
            // with non-numbers as 0, so "6,7" becomes 6 and 7. The week price and surcharge fall
            // back to 0.
            foreach (var u in units)
                await store.SetRateAsync(u.Id, id, B.ParseMoney(ctx.Request.F("price_" + u.Id)),
                    Int(ctx.Request.F("min_" + u.Id), 1, 1, 60),
                    ctx.Request.F("days_" + u.Id).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var n) ? n : 0),
                    B.ParseMoney(ctx.Request.F("week_" + u.Id)) ?? 0,
                    B.ParseMoney(ctx.Request.F("extra_" + u.Id)) ?? 0, ct);
            // The redirect needs no objekt value, because the season page finds the property
            // through the saved season.
            return PluginResult.Redirect($"{Root}seasons/{id}", ctx.T("booking.admin.saved"));
        }

        // A new season has no rates yet, so its inputs start empty rather than showing another
        // season's prices.
        var rates = s is null ? new List<Rate>() : await store.RatesAsync(units.Select(u => u.Id), ct);
        var cur = B.Symbol(Cur(ctx));

        // Preis, Mindestnächte, Anreisetage, Wochenpreis und Aufschlag je Einheit.
        UiNode UnitPrices(Unit u)
        {
            // Looks up this unit's rate for the current season. When there is none, the fields
            // fall back to an empty price, 1 minimum night and 0 for the money fields.
            var rate = rates.FirstOrDefault(x => x.UnitId == u.Id && x.SeasonId == s?.Id);
            // The arrival days are joined back into the same comma form the select uses. A stored
            // set that matches no entry in ArrivalChoices preselects "", the first option.
            var days = rate is null ? "" : string.Join(",", rate.ArrivalDays);
            return Ui.Stack(
                Ui.Heading(u.Name, 4),
                Ui.Grid(160,
                    Ui.Input("price_" + u.Id, ctx.T("booking.admin.pricePerNight", cur), rate is null ? "" : B.MoneyField(rate.Price)),
                    Ui.Input("min_" + u.Id, ctx.T("booking.admin.minNights"), B.Num(rate?.MinNights ?? 1), type: UiInputType.Number),
                    Ui.Select("days_" + u.Id, ctx.T("booking.admin.arrivalDays"),
                        ArrivalChoices.Any(c => c.Value == days) ? days : "",
                        ArrivalChoices.Select(c => Ui.Option(c.Value, ctx.T(c.Label))).ToArray()),
                    Ui.Input("week_" + u.Id, ctx.T("booking.admin.rateWeek", cur), B.MoneyField(rate?.WeekPrice ?? 0)),
                    Ui.Input("extra_" + u.Id, ctx.T("booking.admin.ratePerson", cur), B.MoneyField(rate?.ExtraPerson ?? 0))));
        }

        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(house.Name, s?.Name ?? ctx.T("booking.admin.newSeason"),
                Ui.Button(ctx.T("booking.admin.allSeasons"), Root + "seasons?objekt=" + house.Id, UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Card(Ui.Form(
                Ui.Grid(180,
                    Ui.Input("name", ctx.T("booking.admin.name"), s?.Name ?? "") with
                    { Help = ctx.T("booking.admin.seasonNameHelp") },
                    Ui.Input("from", ctx.T("booking.admin.firstNight"), s is null ? "" : B.Iso(s.From), type: UiInputType.Date),
                    Ui.Input("to", ctx.T("booking.admin.lastNight"), s is null ? "" : B.Iso(s.To), type: UiInputType.Date),
                    Ui.Input("rank", ctx.T("booking.admin.rank"), B.Num(s?.Rank ?? 1), type: UiInputType.Number) with
                        { Help = ctx.T("booking.admin.rankHelp") },
                    Ui.Input("color", ctx.T("booking.admin.color"), s?.Color ?? "#2563eb", type: UiInputType.Color)),
                units.Count != 0
                    ? (UiNode)Ui.Heading(ctx.T("booking.admin.pricesPerUnit"), 3)
                    : Ui.Empty(ctx.T("booking.admin.noUnitInHouse")),
                Ui.Stack(units.Select(UnitPrices).ToArray()),
                Ui.FormActions(
                    Ui.Submit(ctx.T("booking.admin.save")),
                    s is null ? null : Ui.Submit(ctx.T("booking.admin.delete"), UiButtonKind.Danger, "action", "delete", ctx.T("booking.admin.confirmDeleteSeason")))))),
            s?.Name ?? ctx.T("booking.admin.newSeason"));
    }

    /// <summary>
    /// Lists the fees of the chosen property. Unit names are looked up across all units, and a fee
    /// whose unit is gone shows "–".
    /// </summary>
    private static async Task<PluginResult> FeesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        var house = Chosen(ctx, houses);
        if (house is null) return NoHouse(ctx, ctx.T("booking.admin.fees"));

        // The kind column checks Optional before TouristTax, so a fee marked as both is listed as
        // optional.
        var fees = await store.FeesAsync(house.Id, ct);
        var units = await store.UnitsAsync(ct);

        var list = Ui.Table(
            new[]
            {
                Ui.Column(ctx.T("booking.admin.fee")),
                Ui.Column(ctx.T("booking.admin.amount"), numeric: true),
                Ui.Column(ctx.T("booking.admin.appliesTo")),
                Ui.Column(ctx.T("booking.admin.colKind")),
            },
            fees.Select(f => Ui.RowFor(f.Name,
                Ui.Link(f.Name, Root + "fees/" + f.Id + "?objekt=" + house.Id),
                B.Money(f.Amount, BookingPlugin.Currency(ctx)),
                f.UnitId == 0 ? ctx.T("booking.admin.allUnits")
                    : units.FirstOrDefault(u => u.Id == f.UnitId)?.Name ?? "–",
                f.Optional ? ctx.T("booking.admin.optional")
                    : f.TouristTax ? ctx.T("booking.admin.touristTax")
                    : ctx.T("booking.admin.mandatory"))),
            empty: ctx.T("booking.admin.noFees"));

        // Tabs link back to this same list with objekt set, and the "new" button carries the
        // current property on to the fee form.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(title: ctx.T("booking.admin.fees")),
            HouseTabs(houses, house, "fees"),
            list with
            {
                Below = [Ui.Button(ctx.T("booking.admin.newFee"), Root + "fees/new?objekt=" + house.Id, icon: "ti-plus")],
            }
        ), ctx.T("booking.admin.fees"));
    }

    /// <summary>Gebühr mit Deep-Link: <c>/admin/p/booking/fees/&lt;id&gt;</c> bzw.
    /// <c>/admin/p/booking/fees/new?objekt=&lt;hausId&gt;</c>.</summary>
    private static async Task<PluginResult> FeeAsync(IPluginContext ctx, CancellationToken ct)
    {
        // The fee is first read as a raw row by id. The typed fee is then taken from its
        // property's fee list by matching the id, which is why the property_id stored in the row
        // has to be read first.
        var store = new BookingStore(ctx.Data);
        var houses = await store.PropertiesAsync(ct);
        var isNew = IsNew(ctx);
        var row = isNew ? null : await store.Fees.GetAsync(Id(ctx), ct);
        if (!isNew && row is null) return PluginResult.NotFound();
        // Runs only when a row was found. For "new", row is null, so f stays null.
        var f = row is { } ? (await store.FeesAsync(row.Int("property_id"), ct)).FirstOrDefault(x => x.Id == row.Id) : null;
        // A stored fee keeps the property it belongs to. Only new fees use Chosen.
        var house = f is null ? Chosen(ctx, houses) : houses.FirstOrDefault(p => p.Id == f.PropertyId);
        if (house is null) return NoHouse(ctx, ctx.T("booking.admin.fee"));

        // Only this property's units are offered in the "applies to" select and accepted on save.
        var units = (await store.UnitsAsync(ct)).Where(u => u.PropertyId == house.Id).ToList();
        var backLink = Root + "fees/" + (f?.Id.ToString(CultureInfo.InvariantCulture) ?? "new?objekt=" + house.Id);

        // The POST handles delete first. Otherwise it validates and saves the fee, then redirects
        // to its page.
        if (ctx.Request.IsPost)
        {
            // Delete needs an existing fee. On "new" the action falls through to validation and
            // save.
            if (f is not null && ctx.Request.Action == "delete")
            {
                await store.Fees.DeleteAsync(f.Id, ct);
                return PluginResult.Redirect(Root + "fees?objekt=" + house.Id, ctx.T("booking.admin.feeDeleted"));
            }
            // Geprüft wird der gekürzte Name, und ein Betrag muss lesbar sein.
            var feeName = B.Clip(ctx.Request.F("name"), 120);
            // The amount must parse. A negative amount is stored as 0.
            if (feeName.Length == 0 || B.ParseMoney(ctx.Request.F("amount")) is not { } amount)
                return PluginResult.Redirect(backLink, ctx.T("booking.admin.feeFieldsNeeded"), error: true);

            // A unit_id outside this property becomes 0 (all units). per must be one of the FeePer
            // keys, otherwise it becomes "stay". children accepts only "free", "half" or "full"
            // and otherwise stores "full".
            var data = new Dictionary<string, object?>
            {
                ["property_id"] = house.Id,
                ["unit_id"] = units.FirstOrDefault(u => B.Num(u.Id) == ctx.Request.F("unit_id"))?.Id ?? 0,
                ["name"] = feeName,
                ["amount"] = Math.Max(0, amount),
                ["per"] = FeePer.Keys.Contains(ctx.Request.F("per")) ? ctx.Request.F("per") : "stay",
                ["optional"] = B.Checked(ctx.Request.F("optional")),
                ["tourist_tax"] = B.Checked(ctx.Request.F("tourist_tax")),
                ["children"] = ctx.Request.F("children") is "free" or "half" or "full" ? ctx.Request.F("children") : "full",
                ["sort"] = Int(ctx.Request.F("sort"), 0, -999, 999),
            };
            // As with units and seasons, the insert runs only for a new fee, and an existing one
            // is updated under its own id.
            var id = f?.Id ?? await store.Fees.InsertAsync(data, ct);
            if (f is not null) await store.Fees.UpdateAsync(id, data, ct);
            return PluginResult.Redirect($"{Root}fees/{id}", ctx.T("booking.admin.saved"));
        }

        // The "applies to" select starts with "0" for all units, followed by this property's
        // units. The per options come from the FeePer keys, with the label for each built from its
        // key.
        return PluginResult.Page(Ui.Stack(
            Ui.PageHead(house.Name, f?.Name ?? ctx.T("booking.admin.newFee"),
                Ui.Button(ctx.T("booking.admin.allFees"), Root + "fees?objekt=" + house.Id, UiButtonKind.Subtle, "ti-arrow-left", true)),
            Ui.Card(Ui.Form(
                Ui.Grid(200,
                    Ui.Input("name", ctx.T("booking.admin.name"), f?.Name ?? "") with
                    { Help = ctx.T("booking.admin.feeNameHelp") },
                    Ui.Input("amount", ctx.T("booking.admin.amountCur", B.Symbol(BookingAdmin.Cur(ctx))), f is null ? "" : B.MoneyField(f.Amount)),
                    Ui.Select("per", ctx.T("booking.admin.calculation"), f?.Per ?? "stay",
                        FeePer.Keys.Select(k => Ui.Option(k, FeePer.Label(ctx.T, k))).ToArray()),
                    Ui.Select("unit_id", ctx.T("booking.admin.appliesTo"), B.Num(f?.UnitId ?? 0),
                        [Ui.Option("0", ctx.T("booking.admin.allUnitsLower")), .. units.Select(u => Ui.Option(B.Num(u.Id), u.Name))])),
                Ui.Checkbox("optional", ctx.T("booking.admin.optionalCheck"), f?.Optional ?? false),
                Ui.Checkbox("tourist_tax", ctx.T("booking.admin.touristTaxCheck"), f?.TouristTax ?? false),
                Ui.Select("children", ctx.T("booking.admin.childrenTax"), f?.Children ?? "full",
                    Ui.Option("full", ctx.T("booking.admin.childFull")),
                    Ui.Option("half", ctx.T("booking.admin.childHalf")),
                    Ui.Option("free", ctx.T("booking.admin.childFree"))),
                Ui.Grid(160, Ui.Input("sort", ctx.T("booking.admin.sort"), B.Num(f?.Sort ?? 0), type: UiInputType.Number)),
                Ui.FormActions(
                    Ui.Submit(ctx.T("booking.admin.save")),
                    f is null ? null : Ui.Submit(ctx.T("booking.admin.delete"), UiButtonKind.Danger, "action", "delete", ctx.T("booking.admin.confirmDeleteFee")))))
        ), f?.Name ?? ctx.T("booking.admin.newFee"));
    }

    /// <summary>Ländervorschlag für das Länderfeld am Objekt.</summary>
    internal static readonly (string Code, string Label)[] Countries =
    [
        ("HR", "booking.admin.country.HR"), ("DE", "booking.admin.country.DE"),
        ("AT", "booking.admin.country.AT"), ("IT", "booking.admin.country.IT"),
        ("ES", "booking.admin.country.ES"), ("PT", "booking.admin.country.PT"),
        ("FR", "booking.admin.country.FR"), ("GR", "booking.admin.country.GR"),
        ("SI", "booking.admin.country.SI"), ("ME", "booking.admin.country.ME"),
        ("CH", "booking.admin.country.CH"), ("NL", "booking.admin.country.NL"),
        ("DK", "booking.admin.country.DK"),
    ];

    /// <summary>
    /// Each value is the exact string the season form posts and compares against: a stored set of
    /// arrival days is only recognised when it joins to one of these values, and "" stands for any
    /// day. The label is a translation key.
    /// </summary>
    internal static readonly (string Value, string Label)[] ArrivalChoices =
    [
        ("", "booking.admin.arrAny"),
        ("6", "booking.admin.arrSat"),
        ("7", "booking.admin.arrSun"),
        ("6,7", "booking.admin.arrSatSun"),
        ("5", "booking.admin.arrFri"),
        ("1", "booking.admin.arrMon"),
        ("5,6,7", "booking.admin.arrFriSun"),
    ];
}
