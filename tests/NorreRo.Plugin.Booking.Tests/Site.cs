/*
 * Test helper: a runtime host with the booking tables, and a small set-up of one house with two
 * apartments and a whole house made of both, a season with its rates and three fees.
 */
namespace NorreRo.Plugin.Booking.Tests;

public sealed class Site
{
    public PluginHost Host { get; } = new(new SiteOptions { Origin = "https://haus.example", MailDir = Path.Combine(Path.GetTempPath(), "bk-mail-" + Guid.NewGuid().ToString("N")) });
    public IPluginData Data => Host.Store;
    public BookingStore Store => new(Data);
    public long House, SeasonId, Linens;
    public Unit FlatA, FlatB, Whole;

    /// <summary>The first Saturday at least four weeks ahead; the season runs from it for eight weeks.</summary>
    public static DateOnly Sat { get; } = Enumerable.Range(28, 7).Select(i => B.Today.AddDays(i)).First(d => d.DayOfWeek == DayOfWeek.Saturday);

    public static async Task<Site> TablesAsync()
    {
        var s = new Site();
        BookingStore.Declare(s.Data as IDataBuilder);
        await s.Data.Table("meta").InsertAsync(new Dictionary<string, object> { ["name"] = "__lock", ["value"] = "" });
        await s.SetUpAsync();
        return s;
    }

    public Task<long> Insert(string table, Dictionary<string, object> row) => Data.Table(table).InsertAsync(row);

    private async Task SetUpAsync()
    {
        House = await Insert("properties", new() { ["name"] = "Haus Seeblick", ["slug"] = "haus-seeblick", ["country"] = "DE", ["check_in"] = "15:00", ["check_out"] = "10:00" });
        long Unit(string name, string contains = "", int buffer = 0) => Insert("units", new()
        {
            ["property_id"] = House, ["name"] = name, ["slug"] = B.Slug(name), ["guests_std"] = 2, ["guests_max"] = 4,
            ["base_price"] = 10000, ["extra_person"] = 1500, ["contains"] = contains, ["buffer_days"] = buffer,
        }).Result;
        var a = Unit("Apartment A", buffer: 1);
        var b = Unit("Apartment B");
        var whole = Unit("Ganzes Haus", a + "," + b);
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

    public async Task<int> NightsOfAsync(long bookingId) => (await Data.Table("nights").QueryAsync(DataQuery.Everything.Eq("booking_id", bookingId))).Count;
}
