/*
 * Decides whether an IP address counts as publicly routable. IsPublicAddress first unwraps
 * IPv4-mapped IPv6 addresses. It then sends IPv4 to a table of blocked ranges. For IPv6 it
 * requires the 2000::/3 block minus several listed prefixes, which IsIpv6Prefix matches bit by
 * bit.
 */
using System.Net;
using System.Net.Sockets;

namespace Taldevan.Desktop.Features.WorkChat.Markdown.Images;

internal static class WorkerMarkdownNetworkPolicy
{
    public static bool IsPublicAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        // Unwrapping ::ffff:a.b.c.d lets a mapped IPv4 address be judged by the IPv4 rules instead
        // of failing the 2000::/3 check below.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return IsPublicIpv4(address.GetAddressBytes());
        }

        // Any family other than IPv4 or IPv6 is never public, and neither are loopback,
        // link-local, multicast or site-local IPv6 addresses.
        if (address.AddressFamily != AddressFamily.InterNetworkV6 ||
            IPAddress.IsLoopback(address) ||
            address.IsIPv6LinkLocal ||
            address.IsIPv6Multicast ||
            address.IsIPv6SiteLocal)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        // The top three bits must be 001, so a first byte of 0x20 or 0x3f passes, while 0xfe fails
        // because 0xfe & 0xe0 = 0xe0.
        if ((bytes[0] & 0b1110_0000) != 0b0010_0000)
        {
            return false;
        }

        return
            !IsIpv6Prefix(bytes, [0x20, 0x01, 0x00], 23) &&
            !IsIpv6Prefix(bytes, [0x20, 0x01, 0x0d, 0xb8], 32) &&
            !IsIpv6Prefix(bytes, [0x20, 0x02], 16) &&
            !IsIpv6Prefix(bytes, [0x3f, 0xff, 0x00], 20) &&
            !IsIpv6Prefix(bytes, [0x26, 0x20, 0x00, 0x4f, 0x80, 0x00], 48);
    }

    private static bool IsPublicIpv4(IReadOnlyList<byte> bytes)
    {
        var first = bytes[0];
        var second = bytes[1];
        var third = bytes[2];
        // Rejects ranges decided by the first one or two octets, such as 10/8, 127/8, 172.16/12,
        // 192.168/16 and all first octets from 224 upward.
        if (first == 0 || first == 10 || first == 127 || first >= 224 ||
            first == 100 && second is >= 64 and <= 127 ||
            first == 169 && second == 254 ||
            first == 172 && second is >= 16 and <= 31 ||
            first == 192 && second == 168 ||
            first == 198 && second is 18 or 19)
        {
            return false;
        }

        // Each of these is a single /24 network, so all three leading octets must match.
        return !(
            first == 192 && second == 0 && third == 0 ||
            first == 192 && second == 0 && third == 2 ||
            first == 192 && second == 88 && third == 99 ||
            first == 192 && second == 31 && third == 196 ||
            first == 192 && second == 52 && third == 193 ||
            first == 192 && second == 175 && third == 48 ||
            first == 198 && second == 51 && third == 100 ||
            first == 203 && second == 0 && third == 113);
    }

    private static bool IsIpv6Prefix(
        ReadOnlySpan<byte> address, ReadOnlySpan<byte> prefix, int prefixLength)
    {
        var fullBytes = prefixLength / 8;
        var remainingBits = prefixLength % 8;
        if (!address[..fullBytes].SequenceEqual(prefix[..fullBytes]))
        {
            return false;
        }

        if (remainingBits == 0)
        {
            return true;
        }

        // Compares only the top remainingBits of the next byte. For a length of 23, fullBytes is 2
        // and remainingBits is 7, so 0xff << 1 truncates to the mask 0xfe. The subtraction binds
        // before the shift.
        var mask = (byte)(0xff << 8 - remainingBits);
        return (address[fullBytes] & mask) == (prefix[fullBytes] & mask);
    }
}
