/*
 * Maps the booking tables to typed records and back. Declare builds the schema. The small mappers
 * P, U, S, R, F and Bl turn rows into values with clamped defaults, and the async readers query
 * through the injected IPluginData. Occupancy is one nights row per unit and day, with a unique
 * index on that pair. The readers and the writer share NightsIn, so both see occupancy through the
 * same half-open query. HoldAsync is the single writer of nights: inside one transaction it writes
 * the __lock meta row, checks the buffered window, creates the owner through a callback and then
 * inserts the nights.
 */
using System.Globalization;
using NorreRo.Plugin;
using NorreRo.Plugin.Booking;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// <para>
/// Beherbergung. Die harte Grenze ist die Nacht: eine Zeile in <see cref="TNights"/> belegt eine Einheit
/// an einem Tag, der Unique-Index trägt das Modell - die doppelte Buchung ist per Konstruktion
/// unmöglich, ganz gleich welcher Weg sie versucht. Die Pufferzeit zwischen zwei Aufenthalten lebt nur
/// in der Verfügbarkeit, nie auf einer Zeile. Alles oberhalb der Nacht - Preis, Rabatt, Steuer - ist
/// reines Rechnen in <see cref="Pricing"/>. Hier bleibt, was lesen und schreiben heißt.
/// </para>
/// </summary>
public sealed class BookingStore
{
    /// <summary>
    /// Shared data access. Every table handle is fetched from it on demand by T, so the store keeps
    /// no other state.
    /// </summary>
    private readonly IPluginData data;

    public BookingStore(IPluginData data)
    {
        this.data = data;
    }

    /// <summary>Anlage.</summary>
    public const string TProperties = "properties";

    /// <summary>Eine Einheit. <c>contains</c> listet die Einheiten, deren Nächte mitbelegt werden,
    /// wenn sie selbst vermietet wird.</summary>
    public const string TUnits = "units";

    /// <summary>Saisons einer Anlage.</summary>
    public const string TSeasons = "seasons";

    /// <summary>Tagespreis einer Einheit in einer Saison.</summary>
    public const string TRates = "rates";

    /// <summary>Zuschläge einer Anlage; <c>per</c> bestimmt die Bezugsgröße, <c>optional</c> ob der Gast
    /// sie dazubucht, <c>tourist_tax</c> ob es sich um die Kurtaxe handelt.</summary>
    public const string TFees = "fees";

    /// <summary>Belegte Nacht - Einheit x Tag, die harte Grenze.</summary>
    public const string TNights = "nights";

    /// <summary>Extern belegt oder gesperrt. Aus einer iCal-Quelle (<c>source="feed:&lt;id&gt;"</c>)
    /// oder von Hand.</summary>
    public const string TBlocks = "blocks";

    /// <summary>Reservierung.</summary>
    public const string TBookings = "bookings";

    /// <summary>Reisende einer Buchung mit ihren Personendaten.</summary>
    public const string TTravellers = "travellers";

    /// <summary>Aufgaben je Einheit und Tag, mit Zuweisung und Erledigt-Zeitpunkt.</summary>
    public const string TTasks = "tasks";

    /// <summary>Zugangsschlüssel eines Gastes zu seiner Buchung.</summary>
    public const string TKeys = "keys";

    /// <summary>Zahlungen zu einer Buchung.</summary>
    public const string TPayments = "payments";

    /// <summary>Externe Kalender (iCal-Quellen) einer Einheit.</summary>
    public const string TFeeds = "feeds";

    /// <summary>Nur der Host sieht, dass eine Einheit bei Rentlio hängt und auf welcher.</summary>
    public const string TRentlioMap = "rentlio_map";

    /// <summary>Flüchtiges - Merker und Sperren.</summary>
    public const string TMeta = "meta";

    /// <summary>Gäste, eindeutig über die E-Mail.</summary>
    public const string TGuests = "guests";

    /// <summary>Zähler fortlaufender Folgen (Buchungsnummern).</summary>
    public const string TSequences = "sequences";

    /// <summary>Aufenthalte, die eine andere Instanz gemeldet hat: eine Zeile je Aufenthalt,
    /// eindeutig über Site und fremde Buchungs-ID ("ref").</summary>
    public const string TRemoteStays = "remote_stays";

    // ---------- Schema ----------

