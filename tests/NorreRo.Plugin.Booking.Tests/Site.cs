/*
 * Test helper: the booking plug-in loaded into the runtime as the host loads it, with one house of two
 * apartments and a whole house made of both, a season with its rates and three fees. Requests go
 * through the runtime with a cookie jar; operations through the operations API with a key.
 */
using System.Text.Json.Nodes;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>
/// Each instance has its own host and data, and any test may build more than one of them.
/// </summary>
public sealed class Site
{
    public PluginHost Host { get; }
    public IPluginData Data => Host.Store;
    /// <summary>
    /// A new BookingStore over the same data is made on each access.
    /// </summary>
    public BookingStore Store => new(Data);
    public Dictionary<string, string> Cookies { get; } = new();
    /// <summary>
    /// Ids filled in by SetUpAsync; Linens is the optional per-person fee that tests send as an
    /// extra.
    /// </summary>
    public long House, SeasonId, Linens;
    public Unit FlatA, FlatB, Whole;

    /// <summary>The first Saturday at least four weeks ahead; the season runs from it for eight weeks.</summary>
    public static DateOnly Sat { get; } = Enumerable.Range(28, 7).Select(i => B.Today.AddDays(i)).First(d => d.DayOfWeek == DayOfWeek.Saturday);

    /// <summary>
    /// The only way to build a Site is LoadAsync, which loads the plug-in and the sample data.
    /// </summary>
    private Site(SiteOptions options) => Host = new PluginHost(options);

    public static async Task<Site> LoadAsync(params (string Key, string Value)[] settings)
    {
        // A mail folder with a new GUID keeps one site's mails apart from every other site's.
        var options = new SiteOptions { Origin = "https://haus.example", SiteName = "Haus Seeblick", MailDir = Path.Combine(Path.GetTempPath(), "bk-mail-" + Guid.NewGuid().ToString("N")) };
        // OpAsync sends k-personal unless a test passes another key.
        options.ApiKeys["bot"] = ("k-personal", true);
        options.ApiKeys["plain"] = ("k-plain", false);
        options.Settings["notifyEmail"] = "host@haus.example";
        // Settings passed by the test are applied last, so they can override notifyEmail.
        foreach (var (k, v) in settings) options.Settings[k] = v;
        var s = new Site(options);
        await s.Host.LoadAsync(new BookingPlugin());
        await s.SetUpAsync();
        return s;
    }

    public Task<long> Insert(string table, Dictionary<string, object> row) => Data.Table(table).InsertAsync(row);

    /// <summary>
    /// The order matters: units need the house id, the whole house needs both apartment ids, and
    /// the rates need the season.
    /// </summary>
    private async Task SetUpAsync()
    {
        House = await Insert("properties", new() { ["name"] = "Haus Seeblick", ["slug"] = "haus-seeblick", ["country"] = "DE", ["check_in"] = "15:00", ["check_out"] = "10:00" });
        // Each unit starts with 2 standard and 4 maximum guests, a base price of 10000 and 1500
        // per extra person, and a slug made from its name.
        long Unit(string name, string contains = "", int buffer = 0) => Insert("units", new()
        {
            ["property_id"] = House, ["name"] = name, ["slug"] = B.Slug(name), ["guests_std"] = 2, ["guests_max"] = 4,
            ["base_price"] = 10000, ["extra_person"] = 1500, ["contains"] = contains, ["buffer_days"] = buffer,
        }).Result;
        // Apartment A gets a one-day buffer; the other units have none.
        var a = Unit("Apartment A", buffer: 1);
        var b = Unit("Apartment B");
        // contains lists the part ids joined by commas, for example "1,2" when the apartments are
        // 1 and 2.
        var whole = Unit("Ganzes Haus", a + "," + b);
        // Sat+55 is the last day of the eight weeks that start on Sat.
        SeasonId = await Insert("seasons", new() { ["property_id"] = House, ["name"] = "Sommer", ["from_day"] = B.Iso(Sat), ["to_day"] = B.Iso(Sat.AddDays(55)), ["rank"] = 2 });
        foreach (var u in new[] { a, b, whole })
            await Store.SetRateAsync(u, SeasonId, 15000, 3, [6], 90000, 2000);
        await Insert("fees", new() { ["property_id"] = House, ["name"] = "Endreinigung", ["amount"] = 5000, ["per"] = "stay" });
        Linens = await Insert("fees", new() { ["property_id"] = House, ["name"] = "Bettwäsche", ["amount"] = 1000, ["per"] = "person", ["optional"] = true });
        await Insert("fees", new() { ["property_id"] = House, ["name"] = "Kurtaxe", ["amount"] = 200, ["per"] = "person_night", ["tourist_tax"] = true, ["children"] = "half" });
        (FlatA, FlatB, Whole) = ((await Store.UnitAsync(a))!, (await Store.UnitAsync(b))!, (await Store.UnitAsync(whole))!);
    }

