/*
 * Exercises the guest-facing endpoints of one site through HTTP-style calls: the live price, the
 * request form, the guest page, the confirmation PDF, online check-in, the guide redirect, the
 * busy-day data, the page blocks and the iCal feed. Bookings are set up through Site helpers or
 * BookingFlow. Answers are then read as decoded HTML, as JSON, as headers or as raw PDF bytes.
 * Guest keys and guide keys both open the guest pages, and some tests check that a guide key
 * cannot reach the PDF or change a check-in.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>The guest side: price, request, guest page, PDF, check-in, guide, busy days, blocks, iCal.</summary>
public class GuestTests
{
    /// <summary>
    /// Decodes HTML entities so that assertions can use plain umlauts, quotes and the euro sign.
    /// </summary>
    internal static string Html(HostResponse r) => WebUtility.HtmlDecode(r.Text);

    /// <summary>
    /// Sends the stay as one "from..to" range field, unlike a separate arrival and departure pair,
    /// with no children and consent given unless overridden.
    /// </summary>
    private static (string, string)[] Form(string unit, DateOnly from, int nights, int adults = 2, string email = "gina@example.org", string consent = "1")
        => [("einheit", unit), ("zeitraum", B.Iso(from) + ".." + B.Iso(from.AddDays(nights))), ("erwachsene", adults.ToString()), ("kinder", "0"),
            ("name", "Gina Gast"), ("email", email), ("consent", consent)];

    [Fact]
    public async Task The_live_price_answers_the_form_with_its_lines_and_whether_the_stay_fits()
    {
        var s = await Site.LoadAsync();
        var url = $"/buchung/preis?einheit=apartment-b&anreise={B.Iso(Site.Sat)}&abreise={B.Iso(Site.Sat.AddDays(7))}&erwachsene=2&kinder=0&extras={s.Linens}";
        var price = JsonNode.Parse((await s.Get(url)).Text)!;
        // Seven summer nights of apartment-b with linens come to 998 €, and the stay fits.
        Assert.Equal((true, true, 7, "998 €"), (price["ok"]!.GetValue<bool>(), price["available"]!.GetValue<bool>(), price["nights"]!.GetValue<int>(), price["totalText"]!.ToString()));
        Assert.Equal(["1 Woche Sommer", "Endreinigung", "Bettwäsche", "Kurtaxe"], price["lines"]!.AsArray().Select(l => l!["text"]!.ToString()));
        // Three nights starting two days into the priced week overlap it, so the same query now
        // reports the stay as unavailable.
        await s.RequestAsync(s.FlatB, Site.Sat.AddDays(2), 3);
        var taken = JsonNode.Parse((await s.Get(url + "&lang=en")).Text)!;
        // The total is unchanged but formatted for English, with the euro sign in front.
        Assert.Equal((false, false, "€998"), (taken["ok"]!.GetValue<bool>(), taken["available"]!.GetValue<bool>(), taken["totalText"]!.ToString()));
        Assert.Equal(404, (await s.Get("/buchung/preis?einheit=nirgends&anreise=2030-01-01&abreise=2030-01-02")).Status);
    }

    [Fact]
    public async Task A_request_holds_the_nights_and_mails_the_guest_and_the_host()
    {
        var s = await Site.LoadAsync();
        var thanks = await s.Post("/buchung/anfrage", Form("apartment-a", Site.Sat, 7));
        Assert.Contains("Ihre Anfrage ist eingegangen und der Zeitraum für Sie vorgemerkt", Html(thanks));
        var b = (await BookingFlow.ListAsync(s.Data)).Single();
        Assert.Equal((BookingStatus.Request, 7, "de"), (b.Status, await s.NightsOfAsync(b.Id), b.Locale));
        // The guest is mailed before the host.
        Assert.Equal(["gina@example.org", "host@haus.example"], s.Host.Sent.Select(m => m.To));
        // The guest's mail carries a link to the guest page.
        Assert.Contains("https://haus.example/buchung/gast/", s.Host.Sent[0].Body);
    }

    [Theory]
    [InlineData("past", "Die Anreise liegt in der Vergangenheit.")]
    [InlineData("email", "Bitte eine gültige E-Mail-Adresse angeben.")]
    [InlineData("consent", "Bitte der Verarbeitung Ihrer Angaben zustimmen.")]
    [InlineData("guests", "Apartment A ist für höchstens 4 Personen.")]
    [InlineData("taken", "Der Zeitraum ist leider nicht mehr frei.")]
    public async Task A_request_is_refused_with_its_reason_and_a_way_back(string fault, string reason)
    {
        var s = await Site.LoadAsync();
        // Occupies the same seven nights under another address, so the form below hits a taken
        // period.
        if (fault == "taken") await s.RequestAsync(s.FlatA, Site.Sat, 7, "first@example.org");
        var form = fault switch
        {
            "past" => Form("apartment-a", B.Today.AddDays(-1), 7),
            "email" => Form("apartment-a", Site.Sat, 7, email: "gina@"),
            "consent" => Form("apartment-a", Site.Sat, 7, consent: ""),
            "guests" => Form("apartment-a", Site.Sat, 7, adults: 5),
            _ => Form("apartment-a", Site.Sat, 7),
        };
        // The Referer is sent so that the refusal page can offer a way back to the form.
        var res = await s.SendAsync("POST", "/buchung/anfrage", form, [("Referer", "https://haus.example/anfrage?x=1")]);
        Assert.Contains(reason, Html(res));
        // The back link keeps the path and query of the Referer but drops its host.
        Assert.Contains("href=\"/anfrage?x=1\"", res.Text);
        // A refused request sends no mail at all.
        Assert.Empty(s.Host.Sent);
    }

    [Fact]
    public async Task The_guest_accepts_an_offer_on_the_page_and_both_sides_are_told()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        await BookingFlow.OfferAsync(s.Data, b, -5000, "Stammgast", 3);
        var page = await s.Get("/buchung/gast/" + key);
        Assert.Contains("Gerne können Sie bei uns wohnen.", Html(page));
        // Reads the offer version from the hidden field on the page; accepting requires it to be
        // sent back.
        var version = Regex.Match(page.Text, "name=\"version\" value=\"([^\"]*)\"").Groups[1].Value;
        // A successful accept answers with a 303 redirect.
        Assert.Equal(303, (await s.PostForm("/buchung/gast/" + key, ("action", "accept"), ("version", version))).Status);
        Assert.Equal(BookingStatus.Confirmed, (await s.BookingAsync(b.Id)).Status);
        // Only the first two words of each subject are compared. The guest mail goes to
        // RequestAsync's default address, not to the form address used elsewhere.
        Assert.Equal([("gast@example.org", "Buchungsbestätigung " + b.Number), ("host@haus.example", "Gebucht: " + b.Number)],
            s.Host.Sent.Select(m => (m.To, string.Join(' ', m.Subject.Split(' ')[..2]))));
        Assert.Contains("Ihre Buchung ist bestätigt", Html(await s.Get("/buchung/gast/" + key)));
    }

    [Fact]
    public async Task An_expired_offer_says_so_and_cannot_be_accepted()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        b = await BookingFlow.OfferAsync(s.Data, b, 0, "", 3);
        await s.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object> { ["offer_until"] = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Contains("Dieses Angebot ist abgelaufen.", Html(await s.Get("/buchung/gast/" + key)));
        // The version is valid for this offer, so the unchanged status comes from the expiry
        // alone.
        await s.PostForm("/buchung/gast/" + key, ("action", "accept"), ("version", BookingFlow.OfferVersion(b)));
        Assert.Equal(BookingStatus.Offer, (await s.BookingAsync(b.Id)).Status);
    }

    [Fact]
    public async Task The_confirmation_pdf_is_served_for_a_confirmed_booking_and_never_by_a_guide_key()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        // No PDF exists while the booking is still a request.
        Assert.Equal(404, (await s.Get($"/buchung/gast/{key}/pdf")).Status);
        await BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Confirmed, "ok");
        var pdf = await s.Get($"/buchung/gast/{key}/pdf");
        Assert.Equal("application/pdf", pdf.ContentType);
        // Text strings in a PDF stand in parentheses, and Latin-1 maps each byte to one character,
        // so they can be searched as plain text.
        Assert.Contains($"(Buchungsbestätigung · Nr. {b.Number})", Encoding.Latin1.GetString(pdf.Body));
        // Nothing has been paid yet, and the PDF says so.
        Assert.Contains("(Noch offen)", Encoding.Latin1.GetString(pdf.Body));
        // Creates a key of the guide kind for the same booking.
        var guide = await BookingFlow.NewKeyAsync(s.Data, b.Id, via: BookingGuide.Via);
        Assert.Equal(404, (await s.Get($"/buchung/gast/{guide}/pdf")).Status);
    }

    [Fact]
    public async Task The_guest_checks_in_two_travellers_and_a_guide_key_cannot_change_it_afterwards()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.ConfirmedAsync(s.FlatB, Site.Sat, 7);
        var url = $"/buchung/gast/{key}/checkin";
        // The form already offers fields for a second traveller.
        Assert.Contains("name=\"t1_nationality\"", (await s.Get(url)).Text);
        // An incomplete post names the first missing field of the first person.
        Assert.Contains("Bitte bei Person 1 „Nachname“ angeben.", Html(await s.PostForm(url, ("t0_first", "Gina"))));
        (string, string)[] person(int i, string first) => [($"t{i}_first", first), ($"t{i}_last", "Gast"), ($"t{i}_born", "1990-05-0" + (i + 1)), ($"t{i}_nationality", "DE")];
        // Only the first traveller gets a home address; "remember" asks for the travellers to be
        // kept on the guest card.
        var done = await s.PostForm(url, [.. person(0, "Gina"), ("t0_street", "Seeweg 1"), ("t0_zip", "10115"), ("t0_city", "Berlin"), ("t0_res_country", "DE"),
            .. person(1, "Paul"), ("arrival_time", "16–18 Uhr"), ("travel", "Auto"), ("remember", "1")]);
        Assert.Contains("Danke! Ihr Check-in ist bei uns angekommen.", Html(done));
        Assert.Equal(["Gina Gast", "Paul Gast"], (await BookingCheckin.TravellersAsync(s.Data, b.Id)).Select(t => t.Name));
        // Both travellers are stored against the guest as well as the booking.
        Assert.Equal(2, (await BookingCheckin.RememberedAsync(s.Data, b.GuestId)).Count);
        var guide = await BookingFlow.NewKeyAsync(s.Data, b.Id, via: BookingGuide.Via);
        // Once check-in is done, the guide key shows the finished state instead of the form.
        Assert.Contains("Der Online-Check-in ist erledigt", Html(await s.Get($"/buchung/gast/{guide}/checkin")));
    }

    [Fact]
    public async Task The_guide_page_jumps_to_the_guide_a_module_offers_or_back_to_the_booking()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.ConfirmedAsync(s.FlatA, Site.Sat, 7);
        // With no handler for the link event, the guide page sends the guest back to the booking
        // page.
        Assert.Equal("/buchung/gast/" + key, (await s.Get($"/buchung/gast/{key}/mappe")).Header("Location"));
        // A handler answers with an available guide at a URL built from the booking reference it
        // is given.
        s.Host.On(BookingGuide.LinkEvent, (ctx, p, ct) => Task.FromResult<JsonNode>(new JsonObject { ["available"] = true, ["url"] = "https://guide.example/" + p!["ref"] }));
        // The reference passed to the handler is "booking:" followed by the booking id.
        Assert.Equal("https://guide.example/booking:" + b.Id, (await s.Get($"/buchung/gast/{key}/mappe")).Header("Location"));
        Assert.Contains("Gästemappe öffnen", Html(await s.Get("/buchung/gast/" + key)));
    }

    [Fact]
    public async Task The_busy_days_show_held_nights_with_their_buffer_and_the_seasons_rules()
    {
        var s = await Site.LoadAsync();
        await s.RequestAsync(s.FlatA, Site.Sat, 3);
        var busy = JsonNode.Parse((await s.Get($"/buchung/belegung?einheit=apartment-a&von={B.Iso(Site.Sat.AddDays(-2))}&bis={B.Iso(Site.Sat.AddDays(5))}")).Text)!;
        // Three nights from Sat occupy Sat to Sat+2, and one buffer day on each side adds Sat-1
        // and Sat+3, which gives five days from -1 to 3.
        Assert.Equal(Enumerable.Range(-1, 5).Select(i => B.Iso(Site.Sat.AddDays(i))), busy["taken"]!.AsArray().Select(d => d!.ToString()));
        // No new stay may start on Sat+1 to Sat+4; Sat+4 is included while Sat-1 is not.
        Assert.Equal(Enumerable.Range(1, 4).Select(i => B.Iso(Site.Sat.AddDays(i))), busy["noStart"]!.AsArray().Select(d => d!.ToString()));
        // The season's minimum stay is reported by start day.
        Assert.Equal(3, busy["min"]![B.Iso(Site.Sat)]!.GetValue<int>());
        Assert.Equal(404, (await s.Get("/buchung/belegung?einheit=nirgends")).Status);
    }

    [Fact]
    public async Task The_page_blocks_draw_the_request_form_the_calendar_and_the_unit_cards()
    {
        var s = await Site.LoadAsync();
        await s.RequestAsync(s.FlatB, B.Today.AddDays(2), 2);
        var form = (await s.Get("/blocks/booking_request?einheit=apartment-b")).Text;
        Assert.Contains("<form id=\"anfrage\"", form);
        Assert.Contains("value=\"apartment-b\" selected", form);
        // The form carries the linens extra's id for the price script.
        Assert.Contains($"data-fee=\"{s.Linens}\"", form);
        var calendar = (await s.Get("/blocks/booking_calendar?unit=apartment-b&months=2")).Text;
        Assert.Equal(2, Regex.Matches(calendar, "class=\"bk-month\"").Count);
        // The held day two days ahead is marked as taken in the first month.
        Assert.Contains($"class=\"bk-taken\" data-day=\"{B.Iso(B.Today.AddDays(2))}\"", calendar);
        var cards = Html(await s.Get("/blocks/booking_units?link=/anfrage"));
        Assert.Contains("href=\"/anfrage?einheit=apartment-a\"", cards);
        // The unit cards show the lowest price per night.
        Assert.Contains("ab 100 € / Nacht", cards);
    }

    [Fact]
    public async Task The_ical_export_shows_a_units_occupancy_and_that_of_its_parts()
    {
        var s = await Site.LoadAsync();
        await s.ConfirmedAsync(s.FlatB, Site.Sat, 3);
        // The feed for the whole house lists FlatB's confirmed stay.
        var ical = (await s.Get($"/buchung/ical/{await BookingIcal.UnitTokenAsync(s.Data, s.Whole.Id)}.ics")).Text;
        // Events are whole days, and DTEND is the departure day, three days after arrival.
        Assert.Contains($"DTSTART;VALUE=DATE:{Site.Sat:yyyyMMdd}\r\nDTEND;VALUE=DATE:{Site.Sat.AddDays(3):yyyyMMdd}\r\n", ical);
        // FlatB's booking does not appear in the feed of its sibling FlatA.
        Assert.DoesNotContain("VEVENT", (await s.Get($"/buchung/ical/{await BookingIcal.UnitTokenAsync(s.Data, s.FlatA.Id)}")).Text);
        Assert.Equal(404, (await s.Get("/buchung/ical/" + new string('0', 40))).Status);
    }
}