    /// <summary>
    /// Die Tabellen. Fehlt einer älteren Datei ein Feld, greift sein Standard.
    /// </summary>
    public static void Declare(IDataBuilder b)
    {
        // A row from an older file that lacks a column reads as the declared default, and the
        // mappers below clamp some of these further. The unique slug index is what FreeSlugAsync
        // probes against.
        b.Table(TProperties, t => t
            .Text("name", required: true). Text("slug", required: true). Text("address"). Text("country")
            .Text("check_in"). Text("check_out").Text("description").Int("sort", @default: "0")
            .Text("directions").Text("house_rules").Text("checkout_info")
            .UniqueIndex("slug"));

        // contains is a comma list of unit ids parsed by Ids, and buffer_days feeds Needed and
        // TakenDaysAsync. The slug index is unique across all units, not per property.
        b.Table(TUnits, t => t
            .Int("property_id", required: true).Text("name", required: true). Text("slug", required: true)
            .Text("description").Text("image").Int("bedrooms", @default: "0")
            .Int("guests_std", @default: "2"). Int("guests_max", @default: "2")
            .Text("contains").Int("buffer_days", @default: "0")
            .Int("base_price", @default: "0"). Int("base_min_nights", @default: "1"). Int("extra_person", @default: "0")
            .Int("sort", @default: "0"). Bool("active", @default: "1"). Text("ical_token")
            .Text("access_info").Text("wifi").Text("checklist")
            .UniqueIndex("slug"). Index("property_id"));

        // from_day and to_day are stored as text. A row where either value gives null from B.Day
        // is dropped by S instead of failing the read.
        b.Table(TSeasons, t => t
            .Int("property_id", required: true).Text("name", required: true)
            .Text("from_day", required: true). Text("to_day", required: true)
            .Int("rank", @default: "1"). Text("color")
            .Index("property_id"));

        // The unique pair (unit_id, season_id) allows at most one rate cell per unit and season.
        // SetRateAsync relies on this when it looks up a cell before inserting or updating.
        b.Table(TRates, t => t
            .Int("unit_id", required: true). Int("season_id", required: true)
            .Int("price", @default: "0"). Int("min_nights", @default: "1")
            .Text("arrival_days"). Int("week_price", @default: "0"). Int("extra_person", @default: "0")
            .UniqueIndex("unit_id", "season_id")
            .Index("season_id"));

        b.Table(TFees, t => t
            .Int("property_id", required: true). Int("unit_id", @default: "0")
            .Text("name", required: true). Int("amount", @default: "0")
            .Text("per", required: true)
            .Bool("optional", @default: "0"). Bool("tourist_tax", @default: "0")
            .Text("children")
            .Int("sort", @default: "0")
            .Index("property_id"));

        // The unique pair (unit_id, night) makes a second row for the same unit and day fail at
        // insert time. HoldAsync turns that failure into booking.err.takenJustNow. booking_id or
        // block_id names the owner, and origin names the unit that was held.
        b.Table(TNights, t => t
            .Int("unit_id", required: true). Text("night", required: true)
            .Int("booking_id", @default: "0"). Int("block_id", @default: "0")
            .Int("origin", @default: "0")
            .UniqueIndex("unit_id", "night")   // DIE Harte
            .Index("booking_id").Index("block_id"));

        // RemoveBlockAsync reads source: a value of the form feed:<id> points at a feeds row whose
        // hash it clears.
        b.Table(TBlocks, t => t
            .Int("unit_id", required: true). Text("from_day", required: true). Text("to_day", required: true)
            .Text("reason"). Text("source").Text("uid"). Text("conflict")
            .Timestamp("created")
            .Text("kind")
            .Text("link")
            .Index("unit_id").Index("source"));

        // export_token is unique, so one token identifies exactly one feed.
        b.Table(TFeeds, t => t
            .Int("unit_id", required: true)
            .Text("name", required: true). Text("url")
            .Text("export_token", required: true)
            .Timestamp("last_run"). Timestamp("last_ok"). Text("last_error")
            .Int("events", @default: "0"). Text("conflicts").Timestamp("created")
            .Text("hash")
            .Timestamp("last_change")
            .Timestamp("empty_since")
            .UniqueIndex("export_token")
            .Index("unit_id"));

        // Availability is decided by nights rows, not by the arrival and departure text here.
        b.Table(TBookings, t => t
            .Text("number")
            .Int("unit_id", required: true). Int("guest_id", @default: "0")
            .Text("arrival", required: true). Text("departure", required: true)
            .Int("adults", @default: "1"). Int("children", @default: "0"). Text("extras")
            .Text("status", required: true). Text("source")
            .Json("quote")
            .Int("total", @default: "0")
            .Text("name").Text("email"). Text("phone"). Text("message").Text("host_note")
            .Text("locale")
            .Timestamp("hold_until"). Timestamp("offer_until")
            .Timestamp("confirmed_at"). Timestamp("reminded_deposit"). Timestamp("reminded_rest")
            .Timestamp("checkin_at")
            .Text("arrival_time"). Text("travel")         // Ankunft + Verkehrsmittel
            .Text("mails")
            .Timestamp("created"). Timestamp("updated")
            .Json("history")
            .Text("ext_ref")                              // Fremd-Buchungsnummer
            .Text("ext_channel")
            .Text("conflict")
            .Index("unit_id").Index("status").Index("arrival").Index("guest_id")
            .Index("ext_ref").Index("email").Index("updated"));

        // email is unique, so one guest row exists per address.
        b.Table(TGuests, t => t
            .Text("name"). Text("email", required: true). Text("phone"). Text("country")
            .Text("locale"). Text("note")
            .Json("checkin")
            .Json("stamps")
            .Timestamp("created").Timestamp("updated")
            .UniqueIndex("email")
            .Index("updated"));

        // The unique pair (site, ref) keeps one row per reported stay. A second insert for the
        // same site and ref collides with the existing row.
        b.Table(TRemoteStays, t => t
            .Text("site", required: true). Text("site_name")
            .Text("ref", required: true)             // die fremde Buchungs-ID
            .Text("email"). Text("name"). Text("number")
            .Text("property"). Text("unit")
            .Text("arrival"). Text("departure"). Text("status")
            .Int("total", @default: "0")
            .Text("currency")
            .Timestamp("updated")
            .Text("phone")
            .Int("adults", @default: "0"). Int("children", @default: "0")
            .Text("message")
            .Text("hold_until"). Text("offer_until")
            .Text("created"). Text("origin")
            .UniqueIndex("site", "ref").Index("email"));

        // Rows are tied to a booking by booking_id, and idx is a plain integer that defaults to 0.
        b.Table(TTravellers, t => t
            .Int("booking_id", required: true). Int("idx", @default: "0")
            .Text("first"). Text("last")
            .Text("gender")
            .Text("born")
            .Text("birthplace"). Text("nationality")
            .Text("doc_type")                            // pass|id|drivers_license|other
            .Text("doc_no")
            .Text("street"). Text("zip")
            .Text("city"). Text("res_country")
            .Timestamp("created")
            .Index("booking_id"));

        // The unique pair allows at most one task row per unit and day.
        b.Table(TTasks, t => t
            .Int("unit_id", required: true). Text("day", required: true)
            .Text("assignee"). Timestamp("done_at"). Text("done_by"). Text("note")
            .UniqueIndex("unit_id", "day"));

        // Only a hash is stored for a key. Because it is unique, one hash leads to exactly one
        // booking row.
        b.Table(TKeys, t => t
            .Int("booking_id", required: true)
            .Text("hash", required: true)
            .Timestamp("created").Text("via")
            .UniqueIndex("hash")
            .Index("booking_id"));

        // amount is required and, per its note, counted in cents.
        b.Table(TPayments, t => t
            .Int("booking_id", required: true)
            .Int("amount", required: true)               // Cent
            .Text("day", required: true)
            .Text("method")
            .Text("note")
            .Timestamp("created")
            .Index("booking_id"));

        // The unique index keeps one counter row per name.
        b.Table(TSequences, t => t
            .Text("name", required: true)
            .Int("value", @default: "0")
            .UniqueIndex("name"));

        // Both indexes are unique, so the mapping is one to one in each direction.
        b.Table(TRentlioMap, t => t
            .Int("unit_id", required: true)    // Einheit -> Rentlio-Typ
            .Int("type_id", required: true)
            .Text("type_name")
            .Int("property_id", @default: "0")
            .Text("property_name")
            .Text("closed")
            .Timestamp("pushed_at")            // letzter Erfolg
            .Text("push_error")                // letzter Fehler - "" , wenn alles stimmt
            .Timestamp("created")
            .UniqueIndex("unit_id")            // eine Einheit, ein Typ
            .UniqueIndex("type_id"));          // ein Typ trägt nicht zwei Einheiten

        // Key-value rows, unique by name. HoldAsync writes the __lock row here.
        b.Table(TMeta, t => t.Text("name", required: true).Text("value").UniqueIndex("name"));
    }

