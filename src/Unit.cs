using System.Collections.Generic;

namespace NorreRo.Plugin.Booking;

/// <summary>One bookable unit (was a "property" in v1). Belongs to a site/property: an apartment
/// rents out, a house combines several rooms, a hotel has many room-types — all the same aggregate,
/// which is what lets house/apartment work at all.</summary>
public sealed record Unit(
    long Id,
    long PropertyId,            // the site this belongs to (booking_property)
    string Name,
    string Slug,
    string Description,
    string Image,
    int Bedrooms,
    int GuestsStd,
    int GuestsMax,
    IReadOnlyList<long> Contains,   // ids of OTHER units that set contains together, e.g. {A, B} = the house spans both
    int BufferDays,                 // cleaning/changeover days appended AFTER each stay
    long BasePrice,                 // ct per night, valid every season
    int BaseMinNights,
    long ExtraPerson,               // ct per person (beyond GuestsStd), per night
    int Sort,
    bool Active,
    // Stored guest information fields (v7).
    string AccessInfo = "",     // guest address / arrival + access instructions
    string Wifi = "",           // WiFi network + password
    string Checklist = ""       // newline-separated departure checklist
);
