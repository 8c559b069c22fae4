/*
 * Drives the booking plug-in end to end, each test on a freshly loaded Site: operations go through
 * Site.OpAsync as JSON posts with a bearer key, jobs through Host.RunJobAsync or the admin job
 * route, and events and pages through Site.SendAsync. A write operation's answer carries a status
 * such as "applied", "failed" or "skipped-exists", plus an undo record holding an operation name
 * and its arguments, which UndoAsync replays to check that the write is reversed. Results are
 * checked in the answers and also directly against BookingStore and the raw data tables, so each
 * test sees what was actually stored. BookingIcal.HandlerFactory is static, so the test that sets
 * it clears it again in a finally block.
 */
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>The operations API, the scheduled jobs, the events, the load hook and the attention notes.</summary>
public class OpsTests
{
    /// <summary>Runs the undo record an answer carries.</summary>
    private static Task<JsonObject> UndoAsync(Site s, JsonObject answer) => s.OpAsync(answer["undo"]!["name"]!.ToString(), answer["undo"]!["args"]!.ToJsonString());

    /// <summary>
    /// Reads the top-level status field of an operation answer; throws if the answer has none.
    /// </summary>
    private static string Status(JsonObject answer) => answer["status"]!.ToString();

    [Fact]
    public async Task House_operations_create_update_read_list_and_undo_each_write()
    {
        // The site starts with one house, Haus Seeblick, so after the create below house.list
        // counts two.
        var s = await Site.LoadAsync();
        var created = await s.OpAsync("house.create", """{"name":"Villa Maslina","country":"IT","check_in":"14:00"}""");
        var id = created["data"]!["id"]!.GetValue<long>();
        // The name differs from the created house only in letter case, yet it is reported as
        // already existing, so the duplicate check ignores case.
        Assert.Equal("skipped-exists", Status(await s.OpAsync("house.create", """{"name":"villa maslina"}""")));
        // 25:00 is not a valid time of day, so the update is refused as a whole.
        Assert.Equal("failed", Status(await s.OpAsync("house.update", $$"""{"house":{{id}},"check_in":"25:00"}""")));
        var updated = await s.OpAsync("house.update", $$"""{"house":{{id}},"name":"Villa Oliva"}""");
        // The house id is sent here as a JSON string rather than a number, and the read still
        // finds the house.
        Assert.Equal("Villa Oliva", (await s.OpAsync("house.read", $$"""{"house":"{{id}}"}"""))["data"]!["name"]!.ToString());
        // Undoing the update restores the earlier name, while the house itself stays.
        await UndoAsync(s, updated);
        Assert.Equal("Villa Maslina", (await s.Store.PropertyAsync(id))!.Name);
        Assert.Equal(2, (await s.OpAsync("house.list", "{}"))["data"]!.AsArray().Count);
        // Undoing the create removes the house entirely.
        await UndoAsync(s, created);
        Assert.Null(await s.Store.PropertyAsync(id));
    }

    [Fact]
    public async Task Unit_operations_create_a_whole_house_update_it_and_undo()
    {
        var s = await Site.LoadAsync();
        // The new unit contains Apartment A, in the same way that the site's Ganzes Haus contains
        // both apartments.
        var created = await s.OpAsync("unit.create", $$"""{"house":{{s.House}},"name":"Villa komplett","base_price_cents":30000,"contains":[{{s.FlatA.Id}}]}""");
        var id = created["data"]!["id"]!.GetValue<long>();
        Assert.Equal([s.FlatA.Id], (await s.Store.UnitAsync(id))!.Contains);
        // This unit would contain Ganzes Haus, which itself contains other units, and the create
        // is expected to fail.
        Assert.Equal("failed", Status(await s.OpAsync("unit.create", $$"""{"house":{{s.House}},"name":"Kette","base_price_cents":1,"contains":[{{s.Whole.Id}}]}""")));
        var updated = await s.OpAsync("unit.update", $$"""{"unit":{{id}},"base_price_cents":32000,"active":false}""");
        Assert.Equal((32000L, false), ((await s.Store.UnitAsync(id))!.BasePrice, (await s.Store.UnitAsync(id))!.Active));
        // One undo restores both fields the update changed: the price goes back to 30000 and
        // active goes back to true.
        await UndoAsync(s, updated);
        Assert.Equal((30000L, true), ((await s.Store.UnitAsync(id))!.BasePrice, (await s.Store.UnitAsync(id))!.Active));
        // Looked up by the slug made from the name "Villa komplett", not by its id.
        Assert.Contains("Villa komplett", (await s.OpAsync("unit.read", """{"unit":"villa-komplett"}"""))["data"]!["name"]!.ToString());
        await UndoAsync(s, created);
        Assert.Null(await s.Store.UnitAsync(id));
    }