    /// <summary>
    /// Resolves the table from the injected data on every call. Code running in a transaction uses
    /// tx.Table instead, so its reads and writes stay inside it.
    /// </summary>
    private IDataTable T(string name) { return data.Table(name); }

    /// <summary>Kommaliste sauber: alles, was sich nicht lesen lässt, wird verworfen.</summary>
    private static IReadOnlyList<long> Ids(string csv)
    {
        // A token that fails to parse becomes 0 and is filtered out along with non-positive
        // values, and duplicates are dropped. With NumberStyles.None a token carrying a space or
        // sign fails, so "3,x,3, 5,0" yields only 3.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0L)
            .Where(v => v > 0).Distinct().ToList();
    }

    /// <summary>Anreisetage wie <see cref="Ids"/> - verworfen wird, was kein Wochentag ist.</summary>
    private static IReadOnlyList<int> Days(string csv)
    {
        // Uses the same parsing, kept to 1 through 7 and sorted, so "7,1,9,1" becomes 1 and 7.
        return csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
            .Where(d => d >= 1 && d <= 7).Distinct().OrderBy(d => d).ToList();
    }

    private static int I(DataRow r, string c)
    {
        // Narrows the stored long by clamping. An out-of-range value becomes int.MinValue or
        // int.MaxValue rather than wrapping.
        return (int)Math.Clamp(r.Int(c), int.MinValue, int.MaxValue);
    }

