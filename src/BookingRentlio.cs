/*
 * Talks to the Rentlio channel manager over its v1 web API (key in the apiKey header). Each mapped
 * unit has one Rentlio unit type. PullAsync turns the type's reservations into confirmed bookings
 * (source "rentlio", ext_ref the reservation id) that hold their nights; a clash is kept and
 * written to bookings.conflict, and changes (dates, party, price) and cancellations follow.
 * PushAsync closes the taken days of each mapped unit in Rentlio and reopens only the days this
 * site closed, which the mapping row remembers. A job every ten minutes and the webhook route run
 * pull then push; the last pull's time and result stay in meta.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Anbindung an den Channel-Manager Rentlio: Reservierungen der Portale kommen als Buchungen herein,
/// belegte Nächte schließen den Unit-Type in Rentlio.
/// </summary>
public sealed class BookingRentlio(IPluginData data)
{
    public const string KeyKey = "rentlio.key", ReadOnlyKey = "rentlio.readOnly", UrlKey = "rentlio.url";
    public const string DefaultUrl = "https://api.rentl.io/v1";
    public const string WebhookPath = "/buchung/rentlio/";
    private const string TokenMeta = "rentlio.webhook";

    /// <summary>Höchstens so viele Bytes je Antwort.</summary>
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>So weit voraus wird gelesen und geschlossen.</summary>
    private const int Horizon = 400;

    /// <summary>Tests tragen hier einen Handler ohne Netz ein.</summary>
    public static Func<HttpMessageHandler>? HandlerFactory { get; set; }

    /// <summary>Die Einstellungen: API-Schlüssel, Nur-Lesen und die Adresse der API.</summary>
    public static void Declare(ISettingsBuilder s) => s
        .Add(new SettingSpec(KeyKey, "booking.rl.set.key", SettingKind.Text)
        {
            Group = "booking.ch.group", Help = "booking.rl.set.keyHelp",
        })
        .Add(new SettingSpec(ReadOnlyKey, "booking.rl.set.readOnly", SettingKind.Check)
        {
            Default = "0", Help = "booking.rl.set.readOnlyHelp",
        })
        .Add(new SettingSpec(UrlKey, "booking.rl.set.url", SettingKind.Text) { Default = DefaultUrl });

    /// <summary>Die Webhook-Route und der Job, der alle zehn Minuten abgleicht, solange ein Schlüssel
    /// eingetragen ist.</summary>
    public static void Configure(IPluginBuilder b)
    {
        b.Route(WebhookPath + "{token}", WebhookAsync, new PublicRouteOptions { Methods = PluginMethod.Post });
        b.Job("rentlio", JobSchedule.EveryInterval(TimeSpan.FromMinutes(10)), async (ctx, ct) =>
        {
            if (Connected(ctx)) await SyncAsync(ctx, ct);
        });
    }

    /// <summary>Verbunden heißt: ein API-Schlüssel ist eingetragen.</summary>
    public static bool Connected(IPluginContext ctx) => (ctx.Settings.Get(KeyKey) ?? "").Trim().Length > 0;

    private static bool ReadOnly(IPluginContext ctx) => B.Checked(ctx.Settings.Get(ReadOnlyKey));

    /// <summary>Kam die Buchung über Rentlio? Dann wird sie dort geändert, nicht hier.</summary>
    public static bool IsExternal(Booking b) => b.Source == "rentlio";

    /// <summary>Erst holen, dann schicken – der Job, der Webhook und „Jetzt abgleichen“.</summary>
    public static async Task<RentlioPull> SyncAsync(IPluginContext ctx, CancellationToken ct)
    {
        var pull = await PullAsync(ctx, ct);
        await PushAsync(ctx, ct);
        return pull;
    }

    /// <summary>Der Webhook: Rentlio meldet eine Änderung, die Seite gleicht ab. Ein fremdes Token
    /// ergibt 404.</summary>
    private static async Task<PluginResult> WebhookAsync(IPluginContext ctx, CancellationToken ct)
    {
        // Nur das gespeicherte Token (mindestens 20 Zeichen) und nur mit Schlüssel.
        var token = await ctx.Data.Table("meta").FindAsync(DataQuery.Everything.Eq("name", TokenMeta), ct);
        if (token is null || token.Text("value").Length < 20 || token.Text("value") != ctx.Request.R("token")
            || !Connected(ctx))
            return PluginResult.NotFound();
        var pull = await SyncAsync(ctx, ct);
        return PluginResult.Json(new JsonObject { ["ok"] = pull.Error.Length == 0 }, 200);
    }

    /// <summary>Das Token der Webhook-Adresse; fehlt es oder ist <paramref name="renew"/> gesetzt,
    /// ein neues.</summary>
    public static async Task<string> WebhookTokenAsync(IPluginData data, bool renew, CancellationToken ct)
    {
        var row = await data.Table("meta").FindAsync(DataQuery.Everything.Eq("name", TokenMeta), ct);
        if (row is not null && !renew && row.Text("value").Length >= 20) return row.Text("value");
        var token = BookingIcal.NewToken();
        await new BookingStore(data).SetMetaAsync(TokenMeta, token, ct);
        return token;
    }

    // ── Zuordnung ─────────────────────────────────────────────────

    /// <summary>Eine Zeile von rentlio_map; <c>closed</c> sind die Tage, die diese Seite
    /// geschlossen hat, als Liste von ISO-Daten.</summary>
    private static RentlioMap Map(DataRow r) => new(r.Id, r.Int("unit_id"), r.Int("type_id"), r.Text("type_name"),
        r.Int("property_id"), r.Text("property_name"),
        r.Text("closed").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(B.Day).OfType<DateOnly>()
            .ToHashSet(),
        r.Timestamp("pushed_at"), r.Text("push_error"));

    /// <summary>Alle Zuordnungen, nach Einheit.</summary>
    public static async Task<List<RentlioMap>> MapAsync(IPluginData data, CancellationToken ct = default)
        => [.. (await data.Table("rentlio_map").QueryAsync(DataQuery.Everything.OrderBy("unit_id"), ct))
            .Select(Map)];

    /// <summary>Dasselbe für eine Instanz, wie das Plug-in sie aufruft.</summary>
    public Task<List<RentlioMap>> MapsAsync(CancellationToken ct = default) => MapAsync(data, ct);

    /// <summary>Ordnet die Einheit einem Unit-Type zu (<paramref name="typeId"/> null: löst sie).
    /// Zurück kommt eine Warnung (gepackt) oder null.</summary>
    public static async Task<string?> SetMapAsync(IPluginContext ctx, long unitId, long? typeId, CancellationToken ct)
    {
        var maps = await MapAsync(ctx.Data, ct);
        var old = maps.FirstOrDefault(m => m.UnitId == unitId);
        // Derselbe Type wie bisher ändert nichts, auch nicht in Rentlio.
        if (old?.TypeId == typeId) return null;
        RentlioType? type = null;
        if (typeId is { } tid)
        {
            // Der Type muss im Konto sein und darf keiner anderen Einheit gehören.
            type = (await TypesAsync(ctx, ct)).FirstOrDefault(t => t.TypeId == tid);
            if (type is null) return BookingStrings.Pack("booking.rl.err.noType", tid);
            if (maps.FirstOrDefault(m => m.TypeId == tid && m.UnitId != unitId) is { } other)
                return BookingStrings.Pack("booking.rl.err.typeTaken",
                    (await new BookingStore(ctx.Data).UnitAsync(other.UnitId, ct))?.Name ?? "#" + other.UnitId);
        }
        string? warning = null;
        if (old is not null)
        {
            // Gelöst oder umgehängt: was diese Seite geschlossen hatte, wieder öffnen.
            try
            {
                if (old.Closed.Count > 0 && !ReadOnly(ctx)) await SetDaysAsync(ctx, old.TypeId, [], old.Closed, ct);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                warning = BookingStrings.Pack("booking.rl.err.notReopened",
                    BookingStrings.Shown(BookingStrings.German, Error(e)));
            }
            await ctx.Data.Table("rentlio_map").DeleteAsync(old.Id, ct);
        }
        // Die neue Zuordnung beginnt ohne geschlossene Tage; der nächste Push schließt sie.
        if (type is not null)
            await ctx.Data.Table("rentlio_map").InsertAsync(new Dictionary<string, object?>
            {
                ["unit_id"] = unitId, ["type_id"] = type.TypeId, ["type_name"] = type.TypeName,
                ["property_id"] = type.PropertyId, ["property_name"] = type.PropertyName,
                ["closed"] = "", ["push_error"] = "", ["created"] = DateTime.UtcNow,
            }, ct);
        return warning;
    }

    // ── Abgleich ──────────────────────────────────────────────────

    /// <summary>Die Objekte des Rentlio-Kontos mit ihren Unit-Types.</summary>
    public static async Task<List<RentlioType>> TypesAsync(IPluginContext ctx, CancellationToken ct)
    {
        var list = new List<RentlioType>();
        foreach (var p in await AllAsync(ctx, "/properties", ct))
            foreach (var t in await AllAsync(ctx, $"/properties/{Num(p, "id")}/unit-types", ct))
                list.Add(new RentlioType(Num(p, "id"), Str(p, "name"), Num(t, "id"), Str(t, "name"),
                    (int)Num(t, "maxOccupancy")));
        return list;
    }

    /// <summary>Holt die Reservierungen der zugeordneten Unit-Types, die noch nicht vorbei sind.</summary>
    public static async Task<RentlioPull> PullAsync(IPluginContext ctx, CancellationToken ct)
    {
        int created = 0, updated = 0, cancelled = 0, skipped = 0;
        var error = "";
        var store = new BookingStore(ctx.Data);
        try
        {
            foreach (var m in await MapAsync(ctx.Data, ct))
            {
                if (await store.UnitAsync(m.UnitId, ct) is not { } unit) continue;
                foreach (var r in await AllAsync(ctx,
                             $"/reservations?unitTypesId={m.TypeId}&dateFrom={B.Iso(B.Today)}", ct))
                {
                    // Die Buchung zur Reservierung findet sich über ext_ref, die Nummer in Rentlio.
                    var (from, to) = (B.Day(Str(r, "arrivalDate")), B.Day(Str(r, "departureDate")));
                    var row = await ctx.Data.Table("bookings").FindAsync(
                        DataQuery.Everything.Eq("source", "rentlio").Eq("ext_ref", B.Num(Num(r, "id"))), ct);
                    var b = row is null ? null : BookingFlow.Map(row);
                    // Ohne lesbare Daten bleibt die Reservierung liegen.
                    if (from is not { } a || to is not { } d || d <= a) skipped++;
                    // Storniert: die Buchung folgt, sofern sie sich noch stornieren lässt.
                    else if (Str(r, "cancelledAt").Length > 0)
                    {
                        if (b is null || !BookingStatus.CanMove(b.Status, BookingStatus.Cancelled))
                        {
                            skipped++;
                            continue;
                        }
                        await BookingFlow.MoveAsync(ctx.Data, b.Id, BookingStatus.Cancelled, "In Rentlio storniert",
                            ct: ct);
                        cancelled++;
                    }
                    else if (b is null)
                    {
                        await CreateAsync(ctx, store, unit, r, a, d, ct);
                        created++;
                    }
                    else if (b.Status != BookingStatus.Confirmed) skipped++;
                    else
                    {
                        // Nur wenn sich Daten, Gäste oder Preis geändert haben.
                        var stay = StayOf(r, a, d);
                        if (stay.All(f => row!.Text(f.Key) == Convert.ToString(f.Value, CultureInfo.InvariantCulture)))
                        {
                            skipped++;
                            continue;
                        }
                        await MoveNightsAsync(ctx, store, unit, b, a, d, stay, ct);
                        updated++;
                    }
                }
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            error = Error(e);
        }
        // Das Ergebnis bleibt in meta: „OK …“ mit den Zahlen, sonst der Fehler.
        await SetRunAsync(ctx.Data, "pull",
            error.Length == 0 ? $"OK: {created} neu, {updated} geändert, {cancelled} storniert" : error, ct);
        return new RentlioPull(created, updated, cancelled, skipped, error);
    }

    /// <summary>Was eine Reservierung in ihre Buchung schreibt: Daten, Gäste, den Preis und sein
    /// Angebot.</summary>
    private static Dictionary<string, object?> StayOf(JsonObject r, DateOnly arrival, DateOnly departure)
    {
        // Rentlio nennt den Preis in der Währung, hier zählen Cent; das Angebot ist eine Zeile
        // mit dem Namen des Portals.
        var total = (long)Math.Round(Dec(r, "totalPrice") * 100);
        var channel = Str(r, "salesChannelName");
        return new()
        {
            ["arrival"] = B.Iso(arrival), ["departure"] = B.Iso(departure),
            ["adults"] = Math.Max(1, Num(r, "adults")), ["children"] = Num(r, "children"),
            ["quote"] = BookingFlow.QuoteJson(
                [new QuoteLine("rentlio", channel.Length > 0 ? channel : "Rentlio", 1, total, total)]),
            ["total"] = total,
        };
    }

    /// <summary>Eine neue Reservierung als bestätigte Buchung; sind die Nächte belegt, bleibt sie mit
    /// dem Konflikt stehen.</summary>
    private static async Task CreateAsync(IPluginContext ctx, BookingStore store, Unit unit, JsonObject r,
        DateOnly arrival, DateOnly departure, CancellationToken ct)
    {
        var channel = Str(r, "salesChannelName");
        var email = B.Clip(Str(r, "guestEmail"), 200).ToLowerInvariant();
        long id = 0;
        // Die Buchung bekommt ihre Nummer aus der Folge des Anreisejahrs, wie jede andere.
        async Task<(long, long)> Insert(IPluginData tx)
        {
            var seq = await tx.Table("sequences").NextNumberAsync("booking-" + arrival.Year, "name", "value", ct);
            id = await tx.Table("bookings").InsertAsync(new Dictionary<string, object?>
            {
                ["number"] = arrival.Year + "-" + seq.ToString("0000", CultureInfo.InvariantCulture),
                ["unit_id"] = unit.Id,
                ["status"] = BookingStatus.Confirmed, ["source"] = "rentlio",
                ["ext_ref"] = B.Num(Num(r, "id")), ["ext_channel"] = B.Clip(channel, 60),
                ["name"] = B.Clip(Str(r, "guestName"), 120), ["email"] = email,
                ["phone"] = B.Clip(Str(r, "guestContactNumber"), 60), ["locale"] = "",
                ["confirmed_at"] = DateTime.UtcNow, ["created"] = DateTime.UtcNow, ["updated"] = DateTime.UtcNow,
                ["history"] = new JsonArray(new JsonObject
                {
                    ["at"] = DateTime.UtcNow.ToString("o"),
                    ["text"] = "Über Rentlio" + (channel.Length > 0 ? " (" + channel + ")" : ""),
                }).ToJsonString(),
            }.Concat(StayOf(r, arrival, departure)).ToDictionary(x => x.Key, x => x.Value), ct);
            return (id, 0L);
        }
        try
        {
            await store.HoldAsync(unit, arrival, departure, Insert, ct);
        }
        catch (UnavailableException e)
        {
            // Die Buchung ist in Rentlio schon fest: sie bleibt, rot markiert.
            await Insert(ctx.Data);
            await ctx.Data.Table("bookings").UpdateAsync(id,
                new Dictionary<string, object?> { ["conflict"] = e.Message }, ct);
        }
        // Mit einer Adresse kommt der Gast in die Gästekartei.
        if (email.Contains('@')
            && await BookingFlow.GuestAsync(ctx.Data, Str(r, "guestName"), email, Str(r, "guestContactNumber"), "",
                ct) is > 0 and var gid)
            await ctx.Data.Table("bookings").UpdateAsync(id,
                new Dictionary<string, object?> { ["guest_id"] = gid }, ct);
    }

    /// <summary>Geändert in Rentlio: Daten, Gäste und Preis (<paramref name="stay"/>) werden
    /// übernommen, die Nächte ziehen mit, ein Konflikt wird vermerkt.</summary>
    private static async Task MoveNightsAsync(IPluginContext ctx, BookingStore store, Unit unit, Booking b,
        DateOnly arrival, DateOnly departure, Dictionary<string, object?> stay, CancellationToken ct)
    {
        var change = new Dictionary<string, object?>(stay) { ["conflict"] = "", ["updated"] = DateTime.UtcNow };
        // Die alten Nächte gehen, die neuen werden gehalten; sind sie belegt, bleibt die Änderung
        // mit dem Konflikt stehen.
        await ctx.Data.Table("nights").DeleteWhereAsync(DataQuery.Everything.Eq("booking_id", b.Id), ct);
        try
        {
            await store.HoldAsync(unit, arrival, departure, async tx =>
            {
                await tx.Table("bookings").UpdateAsync(b.Id, change, ct);
                return (b.Id, 0L);
            }, ct);
        }
        catch (UnavailableException e)
        {
            change["conflict"] = e.Message;
            await ctx.Data.Table("bookings").UpdateAsync(b.Id, change, ct);
        }
        await BookingFlow.NoteAsync(ctx.Data, b.Id,
            $"In Rentlio geändert: {B.Date(arrival)} – {B.Date(departure)}", ct);
    }

    /// <summary>Schließt die belegten Tage jeder zugeordneten Einheit und öffnet nur, was diese Seite
    /// geschlossen hatte.</summary>
    public static async Task PushAsync(IPluginContext ctx, CancellationToken ct)
    {
        if (ReadOnly(ctx) || !Connected(ctx)) return;
        var store = new BookingStore(ctx.Data);
        var units = await store.UnitsAsync(ct);
        foreach (var m in await MapAsync(ctx.Data, ct))
        {
            if (units.FirstOrDefault(u => u.Id == m.UnitId) is not { } unit) continue;
            var taken = await store.TakenDaysAsync(unit, units, B.Today, B.Today.AddDays(Horizon), ct);
            var values = new Dictionary<string, object?> { ["push_error"] = "" };
            // Geschlossen wird, was belegt und noch nicht zu ist; geöffnet, was diese Seite
            // geschlossen hatte und nun frei ist. Gemerkt werden die belegten Tage.
            try
            {
                await SetDaysAsync(ctx, m.TypeId, taken.Except(m.Closed),
                    m.Closed.Where(d => !taken.Contains(d) && d >= B.Today), ct);
                values["closed"] = string.Join(",", taken.Order().Select(B.Iso));
                values["pushed_at"] = DateTime.UtcNow;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                values["push_error"] = Error(e);
            }
            await ctx.Data.Table("rentlio_map").UpdateAsync(m.Id, values, ct);
        }
    }

    /// <summary>Schließt (Verfügbarkeit 0) und öffnet (1) Tage eines Unit-Types.</summary>
    private static async Task SetDaysAsync(IPluginContext ctx, long typeId, IEnumerable<DateOnly> close,
        IEnumerable<DateOnly> open, CancellationToken ct)
    {
        var days = new JsonArray([
            .. close.Select(d => new JsonObject { ["date"] = B.Iso(d), ["availability"] = 0 }),
            .. open.Select(d => new JsonObject { ["date"] = B.Iso(d), ["availability"] = 1 })]);
        if (days.Count > 0)
            await CallAsync(ctx, HttpMethod.Post, $"/unit-types/{typeId}/availrates",
                new JsonObject { ["days"] = days }, ct);
    }

    // ── Lauf-Protokoll ────────────────────────────────────────────

    /// <summary>Merkt Zeit und Ergebnis eines Laufs in meta, als „Zeit Ergebnis“.</summary>
    private static Task SetRunAsync(IPluginData data, string task, string result, CancellationToken ct)
        => new BookingStore(data).SetMetaAsync("rentlio.run." + task,
            DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + " " + result, ct);

    /// <summary>Wann der Lauf zuletzt war und was er ergab („OK …“ bei Erfolg); ohne Lauf (null, "").</summary>
    public async Task<(DateTime? Last, string Result)> TaskRunAsync(string task, CancellationToken ct = default)
    {
        var value = (await data.Table("meta").FindAsync(DataQuery.Everything.Eq("name", "rentlio.run." + task), ct))
            ?.Text("value") ?? "";
        var cut = value.IndexOf(' ');
        return cut > 0
            && DateTime.TryParse(value[..cut], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            ? (at, value[(cut + 1)..]) : (null, "");
    }

    // ── HTTP ──────────────────────────────────────────────────────

    /// <summary>Alle Seiten einer Liste (<c>data</c>, je 100).</summary>
    private static async Task<List<JsonObject>> AllAsync(IPluginContext ctx, string path, CancellationToken ct)
    {
        var list = new List<JsonObject>();
        // Eine Seite mit weniger als 100 Einträgen ist die letzte.
        for (var page = 1; ; page++)
        {
            var rows = (await CallAsync(ctx, HttpMethod.Get,
                    path + (path.Contains('?') ? "&" : "?") + $"perPage=100&page={page}", null, ct))["data"]
                as JsonArray ?? [];
            list.AddRange(rows.OfType<JsonObject>());
            if (rows.Count < 100) return list;
        }
    }

    /// <summary>Ein Aufruf der API mit dem Schlüssel im Header, 20 s Zeit und begrenzter Größe.
    /// Jeder Fehler kommt als HttpRequestException mit gepacktem Text.</summary>
    private static async Task<JsonNode> CallAsync(IPluginContext ctx, HttpMethod method, string path, JsonNode? body,
        CancellationToken ct)
    {
        var key = (ctx.Settings.Get(KeyKey) ?? "").Trim();
        if (key.Length == 0) throw new HttpRequestException(BookingStrings.Pack("booking.rl.err.noKey"));
        using var handler = HandlerFactory?.Invoke() ?? new SocketsHttpHandler();
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        using var req = new HttpRequestMessage(method,
            (ctx.Settings.Get(UrlKey) is { Length: > 0 } u ? u : DefaultUrl).TrimEnd('/') + path);
        req.Headers.Add("apiKey", key);
        if (body is not null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        // Abgelehnter Schlüssel und zu viele Aufrufe haben ihre eigenen Texte.
        if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new HttpRequestException(BookingStrings.Pack("booking.rl.err.keyRefused"));
        if (res.StatusCode is HttpStatusCode.TooManyRequests)
            throw new HttpRequestException(BookingStrings.Pack("booking.rl.err.rate"));
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException(
                BookingStrings.Pack("booking.net.status", (int)res.StatusCode + " " + res.ReasonPhrase));
        var bytes = await BookingNet.ReadAsync(res, MaxBytes, "booking.rl.err.tooBig", ct);
        try { return JsonNode.Parse(bytes) ?? new JsonObject(); }
        catch (System.Text.Json.JsonException)
        {
            throw new HttpRequestException(BookingStrings.Pack("booking.net.status", (int)res.StatusCode + " JSON"));
        }
    }

    /// <summary>Der gepackte Text eines Fehlers; die Zeitüberschreitung hat ihren eigenen.</summary>
    internal static string Error(Exception e)
        => B.Clip(e is TaskCanceledException ? BookingStrings.Pack("booking.rl.err.timeout") : e.Message, 300);

    // Werte aus Rentlios JSON: Text, ganze Zahl und Dezimalzahl; was fehlt oder nicht passt, ist "" oder 0.
    private static string Str(JsonObject o, string k)
        => o[k] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToString() : "";
    private static long Num(JsonObject o, string k)
        => long.TryParse(Str(o, k), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
    private static decimal Dec(JsonObject o, string k)
        => decimal.TryParse(Str(o, k), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