    [Fact]
    public async Task Season_operations_write_the_rates_and_a_deleted_season_comes_back_with_them()
    {
        var s = await Site.LoadAsync();
        // Next year's July is always after the site's own Sommer season, which starts about four
        // weeks from today.
        var from = new DateOnly(Site.Sat.Year + 1, 7, 1);
        // The season runs 61 days after its start, and its rate for Apartment B allows arrival
        // only on day 6, which is Saturday in DayOfWeek numbering.
        var created = await s.OpAsync("season.create", $$"""{"house":{{s.House}},"name":"Hauptsaison","from":"{{B.Iso(from)}}","to":"{{B.Iso(from.AddDays(61))}}","rates":[{"unit":{{s.FlatB.Id}},"price_cents":20000,"arrival_days":[6]}]}""");
        var id = created["data"]!["id"]!.GetValue<long>();
        // The update sends only the price, and the earlier check at 56 reads it back as 21000.
        await s.OpAsync("season.update", $$"""{"season":{{id}},"rates":[{"unit":{{s.FlatB.Id}},"price_cents":21000}]}""");
        Assert.Equal(21000, (await s.Store.RatesAsync([s.FlatB.Id])).Single(r => r.SeasonId == id).Price);
        var deleted = await s.OpAsync("season.delete", $$"""{"season":{{id}}}""");
        Assert.Null(await s.Store.SeasonAsync(id));
        // The rates are checked again after the undo: the restored season keeps the updated price
        // and the arrival days that the update did not send.
        Assert.Equal("applied", Status(await UndoAsync(s, deleted)));
        var back = (await s.Store.SeasonsAsync(s.House)).Single(x => x.Name == "Hauptsaison");
        var rate = (await s.Store.RatesAsync([s.FlatB.Id])).Single(r => r.SeasonId == back.Id);
        Assert.Equal([6], rate.ArrivalDays);
        Assert.Equal(21000, rate.Price);
        // Two seasons: the site's Sommer plus the restored Hauptsaison.
        Assert.Equal(2, (await s.OpAsync("season.list", "{}"))["data"]!.AsArray().Count);
    }

    [Fact]
    public async Task Fee_operations_create_update_delete_and_restore_a_fee()
    {
        var s = await Site.LoadAsync();
        var created = await s.OpAsync("fee.create", $$"""{"house":{{s.House}},"name":"Haustier","amount_cents":1500,"per":"night","unit":{{s.FlatB.Id}}}""");
        var id = created["data"]!["id"]!.GetValue<long>();
        // "week" is expected to fail as a value for per.
        Assert.Equal("failed", Status(await s.OpAsync("fee.update", $$"""{"fee":{{id}},"per":"week"}""")));
        await s.OpAsync("fee.update", $$"""{"fee":{{id}},"amount_cents":2000}""");
        var deleted = await s.OpAsync("fee.delete", $$"""{"fee":{{id}}}""");
        Assert.DoesNotContain(await s.Store.FeesAsync(s.House), f => f.Name == "Haustier");
        await UndoAsync(s, deleted);
        var fee = (await s.Store.FeesAsync(s.House)).Single(f => f.Name == "Haustier");
        // The restored fee keeps the amount from the update, not the 1500 it was created with.
        Assert.Equal((2000L, "night", s.FlatB.Id), (fee.Amount, fee.Per, fee.UnitId));
        // The site's three fees plus the restored one.
        Assert.Equal(4, (await s.OpAsync("fee.list", "{}"))["data"]!.AsArray().Count);
    }