    private static Property P(DataRow r)
    {
        return new Property(r.Id, r.Text("name"), r.Text("slug"), r.Text("address"),
            r.Text("country"),
            r.Text("check_in"), r.Text("check_out"), r.Text("description"),
            I(r, "sort"), r.Text("directions"), r.Text("house_rules"), r.Text("checkout_info"));
    }

    private static Unit U(DataRow r)
    {
        // Clamps on read: guests_std, guests_max and base_min_nights are at least 1, and
        // buffer_days is at least 0. A stored 0 or negative in these columns therefore never
        // reaches pricing or availability. contains passes through Ids, so unreadable entries
        // vanish.
        return new Unit(r.Id, r.Int("property_id"), r.Text("name"), r.Text("slug"),
            r.Text("description"), r.Text("image"), I(r, "bedrooms"),
            Math.Max(1, I(r, "guests_std")), Math.Max(1, I(r, "guests_max")),
            Ids(r.Text("contains")), Math.Max(0, I(r, "buffer_days")),
            r.Int("base_price"), Math.Max(1, I(r, "base_min_nights")), r.Int("extra_person"),
            I(r, "sort"), r.Bool("active"),
            r.Text("access_info"),
            r.Text("wifi"), r.Text("checklist"));
    }

    private static Season? S(DataRow r)
    {
        var f = B.Day(r.Text("from_day"));
        var t = B.Day(r.Text("to_day"));
        // Returns null when either bound gives null from B.Day. The list readers drop such rows
        // through OfType.
        return f is null || t is null ? null : new Season(r.Id, r.Int("property_id"), r.Text("name"), f.Value, t.Value, I(r, "rank"), r.Text("color"));
    }

    private static Rate R(DataRow r)
    {
        // min_nights is raised to at least 1 and arrival_days is parsed by Days. price, week_price
        // and extra_person pass through as stored.
        return new Rate(r.Id, r.Int("unit_id"), r.Int("season_id"), r.Int("price"),
            Math.Max(1, I(r, "min_nights")), Days(r.Text("arrival_days")),
            r.Int("week_price"), r.Int("extra_person"));
    }

    private static Fee F(DataRow r)
    {
        // An empty children column falls back to "full".
        return new Fee(r.Id, r.Int("property_id"), r.Int("unit_id"), r.Text("name"),
            r.Int("amount"), r.Text("per"), r.Bool("optional"), r.Bool("tourist_tax"),
            string.IsNullOrEmpty(r.Text("children")) ? "full" : r.Text("children"),
            I(r, "sort"));
    }

    private static Block? Bl(DataRow r)
    {
        var f = B.Day(r.Text("from_day"));
        var t = B.Day(r.Text("to_day"));
        // As with S, a block with an unreadable bound maps to null, and BlocksAsync skips it.
        return f is null || t is null ? null : new Block(r.Id, r.Int("unit_id"), f.Value, t.Value,
            r.Text("reason"), r.Text("source"), r.Text("conflict"), r.Text("kind"), r.Text("link"));
    }

    // ---------- Lesen ----------

    /// <summary>Alle Anlagen, Reihenfolge wie im Backend.</summary>
    public async Task<List<Property>> PropertiesAsync(CancellationToken ct = default)
    {
        // Sorted by sort, with name breaking ties.
        var rows = await T(TProperties).QueryAsync(DataQuery.Everything.OrderBy("sort").OrderBy("name"), ct);
        return rows.Select(P).ToList();
    }

    public async Task<Property?> PropertyAsync(long id, CancellationToken ct = default)
    {
        var r = await T(TProperties).GetAsync(id, ct);
        return r is null ? null : P(r);
    }

    /// <summary>Alle Einheiten, Reihenfolge wie im Backend.</summary>
    public async Task<List<Unit>> UnitsAsync(CancellationToken ct = default)
    {
        var rows = await T(TUnits).QueryAsync(DataQuery.Everything.OrderBy("sort").OrderBy("name"), ct);
        return rows.Select(U).ToList();
    }

    public async Task<Unit?> UnitAsync(long id, CancellationToken ct = default)
    {
        var r = await T(TUnits).GetAsync(id, ct);
        return r is null ? null : U(r);
    }

    public async Task<Unit?> UnitBySlugAsync(string slug, CancellationToken ct = default)
    {
        // Because slug is unique in units, this yields the single match or null.
        var r = await T(TUnits).FindAsync(DataQuery.Everything.Eq("slug", slug), ct);
        return r is null ? null : U(r);
    }

    /// <summary>Neue Buchungen: die Anfragen, die noch auf eine Antwort warten (das Badge im Admin).</summary>
    public Task<List<Booking>> NewAsync(CancellationToken ct = default)
        => BookingFlow.ListAsync(data, [BookingStatus.Request], ct);

