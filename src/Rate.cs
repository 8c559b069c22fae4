using System.Collections.Generic;

namespace NorreRo.Plugin.Booking;

/// <summary>The pricing VALUE (was SeasonProperty in v1): one season × one unit.</summary>
public sealed record Rate(
    long Id,
    long UnitId,
    long SeasonId,
    long Price,             // ct per night
    int MinNights,
    IReadOnlyList<int> ArrivalDays,
    long WeekPrice,         // ct per full week; 0 = none
    long ExtraPerson        // ct per night per person beyond the base; 0 = none
);
