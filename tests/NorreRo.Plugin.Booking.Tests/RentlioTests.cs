/*
 * Exercises the Rentlio channel link against an in-process RentlioApi: the constructor points
 * BookingRentlio.HandlerFactory at a Wire that hands each outgoing HTTP request to that api
 * object, and Dispose clears the static hook again. Tests create or change reservations through
 * the api's portal routes, then let the site learn of them through the webhook, the "rentlio" job,
 * an operation or the admin page, and check the resulting bookings, held nights and closed days.
 * MappedAsync gives each test a site whose Apartment A is mapped to unit type 9001. xUnit builds a
 * new instance for each test, so each test also gets its own api state.
 */
using System.Text;
using System.Text.Json.Nodes;
using Rentlio;

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>The Rentlio channel manager: pull, push, mapping, webhook, job, page and operations, against the Rentlio stand-in in this process.</summary>
public class RentlioTests : IDisposable
{
    /// <summary>
    /// Accepts the key RKEY and knows one property with two unit types, 9001 and 9002.
    /// </summary>
    private readonly RentlioApi api = new("RKEY", JsonNode.Parse("""
        [{"id":501,"name":"Villa Adria","unitTypes":[{"id":9001,"name":"Lavanda","maxOccupancy":4},{"id":9002,"name":"Ruzmarin","maxOccupancy":3}]}]
        """)!.AsArray());

