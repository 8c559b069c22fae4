namespace NorreRo.Plugin.Booking;

/// <summary>
/// Eine verbundene Kalender-Adresse einer Einheit samt dem Stand des letzten Abgleichs.
/// </summary>
public sealed record Feed(
    long Id,
    long UnitId,
    string Name,
    string Url,
    string ExportToken,
    DateTime? LastRun,
    DateTime? LastOk,
    string LastError,
    int Events,
    string Conflicts,
    string Hash = "",
    DateTime? LastChange = null,
    DateTime? EmptySince = null);