    /// <summary>Saisons einer Anlage, früheste zuerst.</summary>
    public async Task<List<Season>> SeasonsAsync(long propertyId, CancellationToken ct = default)
    {
        var rows = await T(TSeasons).QueryAsync(DataQuery.Everything.Eq("property_id", propertyId).OrderBy("from_day"), ct);
        // Ordered by the from_day text. Rows that S rejects are left out rather than failing the
        // whole list.
        return rows.Select(S).OfType<Season>().ToList();
    }

    public async Task<Season?> SeasonAsync(long id, CancellationToken ct = default)
    {
        var r = await T(TSeasons).GetAsync(id, ct);
        return r is null ? null : S(r);
    }

    /// <summary>Preise dieser Einheiten; beliebig viel gefragt, eine Abfrage geliefert.</summary>
    public async Task<List<Rate>> RatesAsync(IEnumerable<long> unitIds, CancellationToken ct = default)
    {
        var ids = unitIds.Distinct().Select(x => (object)x).ToList();
        // Empty input returns an empty list without a query, so In is never built from an empty
        // set.
        if (ids.Count == 0) return new List<Rate>();
        // A single In query over the distinct ids, however many units are asked for.
        var rows = await T(TRates).QueryAsync(DataQuery.Everything.Where("unit_id", DataOp.In, ids), ct);
        return rows.Select(R).ToList();
    }

    /// <summary>Zuschläge einer Anlage.</summary>
    public async Task<List<Fee>> FeesAsync(long propertyId, CancellationToken ct = default)
    {
        var rows = await T(TFees).QueryAsync(DataQuery.Everything.Eq("property_id", propertyId).OrderBy("sort"), ct);
        return rows.Select(F).ToList();
    }

    /// <summary>Sperren einer Einheit, früheste zuerst.</summary>
    public async Task<List<Block>> BlocksAsync(long unitId, CancellationToken ct = default)

    {
        var rows = await T(TBlocks).QueryAsync(DataQuery.Everything.Eq("unit_id", unitId).OrderBy("from_day"), ct);
        return rows.Select(Bl).OfType<Block>().ToList();
    }

    /// <summary>
    /// Belegte Nächte einer Reihe Einheiten im Fenster - die eine Frage hinter der Kollision, von der
    /// Anfrage und vom Reservieren gemeinsam gestellt.
    /// </summary>
    public async Task<List<Night>> NightsAsync(IEnumerable<long> unitIds, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // Delegates to NightsIn with the store's own data. HoldAsync calls NightsIn with its
        // transaction handle, so both paths run the identical query.
        return await NightsIn(data, unitIds, from, to, ct);
    }

    internal static async Task<List<Night>> NightsIn(IPluginData d, IEnumerable<long> unitIds,
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Halboffen: der Abreisetag ist wieder buchbar.
        var ids = unitIds.Distinct().Select(x => (object)x).ToList();
        // No ids, no query.
        if (ids.Count == 0) return new List<Night>();
        // The window is half-open, from inclusive and to exclusive, with both bounds passed
        // through B.Iso. From the 10th to the 14th returns nights 10, 11, 12 and 13.
        var rows = await d.Table(TNights).QueryAsync(DataQuery.Everything
            .Where("unit_id", DataOp.In, ids)
            .Where("night", DataOp.Ge, B.Iso(from))
            .Where("night", DataOp.Lt, B.Iso(to)), ct);
        return rows.Select(r =>
        {
            // Rows whose night text gives null from B.Day are dropped.
            var day = B.Day(r.Text("night"));
            return day is null ? (Night?)null : new Night(r.Int("unit_id"), day.Value,
                r.Int("booking_id"), r.Int("block_id"), r.Int("origin"));
        }).OfType<Night>().ToList();
    }

    /// <summary>
    /// Alle belegten Tage einer Einheit im Fenster - samt der Pufferzeit um jede belegte Nacht herum.
    /// Die Nächte der enthaltenen Einheiten zählen mit (<see cref="Occupies"/>).
    /// </summary>
    public async Task<HashSet<DateOnly>> TakenDaysAsync(Unit unit, IReadOnlyList<Unit> all,
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // A negative BufferDays counts as 0 here.
        var buffer = Math.Max(0, unit.BufferDays);
        // The query is widened by the buffer on both sides. A night just outside from..to can
        // still cast its buffer days inside the window.
        var rows = await NightsAsync(Occupies(unit, all), from.AddDays(-buffer), to.AddDays(buffer), ct);
        var taken = new HashSet<DateOnly>();
        // Each distinct occupied day marks itself plus buffer days on either side, clipped to the
        // half-open window. With buffer 1 and a night on the 10th, days 9, 10 and 11 become taken
        // if they lie in the window. A day occupied in several units counts once.
        foreach (var day in rows.Select(n => n.Day).Distinct())
            for (var k = -buffer; k <= buffer; k++)
            {
                var d = day.AddDays(k);
                if (d >= from && d < to) taken.Add(d);
            }
        return taken;
    }