    /// <summary>
    /// Rebuilds the outgoing request for the api: query pairs as a dictionary, the apiKey header or
    /// null, and the body parsed as JSON or null when there is none.
    /// </summary>
    public RentlioTests() => BookingRentlio.HandlerFactory = () => new Wire(async m =>
    {
        var query = System.Web.HttpUtility.ParseQueryString(m.RequestUri!.Query);
        var (status, body) = await api.HandleAsync(m.Method.Method, m.RequestUri.AbsolutePath, query.AllKeys.ToDictionary(k => k!, k => query[k]!),
            m.Headers.TryGetValues("apiKey", out var key) ? key.First() : null, m.Content is null ? null : JsonNode.Parse(await m.Content.ReadAsStringAsync()));
        // The api's status code and JSON body become the HTTP response the plug-in reads.
        return new HttpResponseMessage((System.Net.HttpStatusCode)status) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8) };
    });

    public void Dispose() => BookingRentlio.HandlerFactory = null;

    /// <summary>A site connected to Rentlio with apartment A mapped to the unit type 9001.</summary>
    private static async Task<Site> MappedAsync(string key = "RKEY")
    {
        // The key can be replaced so that a test can check a refused key.
        var s = await Site.LoadAsync(("rentlio.key", key), ("rentlio.url", "https://rentlio.test/v1"));
        // An empty closed value means this site has closed no days in Rentlio yet.
        await s.Insert("rentlio_map", new() { ["unit_id"] = s.FlatA.Id, ["type_id"] = 9001, ["type_name"] = "Lavanda", ["closed"] = "" });
        return s;
    }

    /// <summary>
    /// Portal routes act as if someone worked in Rentlio itself, so they are sent without an API
    /// key.
    /// </summary>
    private Task<(int, JsonNode)> Portal(string path, string body = "{}") => api.HandleAsync("POST", "/_portal/" + path, new Dictionary<string, string>(), null, JsonNode.Parse(body));

    /// <summary>
    /// An id of "null" creates a new reservation; passing an existing id such as 70001 changes that
    /// reservation. totalPrice is in currency units, so 512.5 becomes 51250 cents.
    /// </summary>
    private Task<(int, JsonNode)> Reserve(DateOnly from, int nights, string id = "null", int adults = 2, decimal total = 512.5m)
        => Portal("reservations", $$"""{"id":{{id}},"unitTypeId":9001,"arrivalDate":"{{B.Iso(from)}}","departureDate":"{{B.Iso(from.AddDays(nights))}}","guestName":"Ana Horvat","guestEmail":"Ana@example.hr","adults":{{adults}},"totalPrice":{{total}},"salesChannelName":"Booking.com"}""");

    private static async Task<Booking> RentlioBookingAsync(Site s) => (await BookingFlow.ListAsync(s.Data)).Single(b => b.Source == "rentlio");

    [Fact]
    public async Task A_reservation_announced_to_the_webhook_becomes_a_confirmed_booking_that_holds_its_nights()
    {
        var s = await MappedAsync();
        await Reserve(Site.Sat, 4);
        // A token of forty zeros is not the site's token, so the webhook answers 404 and imports
        // nothing.
        Assert.Equal(404, (await s.Post(BookingRentlio.WebhookPath + new string('0', 40))).Status);
        Assert.Empty(await BookingFlow.ListAsync(s.Data));
        Assert.Equal(200, (await s.Post(BookingRentlio.WebhookPath + await BookingRentlio.WebhookTokenAsync(s.Data, false, default))).Status);
        var b = await RentlioBookingAsync(s);
        Assert.Equal((BookingStatus.Confirmed, 51250L, 4, "ana@example.hr"), (b.Status, b.Total, await s.NightsOfAsync(b.Id), b.Email));
        var row = (await s.Data.Table("bookings").GetAsync(b.Id))!;
        // 70001 is the id the api gave to the first reservation, and the sales channel name is
        // kept beside it.
        Assert.Equal(("70001", "Booking.com"), (row.Text("ext_ref"), row.Text("ext_channel")));
        Assert.True(b.GuestId > 0);
    }

    [Fact]
    public async Task A_change_in_rentlio_moves_the_bookings_nights_and_takes_its_party_and_price_also_alone()
    {
        var s = await MappedAsync();
        await Reserve(Site.Sat, 4);
        await s.Host.RunJobAsync("rentlio");
        // The change moves the stay a week later, shortens it to three nights, adds one adult and
        // sets the price to 800.00.
        await Reserve(Site.Sat.AddDays(7), 3, "70001", adults: 3, total: 800);
        var pull = JsonNode.Parse(Encoding.UTF8.GetString((await s.Post(BookingRentlio.WebhookPath + await BookingRentlio.WebhookTokenAsync(s.Data, false, default))).Body));
        var b = await RentlioBookingAsync(s);
        // The single price line follows the new total, and the old nights from the first Saturday
        // are freed.
        Assert.Equal((Site.Sat.AddDays(7), 3, 3, 80000L, 80000L), (b.Arrival, await s.NightsOfAsync(b.Id), b.Adults, b.Total, b.Lines.Single().Amount));
        Assert.True(await s.Store.IsFreeAsync(s.FlatA, Site.Sat, Site.Sat.AddDays(4)));
        Assert.True(pull!["ok"]!.GetValue<bool>());
        // The price alone, by the job.
        await Reserve(Site.Sat.AddDays(7), 3, "70001", adults: 3, total: 750);
        await s.Host.RunJobAsync("rentlio");
        b = await RentlioBookingAsync(s);
        Assert.Equal((75000L, 3), (b.Total, await s.NightsOfAsync(b.Id)));
    }

    [Fact]
    public async Task A_cancellation_in_rentlio_cancels_the_booking_and_frees_its_nights()
    {
        var s = await MappedAsync();
        await Reserve(Site.Sat, 4);
        await s.Host.RunJobAsync("rentlio");
        await Portal("reservations/70001/cancel");
        await s.Host.RunJobAsync("rentlio");
        var b = await RentlioBookingAsync(s);
        Assert.Equal((BookingStatus.Cancelled, 0), (b.Status, await s.NightsOfAsync(b.Id)));
        // A direct pull reports its counts in this text.
        Assert.StartsWith("OK: 0 neu, 0 geändert, 1 storniert", (await new BookingRentlio(s.Data).TaskRunAsync("pull")).Result);
    }

    [Fact]
    public async Task A_reservation_on_taken_nights_is_kept_with_its_conflict()
    {
        var s = await MappedAsync();
        // The local request holds Sat..Sat+2, and the Rentlio stay from Sat+1 overlaps it.
        var (local, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3);
        await Reserve(Site.Sat.AddDays(1), 4);
        await s.Host.RunJobAsync("rentlio");
        var b = await RentlioBookingAsync(s);
        // The imported booking holds no nights, and the local booking keeps all three of its own.
        Assert.Equal(0, await s.NightsOfAsync(b.Id));
        Assert.StartsWith("Belegt: " + B.Date(Site.Sat), (await s.Data.Table("bookings").GetAsync(b.Id))!.Text("conflict"));
        Assert.Equal(3, await s.NightsOfAsync(local.Id));
    }

    [Fact]
    public async Task The_push_closes_taken_days_and_reopens_only_the_days_this_site_closed()
    {
        var s = await MappedAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3);
        // Day Sat+10 is closed directly in Rentlio, not by this site.
        await api.HandleAsync("POST", "/v1/unit-types/9001/availrates", new Dictionary<string, string>(), "RKEY",
            JsonNode.Parse($$"""{"days":[{"date":"{{B.Iso(Site.Sat.AddDays(10))}}","availability":0}]}"""));
        await s.Host.RunJobAsync("rentlio");
        async Task<string[]> Closed() => [.. (await api.HandleAsync("GET", "/_portal/closed", new Dictionary<string, string>(), null, null)).Body["9001"]!.AsArray().Select(d => d!.ToString())];
        var closed = await Closed();
        // Range(-1, 5) gives Sat-1 to Sat+3: the three nights plus one day on each side, which
        // fits Apartment A's buffer of one day, followed by the day closed in Rentlio.
        Assert.Equal([.. Enumerable.Range(-1, 5).Select(i => B.Iso(Site.Sat.AddDays(i))), B.Iso(Site.Sat.AddDays(10))], closed);
        await BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Declined, "x");
        await s.Host.RunJobAsync("rentlio");
        closed = await Closed();
        // After the decline the site reopens the days it had closed, and the day closed in Rentlio
        // stays closed.
        Assert.Equal([B.Iso(Site.Sat.AddDays(10))], closed);
        Assert.Empty((await BookingRentlio.MapAsync(s.Data)).Single().Closed);
    }

    [Fact]
    public async Task Mapping_refuses_an_unknown_type_and_a_type_of_another_unit_and_its_undo_unmaps()
    {
        var s = await MappedAsync();
        Assert.Equal("Rentlio kennt den Unit-Type 12345 nicht.", (await s.OpAsync("channel.map", $$"""{"unit":{{s.FlatB.Id}},"type":12345}"""))["message"]!.ToString());
        // Type 9001 already belongs to Apartment A, so it cannot be mapped to Apartment B as well.
        Assert.Equal("Dieser Unit-Type gehört schon zu „Apartment A“.", (await s.OpAsync("channel.map", $$"""{"unit":{{s.FlatB.Id}},"type":9001}"""))["message"]!.ToString());
        // The unit may be given by its slug instead of its id.
        var mapped = await s.OpAsync("channel.map", $$"""{"unit":"apartment-b","type":9002}""");
        Assert.Equal("„Apartment B“ ist jetzt Rentlio-Unit-Type „Ruzmarin“.", mapped["message"]!.ToString());
        await s.OpAsync(mapped["undo"]!["name"]!.ToString(), mapped["undo"]!["args"]!.ToJsonString());
        // The undo removes the new mapping of Apartment B and leaves Apartment A mapped.
        Assert.Equal([s.FlatA.Id], (await BookingRentlio.MapAsync(s.Data)).Select(m => m.UnitId));
    }

    [Fact]
    public async Task The_channel_operations_list_the_types_sync_and_report_the_mapping()
    {
        var s = await MappedAsync();
        Assert.Equal(["Lavanda", "Ruzmarin"], (await s.OpAsync("channel.types", "{}"))["data"]!.AsArray().Select(t => t!["name"]!.ToString()));
        await Reserve(Site.Sat, 4);
        // The sync imports the one reservation made just above.
        Assert.Equal("Rentlio: 1 neu, 0 geändert, 0 storniert", (await s.OpAsync("channel.sync", """{"rentlio":true}"""))["message"]!.ToString());
        var list = await s.OpAsync("channel.list", "{}");
        // Six closed days fits four nights plus one buffer day on each side.
        Assert.Equal((true, 6), (list["data"]!["rentlio"]!["connected"]!.GetValue<bool>(), list["data"]!["rentlio"]!["map"]![0]!["closed_days"]!.GetValue<int>()));
    }

    [Fact]
    public async Task The_rentlio_page_probes_syncs_renews_its_token_and_names_a_refused_key()
    {
        var s = await MappedAsync();
        var page = "/admin/p/booking/rentlio";
        var token = await BookingRentlio.WebhookTokenAsync(s.Data, false, default);
        // The page shows the webhook address, made of the site origin, the route and the current
        // token.
        Assert.Contains("https://haus.example/buchung/rentlio/" + token, (await s.Get(page)).Text);
        await s.PostForm(page, ("action", "probe"));
        Assert.Equal("Verbindung steht – Objekte in Rentlio: 1.", s.Flash);
        await s.PostForm(page, ("action", "sync"));
        Assert.Equal("Abgeglichen: 0 neu, 0 geändert, 0 storniert.", s.Flash);
        await s.PostForm(page, ("action", "renew"));
        // Renewing replaces the token, so the webhook address shown earlier stops matching.
        Assert.NotEqual(token, await BookingRentlio.WebhookTokenAsync(s.Data, false, default));
        var refused = await MappedAsync("WRONG");
        await refused.PostForm(page, ("action", "probe"));
        // A leading "!" marks the flash as an error.
        Assert.Equal("!Rentlio hat den API-Schlüssel abgelehnt.", refused.Flash);
    }
}