    [Fact]
    public async Task The_price_check_operation_quotes_like_a_guest_request_and_writes_nothing()
    {
        var s = await Site.LoadAsync();
        // The extras list holds the optional Bettwäsche fee id from Site.
        var check = await s.OpAsync("price.check", $$"""{"unit":"apartment-b","arrival":"{{B.Iso(Site.Sat)}}","departure":"{{B.Iso(Site.Sat.AddDays(7))}}","extras":[{{s.Linens}}]}""");
        // 99800 matches 90000 from the season rate set in Site, plus 5000 cleaning per stay, 2 ×
        // 1000 linens per person and 2 × 7 × 200 tourist tax per person-night.
        Assert.Equal((99800L, true, 7), (check["data"]!["total_cents"]!.GetValue<long>(), check["data"]!["ok"]!.GetValue<bool>(), check["data"]!["nights"]!.GetValue<int>()));
        // A three-night request from the same Saturday overlaps the quoted week, so the next check
        // reports the unit as taken in its message.
        await s.RequestAsync(s.FlatB, Site.Sat, 3);
        Assert.Contains("belegt", (await s.OpAsync("price.check", $$"""{"unit":"apartment-b","arrival":"{{B.Iso(Site.Sat)}}","departure":"{{B.Iso(Site.Sat.AddDays(7))}}"}"""))["message"]!.ToString());
        // "morgen" is not an ISO date, and the departure is missing.
        Assert.Equal("failed", Status(await s.OpAsync("price.check", """{"unit":"apartment-b","arrival":"morgen"}""")));
    }

