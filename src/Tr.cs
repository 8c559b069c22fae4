/*
 * Translation lookup: a locale key plus optional arguments in, text out.
 */
namespace NorreRo.Plugin.Booking;

public delegate string Tr(string key, params object[] args);
