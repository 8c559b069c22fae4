/*
 * Loads and writes holiday-unit bookings through the host's plugin data tables. Stored rows become
 * Booking records in Map, and quote lines and history are kept as JSON arrays in text columns. A
 * request first gets a quote, then reserves its nights and inserts the booking and its first
 * portal key in one hold, and only then links a guest record. Later status changes go through
 * MoveAsync, which OfferAsync and ExpireAsync use too, so every change appends to the history.
 * Portal keys are random strings that are stored only as hashes in the keys table, and the newest
 * row per booking counts as the current key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Der Buchungsablauf gegen den Host-Datenspeicher: Anfragen, Angebote,
/// Statuswechsel mit Historie, Ablauf und die Schlüssel für das Gast-Portal.
/// </summary>
public static class BookingFlow
{
    public const string GuestPath = "/buchung/gast/";

    /// <summary>Wer anonym per Webformular buchen will, bindet höchstens so viele
    /// Anfragen gleichzeitig an; Hausverwaltung bucht, wem sie will, ohne Grenze.</summary>
    public const int MaxOpenPerGuest = 3;

    /// <summary>
    /// Builds a Booking from a stored row, quietly dropping parts it cannot read so that a damaged
    /// row still loads.
    /// </summary>
    public static Booking Map(DataRow r)
    {
        List<QuoteLine> lines = [];
        // Array entries that are not objects are skipped; a missing field gives an empty string or
        // 0, and quantity is narrowed to int.
        if (r.Json("quote") is JsonArray q)
            foreach (var n in q)
                if (n is JsonObject o)
                    lines.Add(new(Str(o, "kind"), Str(o, "text"), (int)Num(o, "quantity"), Num(o, "unit"), Num(o, "amount"))
                        { Detail = Str(o, "detail") });
        List<(DateTime At, string Text)> history = [];
        // History entries whose "at" does not parse are dropped, so the list can be shorter than
        // the stored array.
        if (r.Json("history") is JsonArray h)
            foreach (var n in h)
                if (n is JsonObject o
                    && DateTime.TryParse(Str(o, "at"), CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var at))
                    history.Add((at, Str(o, "text")));
        // Missing or unreadable arrival and departure days become default(DateTime). Extras are a
        // comma list of ids, and anything that is not a positive number is dropped, so "3,x,0,7"
        // gives [3, 7].
        return new(r.Id, r.Text("number"), r.Int("unit_id"), r.Int("guest_id"),
            B.Day(r.Text("arrival")) ?? default, B.Day(r.Text("departure")) ?? default,
            (int)r.Int("adults"), (int)r.Int("children"),
            [.. r.Text("extras").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => long.TryParse(x, out var v) ? v : 0L).Where(v => v > 0)],
            r.Text("status"), r.Text("source"), lines, r.Int("total"),
            r.Text("name"), r.Text("email"), r.Text("phone"), r.Text("message"),
            r.Text("host_note"), r.Text("locale"),
            r.Timestamp("hold_until"), r.Timestamp("offer_until"), r.Timestamp("created"),
            history, r.Timestamp("confirmed_at"));
    }

    /// <summary>
    /// A key that is missing, or whose value is not of the asked type, gives "" or 0 instead of
    /// throwing.
    /// </summary>
    private static string Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    private static long Num(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;

    /// <summary>
    /// Writes the same field names that Map reads back, so a quote survives the round trip.
    /// </summary>
    public static string QuoteJson(IEnumerable<QuoteLine> lines)
    {
        JsonArray a = [];
        foreach (var l in lines)
            a.Add(new JsonObject { ["kind"] = l.Kind, ["text"] = l.Text,
                ["quantity"] = l.Quantity, ["unit"] = l.Unit, ["amount"] = l.Amount,
                ["detail"] = l.Detail });
        return a.ToJsonString();
    }

    /// <summary>
    /// Rebuilds the whole array from the booking's parsed history and appends one entry stamped
    /// with the current UTC time; a null booking starts a new history.
    /// </summary>
    private static string AddHistory(Booking? b, string text)
    {
        // The round-trip "o" format matches the RoundtripKind parse in Map.
        JsonArray a = [];
        foreach (var (at, t) in b?.History ?? [])
            a.Add(new JsonObject { ["at"] = at.ToString("o"), ["text"] = t });
        a.Add(new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["text"] = text });
        return a.ToJsonString();
    }

    /// <summary>Die Historie, in der jedes Vorkommen von <paramref name="text"/> durch «(gelöscht)»
    /// ersetzt ist; ein leerer <paramref name="text"/> lässt sie unverändert.</summary>
    public static string HistoryWithout(Booking b, string text)
    {
        // Keeps every timestamp and replaces matches ignoring case, so "Anna" also hides "ANNA".
        JsonArray a = [];
        foreach (var (at, t) in b!.History)
            a.Add(new JsonObject { ["at"] = at.ToString("o"),
                ["text"] = text.Length > 0 ? t.Replace(text, "(gelöscht)", StringComparison.OrdinalIgnoreCase) : t });
        return a.ToJsonString();
    }

    // --- Schlüssel -------------------------------------------------------

    public static string NewKey()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Lowercase hex of SHA-256, always 64 characters; this is the only form in which keys are
    /// stored.
    /// </summary>
    public static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();

    public static async Task<Booking?> GetAsync(IPluginData data, long id, CancellationToken ct = default)
    {
        DataRow? r = await data.Table("bookings").GetAsync(id, ct);
        return r is null ? null : Map(r);
    }

    /// <summary>Gast-Portal: die Buchung zum Schlüssel, sonst <c>null</c>.</summary>
    public static async Task<Booking?> ByKeyAsync(IPluginData data, string key, CancellationToken ct = default)
    {
        // Keys outside 20 to 100 characters are rejected before any hashing or query; generated
        // keys have 43.
        if (key.Length is < 20 or > 100) return null;
        DataRow? r = await data.Table("keys").FindAsync(DataQuery.Everything.Eq("hash", Hash(key)), ct);
        return r is null ? null : await GetAsync(data, r.Int("booking_id"), ct);
    }

    /// <summary>Ist <paramref name="key"/> nicht mehr der aktuelle Schlüssel der Buchung und
    /// stammt er nicht aus der Begleitung? Ohne Schlüssel zur Buchung <c>false</c>.</summary>
    public static async Task<bool> MailedKeyAsync(IPluginData data, long bookingId, string key, CancellationToken ct = default)
    {
        // The key row with the highest id for the booking is treated as the current key.
        DataRow? cur = (await data.Table("keys")
            .QueryAsync(DataQuery.Everything.Eq("booking_id", bookingId).OrderBy("id", false).Page(0, 1), ct)).FirstOrDefault();
        // No key at all, or the key is the current one, gives false.
        if (cur is null || cur.Text("hash") == Hash(key)) return false;
        // This lookup is by hash alone, across all bookings; a hash found nowhere also gives true.
        DataRow? mine = await data.Table("keys").FindAsync(DataQuery.Everything.Eq("hash", Hash(key)), ct);
        return mine is null || mine.Text("via") != "guide";
    }

    /// <summary>Stammt <paramref name="key"/> aus der Begleitung?</summary>
    public static async Task<bool> IsGuideKeyAsync(IPluginData data, string key, CancellationToken ct = default)
    {
        // Uses the same length bounds as ByKeyAsync and gives false outside them without a query.
        DataRow? r = key.Length is >= 20 and <= 100
            ? await data.Table("keys").FindAsync(DataQuery.Everything.Eq("hash", Hash(key)), ct)
            : null;
        return r is not null && r.Text("via") == "guide";
    }

    /// <summary>Neuer Schlüssel für die Buchung; gespeichert wird nur sein Hash.</summary>
    public static async Task<string> NewKeyAsync(IPluginData data, long bookingId, CancellationToken ct = default, string via = "")
    {
        string key = NewKey();
        await data.Table("keys").InsertAsync(new Dictionary<string, object?>
            { ["booking_id"] = bookingId, ["hash"] = Hash(key), ["created"] = DateTime.UtcNow, ["via"] = via }, ct);
        return key;
    }

    // --- Buchungen lesen und verändern -----------------------------------

    public static async Task<List<Booking>> ListAsync(IPluginData data, IEnumerable<string>? statuses = null,
        CancellationToken ct = default)
    {
        DataQuery q = DataQuery.Everything.OrderBy("arrival", false);
        // A null statuses lists every booking; an empty list is passed on to the In filter as it
        // is.
        if (statuses is not null) q = q.Where("status", DataOp.In, statuses.ToList());
        return [.. (await data.Table("bookings").QueryAsync(q, ct)).Select(Map)];
    }

    /// <summary>Die Buchung anlegen und ihre Nächte reservieren; die Nächte
    /// hält <see cref="BookingStore.HoldAsync"/>, nur wenn sie noch frei sind.</summary>
    /// <exception cref="BookingException">Der Weg ist nicht mehr frei.</exception>
    /// <returns>Die Buchung und der Schlüssel für das Gast-Portal.</returns>
    public static async Task<(Booking Booking, string Key)> RequestAsync(IPluginData data, RequestInput input,
        int holdHours, string currency, CancellationToken ct = default, bool enforceRules = true, Tr? tr = null)
    {
        // Order matters: quote and rules, then the open-request cap, then the hold, and only
        // afterwards the guest link, which is outside the hold.
        BookingStore store = new(data);
        Quote q = await store.QuoteAsync(input.Unit.Id, input.Stay, currency, ct, tr)
            ?? throw new BookingException("booking.err.notBookable");
        // Mehr als 90 Nächte werden nie angenommen; die übrigen Regeln nur mit enforceRules.
        if (input.Stay.Nights <= 0 || input.Stay.Nights > Pricing.MaxNights || (enforceRules && !q.Ok))
            throw new BookingException(string.Join(" ", q.Problems));
        string key = NewKey(), email = B.Clip(input.Email, 200).ToLowerInvariant();
        // Anfragen über die Website deckeln die offenen Anfragen je Adresse;
        // im Admin angelegte Buchungen kennen keine Grenze.
        if (input.Source == "website" && email.Length > 0
            && (await data.Table("bookings").QueryAsync(DataQuery.Everything
                .Eq("email", email).Where("status", DataOp.In, new List<string> { "request", "offer" }), ct)).Count >= MaxOpenPerGuest)
            throw new BookingException("booking.err.tooManyOpen");
        long bid;
        try
        {
            // The booking row and its key row are written inside the hold's callback, and the long
            // that HoldAsync returns is used as the booking id below.
            bid = await store.HoldAsync(input.Unit, input.Stay.Arrival, input.Stay.Departure, async tx =>
            {
                int year = input.Stay.Arrival.Year;
                // Numbers come from a separate counter per arrival year; sequence 7 is written as
                // the year, a dash and "0007", while 12345 keeps all five digits.
                long seq = await tx.Table("sequences").NextNumberAsync("booking-" + year, "name", "value", ct);
                long id = await tx.Table("bookings").InsertAsync(new Dictionary<string, object?>
                {
                    ["number"] = year + "-" + seq.ToString("0000", CultureInfo.InvariantCulture),
                    ["unit_id"] = input.Unit.Id,
                    ["guest_id"] = 0,
                    ["arrival"] = B.Iso(input.Stay.Arrival),
                    ["departure"] = B.Iso(input.Stay.Departure),
                    ["adults"] = input.Stay.Adults,
                    ["children"] = input.Stay.Children,
                    ["extras"] = string.Join(",", input.Stay.OptionalFees ?? []),
                    ["status"] = "request",
                    ["source"] = input.Source,
                    ["quote"] = QuoteJson(q.Lines),
                    ["total"] = q.Total,
                    ["name"] = B.Clip(input.Name, 120),
                    ["email"] = email,
                    ["phone"] = B.Clip(input.Phone, 60),
                    ["message"] = B.Clip(input.Message, 3000),
                    ["locale"] = B.Clip(input.Locale, 8),
                    ["hold_until"] = DateTime.UtcNow.AddHours(Math.Clamp(holdHours, 1, 336)),
                    ["created"] = DateTime.UtcNow,
                    ["updated"] = DateTime.UtcNow,
                    ["history"] = AddHistory(null, input.Source == "website" ? "Anfrage über die Website" : "Angelegt im Admin")
                }, ct);
                // Unlike NewKeyAsync, this first key is written without a "via" value.
                await tx.Table("keys").InsertAsync(new Dictionary<string, object?>
                {
                    ["booking_id"] = id, ["hash"] = Hash(key), ["created"] = DateTime.UtcNow
                }, ct);
                return (id, 0L);
            }, ct);
        }
        catch (UnavailableException)
        {
            // A lost race for the nights becomes the user-facing "no longer free" error.
            throw new BookingException("booking.err.noLongerFree");
        }
        // Without an '@' the booking keeps guest_id 0. Only website requests pass a locale, and
        // GuestAsync skips empty values, so admin bookings never change a guest's locale.
        if (email.Contains('@'))
        {
            long gid = await GuestAsync(data, input.Name, email, input.Phone,
                input.Source == "website" ? input.Locale : "", ct);
            // A gid of 0 leaves guest_id at 0.
            if (gid > 0) await data.Table("bookings").UpdateAsync(bid, new Dictionary<string, object?> { ["guest_id"] = gid }, ct);
        }
        return ((await GetAsync(data, bid, ct))!, key);
    }

    /// <summary>
    /// Source defaults to "website", so callers that omit it are subject to the open-request cap.
    /// </summary>
    public sealed record RequestInput(Unit Unit, Stay Stay, string Name, string Email, string Phone, string Message,
        string Locale, string Source = "website");

    /// <summary>Den Gast zur E-Mail-Adresse nachschlagen und mit den angegebenen
    /// Feldern aktualisieren, sonst anlegen. «0», wenn das Anlegen scheitert und
    /// auch danach kein Eintrag zu finden ist.</summary>
    public static async Task<long> GuestAsync(IPluginData data, string name, string email, string phone,
        string locale, CancellationToken ct = default)
    {
        IDataTable t = data.Table("guests");
        email = B.Clip(email, 200).ToLowerInvariant();
        // The lookup uses the same clipped, lowercased address that is stored, so addresses
        // differing only in case share one guest.
        DataRow? row = await t.FindAsync(DataQuery.Everything.Eq("email", email), ct);
        // Nur angegebene Felder übernehmen, und nur, wenn sie sich ändern.
        Dictionary<string, string> vals = new()
        {
            ["name"] = B.Clip(name, 120),
            ["phone"] = B.Clip(phone, 60),
            ["locale"] = B.Clip(locale, 8)
        };
        Dictionary<string, object?> change = [];
        foreach (var (field, val) in vals)
            if (val.Length > 0 && (row is null || row.Text(field) != val)) change[field] = val;
        if (row is not null)
        {
            // An existing guest with nothing new is returned without any write.
            if (change.Count == 0) return row.Id;
            change["updated"] = DateTime.UtcNow;
            await t.UpdateAsync(row.Id, BookingFederation.StampLocal(row, change, DateTime.UtcNow), ct);
            return row.Id;
        }
        change["email"] = email;
        change["created"] = DateTime.UtcNow;
        change["updated"] = DateTime.UtcNow;
        BookingFederation.StampLocal(null, change, DateTime.UtcNow);
        // Any exception from the insert is absorbed; the id of a row found afterwards by the same
        // address is returned, or 0.
        try
        {
            return await t.InsertAsync(change, ct);
        }
        catch
        {
            return (await t.FindAsync(DataQuery.Everything.Eq("email", email), ct))?.Id ?? 0;
        }
    }

    /// <summary>Status wechseln, mit Historie, und die Nächte je nach
    /// Zielstatus freiräumen. «still» ist die optimistische Sperre des
    /// Admin-Formulars: hat sich die Buchung vor dem Sperren geändert,
    /// wird nichts geschrieben.</summary>
    public static async Task<Booking> MoveAsync(IPluginData data, long id, string to, string history,
        Dictionary<string, object?>? change = null, CancellationToken ct = default, Func<Booking, bool>? still = null)
    {
        await data.InTransactionAsync(async tx =>
        {
            // Writing the meta "__lock" row comes before the booking is read, so the status check
            // and the update run in a transaction that has already written.
            await tx.Table("meta").UpdateWhereAsync(DataQuery.Everything.Eq("name", "__lock"),
                new Dictionary<string, object?> { ["value"] = "" }, ct);
            Booking b = await GetAsync(tx, id, ct) ?? throw new BookingException("booking.err.noSuchBooking");
            if (!BookingStatus.CanMove(b.Status, to))
                throw new BookingException("booking.err.cannotMove", BookingStrings.Item("booking.status." + b.Status, ""));
            // The predicate sees the booking as read inside the transaction; false aborts with
            // "changed" and nothing is written.
            if (still is not null && !still(b)) throw new BookingException("booking.err.changed");
            // A passed-in change dictionary is modified in place and gets status, updated, history
            // and, if needed, confirmed_at added.
            Dictionary<string, object?> val = change ?? [];
            val["status"] = to;
            val["updated"] = DateTime.UtcNow;
            val["history"] = AddHistory(b, history);
            if (to == "confirmed") val["confirmed_at"] = DateTime.UtcNow;
            await tx.Table("bookings").UpdateAsync(id, val, ct);
            // Only these three end states delete the booking's nights and free the dates; every
            // other target keeps them.
            if (to is "declined" or "expired" or "cancelled")
                await tx.Table("nights").DeleteWhereAsync(DataQuery.Everything.Eq("booking_id", id), ct);
        }, ct);
        // Re-read after the commit, outside the transaction.
        return (await GetAsync(data, id, ct))!;
    }

    public static async Task NoteAsync(IPluginData data, long id, string text, CancellationToken ct = default)
    {
        // Read and write under the meta "__lock" row, as in MoveAsync, so a status change that
        // commits meanwhile keeps its history entry.
        await data.InTransactionAsync(async tx =>
        {
            await tx.Table("meta").UpdateWhereAsync(DataQuery.Everything.Eq("name", "__lock"),
                new Dictionary<string, object?> { ["value"] = "" }, ct);
            Booking? b = await GetAsync(tx, id, ct);
            // A missing booking is ignored without error; the status is left alone.
            if (b is null) return;
            await tx.Table("bookings").UpdateAsync(id, new Dictionary<string, object?> { ["history"] = AddHistory(b, text) }, ct);
        }, ct);
    }

    /// <summary>Neues Angebot schicken: die Korrekturzeile wird ersetzt, der
    /// Gesamtpreis neu berechnet, die Gültigkeit höchstens bis zum Ende des
    /// Anreisetags.</summary>
    public static Task<Booking> OfferAsync(IPluginData data, Booking b, long adjustment, string adjustmentText,
        int validDays, CancellationToken ct = default, Tr? tr = null)
    {
        // Any earlier adjustment line is dropped, so sending a new offer replaces the correction
        // instead of stacking it.
        var lines = b.Lines.Where(l => l.Kind != "adjust").ToList();
        if (adjustment != 0)
            lines.Add(new(
                "adjust",
                adjustmentText.Length > 0 ? adjustmentText : (tr ?? BookingStrings.German)(adjustment < 0 ? "booking.price.discount" : "booking.price.surcharge"),
                1, adjustment, adjustment));
        long total = lines.Sum(l => l.Amount);
        // Only the total has to be non-negative; a single line may be negative.
        if (total < 0) throw new BookingException("booking.err.negativeTotal");
        if (b.Arrival < B.Today) throw new BookingException("booking.err.arrivalPassed");
        // Validity is clamped to 1..30 days, so 0 gives one day and 45 gives thirty.
        DateTime until = DateTime.UtcNow.AddDays(Math.Clamp(validDays, 1, 30));
        // The cap is one minute before the day after arrival, so an offer never outlasts the
        // arrival day even when more days were asked for.
        DateTime cap = B.ToUtc(b.Arrival.AddDays(1)).AddMinutes(-1);
        if (cap < until) until = cap;
        // The line just appended is last, so lines[^1] is the adjustment line whose text goes into
        // the history.
        return MoveAsync(data, b.Id, "offer",
            (b.Status == "offer" ? "Angebot erneut geschickt" : "Angebot geschickt")
            + (adjustment != 0 ? " (" + lines[^1].Text + ")" : ""),
            new Dictionary<string, object?> { ["quote"] = QuoteJson(lines), ["total"] = total, ["offer_until"] = until }, ct);
    }

    /// <summary>Versions-Marker zum Angebot aus Gesamtpreis und Gültigkeit.</summary>
    public static string OfferVersion(Booking b)
        => B.Num(b.Total) + "-" + (b.OfferUntil?.Ticks ?? 0).ToString(CultureInfo.InvariantCulture);

    /// <summary>Ablauf durchsetzen: unbeantwortete Anfragen laufen ab,
    /// nicht angenommene Angebote ebenso. Gibt die abgelaufenen Buchungen
    /// zurück.</summary>
    public static async Task<List<Booking>> ExpireAsync(IPluginData data, CancellationToken ct = default)
    {
        // The same "now" serves both the first filter and the recheck inside each move.
        DateTime now = DateTime.UtcNow;
        // A request expires by HoldUntil and an offer by OfferUntil; a null deadline compares
        // false, so such a booking never expires here.
        List<Booking> expired = (await ListAsync(data, ["request", "offer"], ct))
            .Where(b => b.Status == "request" ? b.HoldUntil < now : b.OfferUntil < now).ToList();
        List<Booking> done = [];
        foreach (Booking b in expired)
        {
            // Each booking is moved in its own transaction, so one failure does not stop the
            // others.
            try
            {
                // «still» prüft in der Transaktion erneut, ob die Buchung noch abgelaufen ist.
                done.Add(await MoveAsync(data, b.Id, "expired",
                    b.Status == "request" ? "Anfrage abgelaufen (keine Antwort)"
                        : "Angebot abgelaufen (nicht angenommen)", null, ct,
                    x => x.Status == "request" ? x.HoldUntil < now : x.OfferUntil < now));
            }
            catch (BookingException) { /* anderswo schon geändert */ }
        }
        // Only bookings that were really moved are returned; those skipped by an exception are
        // left out.
        return done;
    }
}
