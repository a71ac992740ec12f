// Stand-in for the IPAddressRange package (namespace NetTools), not served here: Parse of
// "begin-end" and CIDR ranges (or a single address) and Contains, the members this project calls.
using System.Net;
using System.Numerics;

namespace NetTools;

public class IPAddressRange
{
    public IPAddress Begin { get; }
    public IPAddress End { get; }

    public IPAddressRange(IPAddress begin, IPAddress end)
    {
        if (begin.AddressFamily != end.AddressFamily) throw new ArgumentException("Begin and End must be of the same address family.");
        Begin = begin;
        End = end;
    }

    public static IPAddressRange Parse(string ipRangeString)
    {
        var text = (ipRangeString ?? throw new ArgumentNullException(nameof(ipRangeString))).Trim();
        var dash = text.IndexOf('-');
        if (dash > 0)
            return new IPAddressRange(IPAddress.Parse(text[..dash].Trim()), IPAddress.Parse(text[(dash + 1)..].Trim()));

        var slash = text.IndexOf('/');
        if (slash < 0)
        {
            var single = IPAddress.Parse(text);
            return new IPAddressRange(single, single);
        }

        var network = IPAddress.Parse(text[..slash]);
        var bits = network.GetAddressBytes().Length * 8;
        var prefix = int.Parse(text[(slash + 1)..]);
        if (prefix < 0 || prefix > bits) throw new FormatException($"Invalid prefix length in '{text}'.");
        var hostMask = (BigInteger.One << (bits - prefix)) - 1;
        var value = ToNumber(network) & ~hostMask;
        return new IPAddressRange(ToAddress(value, bits / 8), ToAddress(value | hostMask, bits / 8));
    }

    public bool Contains(IPAddress ipaddress)
    {
        if (ipaddress.IsIPv4MappedToIPv6 && Begin.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            ipaddress = ipaddress.MapToIPv4();
        if (ipaddress.AddressFamily != Begin.AddressFamily) return false;
        var value = ToNumber(ipaddress);
        return ToNumber(Begin) <= value && value <= ToNumber(End);
    }

    private static BigInteger ToNumber(IPAddress address) => new(address.GetAddressBytes(), isUnsigned: true, isBigEndian: true);

    private static IPAddress ToAddress(BigInteger value, int length)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        var full = new byte[length];
        Array.Copy(bytes, 0, full, length - bytes.Length, bytes.Length);
        return new IPAddress(full);
    }
}
