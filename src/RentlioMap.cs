/*
 * Holds one unit's channel mapping: type, property, closed dates and last push outcome.
 */
namespace NorreRo.Plugin.Booking;

public sealed record RentlioMap(long Id, long UnitId, long TypeId, string TypeName, long PropertyId, string PropertyName, IReadOnlySet<DateOnly> Closed, DateTime? PushedAt, string PushError);