    /// <summary>A website request for the unit, nights from the arrival.</summary>
    public Task<(Booking Booking, string Key)> RequestAsync(Unit unit, DateOnly arrival, int nights, string email = "gast@example.org", int adults = 2)
        => BookingFlow.RequestAsync(Data, new BookingFlow.RequestInput(unit, new Stay(arrival, arrival.AddDays(nights), adults, 0), "Gina Gast", email, "", "", "de"), 48, "EUR", enforceRules: false);

    /// <summary>A request brought to confirmed through the flow.</summary>
    public async Task<(Booking Booking, string Key)> ConfirmedAsync(Unit unit, DateOnly arrival, int nights, string email = "gast@example.org")
    {
        // Moving the request to confirmed goes through the normal flow, and the key from the
        // request is returned unchanged.
        var (b, key) = await RequestAsync(unit, arrival, nights, email);
        return (await BookingFlow.MoveAsync(Data, b.Id, BookingStatus.Confirmed, "bestätigt"), key);
    }

    /// <summary>
    /// Counts the rows in the nights table that belong to the booking; these are the nights it
    /// holds.
    /// </summary>
    public async Task<int> NightsOfAsync(long bookingId) => (await Data.Table("nights").QueryAsync(DataQuery.Everything.Eq("booking_id", bookingId))).Count;

    public Task<Booking> BookingAsync(long id) => BookingFlow.GetAsync(Data, id)!;

    // ---- requests through the runtime ----

    public Task<HostResponse> Get(string url, params (string, string)[] headers) => SendAsync("GET", url, [], headers);

    /// <summary>
    /// Carries no antiforgery token; PostForm adds one for the admin pages.
    /// </summary>
    public Task<HostResponse> Post(string url, params (string Key, string Value)[] form) => SendAsync("POST", url, form, []);

    /// <summary>A POST carrying this client's antiforgery token, as the pages' forms do.</summary>
    public Task<HostResponse> PostForm(string url, params (string Key, string Value)[] form)
        => SendAsync("POST", url, [.. form, (PluginHost.TokenField, Cookies.GetValueOrDefault(PluginHost.TokenField, ""))], []);

    /// <summary>
    /// A URL without "?" gets an empty query, and a query key without "=" gets an empty value. Form
    /// fields repeated under one key are joined with commas, and header names match without regard
    /// to case.
    /// </summary>
    public async Task<HostResponse> SendAsync(string method, string url, (string Key, string Value)[] form, (string, string)[] headers, string body = "", string client = "10.0.0.1")
    {
        var (path, query) = (url.Split('?')[0], url.Contains('?') ? url[(url.IndexOf('?') + 1)..] : "");
        var res = await Host.HandleAsync(new RequestData
        {
            Method = method, Path = path, Body = body, Client = client, Cookies = new(Cookies),
            Query = query.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.ElementAtOrDefault(1) ?? "")),
            Form = form.GroupBy(f => f.Key).ToDictionary(g => g.Key, g => string.Join(",", g.Select(f => f.Value))),
            Headers = headers.ToDictionary(h => h.Item1, h => h.Item2, StringComparer.OrdinalIgnoreCase),
        });
        // Keeps each Set-Cookie value in the jar, dropping its attributes after ";" and unescaping
        // it, so "a=b%20c; Path=/" stores "b c" under "a".
        foreach (var (_, cookie) in res.Headers.Where(h => h.Name == "Set-Cookie"))
            Cookies[cookie.Split('=')[0]] = Uri.UnescapeDataString(cookie.Split('=', 2)[1].Split(';')[0]);
        return res;
    }

    /// <summary>The message of the last redirect (an error starts with "!").</summary>
    public string Flash => Cookies.GetValueOrDefault("nr_flash", "");

    /// <summary>An operation through the operations API.</summary>
    public async Task<JsonObject> OpAsync(string name, string args, string key = "k-personal")
        => JsonNode.Parse((await SendAsync("POST", "/api/plugins/booking/ops/" + name, [], [("Authorization", "Bearer " + key)], args)).Text)!.AsObject();

    /// <summary>
    /// Filters mails by part of the subject, matched with case.
    /// </summary>
    public List<(string To, string Subject, string Body)> Mails(string subjectPart) => [.. Host.Sent.Where(m => m.Subject.Contains(subjectPart))];
}

/// <summary>Sends a client's requests to a handler in this process, as the network would.</summary>
public sealed class Wire(Func<HttpRequestMessage, Task<HttpResponseMessage>> send) : HttpMessageHandler
{
    /// <summary>
    /// Every request goes to the delegate; the cancellation token is not passed on.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => send(request);

    /// <summary>Into another site's runtime.</summary>
    public static Wire To(Site site) => new(async m =>
    {
        // Forwards the method, path and query, the Authorization header and the body text; the
        // answer keeps the site's status and the raw body bytes.
        var res = await site.SendAsync(m.Method.Method, m.RequestUri!.PathAndQuery, [],
            [("Authorization", m.Headers.Authorization?.ToString() ?? "")], m.Content is null ? "" : await m.Content.ReadAsStringAsync());
        return new HttpResponseMessage((System.Net.HttpStatusCode)res.Status) { Content = new ByteArrayContent(res.Body) };
    });
}
