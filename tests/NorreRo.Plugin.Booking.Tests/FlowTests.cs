/*
 * Drives bookings through BookingFlow straight against a site's data, without the web pages. A
 * booking moves from request to offer to confirmation, and the tests check that cancellation and
 * expiry free the held nights. They also test the limit on open requests per address and the
 * arithmetic of BookingPayments.Plan. Several tests rewrite hold_until or offer_until in the
 * bookings table to force a deadline into the past before calling the flow.
 */
namespace NorreRo.Plugin.Booking.Tests;

/// <summary>A booking's way from request to offer, confirmation, refusal, cancellation or expiry.</summary>
public class FlowTests
{
    [Fact]
    public async Task Request_offer_confirm_keeps_the_nights_and_the_guest_key_finds_the_booking()
    {
        var s = await Site.LoadAsync();
        var (b, key) = await s.RequestAsync(s.FlatA, Site.Sat, 7);
        // The first booking gets the year of Site.Sat followed by a four-digit running count
        // starting at 0001.
        Assert.Equal((BookingStatus.Request, Site.Sat.Year + "-0001"), (b.Status, b.Number));
        // The key returned with the request leads back to the same booking.
        Assert.Equal(b.Id, (await BookingFlow.ByKeyAsync(s.Data, key))!.Id);
        // A guest card was created or found for the request.
        Assert.True(b.GuestId > 0);

        // The offer adds a line of -5000 with the given text, so the offer total is the request
        // total lowered by 5000.
        var offer = await BookingFlow.OfferAsync(s.Data, b, -5000, "Stammgast", 3);
        Assert.Equal((BookingStatus.Offer, b.Total - 5000), (offer.Status, offer.Total));
        Assert.Equal("Stammgast", offer.Lines[^1].Text);

        var done = await BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Confirmed, "bestätigt");
        Assert.NotNull(done.ConfirmedAt);
        Assert.Equal(7, await s.NightsOfAsync(b.Id));
        // A confirmed booking cannot step back to an offer; the move throws with a readable
        // reason.
        var e = await Assert.ThrowsAsync<BookingException>(() => BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Offer, "x"));
        Assert.Equal("Nicht möglich: die Buchung ist bestätigt.", e.Message);
    }

    [Fact]
    public async Task Cancelling_frees_the_nights()
    {
        var s = await Site.LoadAsync();
        var (b, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3);
        await BookingFlow.MoveAsync(s.Data, b.Id, BookingStatus.Cancelled, "storniert");
        Assert.Equal(0, await s.NightsOfAsync(b.Id));
        // The calendar store reports the three nights as free again.
        Assert.True(await s.Store.IsFreeAsync(s.FlatA, Site.Sat, Site.Sat.AddDays(3)));
    }

    [Fact]
    public async Task Expiry_frees_requests_past_their_hold_and_offers_past_their_time_only()
    {
        var s = await Site.LoadAsync();
        var (old, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3);
        var (offered, _) = await s.RequestAsync(s.FlatB, Site.Sat, 3, "b@example.org");
        var (fresh, _) = await s.RequestAsync(s.FlatB, Site.Sat.AddDays(7), 3, "c@example.org");
        // Moves only the first request's hold into the past.
        await s.Data.Table("bookings").UpdateAsync(old.Id, new Dictionary<string, object> { ["hold_until"] = DateTime.UtcNow.AddMinutes(-1) });
        await BookingFlow.OfferAsync(s.Data, offered, 0, "", 3);
        // The offer's own deadline is past while its hold is a day ahead, so offers are shown to
        // expire on offer_until and not on hold_until.
        await s.Data.Table("bookings").UpdateAsync(offered.Id, new Dictionary<string, object> { ["offer_until"] = DateTime.UtcNow.AddMinutes(-1), ["hold_until"] = DateTime.UtcNow.AddDays(1) });

        var gone = await BookingFlow.ExpireAsync(s.Data);
        // Both expired bookings are returned and the fresh request is not; ordering the ids makes
        // the comparison independent of return order.
        Assert.Equal([old.Id, offered.Id], gone.Select(b => b.Id).Order());
        Assert.Equal(BookingStatus.Request, (await BookingFlow.GetAsync(s.Data, fresh.Id))!.Status);
        Assert.Equal(0, await s.NightsOfAsync(old.Id) + await s.NightsOfAsync(offered.Id));
    }

    [Fact]
    public async Task A_fourth_open_website_request_of_one_address_is_refused()
    {
        var s = await Site.LoadAsync();
        // Three open requests in three consecutive weeks on FlatB, all under RequestAsync's
        // default e-mail address.
        for (var i = 0; i < 3; i++) await s.RequestAsync(s.FlatB, Site.Sat.AddDays(7 * i), 3);
        var e = await Assert.ThrowsAsync<BookingException>(() => s.RequestAsync(s.FlatA, Site.Sat, 3));
        // StartsWith is used because the message goes on after this sentence.
        Assert.StartsWith("Unter dieser E-Mail-Adresse sind schon mehrere Anfragen offen.", e.Message);
    }

    [Fact]
    public void The_payment_plan_splits_deposit_and_rest_and_names_its_state()
    {
        var (confirmed, arrival) = (new DateOnly(2027, 3, 1), new DateOnly(2027, 7, 1));
        // Arguments are total, confirmation day, arrival day, deposit percent, days until the
        // deposit is due, days before arrival for the rest, and amount paid.
        var plan = BookingPayments.Plan(123456, confirmed, arrival, 30, 7, 30, 0);
        // 30 percent of 123456 is 37036.8, and the expected deposit is 37100, due seven days after
        // confirmation. The rest is 123456 - 37100 = 86356, due 30 days before arrival.
        Assert.Equal((37100L, new DateOnly(2027, 3, 8), 86356L, new DateOnly(2027, 6, 1)), (plan.Deposit, plan.DepositDue, plan.Rest, plan.RestDue));
        // Nothing paid is "offen", less than the deposit is "teilweise", the deposit exactly is
        // "angezahlt" and the full total is "bezahlt".
        Assert.Equal(["offen", "teilweise", "angezahlt", "bezahlt"], new long[] { 0, 100, 37100, 123456 }.Select(p => (plan with { Paid = p }).State));
        // One day after the deposit was due with nothing paid, the whole deposit of 37100 is
        // overdue.
        Assert.Equal(37100, plan.Overdue(new DateOnly(2027, 3, 9)));
        // Arriving within the rest's days: one sum, due with the deposit; a part payment is "teilweise".
        var late = BookingPayments.Plan(50000, confirmed, confirmed.AddDays(20), 30, 7, 30, 20000);
        Assert.Equal((50000L, 0L, "teilweise"), (late.Deposit, late.Rest, late.State));
        // Without a deposit a part payment is "teilweise", never "angezahlt".
        var none = BookingPayments.Plan(50000, confirmed, arrival, 0, 7, 30, 20000);
        Assert.Equal((0L, "teilweise"), (none.Deposit, none.State));
    }
}