    [Fact]
    public async Task Stays_are_listed_read_and_moved()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        // The fresh request is the only open stay, so it is the first one listed.
        Assert.Equal(b.Number, (await s.OpAsync("stay.list", """{"open":true}"""))["data"]![0]!["number"]!.ToString());
        var offered = await s.OpAsync("stay.move", $$"""{"stay":{{b.Id}},"to":"offer","adjust_cents":-5000}""");
        // adjust_cents is added to the total, so -5000 lowers the offer by 50.00.
        Assert.Equal(("applied", b.Total - 5000), (Status(offered), offered["data"]!["total_cents"]!.GetValue<long>()));
        Assert.Single(s.Mails("Unser Angebot"));
        // A stay can be found by its booking number as well as by its id.
        await s.OpAsync("stay.move", $$"""{"number":"{{b.Number}}","to":"confirmed"}""");
        // Moving this stay to confirmed is expected to send no confirmation mail.
        Assert.Empty(s.Mails("Buchungsbestätigung"));
        // Once the stay is confirmed, a move to declined is refused.
        Assert.Equal("failed", Status(await s.OpAsync("stay.move", $$"""{"stay":{{b.Id}},"to":"declined"}""")));
        var read = await s.OpAsync("stay.read", $$"""{"stay":{{b.Id}}}""");
        // Nothing has been paid, so the open amount equals the adjusted total.
        Assert.Equal(("confirmed", b.Total - 5000), (read["data"]!["status"]!.ToString(), read["data"]!["plan"]!["open_cents"]!.GetValue<long>()));
    }

    [Fact]
    public async Task The_expiry_job_frees_a_request_past_its_hold_and_mails_the_guest()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        // Setting the hold one minute into the past makes the request due for expiry without
        // waiting.
        await s.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object> { ["hold_until"] = DateTime.UtcNow.AddMinutes(-1) });
        await s.Post("/admin/jobs/expire");
        // Expiry sets the status and also deletes the booking's rows in the nights table.
        Assert.Equal((BookingStatus.Expired, 0), ((await s.BookingAsync(b.Id)).Status, await s.NightsOfAsync(b.Id)));
        Assert.Single(s.Mails("ist abgelaufen"));
    }

    [Fact]
    public async Task The_reminder_job_mails_once_when_the_deposit_is_two_days_overdue()
    {
        var s = await Site.LoadAsync();
        // Confirmed 60 days before arrival.
        var (b, _) = await s.ConfirmedAsync(s.FlatB, B.Today.AddDays(60), 3);
        // confirmed_at is moved ten days back so that the deposit is overdue.
        await s.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object> { ["confirmed_at"] = DateTime.UtcNow.AddDays(-10) });
        // The job runs twice, yet only one reminder is sent; the reminded_deposit timestamp
        // records the reminder that went out.
        await s.Host.RunJobAsync("payment-reminders");
        await s.Host.RunJobAsync("payment-reminders");
        var mail = s.Mails("Zahlungserinnerung").Single();
        Assert.Contains("Bei uns ist die Anzahlung noch nicht eingegangen", mail.Body);
        Assert.NotNull((await s.Data.Table("bookings").GetAsync(b.Id))!.Timestamp("reminded_deposit"));
    }

    [Fact]
    public async Task The_guest_mail_job_sends_what_is_due_once_and_skips_a_mail_switched_off()
    {
        // mailCheckin set to "0" switches the check-in mail off for this site.
        var s = await Site.LoadAsync(("mailCheckin", "0"));
        var (soon, _) = await s.ConfirmedAsync(s.FlatA, B.Today.AddDays(1), 3);
        // A different address shows which booking a mail was sent for.
        var (later, _) = await s.ConfirmedAsync(s.FlatB, B.Today.AddDays(4), 3, "later@example.org");
        await s.Host.RunJobAsync("guest-mails");
        await s.Host.RunJobAsync("guest-mails");
        // Over both runs exactly one mail goes out, to the guest arriving tomorrow.
        Assert.Equal(["gast@example.org"], s.Host.Sent.Select(m => m.To));
        Assert.StartsWith("Ihre Anreise am " + B.Date(soon.Arrival), s.Host.Sent[0].Subject);
        // The mail that was switched off is still written into the booking's mails column, so it
        // is marked as handled without being sent.
        Assert.Equal("booking.checkin", (await s.Data.Table("bookings").GetAsync(later.Id))!.Text("mails"));
    }

    [Fact]
    public async Task The_purge_job_deletes_registration_data_past_the_retention_only()
    {
        var s = await Site.LoadAsync();
        // One stay 14 months back and one 2 months back, on either side of the retention period.
        var (old, _) = await s.ConfirmedAsync(s.FlatA, B.Today.AddMonths(-14), 3);
        var (recent, _) = await s.ConfirmedAsync(s.FlatB, B.Today.AddMonths(-2), 3);
        foreach (var b in new[] { old, recent })
            await BookingCheckin.SaveAsync(s.Data, b, [new Traveller(0, new Dictionary<string, string> { ["first"] = "A" })], "", "Fähre", false);
        // The purge removes the travellers of the old stay only and clears its travel text.
        await s.Host.RunJobAsync("checkin-purge");
        Assert.Empty(await BookingCheckin.TravellersAsync(s.Data, old.Id));
        Assert.Single(await BookingCheckin.TravellersAsync(s.Data, recent.Id));
        Assert.Equal("", (await s.Data.Table("bookings").GetAsync(old.Id))!.Text("travel"));
    }

    [Fact]
    public async Task The_feed_job_reads_due_calendars_and_mails_a_new_double_booking_once()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.ConfirmedAsync(s.FlatB, Site.Sat, 3);
        // The feed's url is answered by the handler installed below, not by a real server.
        await s.Insert("feeds", new() { ["unit_id"] = s.FlatB.Id, ["name"] = "Booking.com", ["url"] = "https://booking.example/b.ics", ["export_token"] = BookingIcal.NewToken() });
        // The calendar sent back has one event from Sat+1 to Sat+5, which overlaps the confirmed
        // stay of Sat..Sat+3.
        BookingIcal.HandlerFactory = () => new Wire(m => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK)
        {
            Content = new StringContent($"BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:x\r\nDTSTART;VALUE=DATE:{Site.Sat.AddDays(1):yyyyMMdd}\r\nDTEND;VALUE=DATE:{Site.Sat.AddDays(5):yyyyMMdd}\r\nEND:VEVENT\r\nEND:VCALENDAR"),
        }));
        // The handler factory is static, so the finally block clears it even when a run throws.
        try
        {
            await s.Host.RunJobAsync("ical-feeds");
            // Row 1 is the only feed; moving last_run back and blanking the hash makes the second
            // run fetch it again, and it still mails only once.
            await s.Data.Table("feeds").UpdateAsync(1, new Dictionary<string, object> { ["last_run"] = DateTime.UtcNow.AddHours(-1), ["hash"] = "" });
            await s.Host.RunJobAsync("ical-feeds");
        }
        finally { BookingIcal.HandlerFactory = null; }
        var feed = (await BookingIcal.FeedsAsync(s.Data)).Single();
        Assert.Contains("überschneidet sich mit Buchung " + b.Number, BookingIcal.ConflictsText(BookingStrings.German, feed.Conflicts));
        Assert.Single(s.Mails("Doppelbuchung"));
        // The night Sat+3, after the site's own stay ends, is blocked by the feed's event.
        Assert.False(await s.Store.IsFreeAsync(s.FlatB, Site.Sat.AddDays(3), Site.Sat.AddDays(4)));
    }

    [Fact]
    public async Task The_lodging_events_answer_units_a_stays_state_and_its_checkin_link()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.ConfirmedAsync(s.FlatA, Site.Sat, 3);
        // The events route answers with a JSON array of results, and Raise takes the first one.
        async Task<JsonNode> Raise(string name, string payload) => JsonNode.Parse((await s.SendAsync("POST", "/admin/events/" + name, [], [], payload)).Text)![0]!;
        // The unit keys are the slugs of the site's three units, in this order.
        Assert.Equal(["apartment-a", "apartment-b", "ganzes-haus"], (await Raise("lodging.units", "{}"))["units"]!.AsArray().Select(u => u!["key"]!.ToString()));
        var stay = await Raise("lodging.stay", $$"""{"ref":"booking:{{b.Id}}"}""");
        Assert.Equal(("confirmed", B.Iso(Site.Sat)), (stay["status"]!.ToString(), stay["arrival"]!.ToString()));
        var checkin = await Raise("lodging.checkin", $$"""{"ref":"booking:{{b.Id}}"}""");
        Assert.False(checkin["done"]!.GetValue<bool>());
        // The check-in link served to the guest opens as a page.
        Assert.Equal(200, (await s.Get(checkin["path"]!.ToString())).Status);
    }

    [Fact]
    public async Task Loading_the_plug_in_creates_the_lock_row_once()
    {
        var s = await Site.LoadAsync();
        // Loading the plug-in a second time must not add a second lock row.
        await s.Host.LoadAsync(new BookingPlugin());
        Assert.Single(await s.Data.Table("meta").QueryAsync(DataQuery.Everything.Eq("name", "__lock")));
    }

    [Theory]
    [InlineData("feed", "Portal-Kalender mit Fehler: 1", "/admin/p/booking/channels")]
    [InlineData("push", "Rentlio: Belegung nicht gesendet (1 Einheiten)", "/admin/p/booking/rentlio")]
    [InlineData("pull", "Rentlio-Abgleich fehlgeschlagen (1)", "/admin/p/booking/rentlio")]
    [InlineData("federation", "Verbund: Abgleich mit der Zentrale scheitert (1)", "/admin/p/booking/federation")]
    public async Task Each_attention_note_names_its_count_and_links_its_page(string fault, string text, string href)
    {
        var s = await Site.LoadAsync();
        // Each case plants one kind of fault; ContinueWith turns the meta writes into Task<long>
        // so that every arm of the switch has the same type as Insert.
        await (fault switch
        {
            "feed" => s.Insert("feeds", new() { ["unit_id"] = s.FlatA.Id, ["name"] = "Airbnb", ["export_token"] = BookingIcal.NewToken(), ["last_error"] = "booking.ical.timeout" }),
            "push" => s.Insert("rentlio_map", new() { ["unit_id"] = s.FlatA.Id, ["type_id"] = 9001, ["push_error"] = "booking.rl.err.rate" }),
            "pull" => s.Store.SetMetaAsync("rentlio.run.pull", DateTime.UtcNow.ToString("o") + " booking.rl.err.keyRefused").ContinueWith(_ => 0L),
            _ => s.Store.SetMetaAsync("fed.sync", """{"at":"","last_result":"1"}""").ContinueWith(_ => 0L),
        });
        // The dashboard shows each note as a link to the page where the fault can be dealt with.
        Assert.Contains($"<a href=\"{href}\">{text}</a>", GuestTests.Html(await s.Get("/admin")));
    }
}
