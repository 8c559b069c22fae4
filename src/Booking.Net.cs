/*
 * Makes outbound HTTPS calls that may reach only public Internet addresses. Check validates a URL
 * before any request is made. Handler builds a SocketsHttpHandler whose connect callback resolves
 * the host itself and connects only to an address that IsPublic accepts. ReadAsync reads a
 * response body under a byte limit. The URL goes through Check, the request through a client built
 * on Handler, and the body through ReadAsync, with IsPublic as the one rule both checks share;
 * every refusal is thrown as an HttpRequestException carrying a text from BookingStrings.Pack.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace NorreRo.Plugin.Booking;

/// <summary>
/// Ausgehende HTTP-Anfragen mit Schutz vor SSRF. <see cref="Check"/> schließt
/// private Ziele vorab aus; der Handler prüft zusätzlich jede einzelne Adresse, die
/// am Ende tatsächlich verbunden wird – das fängt DNS-Rebinding und Namen ab, die
/// auf privaten Adressen landen.
/// </summary>
public static class BookingNet
{
    /// <summary>
    /// Ein Handler, der ausschließlich auf öffentliche Ziele verbindet und keine
    /// automatischen Weiterleitungen folgt (ein Weiterleiten müsste erneut geprüft werden).
    /// </summary>
    public static SocketsHttpHandler Handler()
        => new()
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(1),
            ConnectCallback = async (context, token) =>
            {
                // Resolving here, instead of leaving it to the handler, means the addresses
                // checked are exactly the ones connected to. Pooled connections are reused without
                // passing through this callback and live at most a minute, so a fresh lookup and
                // check happens at least that often.
                IPAddress[] addresses;
                if (IPAddress.TryParse(context.DnsEndPoint.Host, out var literal))
                {
                    // An IP literal is taken as is, with no DNS lookup.
                    addresses = new[] { literal };
                }
                else
                {
                    addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, token);
                }
                // Private addresses are dropped from the results, so a name that resolves to both
                // kinds still connects, but only to a public address.
                var safe = addresses.Where(IsPublic).ToList();
                // If nothing public is left, the request fails before any socket is opened.
                if (safe.Count == 0) throw new HttpRequestException(BookingStrings.Pack("booking.net.notPublic"));
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    // Only the first public address is tried; if it refuses, the request fails
                    // without falling back to the others.
                    await socket.ConnectAsync(safe[0], context.DnsEndPoint.Port, token);
                    // The stream owns the socket, so disposing the connection also closes the
                    // socket.
                    return new NetworkStream(socket, true);
                }
                catch
                {
                    // After a failed connect nothing else holds the socket, so it is disposed here
                    // before the exception is rethrown.
                    socket.Dispose();
                    throw;
                }
            },
        };

    /// <summary>
    /// Prüft die Adresse, bevor überhaupt verbunden wird.
    /// Gibt die geprüfte Adresse zurück.
    /// </summary>
    public static Uri Check(string? url)
    {
        // Null becomes an empty string and fails here; surrounding whitespace is trimmed before
        // parsing.
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri))
            throw new HttpRequestException(BookingStrings.Pack("booking.net.incomplete"));
        // Only https passes, so http and every other scheme are refused.
        if (uri.Scheme != Uri.UriSchemeHttps)
            throw new HttpRequestException(BookingStrings.Pack("booking.net.httpsOnly"));
        // URLs that carry a user name or password are refused.
        if (uri.UserInfo.Length > 0)
            throw new HttpRequestException(BookingStrings.Pack("booking.net.userInfo"));
        if (IPAddress.TryParse(uri.Host.Trim('[', ']'), out var literal) && !IsPublic(literal))
            throw new HttpRequestException(BookingStrings.Pack("booking.net.notPublic"));
        // localhost und interne Namen (.localhost, .internal) sind keine öffentlichen Ziele
        if (uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || uri.Host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
        {
            throw new HttpRequestException(BookingStrings.Pack("booking.net.notPublic"));
        }
        // Passing here does not prove that a name is public; that is decided again at connect
        // time.
        return uri;
    }

    /// <summary>
    /// True, wenn die Adresse im öffentlichen Internet liegt: nicht privat, nicht
    /// Loopback, nicht Link-Local, nicht Multicast, IPv4-in-IPv6 (auch 6to4) umgerechnet.
    /// </summary>
    public static bool IsPublic(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.Broadcast))
            return false;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            // 0/8, 10/8, 127/8, 100.64/10, 169.254/16, 172.16/12, 192.168/16, 192.0.0/24, 198.18/15, Multicast ab 224
            return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                || (b[0] == 169 && b[1] == 254)
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 192 && b[1] == 0 && b[2] == 0)
                || (b[0] == 198 && (b[1] == 18 || b[1] == 19)));
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast
                || (b[0] & 0xFE) == 0xFC               // Unique Local fc00::/7
                || ip.Equals(IPAddress.IPv6Loopback))
                return false;
            // Well-known NAT64 prefix 64:ff9b::/96 nur für das Mapping auf IPv4
            if (b[0] == 0 && b[1] == 0x64 && b[2] == 0xFF && b[3] == 0x9B && b.Skip(4).Take(8).All(x => x == 0))
                return IsPublic(new IPAddress(b[12..16]));
            // 6to4-Adresse 2002::/16, die Bytes 2 bis 5 sind die IPv4-Adresse
            if (b[0] == 0x20 && b[1] == 0x02) return IsPublic(new IPAddress(b[2..6]));
            // Lokales NAT64-Präfix 64:ff9b:1::/48
            if (b[0] == 0 && b[1] == 0x64 && b[2] == 0xFF && b[3] == 0x9B && b[4] == 0 && b[5] == 1) return false;
            // Teredo 2001::/32 wird nicht verbunden
            if (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0 && b[3] == 0) return false;
            // Adressen, die als IPv4 verstanden werden (::ffff:0:0/96 und ::/96)
            if (b.Take(8).All(x => x == 0) && ((b[8] == 0xFF && b[9] == 0xFF && b[10] == 0 && b[11] == 0) || (b[8] == 0 && b[9] == 0 && b[10] == 0 && b[11] == 0)))
                return false;
            // Any IPv6 address not caught above counts as public.
            return true;
        }
        // Any address family other than IPv4 and IPv6 is never public.
        return false;
    }

    /// <summary>Liest die Antwort, höchstens <paramref name="max"/> Bytes.</summary>
    public static async Task<byte[]> ReadAsync(HttpResponseMessage res, int max, string tooBigKey, CancellationToken ct)
    {
        // A declared length over max fails before any of the body is read.
        if (res.Content.Headers.ContentLength is { } len && len > max)
            throw new HttpRequestException(BookingStrings.Pack(tooBigKey));
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buf, ct)) > 0)
        {
            // The limit is checked before each write, so the buffer never holds more than max
            // bytes, and a response without a declared length is stopped the same way. With max
            // 1,000,000 and full 16 KiB reads, 61 chunks fit (999,424 bytes) and the 62nd throws.
            if (ms.Length + read > max)
                throw new HttpRequestException(BookingStrings.Pack(tooBigKey));
            ms.Write(buf, 0, read);
        }
        // A body is returned, as a new array, only when it ended within the limit.
        return ms.ToArray();
    }
}
