namespace NorreRo.Plugin.Booking;

/// <summary>
/// A Rentlio property and one of its unit types, with the type's maximum occupancy.
/// </summary>
public sealed record class RentlioType(long PropertyId, string PropertyName, long TypeId, string TypeName, int MaxOccupancy);
