namespace NorreRo.Plugin.Booking;

/// <summary>Ein Reisender einer Buchung: seine Stelle in der Liste und seine Meldefelder nach Schlüssel.</summary>
public sealed record Traveller(int Idx, IReadOnlyDictionary<string, string> Values)
{
    /// <summary>Ein Meldefeld; "" wenn es fehlt.</summary>
    public string Get(string key) => Values.GetValueOrDefault(key) ?? "";

    /// <summary>Vor- und Nachname.</summary>
    public string Name => (Get("first") + " " + Get("last")).Trim();
}