    /// <summary>Preis eines Aufenthalts für eine aktive Einheit; <c>null</c>, wenn es sie nicht gibt
    /// oder sie inaktiv ist.</summary>
    public async Task<Quote?> QuoteAsync(long unitId, Stay stay, string currency = "EUR",
        CancellationToken ct = default, Tr? tr = null)
    {
        // A missing or inactive unit returns null before any pricing data is loaded.
        var unit = await UnitAsync(unitId, ct);
        if (unit is null || !unit.Active) return null;
        // Seasons of the property, the rates of this one unit and the property's fees are loaded
        // one after another. They are then handed to Pricing.Calculate together with currency and
        // tr.
        return Pricing.Calculate(unit, stay,
            await SeasonsAsync(unit.PropertyId, ct),
            await RatesAsync(new[] { unit.Id }, ct),
            await FeesAsync(unit.PropertyId, ct), currency, tr);
    }

    /// <summary>Welche Einheiten ein Aufenthalt belegt: die Einheit selbst und alle, die sie enthält.</summary>
    public static IReadOnlyList<long> Occupies(Unit unit, IEnumerable<Unit> all)
    {
        // The unit's own id comes first, then its contained ids, without duplicates. A 3-night
        // stay on a unit containing two others therefore writes 9 night rows in HoldAsync.
        return new[] { unit.Id }.Concat(unit.Contains).Distinct().ToList();
    }

    /// <summary>Das Fenster, das frei sein muss: der Aufenthalt, auf beiden Seiten um die Pufferzeit
    /// der Einheit erweitert.</summary>
    public static (DateOnly From, DateOnly To) Needed(Unit unit, DateOnly arrival, DateOnly departure)
    {
        // Example: with buffer 2, arrival on the 10th and departure on the 14th, the window is 8
        // to 16. Read half-open, nights 8 through 15 must be free, leaving two clear nights on
        // each side of the stay.
        return (arrival.AddDays(-unit.BufferDays), departure.AddDays(unit.BufferDays));
    }

    /// <summary>Ist der Aufenthalt samt Pufferzeit für diese Einheit frei?</summary>
    public async Task<bool> IsFreeAsync(Unit unit, DateOnly arrival, DateOnly departure,
        CancellationToken ct = default)
    {
        var (from, to) = Needed(unit, arrival, departure);
        var all = await UnitsAsync(ct);
        // Free means no night row at all in the buffered window for any occupied unit. This read
        // runs outside a transaction; HoldAsync repeats the check inside one.
        return (await NightsAsync(Occupies(unit, all), from, to, ct)).Count == 0;
    }

    // ---------- Schreiben ----------

