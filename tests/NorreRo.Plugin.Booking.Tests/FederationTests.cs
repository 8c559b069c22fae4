/*
 * Tests two sites that share one federation. One site is loaded as the lead and the other as a
 * member pointed at it. The member's outgoing calls are routed straight into the lead through the
 * static BookingFederation.HandlerFactory. The tests check that bookings and guest cards reach the
 * lead at once or through the "federation" job, and that conflicting guest fields are merged per
 * field. They also check that a lead that cannot be reached leaves work queued on the member. Each
 * test sets HandlerFactory through PairAsync, and Dispose clears it again.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>A lead and a member, each with its own data; the member reaches the lead's operations API in this process.</summary>
public class FederationTests : IDisposable
{
    /// <summary>
    /// HandlerFactory is static, so clearing it after each test stops one test's wiring from
    /// reaching the sites of later tests.
    /// </summary>
    public void Dispose() => BookingFederation.HandlerFactory = null;

    /// <summary>
    /// The default key and https address are the pair the lead accepts; the probe theory swaps in
    /// each bad value to see the matching refusal.
    /// </summary>
    private static async Task<(Site Lead, Site Member)> PairAsync(string key = "k-personal", string url = "https://lead.test")
    {
        var lead = await Site.LoadAsync((BookingFederation.RoleKey, "lead"));
        var member = await Site.LoadAsync((BookingFederation.RoleKey, "member"), (BookingFederation.UrlKey, url), (BookingFederation.KeyKey, key));
        // Set after both sites are loaded, so every call the member makes from here on is answered
        // by this lead object in the same process.
        BookingFederation.HandlerFactory = () => Wire.To(lead);
        return (lead, member);
    }

    /// <summary>
    /// Uses separate arrival and departure fields for a seven-night stay in apartment-b, with two
    /// adults and consent given.
    /// </summary>
    private static (string, string)[] Request(DateOnly from) => [("einheit", "apartment-b"), ("anreise", B.Iso(from)), ("abreise", B.Iso(from.AddDays(7))),
        ("erwachsene", "2"), ("name", "Gina Gast"), ("email", "gina@example.org"), ("consent", "1")];

    [Fact]
    public async Task A_request_on_a_member_reaches_the_lead_at_once_and_shows_in_all_houses_bookings()
    {
        var (lead, member) = await PairAsync();
        await member.Post("/buchung/anfrage", Request(Site.Sat));
        var b = (await BookingFlow.ListAsync(member.Data)).Single();
        // Exactly one remote stay must exist at the lead right after the request; no job has run
        // yet, so the push happened during the request itself.
        var stay = (await lead.Data.Table("remote_stays").QueryAsync(DataQuery.Everything)).Single();
        // The lead stores the member's booking under the member's own id and number, with status
        // "request" and the member's base address as origin.
        Assert.Equal(("bot", B.Num(b.Id), b.Number, "request", "https://haus.example"), (stay.Text("site"), stay.Text("ref"), stay.Text("number"), stay.Text("status"), stay.Text("origin")));
        Assert.Contains("https://haus.example/admin/p/booking/bookings/" + b.Id, (await lead.Get("/admin/p/booking/federation/bookings")).Text);
        Assert.Contains("Gina Gast", GuestTests.Html(await lead.Get("/admin/p/booking/guests")));
        // Both the guest queue and the stay queue on the member are empty, which shows that
        // nothing was left for the job to resend.
        Assert.Equal((0, 0), ((await BookingFederation.WaitingAsync(member.Data, default)).Guests.Count, (await BookingFederation.WaitingAsync(member.Data, default)).Stays.Count));
    }

    [Fact]
    public async Task Guest_cards_merge_field_by_field_the_older_field_loses_and_the_leads_newer_card_comes_back()
    {
        var (lead, member) = await PairAsync();
        // Two ISO timestamps, one and two days old, so that each card can be newer on one field
        // and older on the other.
        var (old, fresh) = (DateTime.UtcNow.AddDays(-2).ToString("o"), DateTime.UtcNow.AddDays(-1).ToString("o"));
        await lead.Insert("guests", new() { ["email"] = "gina@example.org", ["name"] = "Gina Alt", ["phone"] = "0151 lead",
            ["stamps"] = $$"""{"name":"{{old}}","phone":"{{fresh}}"}""" });
        await member.Insert("guests", new() { ["email"] = "gina@example.org", ["name"] = "Gina Neu", ["phone"] = "0151 member", ["updated"] = DateTime.UtcNow,
            ["stamps"] = $$"""{"name":"{{fresh}}","phone":"{{old}}"}""" });
        await member.Host.RunJobAsync("federation");
        var atLead = (await lead.Data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", "gina@example.org")))!;
        var atMember = (await member.Data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", "gina@example.org")))!;
        // The lead ends with the member's newer name and keeps its own newer phone.
        Assert.Equal(("Gina Neu", "0151 lead"), (atLead.Text("name"), atLead.Text("phone")));
        // The member gets the same merged card back in the same job run.
        Assert.Equal(("Gina Neu", "0151 lead"), (atMember.Text("name"), atMember.Text("phone")));
    }

    [Fact]
    public async Task A_member_that_edits_only_the_note_keeps_the_phone_and_country_other_houses_gave()
    {
        var (lead, member) = await PairAsync();
        await member.Post("/buchung/anfrage", Request(Site.Sat));
        Task<DataRow> Card(Site s) => s.Data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", "gina@example.org"));
        // The lead fills phone and country for the guest card that the member's request created
        // there.
        await lead.PostForm("/admin/p/booking/guests/" + (await Card(lead))!.Id, ("name", "Gina Gast"), ("phone", "0151 lead"), ("country", "AT"), ("note", ""));
        // The member saves the same card with blank phone and country and only a note.
        await member.PostForm("/admin/p/booking/guests/" + (await Card(member))!.Id, ("name", "Gina Gast"), ("phone", ""), ("country", ""), ("note", "Allergie"));
        await member.Host.RunJobAsync("federation");
        var (atLead, atMember) = ((await Card(lead))!, (await Card(member))!);
        // After the job, the lead keeps its own phone and country and also gains the member's
        // note.
        Assert.Equal(("0151 lead", "AT", "Allergie"), (atLead.Text("phone"), atLead.Text("country"), atLead.Text("note")));
        Assert.Equal(("0151 lead", "AT"), (atMember.Text("phone"), atMember.Text("country")));
    }

    [Theory]
    [InlineData("wrong", "https://lead.test", "Der API-Schlüssel wird von der Zentrale nicht angenommen.")]
    [InlineData("k-plain", "https://lead.test", "Dem API-Schlüssel fehlt das Recht „Buchungen: Personendaten“.")]
    [InlineData("k-personal", "http://lead.test", "Die Zentrale muss über https erreichbar sein.")]
    public async Task The_probe_names_why_the_lead_refuses(string key, string url, string reason)
    {
        var (_, member) = await PairAsync(key, url);
        await member.PostForm("/admin/p/booking/federation", ("action", "probe"));
        // The flash is the fixed prefix followed by the reason for the particular fault.
        Assert.Equal("!Keine Verbindung: " + reason, member.Flash);
    }

    [Fact]
    public async Task With_the_lead_down_a_request_still_succeeds_stays_queued_and_is_reported_later()
    {
        var (lead, member) = await PairAsync();
        // Every call to the lead now fails, as it would with the lead unreachable.
        BookingFederation.HandlerFactory = () => new Wire(_ => throw new HttpRequestException("down"));
        // The guest still gets the thank-you page, so a federation failure does not undo the
        // booking.
        Assert.Contains("Danke!", (await member.Post("/buchung/anfrage", Request(Site.Sat))).Text);
        Assert.Single((await BookingFederation.WaitingAsync(member.Data, default)).Stays);
        // The admin start page reports the failure together with its count of queued items.
        Assert.Contains("Verbund: Abgleich mit der Zentrale scheitert (1)", GuestTests.Html(await member.Get("/admin")));
        Assert.Contains("Wartet: 1 Gast, 1 Buchung", GuestTests.Html(await member.Get("/admin/p/booking/federation")));
        // Reconnecting alone changes nothing; the queued stay is only sent once the job runs.
        BookingFederation.HandlerFactory = () => Wire.To(lead);
        await member.Host.RunJobAsync("federation");
        Assert.Single(await lead.Data.Table("remote_stays").QueryAsync(DataQuery.Everything));
        Assert.Empty((await BookingFederation.WaitingAsync(member.Data, default)).Stays);
    }

    [Fact]
    public async Task The_pages_show_each_role_and_the_guest_card_names_stays_in_other_houses()
    {
        var (lead, member) = await PairAsync();
        // A site with no federation role sees the setup text instead of a lead or member view.
        Assert.Contains("Mehrere Häuser verbinden", GuestTests.Html(await (await Site.LoadAsync()).Get("/admin/p/booking/federation")));
        Assert.Contains("Adresse https://haus.example und Schlüssel", GuestTests.Html(await lead.Get("/admin/p/booking/federation")));
        await member.Post("/buchung/anfrage", Request(Site.Sat));
        var overview = GuestTests.Html(await lead.Get("/admin/p/booking/federation"));
        Assert.Contains("Häuser im Verbund", overview);
        Assert.DoesNotContain("Noch kein Haus verbunden", overview);
        // The lead takes its own request for the same e-mail address, fourteen days after the
        // member's stay, so both houses hold a stay for one guest.
        var (own, _) = await lead.RequestAsync(lead.FlatA, Site.Sat.AddDays(14), 3, "gina@example.org");
        var guest = (await member.Data.Table("guests").FindAsync(DataQuery.Everything))!;
        var card = GuestTests.Html(await member.Get("/admin/p/booking/guests/" + guest.Id));
        Assert.Contains("In anderen Häusern", card);
        // The member's card for this guest lists the lead's booking number.
        Assert.Contains(own.Number, card);
        var leadGuest = (await lead.Data.Table("guests").FindAsync(DataQuery.Everything.Eq("email", "gina@example.org")))!;
        // The lead's card lists the member's booking number in the same way.
        Assert.Contains((await BookingFlow.ListAsync(member.Data)).Single().Number, GuestTests.Html(await lead.Get("/admin/p/booking/guests/" + leadGuest.Id)));
    }
}
