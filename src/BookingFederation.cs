/*
 * Joins several houses of one host: one site is the lead with the central guest index, the others
 * are members that report their stays and guest cards to it. StampLocal keeps, per field of a guest
 * card, when this site last changed it, so the lead can merge cards field by field.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Der Verbund mehrerer Häuser: eine Zentrale mit der gemeinsamen Gästekartei, die anderen Häuser
/// melden ihre Aufenthalte und Gästekarten an sie.
/// </summary>
public sealed class BookingFederation
{
    /// <summary>
    /// Stempelt jedes Feld, das <paramref name="change"/> an der Gästekarte ändert, mit
    /// <paramref name="at"/> in <c>stamps</c>; die Stempel der übrigen Felder bleiben. Ändert
    /// <paramref name="change"/> selbst und gibt es zurück.
    /// </summary>
    public static Dictionary<string, object?> StampLocal(DataRow? row, Dictionary<string, object?> change, DateTime at)
    {
        var stamps = row?.Json("stamps") as JsonObject ?? new JsonObject();
        foreach (var field in change.Keys.Where(k => k is not ("created" or "updated" or "stamps")))
            stamps[field] = at.ToString("o", CultureInfo.InvariantCulture);
        change["stamps"] = stamps.ToJsonString();
        return change;
    }
}