    /// <summary>
    /// Belegt einen Aufenthalt - der einzige Weg, auf dem die Unique-Harte greift, und die eine Stelle,
    /// die atomar ist. In einer Transaktion wird die Sperre gesetzt, die Kollision samt Pufferzeit
    /// geprüft, der Besitzer (Buchung oder Sperre) angelegt und dann jede Nacht jeder belegten Einheit
    /// geschrieben. Verletzt ein gleichzeitiger Schreiber den Unique-Index, meldet die Methode
    /// „gerade eben vergeben“.
    /// </summary>
    public async Task<long> HoldAsync(Unit unit, DateOnly arrival, DateOnly departure,
        Func<IPluginData, Task<(long BookingId, long BlockId)>> owner, CancellationToken ct = default)
    {
        // The unit list and the occupied ids are resolved before the transaction starts. The
        // transaction then works only on those ids.
        var all = await UnitsAsync(ct);

        var units = Occupies(unit, all);
        try
        {
            return await data.InTransactionAsync(async tx =>
            {
                // Writing the __lock meta row is the first step inside the transaction, before the
                // collision check reads any nights.
                await tx.Table(TMeta).UpdateWhereAsync(DataQuery.Everything.Eq("name", "__lock"),
                    new Dictionary<string, object?> { ["value"] = "" }, ct);

                // The check covers the buffered window, but the inserts below cover only arrival
                // to departure. Buffer days are never written as rows.
                var (from, to) = Needed(unit, arrival, departure);
                var needed = await NightsIn(tx, units, from, to, ct);
                // Any hit aborts the transaction with booking.err.taken. The message carries up to
                // five distinct dates formatted by B.Date, plus an ellipsis when more than five
                // dates collided.
                if (needed.Count > 0)
                {
                    var days = needed.Select(n => n.Day).Distinct().OrderBy(x => x).ToList();
                    var nope = days.Take(5).Select(B.Date);
                    throw new UnavailableException("booking.err.taken", string.Join(", ", nope) + (days.Count > 5 ? " …" : ""));
                }

                // The callback gets the transaction handle. The booking or block row it inserts is
                // therefore rolled back together with the nights if a later insert fails.
                var (bookingId, blockId) = await owner(tx);

                // Writes one row per night in [arrival, departure) and per occupied unit. origin
                // is always the held unit, so rows of contained units carry the parent's id.
                for (var d = arrival; d < departure; d = d.AddDays(1))
                    foreach (var u in units)
                        await tx.Table(TNights).InsertAsync(new Dictionary<string, object?>
                        {
                            ["unit_id"] = u, ["night"] = B.Iso(d),
                            ["booking_id"] = bookingId, ["block_id"] = blockId,
                            ["origin"] = unit.Id
                        }, ct);
                // Returns the booking id when the owner created a booking, otherwise the block id.
                return bookingId > 0 ? bookingId : blockId;
            }, ct);
        }
        catch (UnavailableException) { throw; }

        // Ein gleichzeitiger Schreiber war schneller: die Unique-Harte hat gegriffen.
        catch (Exception e) when (e is not OperationCanceledException
            && e.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
        {
            // UnavailableException is rethrown first, so its own key survives. Any other exception
            // whose message contains UNIQUE, in any case, is read as a lost race on the nights
            // index and reported as booking.err.takenJustNow. Cancellation and all other errors
            // propagate unchanged.
            throw new UnavailableException("booking.err.takenJustNow");
        }
    }

    /// <summary>Legt eine Sperre an; ihre Nächte gehören der Sperre selbst.</summary>
    public Task<long> AddBlockAsync(Unit unit, DateOnly from, DateOnly to, string reason, string source,
        CancellationToken ct = default)
    {
        // Runs through HoldAsync, so a block faces the same collision and buffer check as a
        // booking. The callback reports 0 as booking id, so HoldAsync returns the block id.
        return HoldAsync(unit, from, to, async tx =>
        {
            // reason is passed through B.Clip with 200, and created is set in UTC.
            var blockId = await tx.Table(TBlocks).InsertAsync(new Dictionary<string, object?>
            {
                ["unit_id"] = unit.Id, ["from_day"] = B.Iso(from), ["to_day"] = B.Iso(to),
                ["reason"] = B.Clip(reason, 200), ["source"] = source, ["created"] = DateTime.UtcNow,
            }, ct);
            return (0L, blockId);
        }, ct);
    }

    /// <summary>Nimmt eine Sperre samt ihrer Nächte zurück. Stammt sie aus einer iCal-Quelle, wird deren
    /// Hash geleert, damit der nächste Abruf neu angewendet wird.</summary>
    public async Task RemoveBlockAsync(long id, CancellationToken ct = default)
    {
        await data.InTransactionAsync(async tx =>
        {
            // A missing block yields an empty source. The deletes then match nothing and no feed
            // is touched.
            var r = await tx.Table(TBlocks).GetAsync(id, ct);
            var source = r?.Text("source") ?? "";
            // The nights are removed by block_id first, then the block row, both within the same
            // transaction.
            await tx.Table(TNights).DeleteWhereAsync(DataQuery.Everything.Eq("block_id", id), ct);
            await tx.Table(TBlocks).DeleteAsync(id, ct);
            // For a source such as feed:12, the text after the five-character prefix parses to 12,
            // and that feed's hash is set to empty.
            if (source.StartsWith("feed:", StringComparison.Ordinal) && long.TryParse(source[5..], NumberStyles.None, CultureInfo.InvariantCulture, out var fid))
                await tx.Table(TFeeds).UpdateAsync(fid, new Dictionary<string, object?> { ["hash"] = "" }, ct);
        }, ct);
    }

    // ---------- Stamm ----------

    public IDataTable Properties => T(TProperties);
    /// <summary>
    /// These are raw table handles. Writes made through them skip the clamps that the mappers and
    /// SetRateAsync apply.
    /// </summary>
    public IDataTable Units => T(TUnits);
    public IDataTable Seasons => T(TSeasons);
    public IDataTable Fees => T(TFees);
    public IDataTable Meta => T(TMeta);
    public IDataTable Bookings => T(TBookings); public IDataTable Guests => T(TGuests);

    /// <summary>Schreibt einen Merker in meta; fehlt seine Zeile, wird sie angelegt.</summary>
    public async Task SetMetaAsync(string name, string value, CancellationToken ct = default)
    {
        var hit = await Meta.FindAsync(DataQuery.Everything.Eq("name", name), ct);
        if (hit is null) await Meta.InsertAsync(new Dictionary<string, object?> { ["name"] = name, ["value"] = value }, ct);
        else await Meta.UpdateAsync(hit.Id, new Dictionary<string, object?> { ["value"] = value }, ct);
    }

    /// <summary>
    /// Ein Preis für eine Einheit in einer Saison. Ohne Preis entfällt die Zelle.
    /// </summary>
    public async Task SetRateAsync(long unitId, long seasonId, long? price, int minNights,
        IEnumerable<int> arrivalDays, long weekPrice, long extraPerson, CancellationToken ct = default)
    {
        // The unique (unit_id, season_id) index means at most one cell can match.
        var existing = await T(TRates).FindAsync(
            DataQuery.Everything.Eq("unit_id", unitId).Eq("season_id", seasonId), ct);
        // A null price deletes the existing cell if there is one; otherwise nothing happens.
        if (price is null)
        {
            if (existing != null) await T(TRates).DeleteAsync(existing.Id, ct);
            return;
        }
        // Values are normalised before writing. Negatives become 0, and min_nights is held to 1
        // through 60. Arrival days outside 1 through 7 are dropped, and the rest are deduplicated
        // and sorted, so 5, 1, 9, 5 is stored as "1,5".
        var row = new Dictionary<string, object?>
        {
            ["unit_id"] = unitId, ["season_id"] = seasonId,
            ["price"] = Math.Max(0L, price.Value), ["min_nights"] = Math.Clamp(minNights, 1, 60),
            ["arrival_days"] = string.Join(",", arrivalDays.Where(d => d >= 1 && d <= 7).Distinct().OrderBy(d => d)),
            ["week_price"] = Math.Max(0L, weekPrice), ["extra_person"] = Math.Max(0L, extraPerson)
        };
        if (existing is null) await T(TRates).InsertAsync(row, ct);
        else await T(TRates).UpdateAsync(existing.Id, row, ct);
    }

    /// <summary>
    /// Löscht eine Saison samt ihrer Preise. Buchungen bleiben unberührt.
    /// </summary>
    public async Task DeleteSeasonAsync(long id, CancellationToken ct = default)
    {
        await data.InTransactionAsync(async tx =>
        {
            // The season's rates go first, then the season itself, inside one transaction. Nights
            // and bookings are not touched.
            await tx.Table(TRates).DeleteWhereAsync(DataQuery.Everything.Eq("season_id", id), ct);
            await tx.Table(TSeasons).DeleteAsync(id, ct);
        }, ct);
    }

    /// <summary>Überträgt die Saisons eines Jahres samt Preisen ins nächste - der 29.02.
    /// wird dabei der 28.02.</summary>
    public async Task<int> CopySeasonsAsync(long propertyId, int fromYear, CancellationToken ct = default)
    {
        // Only seasons starting in fromYear are copied. A season that runs into the following year
        // still moves both ends by one year.
        var seasons = (await SeasonsAsync(propertyId, ct)).Where(s => s.From.Year == fromYear).ToList();
        // Rates for all units of the property come from one query and are matched to each season
        // by SeasonId below.
        var unitIds = (await UnitsAsync(ct)).Where(u => u.PropertyId == propertyId).Select(u => u.Id).ToList();
        var rates = await RatesAsync(unitIds, ct);
        var n = 0;
        foreach (var s in seasons)
        {
            // DateOnly.AddYears turns 29 February into 28 February when the target year is not a
            // leap year.
            var id = await T(TSeasons).InsertAsync(new Dictionary<string, object?>
            {
                ["property_id"] = propertyId, ["name"] = s.Name,
                ["from_day"] = B.Iso(s.From.AddYears(1)), ["to_day"] = B.Iso(s.To.AddYears(1)),
                ["rank"] = s.Rank, ["color"] = s.Color
            }, ct);
            // Each copied rate goes through SetRateAsync, so its normalisation is applied again on
            // the new cell.
            foreach (var r in rates.Where(r => r.SeasonId == s.Id))
                await SetRateAsync(r.UnitId, id, r.Price, r.MinNights, r.ArrivalDays, r.WeekPrice, r.ExtraPerson, ct);
            // Counts copied seasons, not rates.
            n++;
        }
        return n;
    }

    /// <summary>Der erste Slug in <paramref name="table"/>, der noch niemandem außer
    /// <paramref name="self"/> gehört.</summary>
    public async Task<string> FreeSlugAsync(string table, string wanted, long self, CancellationToken ct = default)
    {
        // Falls back to "einheit" when B.Slug yields an empty result.
        var baseSlug = B.Slug(wanted);
        if (string.IsNullOrEmpty(baseSlug)) baseSlug = "einheit";
        // Tries the base first, then base-2 through base-99. A match owned by self counts as free,
        // so a row keeps its own slug.
        for (var n = 1; n < 100; n++)
        {
            var cand = n == 1 ? baseSlug : baseSlug + "-" + n;
            var hit = await T(table).FindAsync(DataQuery.Everything.Eq("slug", cand), ct);
            if (hit is null || hit.Id == self) return cand;
        }
        // When all 99 candidates are taken, six hex characters from a new Guid are appended and
        // the result is returned directly.
        return baseSlug + "-" + Guid.NewGuid().ToString("N")[..6];
    }
}
