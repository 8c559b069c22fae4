/*
 * Records booked or blocked nights and date ranges on units, plus an unavailability error whose
 * text is translated only when its code is known.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorreRo.Plugin;
using NorreRo.Plugin.Types;

namespace NorreRo.Plugin.Booking;

public sealed record Night(long UnitId, DateOnly Day, long BookingId, long BlockId, long Origin);
public sealed record Block(long Id, long UnitId, DateOnly From, DateOnly To, string Reason,
    string Source, string Conflict = "", string Kind = "", string Link = "")
{
    /// <summary>
    /// The To day is not counted: From the 1st to the 4th gives 3, equal days give 0, and To before
    /// From gives a negative count.
    /// </summary>
    public int Nights => To.DayNumber - From.DayNumber;
}

/// <summary>What went wrong with a reservation; Text() renders it against the context's locale.</summary>
public sealed class UnavailableException : Exception
{
    string code = ""; object[] args = Array.Empty<object>();

    public UnavailableException(string code, params object[] args)
        : base(BookingStrings.Shown(BookingStrings.German, BookingStrings.Pack(code, args)))
    {
        this.code = code;
        this.args = args;
    }
    /// <summary>
    /// Falls back to Message when BookingStrings has no entry for the code.
    /// </summary>
    public string Text(IPluginContext ctx) => BookingStrings.Has(code) ? ctx.T(code, args) : Message;
}
