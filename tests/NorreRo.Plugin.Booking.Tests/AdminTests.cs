/*
 * Tests the booking plug-in's admin section end to end through the Site fixture. Each test loads
 * its own site with Site.LoadAsync, sometimes with settings such as cleaners or currency, drives
 * pages under A with Get, PostForm or Post, and checks the flash, the rendered HTML, rows read
 * back through s.Store or s.Data, sent mails, or exported PDF, CSV and iCalendar bodies. Expected
 * flashes that begin with "!" are refusals, usually followed by a check that nothing changed or by
 * the case that is allowed. Booking edits carry a "seen" token, the status and offer version
 * joined by "|", so a form built from an older state is refused. One test swaps the static
 * BookingIcal.HandlerFactory and must restore it, since all tests share it.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NorreRo.Plugin.Booking.Tests;

/// <summary>The admin section as BookingAdmin.Configure registers it: each page renders and each action does what it says.</summary>
public class AdminTests
{
    /// <summary>
    /// Route prefix of the plug-in's admin pages; tests append the page and id, as in A + "units/"
    /// + s.FlatB.Id.
    /// </summary>
    private const string A = "/admin/p/booking/";
    /// <summary>
    /// Delegates to GuestTests.Html so admin and guest tests pull the page markup out of a response
    /// the same way.
    /// </summary>
    private static string Html(HostResponse r) => GuestTests.Html(r);

    [Fact]
    public async Task The_dashboard_the_badge_and_the_attention_note_show_a_new_request()
    {
        var s = await Site.LoadAsync();
        // One request for FlatA, so the open-request count is 1 in all three places checked: the
        // dashboard stat, the warning-tone badge beside the bookings menu entry, and the link on
        // the CMS start page /admin.
        await s.RequestAsync(s.FlatA, Site.Sat, 7);
        var dashboard = Html(await s.Get(A + "dashboard"));
        Assert.Matches("Offene Anfragen</small><strong>1</strong>", dashboard);
        Assert.Contains("Anfragen & Buchungen</a><span class=\"badge tone-warning\">1</span>", dashboard);
        Assert.Contains("<a href=\"/admin/p/booking/bookings\">Neue Anfragen: 1</a>", Html(await s.Get("/admin")));
    }

    [Fact]
    public async Task Properties_are_created_renamed_with_their_slug_and_deleted_but_not_while_they_have_units()
    {
        var s = await Site.LoadAsync();
        // The country is posted in lower case and read back as "IT", and the slug comes from the
        // name: "Villa Maslina" gives "villa-maslina".
        await s.PostForm(A + "properties/new", ("name", "Villa Maslina"), ("country", "it"));
        var villa = (await s.Store.PropertiesAsync()).Single(p => p.Name == "Villa Maslina");
        Assert.Equal(("villa-maslina", "IT"), (villa.Slug, villa.Country));
        // The rename is expected to change the name while the slug stays "villa-maslina".
        await s.PostForm(A + "properties/" + villa.Id, ("name", "Villa Oliva"), ("country", "HR"));
        Assert.Equal(("Villa Oliva", "villa-maslina"), ((await s.Store.PropertyAsync(villa.Id))!.Name, (await s.Store.PropertyAsync(villa.Id))!.Slug));
        // s.House still has units, so its delete is refused with this flash; the new villa has
        // none and is deleted in the next step.
        await s.PostForm(A + "properties/" + s.House, ("action", "delete"));
        Assert.Equal("!Zuerst die Einheiten dieses Objekts löschen oder verschieben.", s.Flash);
        await s.PostForm(A + "properties/" + villa.Id, ("action", "delete"));
        Assert.Null(await s.Store.PropertyAsync(villa.Id));
        Assert.Contains("Haus Seeblick", Html(await s.Get(A + "properties")));
    }

    [Fact]
    public async Task A_whole_house_is_made_only_of_same_house_units_without_parts_and_a_unit_with_nights_stays()
    {
        var s = await Site.LoadAsync();
        // "80,50" uses a decimal comma and is stored in cents, 8050. FlatA and s.Whole are both
        // ticked as parts, but s.Whole has parts of its own, so only FlatA is kept.
        await s.PostForm(A + "units/new", ("name", "Studio"), ("property_id", B.Num(s.House)), ("base_price", "80,50"), ("active", "true"),
            ("contains_" + s.FlatA.Id, "true"), ("contains_" + s.Whole.Id, "true"));
        var studio = (await s.Store.UnitsAsync()).Single(u => u.Name == "Studio");
        Assert.Equal([s.FlatA.Id], studio.Contains);
        Assert.Equal((8050L, "studio"), (studio.BasePrice, studio.Slug));
        Assert.Contains("Studio", Html(await s.Get(A + "units")));
        // FlatB is itself a part of s.Whole, as the last assertion shows; saving it with FlatA
        // ticked leaves its Contains empty.
        await s.PostForm(A + "units/" + s.FlatB.Id, ("name", s.FlatB.Name), ("property_id", B.Num(s.House)), ("active", "true"),
            ("contains_" + s.FlatA.Id, "true"));
        Assert.Empty((await s.Store.UnitAsync(s.FlatB.Id))!.Contains);
        // A three-night request gives FlatB taken nights, so its delete is refused with the flash
        // below.
        await s.RequestAsync(s.FlatB, Site.Sat, 3);
        await s.PostForm(A + "units/" + s.FlatB.Id, ("action", "delete"));
        Assert.StartsWith("!Die Einheit hat noch belegte Nächte", s.Flash);
        // FlatA has no taken nights and is deleted; it also drops out of s.Whole's parts, leaving
        // only FlatB.
        await s.PostForm(A + "units/" + s.FlatA.Id, ("action", "delete"));
        Assert.Null(await s.Store.UnitAsync(s.FlatA.Id));
        Assert.Equal([s.FlatB.Id], (await s.Store.UnitAsync(s.Whole.Id))!.Contains);
    }

    [Fact]
    public async Task A_unit_is_blocked_and_unblocked_but_not_on_taken_nights()
    {
        var s = await Site.LoadAsync();
        var unit = A + "units/" + s.FlatB.Id;
        // Blocking FlatB from Sat to Sat+3 also takes s.Whole, which contains FlatB, on Sat.
        await s.PostForm(unit, ("action", "block"), ("from", B.Iso(Site.Sat)), ("to", B.Iso(Site.Sat.AddDays(3))), ("reason", "Eigennutzung"));
        Assert.Equal("Gesperrt.", s.Flash);
        Assert.False(await s.Store.IsFreeAsync(s.Whole, Site.Sat, Site.Sat.AddDays(1)));
        // Sat+2 to Sat+4 overlaps the first block; the flash names Sat+2 and no second block is
        // stored, which the Single() below relies on.
        await s.PostForm(unit, ("action", "block"), ("from", B.Iso(Site.Sat.AddDays(2))), ("to", B.Iso(Site.Sat.AddDays(4))));
        Assert.Equal("!Belegt: " + B.Date(Site.Sat.AddDays(2)), s.Flash);
        var block = (await s.Store.BlocksAsync(s.FlatB.Id)).Single();
        Assert.Contains("Eigennutzung", Html(await s.Get(unit)));
        await s.PostForm(unit, ("action", "unblock"), ("id", B.Num(block.Id)));
        Assert.True(await s.Store.IsFreeAsync(s.FlatB, Site.Sat, Site.Sat.AddDays(3)));
    }

    [Fact]
    public async Task A_season_is_saved_with_its_rates_copied_a_year_on_and_deleted_with_them()
    {
        var s = await Site.LoadAsync();
        var from = new DateOnly(Site.Sat.Year + 1, 12, 20);
        // From and to are posted swapped and stored with From first. Numbers use German forms:
        // "200" becomes 20000 cents and "1.200", dot as thousands separator, becomes 120000;
        // arrival days "6,7" become [6, 7]. The ?objekt query picks the property.
        await s.PostForm(A + "seasons/new?objekt=" + s.House, ("name", "Weihnachten"), ("from", B.Iso(from.AddDays(10))), ("to", B.Iso(from)), ("rank", "5"),
            ($"price_{s.FlatA.Id}", "200"), ($"min_{s.FlatA.Id}", "4"), ($"days_{s.FlatA.Id}", "6,7"), ($"week_{s.FlatA.Id}", "1.200"));
        var xmas = (await s.Store.SeasonsAsync(s.House)).Single(x => x.Name == "Weihnachten");
        Assert.Equal((from, from.AddDays(10), 5), (xmas.From, xmas.To, xmas.Rank));
        var rate = (await s.Store.RatesAsync([s.FlatA.Id, s.FlatB.Id])).Single(r => r.SeasonId == xmas.Id);
        Assert.Equal((s.FlatA.Id, 20000L, 4, 120000L), (rate.UnitId, rate.Price, rate.MinNights, rate.WeekPrice));
        Assert.Equal([6, 7], rate.ArrivalDays);
        // Copying year Y, the season's year, creates the same season in Y+1 with its rates; the
        // flash counts one season and names Y+1.
        await s.PostForm(A + "seasons?objekt=" + s.House, ("action", "copy"), ("year", B.Num(from.Year)));
        Assert.Equal($"1 Saison(s) mit Preisen nach {from.Year + 1} kopiert.", s.Flash);
        var copy = (await s.Store.SeasonsAsync(s.House)).Single(x => x.From == from.AddYears(1));
        Assert.Equal(20000, (await s.Store.RatesAsync([s.FlatA.Id])).Single(r => r.SeasonId == copy.Id).Price);
        // The delete also removes the season's rates, which are looked up by SeasonId.
        await s.PostForm(A + "seasons/" + xmas.Id, ("action", "delete"));
        Assert.DoesNotContain(await s.Store.RatesAsync([s.FlatA.Id]), r => r.SeasonId == xmas.Id);
        Assert.Contains("Weihnachten", Html(await s.Get(A + "seasons")));
    }

    [Fact]
    public async Task A_fee_for_one_unit_is_created_edited_and_deleted()
    {
        var s = await Site.LoadAsync();
        // A fee of "15,50" per night for FlatB is stored as 1550 cents. Sat-7 to Sat-4 is three
        // nights, so FlatB's quote has 3 × 1550 = 4650 for it and FlatA's has no such line.
        await s.PostForm(A + "fees/new?objekt=" + s.House, ("name", "Haustier"), ("amount", "15,50"), ("per", "night"), ("unit_id", B.Num(s.FlatB.Id)));
        var fee = (await s.Store.FeesAsync(s.House)).Single(f => f.Name == "Haustier");
        Assert.Equal((1550L, "night", s.FlatB.Id), (fee.Amount, fee.Per, fee.UnitId));
        var stay = new Stay(Site.Sat.AddDays(-7), Site.Sat.AddDays(-4), 2, 0);
        Assert.Contains((await s.Store.QuoteAsync(s.FlatB.Id, stay))!.Lines, l => l.Text == "Haustier" && l.Amount == 4650);
        Assert.DoesNotContain((await s.Store.QuoteAsync(s.FlatA.Id, stay))!.Lines, l => l.Text == "Haustier");
        // Saving without unit_id and with an unknown per value stores "stay" and unit id 0 instead
        // of FlatB.
        await s.PostForm(A + "fees/" + fee.Id, ("name", "Haustier"), ("amount", "20"), ("per", "bogus"));
        Assert.Equal(("stay", 0L), ((await s.Store.FeesAsync(s.House)).Single(f => f.Id == fee.Id).Per, (await s.Store.FeesAsync(s.House)).Single(f => f.Id == fee.Id).UnitId));
        await s.PostForm(A + "fees/" + fee.Id, ("action", "delete"));
        Assert.DoesNotContain(await s.Store.FeesAsync(s.House), f => f.Id == fee.Id);
        // "Kurtaxe" is a fee of the fixture, still listed after this fee is gone.
        Assert.Contains("Kurtaxe", Html(await s.Get(A + "fees")));
    }

    [Fact]
    public async Task The_price_check_says_free_or_taken_and_shows_the_bill()
    {
        var s = await Site.LoadAsync();
        // FlatA is requested for the same seven nights the check asks about, so FlatB is free and
        // FlatA taken.
        await s.RequestAsync(s.FlatA, Site.Sat, 7);
        (string, string)[] stay = [("from", B.Iso(Site.Sat)), ("to", B.Iso(Site.Sat.AddDays(7))), ("adults", "2")];
        // Both checks share the stay fields; each puts its unit in front with a collection spread.
        var free = Html(await s.PostForm(A + "check", [("unit", B.Num(s.FlatB.Id)), .. stay]));
        Assert.Contains("badge tone-success\">frei<", free);
        Assert.Contains("1 Woche Sommer", free);
        Assert.Contains("978 €", free);
        Assert.Contains("badge tone-danger\">belegt<", Html(await s.PostForm(A + "check", [("unit", B.Num(s.FlatA.Id)), .. stay])));
    }

    [Fact]
    public async Task A_request_is_answered_confirmed_paid_noted_and_cancelled_in_the_booking_detail()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        var detail = A + "bookings/" + b.Id;
        // Reads the hidden "seen" field from the detail page: status and offer version joined by
        // "|". A status change whose token no longer matches the booking is refused.
        string Seen(HostResponse r) => Regex.Match(r.Text, "name=\"seen\" value=\"([^\"]*)\"").Groups[1].Value;
        // The offer lowers the price by 50 with the text "Stammgast" and stays valid three days;
        // it moves the request to Offer and sends one mail.
        await s.PostForm(detail, ("action", "offer"), ("adjust", "-50"), ("adjust_text", "Stammgast"), ("valid_days", "3"));
        Assert.Equal(("Angebot geschickt.", BookingStatus.Offer), (s.Flash, (await s.BookingAsync(b.Id)).Status));
        Assert.Single(s.Mails("Unser Angebot"));
        // The token is read after the offer, so it names that status; notify=true sends the
        // confirmation mail.
        await s.PostForm(detail, ("action", "confirm"), ("seen", Seen(await s.Get(detail))), ("notify", "true"));
        Assert.Equal(BookingStatus.Confirmed, (await s.BookingAsync(b.Id)).Status);
        Assert.Single(s.Mails("Buchungsbestätigung"));
        await s.PostForm(detail, ("action", "pay"), ("amount", "300"), ("day", B.Iso(B.Today)), ("method", "Bar"));
        await s.PostForm(detail, ("action", "note"), ("host_note", "Kommt mit Hund"));
        var page = Html(await s.Get(detail));
        Assert.Contains("Zahlung eingetragen: 300 € am " + B.Date(B.Today) + " (Bar)", page);
        Assert.Contains("Kommt mit Hund", page);
        // The single payment entered above is removed by its id, looked up through
        // BookingPayments.ListAsync.
        await s.PostForm(detail, ("action", "unpay"), ("payment", B.Num((await BookingPayments.ListAsync(s.Data, b.Id)).Single().Id)));
        Assert.Empty(await BookingPayments.ListAsync(s.Data, b.Id));
        // A fresh token is needed because the one read before confirming names the offer status.
        // Cancelling frees all the booking's nights and mails the reason.
        await s.PostForm(detail, ("action", "cancel"), ("seen", Seen(await s.Get(detail))), ("reason", "Unwetter"), ("notify", "true"));
        Assert.Equal((BookingStatus.Cancelled, 0), ((await s.BookingAsync(b.Id)).Status, await s.NightsOfAsync(b.Id)));
        Assert.Contains("Unwetter", s.Mails("Stornierung").Single().Body);
        Assert.Contains(b.Number, Html(await s.Get(A + "bookings?tab=alle")));
    }

    [Fact]
    public async Task A_stale_form_changes_nothing_and_a_rentlio_booking_is_changed_in_rentlio()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        // "offer|0-0" names a status and version the request never had, so confirm is refused.
        await s.PostForm(A + "bookings/" + b.Id, ("action", "confirm"), ("seen", "offer|0-0"));
        Assert.StartsWith("!Die Buchung hat sich inzwischen geändert", s.Flash);
        // The source is set straight in the table; the decline carries a token matching the
        // current state, so its refusal comes from the source alone and the status stays Request.
        await s.Data.Table("bookings").UpdateAsync(b.Id, new Dictionary<string, object> { ["source"] = "rentlio" });
        await s.PostForm(A + "bookings/" + b.Id, ("action", "decline"), ("seen", "request|" + BookingFlow.OfferVersion(b)));
        Assert.StartsWith("!Diese Buchung kam über Rentlio", s.Flash);
        Assert.Equal(BookingStatus.Request, (await s.BookingAsync(b.Id)).Status);
    }

    [Fact]
    public async Task A_booking_entered_by_hand_is_confirmed_at_once_and_has_its_pdf()
    {
        var s = await Site.LoadAsync();
        // Departure and name are missing, so nothing is stored; BookingFlow.ListAsync below finds
        // exactly one booking.
        await s.PostForm(A + "bookings/new", ("unit", B.Num(s.FlatB.Id)), ("arrival", B.Iso(Site.Sat)));
        Assert.Equal("!Bitte Einheit, Anreise, Abreise und Name angeben.", s.Flash);
        // send=true mails the confirmation. The response redirects to an absolute URL on the
        // site's host; stripping the host leaves the path, and "/pdf" after it gives the PDF.
        var res = await s.PostForm(A + "bookings/new", ("unit", B.Num(s.FlatB.Id)), ("arrival", B.Iso(Site.Sat.AddDays(1))), ("departure", B.Iso(Site.Sat.AddDays(3))),
            ("adults", "2"), ("name", "Tom Telefon"), ("email", "tom@example.org"), ("send", "true"));
        var b = (await BookingFlow.ListAsync(s.Data)).Single();
        // A booking entered here skips request and offer: it is Confirmed at once with source
        // "admin".
        Assert.Equal(($"Buchung {b.Number} angelegt.", BookingStatus.Confirmed, "admin"), (s.Flash, b.Status, b.Source));
        Assert.Single(s.Mails("Buchungsbestätigung"));
        // The PDF's text in WinAnsi: the euro sign is the byte 0x80.
        var pdf = Encoding.Latin1.GetString((await s.Get(res.Header("Location")!.Replace("https://haus.example", "") + "/pdf")).Body).Replace('\u0080', '€');
        // PDF strings are written in parentheses, so "(Tom Telefon)" matches the name drawn as one
        // string, and the total formatted with B.Money is checked the same way.
        Assert.Contains("(Tom Telefon)", pdf);
        Assert.Contains(B.Date(b.Arrival), pdf);
        Assert.Contains(B.Date(b.Departure), pdf);
        Assert.Contains($"({B.Money(b.Total)})", pdf);
    }

    [Fact]
    public async Task The_plan_draws_a_stay_as_a_bar_the_whole_house_as_partly_taken_and_free_nights_as_links()
    {
        var s = await Site.LoadAsync();
        // month is the first day of the month after Site.Sat's; the stay starts on its 5th day and
        // lasts three nights, so each bar spans colspan 3.
        var month = new DateOnly(Site.Sat.Year, Site.Sat.Month, 1).AddMonths(1);
        await s.RequestAsync(s.FlatA, month.AddDays(4), 3);
        var plan = (await s.Get(A + $"plan?monat={month:yyyy-MM}")).Text;
        // The first booking of the freshly loaded site is expected to have id 1. The whole house
        // shows the same nights as "bar part", and FlatB's free arrival day links to a new booking
        // form prefilled with unit and arrival.
        Assert.Contains("<td class=\"bar request\" colspan=\"3\"><a href=\"/admin/p/booking/bookings/1\"", plan);
        Assert.Contains("<td class=\"bar part\" colspan=\"3\">", plan);
        Assert.Contains($"bookings/new?einheit={s.FlatB.Id}&anreise={B.Iso(month.AddDays(4))}", plan);
    }

    [Fact]
    public async Task A_guest_card_is_edited_and_erased_only_without_open_stays()
    {
        var s = await Site.LoadAsync();
        // The request's email gives the booking a guest card at guests/{GuestId}.
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3, "gina@example.org");
        var card = A + "guests/" + b.GuestId;
        Assert.Contains("Gina Gast", Html(await s.Get(A + "guests")));
        await s.PostForm(card, ("name", "Gina Meier"), ("phone", "0151 1"), ("note", "Stammgast"));
        var row = (await s.Data.Table("guests").GetAsync(b.GuestId))!;
        // The name is a column of the guests row; the note is kept inside the row's "stamps" JSON.
        Assert.Equal(("Gina Meier", true), (row.Text("name"), row.Json("stamps")!["note"] is not null));
        // Erase is refused while the stay is open; once it is cancelled through
        // BookingFlow.MoveAsync, erase deletes the guest row and anonymises the stay to
        // "(gelöscht)" with an empty email.
        await s.PostForm(card, ("action", "erase"));
        Assert.StartsWith("!Der Gast hat noch eine offene", s.Flash);
        await BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Cancelled, "x");
        await s.PostForm(card, ("action", "erase"));
        Assert.Equal("Gast gelöscht, 1 Aufenthalt(e) anonymisiert.", s.Flash);
        Assert.Equal(("(gelöscht)", ""), ((await s.BookingAsync(b.Id)).Name, (await s.BookingAsync(b.Id)).Email));
        Assert.Null(await s.Data.Table("guests").GetAsync(b.GuestId));
    }

    [Fact]
    public async Task The_checkin_list_exports_csv_in_person_order_with_a_formula_escaped_and_prints_the_registration_form()
    {
        var s = await Site.LoadAsync();
        // Arrival today+3 for three nights lies inside the export range today to today+5 used
        // below.
        var (b, _) = await s.ConfirmedAsync(s.FlatB, B.Today.AddDays(3), 3);
        // Person 1 gives the address; the others, a child among them, do not.
        var people = new[] { "=cmd", "Paul", "Kim" }.Select((first, i) => new Traveller(i, new Dictionary<string, string>
            { ["first"] = first, ["last"] = "Gast", ["born"] = "1990-05-01", ["nationality"] = "DE", ["street"] = i == 0 ? "Seeweg 1" : "" })).ToList();
        // Traveller numbers start at 0 while the exports count persons from 1, so i = 0 is person
        // "1". The CSV writes "=cmd" as "'=cmd" so a spreadsheet does not read it as a formula.
        await BookingCheckin.SaveAsync(s.Data, b, people, "", "", false);
        Assert.Contains("ausgefüllt (3)", Html(await s.Get(A + "checkins")));
        var csv = Encoding.UTF8.GetString((await s.Get(A + $"checkins/csv?von={B.Iso(B.Today)}&bis={B.Iso(B.Today.AddDays(5))}")).Body);
        // Every CSV field is quoted and separated by ";": arrival, departure, unit name, booking
        // number, person number, first and last name.
        Assert.Contains($"\"{B.Date(b.Arrival)}\";\"{B.Date(b.Departure)}\";\"Apartment B\";\"{b.Number}\";\"1\";\"'=cmd\";\"Gast\"", csv);
        // Singleline lets ".*" cross line ends, so the pattern checks that persons 1, 2 and 3
        // appear in that order, in both the range export and the per-booking travellers.csv.
        const string inOrder = "\"1\";\"'=cmd\".*\"2\";\"Paul\".*\"3\";\"Kim\"";
        Assert.Matches(new Regex(inOrder, RegexOptions.Singleline), csv);
        Assert.Matches(new Regex(inOrder, RegexOptions.Singleline), (await s.Get(A + $"bookings/{b.Id}/travellers.csv")).Text);
        var form = Encoding.Latin1.GetString((await s.Get(A + $"bookings/{b.Id}/meldeschein")).Body);
        Assert.Contains($"(Meldeschein · Gästeliste · Nr. {b.Number})", form);
        // The registration form is a PDF, so the name is drawn as given, "=cmd Gast", after the
        // heading "Anschrift des Hauptgastes".
        Assert.Contains("(=cmd Gast) Tj ET\n", form[form.IndexOf("Anschrift des Hauptgastes")..]);
    }

    [Fact]
    public async Task Cleaning_shows_the_changeover_and_takes_assign_done_and_undo_only_with_the_token()
    {
        var s = await Site.LoadAsync(("cleaners", "Ana\nMarko"));
        var day = B.Today.AddDays(5);
        // The first stay departs on day, day-3 plus three nights, and the next arrives that same
        // day, which the page shows as a changeover.
        await s.ConfirmedAsync(s.FlatB, day.AddDays(-3), 3);
        await s.ConfirmedAsync(s.FlatB, day, 2, "next@example.org");
        Assert.Contains("Wechsel bis 15:00 Uhr", Html(await s.Get(A + "cleaning")));
        (string, string)[] task(string action) => [("action", action), ("unit", B.Num(s.FlatB.Id)), ("day", B.Iso(day))];
        // Each action names the unit and the job's day. Sent with s.Post instead of PostForm,
        // "done" must create no tasks row; the same post through PostForm does.
        await s.Post(A + "cleaning", task("done"));
        Assert.Null(await s.Data.Table("tasks").FindAsync(DataQuery.Everything));
        await s.PostForm(A + "cleaning", task("done"));
        // Assigning after "done" updates the same single row: done_by "admin" and done_at stay and
        // the assignee is added.
        await s.PostForm(A + "cleaning", [.. task("assign"), ("assignee", "Ana")]);
        var row = (await s.Data.Table("tasks").FindAsync(DataQuery.Everything))!;
        Assert.Equal(("Ana", "admin", true), (row.Text("assignee"), row.Text("done_by"), row.Timestamp("done_at") is not null));
        // Undo clears done_at on that row without deleting it.
        await s.PostForm(A + "cleaning", task("undo"));
        Assert.Null((await s.Data.Table("tasks").FindAsync(DataQuery.Everything))!.Timestamp("done_at"));
        Assert.Contains("(Apartment B Wechsel)", Encoding.Latin1.GetString((await s.Get(A + $"cleaning/pdf?von={B.Iso(day)}&bis={B.Iso(day)}")).Body));
    }

    [Fact]
    public async Task The_cleaning_calendar_lists_the_jobs_behind_its_token()
    {
        var s = await Site.LoadAsync();
        // Arrival today+2 for three nights departs today+5, and the event UID is built from the
        // unit id and that departure day.
        await s.ConfirmedAsync(s.FlatB, B.Today.AddDays(2), 3);
        // The calendar address is taken from a link on the cleaning page: a hex token followed by
        // ".ics".
        var url = Regex.Match((await s.Get(A + "cleaning")).Text, "/buchung/reinigung/[0-9a-f]+\\.ics").Value;
        var ics = (await s.Get(url)).Text;
        Assert.Contains($"UID:clean-{s.FlatB.Id}-{B.Today.AddDays(5):yyyyMMdd}@haus.example", ics);
        Assert.Contains("SUMMARY:Reinigung Apartment B", ics);
        // Forty "a"s form a hex token that does not belong to the site, and the feed answers 404.
        Assert.Equal(404, (await s.Get("/buchung/reinigung/" + new string('a', 40) + ".ics")).Status);
    }

    [Fact]
    public async Task A_portal_calendar_is_connected_by_url_read_again_removed_and_its_addresses_renewed()
    {
        var s = await Site.LoadAsync();
        // One event from Sat to Sat+4; DTEND is exclusive in iCalendar, so four nights from Sat
        // are taken once the feed is read.
        var calendar = $"BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:r1\r\nDTSTART;VALUE=DATE:{Site.Sat:yyyyMMdd}\r\nDTEND;VALUE=DATE:{Site.Sat.AddDays(4):yyyyMMdd}\r\nSUMMARY:Reserved\r\nEND:VEVENT\r\nEND:VCALENDAR";
        // The lambda captures the variable calendar, not its text, so the reassignment further
        // down changes what the next fetch returns.
        BookingIcal.HandlerFactory = () => new Wire(m => Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(calendar) }));
        // HandlerFactory is static and shared by every test; the finally block sets it back to
        // null even when an assertion fails.
        try
        {
            var feeds = A + "feeds/" + s.FlatB.Id;
            await s.PostForm(feeds, ("action", "add"), ("portal", "Airbnb"), ("url", "https://www.airbnb.example/calendar/ical/1.ics"));
            Assert.Equal("Airbnb gelesen: 1 Belegung(en).", s.Flash);
            Assert.False(await s.Store.IsFreeAsync(s.FlatB, Site.Sat, Site.Sat.AddDays(1)));
            Assert.Contains("Airbnb", Html(await s.Get(A + "channels")));
            var feed = (await BookingIcal.FeedsAsync(s.Data)).Single();
            calendar = "BEGIN:VCALENDAR\r\nEND:VCALENDAR";
            // Reading the now empty calendar again removes the stay it had added, so all four
            // nights are free.
            await s.PostForm(feeds, ("action", "read"), ("feed", B.Num(feed.Id)));
            Assert.True(await s.Store.IsFreeAsync(s.FlatB, Site.Sat, Site.Sat.AddDays(4)));
            var token = await BookingIcal.UnitTokenAsync(s.Data, s.FlatB.Id);
            // Renewing issues a new calendar token for the unit.
            await s.PostForm(feeds, ("action", "renew"));
            Assert.NotEqual(token, await BookingIcal.UnitTokenAsync(s.Data, s.FlatB.Id));
            // Removing the feed frees what it had taken and deletes the feed.
            await s.PostForm(feeds, ("action", "remove"), ("feed", B.Num(feed.Id)));
            Assert.Equal("Kalender entfernt – seine Belegungen sind wieder frei.", s.Flash);
            Assert.Empty(await BookingIcal.FeedsAsync(s.Data));
        }
        finally { BookingIcal.HandlerFactory = null; }
    }

    [Fact]
    public async Task The_settings_page_offers_the_declared_settings_and_the_plugin_works_with_their_values()
    {
        // The settings page lists the plug-in's declared settings, among them currency and the
        // role of this page.
        var page = Html(await (await Site.LoadAsync()).Get(A + "_settings"));
        Assert.Contains("Währung", page);
        Assert.Contains("Rolle dieser Seite", page);
        // A second site with currency CHF: the guest price endpoint for apartment-b, one night
        // from Sat-3 in English, must begin totalText with "CHF 152"; only the first seven
        // characters are compared.
        var s = await Site.LoadAsync(("currency", "CHF"));
        Assert.Equal("CHF 152", JsonNode.Parse((await s.Get($"/buchung/preis?einheit=apartment-b&anreise={B.Iso(Site.Sat.AddDays(-3))}&abreise={B.Iso(Site.Sat.AddDays(-2))}&lang=en")).Text)!["totalText"]!.ToString()[..7]);
    }
}
