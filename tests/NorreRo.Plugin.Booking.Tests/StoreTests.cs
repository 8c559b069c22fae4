/*
 * Tests pricing and availability of stays against a site loaded fresh in each test. Quotes are
 * checked line by line in cents, and holds are checked for the nights they block on an apartment,
 * its neighbour and the whole house.
 */
namespace NorreRo.Plugin.Booking.Tests;

/// <summary>The quote of a stay, and the nights a stay holds.</summary>
public class StoreTests
{
    [Fact]
    public async Task Quote_prices_season_week_extra_persons_fees_and_tourist_tax()
    {
        var s = await Site.LoadAsync();
        // Sat to Sat plus eight is eight nights. That is priced as one summer week plus one summer
        // night, not as eight single nights.
        var q = (await s.Store.QuoteAsync(s.FlatA.Id, new Stay(Site.Sat, Site.Sat.AddDays(8), 2, 1, [s.Linens])))!;
        Assert.True(q.Ok);
        Assert.Equal(["1 Woche Sommer", "1 Nacht Sommer", "1 weitere Person (ab 3. Person)", "Endreinigung", "Bettwäsche", "Kurtaxe"], q.Lines.Select(l => l.Text));
        // week 900 + night 150 + extra person 8 x 20 + cleaning 50 + linens 3 x 10 + tax (2 adults, child half) 2.5 x 2 x 8
        Assert.Equal([90000L, 15000, 16000, 5000, 3000, 4000], q.Lines.Select(l => l.Amount));
        // The total is the plain sum of the six line amounts.
        Assert.Equal(133000, q.Total);
    }

    [Fact]
    public async Task Quote_states_each_broken_rule_and_falls_back_to_the_base_price()
    {
        var s = await Site.LoadAsync();
        // Two nights from Sunday for five people break three rules at once. All three are reported
        // together, in this order.
        var q = (await s.Store.QuoteAsync(s.FlatA.Id, new Stay(Site.Sat.AddDays(1), Site.Sat.AddDays(3), 5, 0)))!;
        Assert.Equal(["Apartment A ist für höchstens 4 Personen.", "Mindestaufenthalt (Sommer): 3 Nächte.", "Sommer: Anreise nur Sa."], q.Problems);
        // Nights before the summer season fall back to the base price, 10000 per night here.
        var before = (await s.Store.QuoteAsync(s.FlatB.Id, new Stay(Site.Sat.AddDays(-3), Site.Sat.AddDays(-1), 2, 0)))!;
        Assert.Equal(("2 Nächte Grundpreis", 20000L), (before.Lines[0].Text, before.Lines[0].Amount));
        // An unknown unit id gives no quote rather than an exception.
        Assert.Null(await s.Store.QuoteAsync(999, new Stay(Site.Sat, Site.Sat.AddDays(3), 2, 0)));
    }

    [Fact]
    public async Task A_held_apartment_blocks_itself_with_its_buffer_and_the_whole_house_but_not_its_neighbour()
    {
        var s = await Site.LoadAsync();
        var (first, _) = await s.RequestAsync(s.FlatA, Site.Sat, 3);
        Assert.Equal(3, await s.NightsOfAsync(first.Id));
        // Each attempt overlaps the held nights directly, hits the one-day buffer after checkout
        // on Sat plus three, or overlaps them through the whole house.
        foreach (var (unit, day) in new[] { (s.FlatA, Site.Sat), (s.FlatA, Site.Sat.AddDays(3)), (s.Whole, Site.Sat.AddDays(-2)) })
        {
            var e = await Assert.ThrowsAsync<UnavailableException>(() => s.Store.HoldAsync(unit, day, day.AddDays(3), _ => Task.FromResult((0L, 0L))));
            Assert.StartsWith("Belegt: ", e.Message);
        }
        // Sat plus four is already free, so the buffer is a single day.
        Assert.True(await s.Store.IsFreeAsync(s.FlatA, Site.Sat.AddDays(4), Site.Sat.AddDays(7)));
        Assert.True(await s.Store.IsFreeAsync(s.FlatB, Site.Sat, Site.Sat.AddDays(3)));
    }

    [Fact]
    public async Task The_whole_house_holds_its_parts_and_a_second_request_on_taken_nights_is_refused()
    {
        var s = await Site.LoadAsync();
        var (house, _) = await s.RequestAsync(s.Whole, Site.Sat, 3);
        // Three nights come to nine because the hold counts those nights across three units.
        Assert.Equal(9, await s.NightsOfAsync(house.Id));
        // Through the request path a clash surfaces as a BookingException with a customer-facing
        // message.
        var e = await Assert.ThrowsAsync<BookingException>(() => s.RequestAsync(s.FlatB, Site.Sat.AddDays(1), 3, "zwei@example.org"));
        Assert.Equal("Der Zeitraum ist leider nicht mehr frei.", e.Message);
    }
}
