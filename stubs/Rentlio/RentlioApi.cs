/*
 * Stand-in for the Rentlio channel-manager web API (the real service can't be reached here): the
 * v1 calls the booking plug-in makes, answered from memory. Properties and unit types come from a
 * seed; reservations and closed days live in memory. A wrong key gets 401, an unknown unit type 404.
 * The /_portal calls act as the portals do: they add, change (the same id again) or cancel a
 * reservation and announce it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Rentlio;

public sealed class RentlioApi(string key, JsonArray properties)
{
    private readonly List<JsonObject> reservations = [];
    private readonly Dictionary<long, SortedSet<string>> closed = new();
    private int next = 70001;

    /// <summary>Called with each change, the way Rentlio announces it to a webhook.</summary>
    public Func<JsonObject, Task>? Announce { get; set; }

    private IEnumerable<JsonObject> Types => properties.OfType<JsonObject>().SelectMany(p => p["unitTypes"]!.AsArray().OfType<JsonObject>());

    public async Task<(int Status, JsonNode Body)> HandleAsync(string method, string path, IReadOnlyDictionary<string, string> query, string? apiKey, JsonNode? body)
    {
        Match m;
        if (path.StartsWith("/_portal/", StringComparison.Ordinal)) return await PortalAsync(method, path, body);
        if (apiKey != key) return (401, Error("Unauthorized"));
        if (method == "GET" && path == "/v1/properties")
            return Page(properties.OfType<JsonObject>().Select(p => new JsonObject { ["id"] = p["id"]!.GetValue<long>(), ["name"] = p["name"]!.GetValue<string>() }), query);
        if (method == "GET" && (m = Regex.Match(path, @"^/v1/properties/(\d+)/unit-types$")).Success)
            return properties.OfType<JsonObject>().FirstOrDefault(p => p["id"]!.GetValue<long>() == long.Parse(m.Groups[1].Value)) is { } prop
                ? Page(prop["unitTypes"]!.AsArray().OfType<JsonObject>().Select(t => t.DeepClone().AsObject()), query) : (404, Error("Property not found"));
        if (method == "GET" && path == "/v1/reservations")
            return Page(reservations.Where(r => (!query.TryGetValue("unitTypesId", out var t) || r["unitTypeId"]!.ToString() == t)
                && (!query.TryGetValue("dateFrom", out var from) || string.CompareOrdinal(r["departureDate"]!.GetValue<string>(), from) > 0))
                .Select(r => r.DeepClone().AsObject()), query);
        if (method == "POST" && (m = Regex.Match(path, @"^/v1/unit-types/(\d+)/availrates$")).Success)
        {
            var type = long.Parse(m.Groups[1].Value);
            if (Types.All(t => t["id"]!.GetValue<long>() != type)) return (404, Error("Unit type not found"));
            var days = closed.TryGetValue(type, out var d) ? d : closed[type] = [];
            foreach (var day in body?["days"]?.AsArray().OfType<JsonObject>() ?? [])
                if (day["availability"]!.GetValue<int>() == 0) days.Add(day["date"]!.GetValue<string>());
                else days.Remove(day["date"]!.GetValue<string>());
            return (200, new JsonObject { ["status"] = "ok" });
        }
        return (404, Error("Not found"));
    }

    private async Task<(int, JsonNode)> PortalAsync(string method, string path, JsonNode? body)
    {
        Match m;
        if (method == "GET" && path == "/_portal/closed")
            return (200, new JsonObject(closed.Select(c => KeyValuePair.Create(c.Key.ToString(), (JsonNode?)new JsonArray([.. c.Value.Select(v => (JsonNode)v)])))));
        if (method == "POST" && path == "/_portal/reservations" && body is JsonObject r)
        {
            if (Types.All(t => t["id"]!.GetValue<long>() != r["unitTypeId"]?.GetValue<long>())) return (404, Error("Unit type not found"));
            var old = reservations.FirstOrDefault(x => r["id"] is not null && x["id"]!.ToString() == r["id"]!.ToString());
            r = (JsonObject)r.DeepClone();
            r["id"] ??= next++;
            r["cancelledAt"] = null;
            if (old is not null) reservations.Remove(old);
            reservations.Add(r);
            return await ChangedAsync(old is null ? "reservation.created" : "reservation.changed", r);
        }
        if (method == "POST" && (m = Regex.Match(path, @"^/_portal/reservations/(\d+)/cancel$")).Success
            && reservations.FirstOrDefault(x => x["id"]!.ToString() == m.Groups[1].Value) is { } hit)
        {
            hit["cancelledAt"] = DateTime.UtcNow.ToString("o");
            return await ChangedAsync("reservation.cancelled", hit);
        }
        return (404, Error("Not found"));
    }

    private async Task<(int, JsonNode)> ChangedAsync(string evt, JsonObject r)
    {
        if (Announce is not null) await Announce(new JsonObject { ["event"] = evt, ["reservationId"] = r["id"]!.GetValue<int>() });
        return (200, r.DeepClone());
    }

    private static (int, JsonNode) Page(IEnumerable<JsonObject> rows, IReadOnlyDictionary<string, string> query)
    {
        var size = query.TryGetValue("perPage", out var s) && int.TryParse(s, out var n) ? n : 20;
        var page = query.TryGetValue("page", out var p) && int.TryParse(p, out var k) ? k : 1;
        var all = rows.ToList();
        return (200, new JsonObject { ["data"] = new JsonArray([.. all.Skip((page - 1) * size).Take(size)]), ["total"] = all.Count });
    }

    private static JsonObject Error(string message) => new() { ["message"] = message };
}
