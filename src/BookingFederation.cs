/*
 * Joins several houses of one host: one site is the lead with the central guest index, the others
 * are members that report their stays and guest cards to it. StampLocal keeps, per field of a guest
 * card, when this site last changed it, so both sides merge cards field by field and the older
 * field loses. A member calls the lead's operations API over https with the lead's API key: after
 * each change (Pushing) and in its sync job; what was changed since the last successful sync waits
 * in the queue. The lead keeps the stays in remote_stays (site = the reporting key) and answers
 * with the cards it has newer. Registration data (travellers) never leaves a house.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Der Verbund mehrerer Häuser: eine Zentrale mit der gemeinsamen Gästekartei, die anderen Häuser
/// melden ihre Aufenthalte und Gästekarten an sie.
/// </summary>
public sealed class BookingFederation(IPluginData data)
{
    public const string RoleKey = "fed.role", UrlKey = "fed.url", KeyKey = "fed.key";
    private const string SyncMeta = "fed.sync";
    public const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>Die Felder einer Gästekarte, die der Verbund abgleicht.</summary>
    private static readonly string[] CardFields = ["name", "phone", "country", "locale", "note", "checkin"];

    /// <summary>Tests tragen hier einen Handler ohne Netz ein.</summary>
    public static Func<HttpMessageHandler>? HandlerFactory { get; set; }

    /// <summary>Eine Verbindung zu einem anderen Haus; <c>last_result</c> über 0 heißt: sie
    /// scheitert.</summary>
    public sealed record Connection(string Name, IReadOnlyDictionary<string, string> Metadata);

    // Die Operationen der Zentrale, die die Häuser rufen; alle tragen Personendaten.
    public static readonly PluginOperationSpec Probe = new("booking.fed.probe",
        "Verbund: Verbindung prüfen (nur Zentrale).", "{}", false, true, true);
    public static readonly PluginOperationSpec Report = new("booking.fed.report",
        "Verbund: Aufenthalte und Gästekarten eines Hauses übernehmen (nur Zentrale).", "{}", true, true, true);
    public static readonly PluginOperationSpec Guest = new("booking.fed.guest",
        "Verbund: Aufenthalte eines Gastes in den anderen Häusern (nur Zentrale).", "{\"email\": \"…\"}",
        false, true, true);

    /// <summary>Die Einstellungen: Rolle dieser Seite, Adresse und API-Schlüssel der Zentrale.</summary>
    public static void Declare(ISettingsBuilder s) => s
        .Add(new SettingSpec(RoleKey, "booking.fed.role", SettingKind.Select)
        {
            Group = "booking.fed.group", Default = "solo", Help = "booking.fed.roleHelp",
            Options = [new("solo", "booking.fed.roleSolo"), new("lead", "booking.fed.roleLead"),
                new("member", "booking.fed.roleMember")],
        })
        .Add(new SettingSpec(UrlKey, "booking.fed.url", SettingKind.Text) { Help = "booking.fed.urlHelp" })
        .Add(new SettingSpec(KeyKey, "booking.fed.key", SettingKind.Text) { Help = "booking.fed.keyHelp" });

    /// <summary>Die Operationen der Zentrale und der Abgleich eines Hauses alle 15 Minuten.</summary>
    public static void Configure(IPluginBuilder b)
    {
        b.Operation(Probe, (ctx, args, ct) => Task.FromResult<JsonNode>(Role(ctx) == "lead"
            ? new JsonObject { ["status"] = "ok", ["message"] = ctx.Site.Name } : NotLead()));
        b.Operation(Report, ReportAsync);
        b.Operation(Guest, GuestAsync);
        b.Job("federation", JobSchedule.EveryInterval(TimeSpan.FromMinutes(15)), async (ctx, ct) =>
        {
            if (Role(ctx) == "member") await SyncAsync(ctx, ct);
        });
    }

    /// <summary>solo, lead oder member.</summary>
    public static string Role(IPluginContext ctx)
        => ctx.Settings.Get(RoleKey) is var r && r is "lead" or "member" ? r : "solo";

    /// <summary>
    /// Stempelt jedes Feld, das <paramref name="change"/> an der Gästekarte ändert, mit
    /// <paramref name="at"/> in <c>stamps</c>; die Stempel der übrigen Felder bleiben. Ändert
    /// <paramref name="change"/> selbst und gibt es zurück.
    /// </summary>
    public static Dictionary<string, object?> StampLocal(DataRow? row, Dictionary<string, object?> change, DateTime at)
    {
        var stamps = row?.Json("stamps") as JsonObject ?? new JsonObject();
        // Ein Feld mit dem Wert, den die Karte schon hat, behält seinen Stempel.
        foreach (var field in change.Keys.Where(k => k is not ("created" or "updated" or "stamps")
                     && (row is null || row.Text(k) != Convert.ToString(change[k], CultureInfo.InvariantCulture))))
            stamps[field] = at.ToString("o", CultureInfo.InvariantCulture);
        change["stamps"] = stamps.ToJsonString();
        return change;
    }

    /// <summary>Führt den Handler aus; ein Haus im Verbund meldet danach sofort an die Zentrale.
    /// Scheitert das, bleibt die Änderung in der Warteschlange – die Seite kommt trotzdem.</summary>
    public static Func<IPluginContext, CancellationToken, Task<PluginResult>> Pushing(
        Func<IPluginContext, CancellationToken, Task<PluginResult>> handler)
        => async (ctx, ct) =>
        {
            var result = await handler(ctx, ct);
            if (ctx.Request.IsPost && Role(ctx) == "member")
                try { await SyncAsync(ctx, ct); }
                catch (Exception e) when (e is not OperationCanceledException) { ctx.Log("Verbund: " + e.Message); }
            return result;
        };

    /// <summary>Die Verbindung zur Zentrale, sobald ein Abgleich versucht wurde.</summary>
    public async Task<List<Connection>> ConnectionsAsync(CancellationToken ct = default)
        => (await data.Table("meta").FindAsync(DataQuery.Everything.Eq("name", SyncMeta), ct))?.Json("value")
                is JsonObject o
            ? [new Connection("lead", o.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString() ?? ""))]
            : [];

    // ── das Haus im Verbund ───────────────────────────────────────

    /// <summary>Der Stand des letzten Abgleichs: wann er gelang, wie oft er seitdem scheiterte,
    /// woran.</summary>
    internal static async Task<(DateTime? At, int Failures, string Error)> StateAsync(IPluginData data,
        CancellationToken ct)
    {
        var o = (await new BookingFederation(data).ConnectionsAsync(ct)).FirstOrDefault()?.Metadata;
        return (o?.GetValueOrDefault("at") is { Length: > 0 } at
                ? DateTime.Parse(at, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : null,
            int.TryParse(o?.GetValueOrDefault("last_result"), out var n) ? n : 0, o?.GetValueOrDefault("error") ?? "");
    }

    /// <summary>Was seit dem letzten gelungenen Abgleich geändert wurde: Gäste und Buchungen.</summary>
    internal static async Task<(IReadOnlyList<DataRow> Guests, IReadOnlyList<DataRow> Stays)> WaitingAsync(
        IPluginData data, CancellationToken ct)
    {
        // Die Warteschlange ist alles mit einem späteren „updated“; ohne gelungenen Abgleich alles.
        var since = (await StateAsync(data, ct)).At ?? DateTime.MinValue;
        var q = DataQuery.Everything.Where("updated", DataOp.Ge, since);
        return (await data.Table("guests").QueryAsync(q, ct), await data.Table("bookings").QueryAsync(q, ct));
    }

    /// <summary>Meldet die wartenden Änderungen an die Zentrale und übernimmt die Karten, die sie
    /// neuer hat. Ein Fehler wird vermerkt, nicht geworfen; gemeldet wird er als Text (gepackt).</summary>
    public static async Task<(int Guests, int Stays, int Taken, string Error)> SyncAsync(IPluginContext ctx,
        CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        var (at, failures, _) = await StateAsync(ctx.Data, ct);
        var (guests, stays) = await WaitingAsync(ctx.Data, ct);
        var units = (await new BookingStore(ctx.Data).UnitsAsync(ct)).ToDictionary(u => u.Id);
        var houses = (await new BookingStore(ctx.Data).PropertiesAsync(ct)).ToDictionary(h => h.Id);
        var cur = BookingPlugin.Currency(ctx);
        // Der Bericht: je Buchung, was die Zentrale für ihre Listen braucht (ref ist die Id hier),
        // und die Gästekarten mit ihren Stempeln. Die Meldedaten (travellers) bleiben im Haus.
        var report = new JsonObject
        {
            ["site_name"] = ctx.Site.Name, ["origin"] = (ctx.Site.Origin ?? "").TrimEnd('/'),
            ["stays"] = new JsonArray([.. stays.Select(r => new JsonObject
            {
                ["ref"] = B.Num(r.Id), ["number"] = r.Text("number"), ["email"] = r.Text("email"),
                ["name"] = r.Text("name"), ["phone"] = r.Text("phone"), ["message"] = r.Text("message"),
                ["status"] = r.Text("status"),
                ["unit"] = units.GetValueOrDefault(r.Int("unit_id"))?.Name ?? "",
                ["property"] = units.GetValueOrDefault(r.Int("unit_id")) is { } u
                    ? houses.GetValueOrDefault(u.PropertyId)?.Name ?? "" : "",
                ["arrival"] = r.Text("arrival"), ["departure"] = r.Text("departure"),
                ["total"] = r.Int("total"), ["currency"] = cur,
                ["adults"] = r.Int("adults"), ["children"] = r.Int("children"),
                ["hold_until"] = r.Text("hold_until"), ["offer_until"] = r.Text("offer_until"),
                ["created"] = r.Text("created"),
            })]),
            ["guests"] = new JsonArray([.. guests.Select(Card)]),
        };
        // Gelingt der Bericht, gilt sein Beginn als Stand (die Warteschlange ist leer) und die
        // neueren Karten der Zentrale werden übernommen; sonst zählt der Fehler weiter.
        try
        {
            var answer = await CallAsync(ctx, Report.Name, report, ct);
            var cards = (answer["guests"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            foreach (var card in cards) await MergeAsync(ctx.Data, card, ct);
            await SetStateAsync(ctx.Data, started, 0, "", ct);
            return (guests.Count, stays.Count, cards.Count, "");
        }
        catch (HttpRequestException e)
        {
            await SetStateAsync(ctx.Data, at, failures + 1, e.Message, ct);
            return (0, 0, 0, e.Message);
        }
    }

    /// <summary>Merkt den Stand in meta: letzter gelungener Abgleich, Fehlschläge seitdem, der Fehler
    /// und wann zuletzt versucht.</summary>
    private static Task SetStateAsync(IPluginData data, DateTime? at, int failures, string error, CancellationToken ct)
        => new BookingStore(data).SetMetaAsync(SyncMeta, new JsonObject
        {
            ["at"] = at?.ToString("o", CultureInfo.InvariantCulture) ?? "",
            ["last_result"] = failures.ToString(CultureInfo.InvariantCulture),
            ["error"] = error, ["tried"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        }.ToJsonString(), ct);

    /// <summary>Prüft die Verbindung zur Zentrale: null, wenn sie steht, sonst der Grund (gepackt).</summary>
    public static async Task<string?> ProbeAsync(IPluginContext ctx, CancellationToken ct)
    {
        try { await CallAsync(ctx, Probe.Name, new JsonObject(), ct); return null; }
        catch (HttpRequestException e) { return e.Message; }
    }

    /// <summary>Fragt die Zentrale nach den Aufenthalten eines Gastes in den anderen Häusern.</summary>
    public static Task<JsonObject> AskGuestAsync(IPluginContext ctx, string email, CancellationToken ct)
        => CallAsync(ctx, Guest.Name, new JsonObject { ["email"] = email }, ct);

    /// <summary>Ruft eine Operation der Zentrale; jeder Fehler kommt als HttpRequestException mit einem
    /// booking.fed.err-Text.</summary>
    private static async Task<JsonObject> CallAsync(IPluginContext ctx, string op, JsonObject args,
        CancellationToken ct)
    {
        static HttpRequestException Fail(string key) => new(BookingStrings.Pack("booking.fed.err." + key));
        // Die Zentrale nur über https, mit Adresse und Schlüssel.
        var url = (ctx.Settings.Get(UrlKey) ?? "").Trim().TrimEnd('/');
        var key = (ctx.Settings.Get(KeyKey) ?? "").Trim();
        if (url.Length == 0) throw Fail("noUrl");
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(url, UriKind.Absolute, out _))
            throw Fail("httpsOnly");
        if (key.Length == 0) throw Fail("noKey");
        using var handler = HandlerFactory?.Invoke() ?? new SocketsHttpHandler();
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        using var req = new HttpRequestMessage(HttpMethod.Post, url + "/api/plugins/booking/ops/" + op)
            { Content = new StringContent(args.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.Authorization = new("Bearer", key);
        HttpResponseMessage res;
        try { res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested) { throw Fail("timeout"); }
        catch (HttpRequestException) { throw Fail("noAnswer"); }
        using (res)
        {
            // Die Antworten der Operations-API: 401 fremder Schlüssel, 403 ohne das Recht auf
            // Personendaten, 404 kein Buchungs-Plug-in dort.
            if (res.StatusCode == HttpStatusCode.Unauthorized) throw Fail("keyRefused");
            if (res.StatusCode == HttpStatusCode.Forbidden) throw Fail("noRight");
            if (res.StatusCode == HttpStatusCode.NotFound) throw Fail("noPlugin");
            JsonNode? answer = null;
            try { answer = JsonNode.Parse(await BookingNet.ReadAsync(res, MaxBytes, "booking.fed.err.tooBig", ct)); }
            catch (System.Text.Json.JsonException) { }
            // Alles andere als ein „ok“ oder „applied“ ist keine Zentrale dieses Plug-ins.
            return res.IsSuccessStatusCode && answer is JsonObject o && o["status"]?.ToString() is "ok" or "applied"
                ? o : throw Fail("notNorrero");
        }
    }

    // ── die Zentrale ──────────────────────────────────────────────

    private static JsonObject NotLead()
        => new() { ["status"] = "failed", ["message"] = "Diese Seite ist nicht die Zentrale eines Verbunds." };

    /// <summary>Übernimmt die Aufenthalte und Gästekarten eines Hauses; die Karten, die hier neuer
    /// sind, gehen zurück.</summary>
    private static async Task<JsonNode> ReportAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (Role(ctx) != "lead") return NotLead();
        var o = args as JsonObject ?? [];
        // Das Haus ist der Name seines API-Schlüssels.
        var site = ctx.Identity.User;
        var stays = (o["stays"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        foreach (var s in stays)
        {
            var values = new Dictionary<string, object?>
            {
                ["site"] = site, ["site_name"] = Str(o, "site_name"), ["origin"] = Str(o, "origin"),
                ["updated"] = DateTime.UtcNow,
            };
            foreach (var f in new[] { "ref", "number", "email", "name", "phone", "message", "status", "unit",
                         "property", "arrival", "departure", "currency", "hold_until", "offer_until", "created" })
                values[f] = B.Clip(Str(s, f), 3000);
            foreach (var f in new[] { "total", "adults", "children" })
                values[f] = long.TryParse(Str(s, f), out var n) ? n : 0;
            values["email"] = Str(s, "email").ToLowerInvariant();
            // Eine Zeile je Haus und Buchung dort: neu angelegt oder überschrieben.
            var row = await ctx.Data.Table("remote_stays").FindAsync(
                DataQuery.Everything.Eq("site", site).Eq("ref", Str(s, "ref")), ct);
            if (row is null) await ctx.Data.Table("remote_stays").InsertAsync(values, ct);
            else await ctx.Data.Table("remote_stays").UpdateAsync(row.Id, values, ct);
        }
        var newer = new JsonArray();
        foreach (var card in (o["guests"] as JsonArray ?? []).OfType<JsonObject>())
            if (await MergeAsync(ctx.Data, card, ct) is { } back) newer.Add(back);
        return new JsonObject
        {
            ["status"] = "applied", ["message"] = $"{stays.Count} Aufenthalte übernommen.", ["guests"] = newer,
        };
    }

    /// <summary>Die Aufenthalte eines Gastes in den anderen Häusern, für die Gästekarte eines Hauses.</summary>
    private static async Task<JsonNode> GuestAsync(IPluginContext ctx, JsonNode? args, CancellationToken ct)
    {
        if (Role(ctx) != "lead") return NotLead();
        var email = (args?["email"]?.ToString() ?? "").Trim().ToLowerInvariant();
        // „known“: die Zentrale hat eine Gästekarte zu dieser Adresse.
        var known = email.Contains('@')
            && await ctx.Data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", email), ct) is not null;
        var stays = new JsonArray();
        foreach (var (house, number, unit, arrival, departure, status)
                 in await StaysAsync(ctx, email, ctx.Identity.User, ct))
            stays.Add(new JsonObject
            {
                ["house"] = house, ["number"] = number, ["unit"] = unit,
                ["arrival"] = arrival, ["departure"] = departure, ["status"] = status,
            });
        return new JsonObject { ["status"] = "applied", ["message"] = email, ["known"] = known, ["stays"] = stays };
    }

    /// <summary>Die Aufenthalte eines Gastes bei der Zentrale: die gemeldeten der Häuser (ohne die von
    /// <paramref name="except"/>) und, für ein fragendes Haus, die eigenen der Zentrale.</summary>
    internal static async Task<List<(string House, string Number, string Unit, string Arrival, string Departure, string Status)>>
        StaysAsync(IPluginContext ctx, string email, string? except, CancellationToken ct)
    {
        // Das Haus heißt, wie es sich meldet (sonst sein Schlüssel); die Einheit steht mit ihrem
        // Objekt. Die neueste Anreise zuerst.
        var list = (await ctx.Data.Table("remote_stays").QueryAsync(
                DataQuery.Everything.Eq("email", email).OrderBy("arrival", false), ct))
            .Where(r => r.Text("site") != except)
            .Select(r => (r.Text("site_name") is { Length: > 0 } n ? n : r.Text("site"), r.Text("number"),
                (r.Text("property").Length > 0 ? r.Text("property") + " · " : "") + r.Text("unit"),
                r.Text("arrival"), r.Text("departure"), r.Text("status"))).ToList();
        if (except is not null && email.Length > 0)
        {
            var units = (await new BookingStore(ctx.Data).UnitsAsync(ct)).ToDictionary(u => u.Id);
            foreach (var b in (await ctx.Data.Table("bookings").QueryAsync(DataQuery.Everything.Eq("email", email),
                         ct)).Select(BookingFlow.Map))
                list.Add((ctx.Site.Name, b.Number, units.GetValueOrDefault(b.UnitId)?.Name ?? "",
                    B.Iso(b.Arrival), B.Iso(b.Departure), b.Status));
        }
        return list;
    }

    // ── Gästekarten ───────────────────────────────────────────────

    /// <summary>Die Gästekarte, wie der Verbund sie austauscht: E-Mail, die Felder und ihre Stempel.</summary>
    private static JsonNode Card(DataRow r)
    {
        var o = new JsonObject { ["email"] = r.Text("email"), ["stamps"] = r.Json("stamps") ?? new JsonObject() };
        foreach (var f in CardFields) o[f] = r.Text(f);
        return o;
    }

    /// <summary>Der Stempel eines Feldes; ein Feld ohne Stempel ist älter als jedes mit.</summary>
    private static DateTime StampOf(JsonObject stamps, string field)
        => DateTime.TryParse(stamps[field]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
            out var d) ? d : DateTime.MinValue;

    private static string Str(JsonObject o, string k)
        => o[k] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToString() : "";

    /// <summary>Führt eine fremde Gästekarte mit der eigenen zusammen, Feld für Feld: der neuere
    /// Stempel gewinnt. Zurück kommen die Felder, die hier neuer sind (oder null).</summary>
    internal static async Task<JsonObject?> MergeAsync(IPluginData data, JsonObject card, CancellationToken ct)
    {
        var email = Str(card, "email").Trim().ToLowerInvariant();
        if (!email.Contains('@')) return null;
        var theirs = card["stamps"] as JsonObject ?? [];
        var row = await data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", email), ct);
        var mine = row?.Json("stamps") as JsonObject ?? [];
        var change = new Dictionary<string, object?>();
        var back = new JsonObject { ["email"] = email };
        var backStamps = new JsonObject();
        // Je Feld: ihres ist neuer, dann wird es übernommen; meines ist neuer, dann geht es
        // zurück. Gleich alte Felder bleiben, wie sie sind.
        foreach (var f in CardFields)
        {
            if (StampOf(theirs, f) > StampOf(mine, f))
            {
                change[f] = Str(card, f);
                mine[f] = theirs[f]!.ToString();
            }
            else if (row is not null && StampOf(mine, f) > StampOf(theirs, f))
            {
                back[f] = row.Text(f);
                backStamps[f] = mine[f]!.ToString();
            }
        }
        // Ein Gast, den es hier noch nicht gibt, bekommt eine Karte.
        if (change.Count > 0)
        {
            change["stamps"] = mine.ToJsonString();
            if (row is not null) await data.Table("guests").UpdateAsync(row.Id, change, ct);
            else
            {
                change["email"] = email;
                change["created"] = DateTime.UtcNow;
                await data.Table("guests").InsertAsync(change, ct);
            }
        }
        back["stamps"] = backStamps;
        return backStamps.Count > 0 ? back : null;
    }
}
